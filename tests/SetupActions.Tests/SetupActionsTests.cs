/*
 * Builds an apro_console tree in a temp folder for each test. The config folder holds five files,
 * and small shell scripts stand in for the product's programs. The registry prerequisite Type is
 * set to 0. Each test makes a SetupInstaller with port, clean and backup parameters, calls Install
 * or Uninstall, and checks Setup.ini, the config and backup folders, and registry keys. Dispose
 * removes both registry trees, so no key carries over to the next test.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Control_Center_Express_Setup_Actions;
using Microsoft.Win32;
using Xunit;

// Runs the setup actions the way the installer host does, on an install root laid out in a temp folder.
public class SetupActionsTests : IDisposable
{
    /// <summary>
    /// The installer reads the Type value under this key. Type 0 passes. Type 1 is rejected and the
    /// value deleted. A missing key is rejected too.
    /// </summary>
    private const string PrerequisiteKey = @"SOFTWARE\WOW6432Node\975B70D5-6C1A-445C-8F77-30850E30E0BF";
    private const string UpdateKeys = @"SYSTEM\CurrentControlSet\Control\cfgAdll";
    private readonly string mRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string mApro;
    private readonly string mConfig;

    public SetupActionsTests()
    {
        mApro = Path.Combine(mRoot, "apro_console");
        mConfig = Path.Combine(mApro, "config");
        Directory.CreateDirectory(mConfig);
        // Five files, each holding its own name. The AproDataSetup.exe written here is replaced by
        // a script two lines below, so the count stays at five.
        foreach (string name in new[] { "AproDataSetup.exe", "static.config", "installer_website_config.json", "data.db", "app.log" })
            File.WriteAllText(Path.Combine(mConfig, name), name);
        Program(Path.Combine(mApro, "AProConsoleService.exe"), 0);
        Program(Path.Combine(mConfig, "AproDataSetup.exe"), 0);
        Program(Path.Combine(mApro, "dll", "BiosManagement", "AsUpIo", "AsUpIoIns.exe"), 0);
        SetPrerequisiteType(0);
    }

    public void Dispose()
    {
        // The false argument lets this pass when a tree is absent, for example UpdateKeys, which
        // only the uninstall test creates.
        Registry.LocalMachine.DeleteSubKeyTree(PrerequisiteKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(UpdateKeys, false);
    }

    // A program of the product: a script that exits with the given code.
    private static void Program(string path, int exitCode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\nexit " + exitCode + "\n");
        // The script needs the execute bit before the installer can start it as a process.
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    private static void SetPrerequisiteType(object type)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PrerequisiteKey))
            key.SetValue("Type", type);
    }

    private SetupInstaller Installer(string leaveOut = null, string clean = "0", string backup = "0")
    {
        SetupInstaller installer = new SetupInstaller();
        installer.Context = new InstallContext();
        // This puts the install root at mRoot. The files the tests check sit under its
        // apro_console folder.
        installer.Context.Parameters["assemblypath"] = Path.Combine(mRoot, "ControlCenterExpressSetupActions.exe");
        string[] ports = { "p_tcp", "p_http", "p_auto", "p_manual", "p_broadcast", "p_indication", "p_kvm", "p_mysql" };
        for (int i = 0; i < ports.Length; i++)
            installer.Context.Parameters[ports[i]] = (10631 + i).ToString();
        installer.Context.Parameters["c_clean"] = clean;
        installer.Context.Parameters["c_backup"] = backup;
        installer.Context.Parameters["c_launch"] = "0";
        if (leaveOut != null)
            installer.Context.Parameters.Remove(leaveOut);
        return installer;
    }

    private string[] ConfigFiles()
    {
        return Directory.GetFiles(mConfig).Select(Path.GetFileName).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void InstallWritesTheConsolePortsToSetupIni()
    {
        Installer().Install(new Hashtable());
        string[] lines = File.ReadAllLines(Path.Combine(mApro, "Setup.ini"));
        // Seven port lines follow [Console]; p_mysql, 10638, is not written. With clean set to
        // "0", all five config files remain.
        Assert.Equal(new[] { "[Console]", "Connection=10631", "Https=10632", "AutoDeploy=10633", "ManualDeploy=10634", "Broadcast=10635", "Indication=10636", "KVM=10637" }, lines);
        Assert.Equal(5, ConfigFiles().Length);
    }

    [Fact]
    public void MissingParameterAndPrerequisiteAreRejected()
    {
        Assert.Equal("Param: p_kvm", Assert.Throws<InvalidDataException>(() => Installer("p_kvm").Install(new Hashtable())).Message);
        // This test deletes the whole key, not only the Type value, so the install fails its
        // prerequisite check.
        Registry.LocalMachine.DeleteSubKeyTree(PrerequisiteKey);
        Assert.Throws<InvalidDataException>(() => Installer().Install(new Hashtable()));
    }

    [Fact]
    public void UnknownStorageTypeIsRejectedAndForgotten()
    {
        SetPrerequisiteType(1);
        Assert.Equal("Invalid Prerequisite type, install again", Assert.Throws<InvalidDataException>(() => Installer().Install(new Hashtable())).Message);
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PrerequisiteKey))
            Assert.Null(key.GetValue("Type"));
    }

    [Fact]
    public void BackupCopiesConfigThenCleanKeepsOnlyThreeFiles()
    {
        // With backup on, the config is copied first; clean then empties the config folder down to
        // three files.
        Installer(clean: "1", backup: "1").Install(new Hashtable());
        Assert.Equal(new[] { "AproDataSetup.exe", "installer_website_config.json", "static.config" }, ConfigFiles());
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(mApro, "backup")));
        // The test only checks that the backup folder's name is exactly 18 digits.
        Assert.Matches(@"^\d{18}$", Path.GetFileName(backup));
        // The backup holds four of the five files; AproDataSetup.exe is not copied.
        Assert.Equal(new[] { "app.log", "data.db", "installer_website_config.json", "static.config" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void DriverInstallerFailureStopsTheInstall()
    {
        string driver = Path.Combine(mApro, "dll", "BiosManagement", "AsUpIo", "AsUpIoIns.exe");
        // The driver script exits with 2. The install stops with an InvalidOperationException that
        // names the script's path. Without the file it throws FileNotFoundException.
        Program(driver, 2);
        Assert.Equal("Drv: install " + driver, Assert.Throws<InvalidOperationException>(() => Installer().Install(new Hashtable())).Message);
        File.Delete(driver);
        Assert.Throws<FileNotFoundException>(() => Installer().Install(new Hashtable()));
    }

    [Fact]
    public void UninstallRemovesSetupIniAndUpdateKeysUnlessAFullUpdateRuns()
    {
        Installer().Install(new Hashtable());
        // Gives Uninstall a process list in the INI layout it reads, with a single entry.
        File.WriteAllText(Path.Combine(mApro, "apro_list.txt"), "[PROCNAME]\ncount=1\nproc1=NoSuchProgram\n");
        Registry.LocalMachine.CreateSubKey(UpdateKeys + @"\onceupdate").Close();
        using (RegistryKey quiet = Registry.LocalMachine.CreateSubKey(UpdateKeys + @"\aproUpdatequiet"))
            quiet.SetValue("fullupdaterun", 1);
        Installer().Uninstall(new Hashtable());
        Assert.False(File.Exists(Path.Combine(mApro, "Setup.ini")));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(UpdateKeys + @"\onceupdate"));

        using (RegistryKey quiet = Registry.LocalMachine.CreateSubKey(UpdateKeys + @"\aproUpdatequiet"))
            quiet.SetValue("fullupdaterun", 0);
        // With fullupdaterun set to 0, the same Uninstall also deletes the update keys.
        Installer().Uninstall(new Hashtable());
        Assert.Null(Registry.LocalMachine.OpenSubKey(UpdateKeys + @"\onceupdate"));
    }
}
