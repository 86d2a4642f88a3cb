using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ManualSetup;
using Xunit;

public class ManualSetupTests
{
    /// <summary>
    /// Every parameter except serverip and assemblypath. Install sets each to "" first, so the
    /// installer sees empty values rather than missing keys, as it does from the host.
    /// </summary>
    private static readonly string[] Keys = { "serverport", "clientip", "clientport", "desktopport", "undeployport", "timeout", "account", "password",
        "backup", "oldmsi", "reverseinstall", "ignore_client_exist", "only_newer_version", "taskid", "outfail" };

    // Installs the way the installer host does: a Context holding every parameter, empty ones as "".
    private static Exception Install(string serverIp, string serverPort, string taskId, string outFail)
    {
        ManualDeployInstaller installer = new ManualDeployInstaller();
        installer.Context = new InstallContext();
        foreach (string key in Keys)
            installer.Context.Parameters[key] = "";
        installer.Context.Parameters["assemblypath"] = typeof(ManualDeployInstaller).Assembly.Location;
        installer.Context.Parameters["serverip"] = serverIp;
        installer.Context.Parameters["serverport"] = serverPort;
        installer.Context.Parameters["timeout"] = "3";
        installer.Context.Parameters["taskid"] = taskId;
        installer.Context.Parameters["outfail"] = outFail;
        // Record.Exception returns whatever Install throws, or null, so each test can check the
        // exception type and still read the files afterwards.
        return Record.Exception(() => installer.Install(new Hashtable()));
    }

    [Fact]
    public void MalformedServerAddressIsReportedToOutfail()
    {
        string outFail = Path.GetTempFileName();
        // "10.0.0" has only three parts. The message goes to the outfail file, and the
        // FormatException is still thrown.
        Assert.IsType<FormatException>(Install("10.0.0", "", "", outFail));
        Assert.Equal("server ip :10.0.0 format error", File.ReadAllText(outFail));
    }

    [Fact]
    public void TaskIdSendsTheMessageToTheFotaFile()
    {
        // 300 is outside 0 to 255. With outfail empty and a taskid given, the message is wrapped
        // in JSON together with the taskid and written to fota.txt instead.
        Assert.IsType<FormatException>(Install("300.1.1.1", "", "task7", ""));
        string fota = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", "aprofota", "fota.txt");
        Assert.Equal("{ \"code\": \"0x8280C351\" ,\"msg\":\"server ip :300.1.1.1 format error\",\"taskid\":\"task7\" ,\"type\":\"clientfota\"}", File.ReadAllText(fota));
    }

    [Fact]
    public void UnreachableServerFailsToConnect()
    {
        // Binding port 0 lets the system choose a free port. Stopping the listener at once leaves
        // nothing listening on it, so the installer's connection is refused.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string outFail = Path.GetTempFileName();
        Exception e = Install("127.0.0.1", port.ToString(), "", outFail);
        Assert.IsType<WebException>(e);
        Assert.Equal("connect server fail", e.Message);
        Assert.Equal("connect server fail", File.ReadAllText(outFail));
    }

    [Fact]
    public void SilentInstallHandsTheRelayEachValueAsOneArgument()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test output folder to the folder holding BackEnd.sln, which the relative
        // paths below start from. TrimEnd('/') is needed because BaseDirectory ends in a slash,
        // and then GetDirectoryName would only strip the slash instead of climbing a level.
        while (!File.Exists(Path.Combine(root, "BackEnd.sln")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();
        Process console = Process.Start(new ProcessStartInfo("python3", "stubs/ConsoleServer/console_server.py --port " + port) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Waits for the console server's first output line before starting the install, so the
            // server is already running when the installer connects.
            console.StandardOutput.ReadLine();
            // Each parameter is passed as /key=value, as the installer host takes them. The
            // account value is quoted so that "my admin" stays one argument.
            ProcessStartInfo host = new ProcessStartInfo("mono", "examples/InstallerHost/bin/Debug/net48/InstallerHost.exe ManualSetup/bin/Debug/net48/ManualSetup.dll " +
                "/serverip=127.0.0.1 /serverport=" + port + " /clientip= /clientport= /desktopport= /undeployport= /timeout=15 \"/account=my admin\" /password=deploy-pass " +
                "/backup= /oldmsi= /reverseinstall= /ignore_client_exist= /only_newer_version= /taskid= /outfail=") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all lets Mono resolve the Windows-style paths the installer uses.
            host.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process install = Process.Start(host);
            string output = install.StandardOutput.ReadToEnd();
            install.WaitForExit();
            Assert.Contains("-account \"my admin\" -password deploy-pass", output);
        }
        finally
        {
            // The console server is killed even when an assertion fails, so it does not outlive
            // the test.
            console.Kill();
        }
    }
}
