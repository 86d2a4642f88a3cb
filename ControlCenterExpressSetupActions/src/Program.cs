/*
 * Custom install actions run by the installer host: Install backs up the config folder, writes
 * Setup.ini from the host's parameters, runs the driver installer and prepares the storage that
 * the registry key's Type value selects. Commit registers the console service and can launch the
 * browser, while Rollback and Uninstall stop processes, remove the service, storage files and
 * Setup.ini, and Uninstall also clears update registry keys. Every path starts from the
 * "assemblypath" parameter, and storage setup shares state with other tools through the Type,
 * Location, Version and Current values under the appKey registry key.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security;

namespace Control_Center_Express_Setup_Actions
{
    /// <summary>
    /// Main is empty; all setup work is in SetupInstaller, which the host finds through its
    /// RunInstaller attribute rather than through this entry point.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
        }
    }

    /// <summary>
    /// RunInstaller(true) tells installation tools to create and run this class;
    /// Context.Parameters, read by GetContext, carries the named values the host passes in.
    /// </summary>
    [RunInstaller(true)]
    public class SetupInstaller : Installer
    {
        /// <summary>
        /// Name of the registry subkey that storage setup opens under the chosen software root; it
        /// holds the Type, Location, Version and Current values.
        /// </summary>
        static string appKey = "975B70D5-6C1A-445C-8F77-30850E30E0BF";
        /// <summary>
        /// Picked when Environment.Is64BitOperatingSystem is true, so the path depends on the OS
        /// bitness, not on the bitness of the running process.
        /// </summary>
        static string appPathx64 = @"SOFTWARE\WOW6432Node";
        static string appPathx86 = @"SOFTWARE";

        /// <summary>
        /// Writes key=value into the given INI section, creating the file and section when needed;
        /// Profile_Writing ignores the return value.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern long WritePrivateProfileString(string sec, string key, string val, string path);

        /// <summary>
        /// Copies the key's value into RetVal, up to Size characters including the terminator, or
        /// copies Default when the key or section is missing.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string Section, string Key,
           string Default, StringBuilder RetVal, int Size, string FilePath);

        /// <summary>
        /// Used instead of Environment.OSVersion because RtlGetVersion reports the real OS version
        /// whatever the process manifest declares, which the major/minor/build checks below depend
        /// on.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        [SecurityCritical]
        internal static extern int RtlGetVersion(ref OSVERSIONINFOEX info);

        /// <summary>
        /// Managed layout filled by RtlGetVersion; callers set OSVersionInfoSize to Marshal.SizeOf
        /// of this struct before the call, and only MajorVersion, MinorVersion and BuildNumber are
        /// read afterwards.
        /// </summary>
        internal struct OSVERSIONINFOEX
        {
            internal int OSVersionInfoSize;
            internal int MajorVersion;
            internal int MinorVersion;
            internal int BuildNumber;
            internal int PlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string CSDVersion;

            internal ushort ServicePackMajor;
            internal ushort ServicePackMinor;
            internal short SuiteMask;
            internal byte ProductType;
            internal byte Reserved;
        };

        /// <summary>
        /// Fallback removal for a service whose own executable is gone: it finds the service by
        /// exact name, stops it if running, waits for Stopped, then deletes its registration. If it
        /// is still not stopped after the wait, it is left installed and no error is raised.
        /// </summary>
        private void Uninstall_Service(string name)
        {
            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController sre in services)
            {
                if (sre.ServiceName == name)
                {
                    int timeout = 0;

                    // Only a Running service is told to stop; one already stopping or paused just
                    // goes through the wait below.
                    if (sre.Status == ServiceControllerStatus.Running)
                    {
                        sre.Stop();
                    }

                    // Status is cached on the ServiceController, so Refresh is needed before each
                    // re-check; at most 10 polls one second apart, about 10 seconds in all.
                    while (sre.Status != ServiceControllerStatus.Stopped && timeout < 10)
                    {
                        sre.Refresh();
                        timeout++;
                        Thread.Sleep(1000);
                    }

                    if (sre.Status == ServiceControllerStatus.Stopped)
                    {
                        // A bare ServiceInstaller with only ServiceName set is enough to remove
                        // the registration; it gets its own empty InstallContext instead of this
                        // installer's.
                        ServiceInstaller sri = new ServiceInstaller();
                        sri.Context = new InstallContext();
                        sri.ServiceName = name;
                        sri.Uninstall(null);
                    }
                }
            }
        }
        /// <summary>
        /// Kills every running process with that name (given without ".exe", as GetProcessesByName
        /// expects) and does not wait for them to exit; no match does nothing.
        /// </summary>
        private void Terminate_Process(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);

            foreach (Process proc in processes)
            {
                proc.Kill();
            }
        }
        /// <summary>
        /// Turns any exception from the native call, such as a load failure, into an
        /// InvalidOperationException naming the file; the API's return value is not looked at.
        /// </summary>
        private void Profile_Writing(string sec, string key, string val, string path)
        {
            try
            {
                WritePrivateProfileString(sec, key, val, path);
            }
            catch
            {
                throw new InvalidOperationException("Profile: " + path);
            }
        }
        /// <summary>
        /// Reads one INI value into a 255-character buffer, so at most 254 characters come back.
        /// "null" is passed as the default so a missing key returns C# null; a stored value that is
        /// literally "null" also returns null.
        /// </summary>
        private string Profile_Reading(string sec, string key, string path)
        {
            StringBuilder sbuild = null;
            sbuild = new StringBuilder(255);
            try
            {
                GetPrivateProfileString(sec, key, "null", sbuild, 255, path);
            }
            catch
            {
                throw new InvalidOperationException("Profile: " + path);
            }
            return sbuild.ToString() != "null" ? sbuild.ToString() : null;
        }
        /// <summary>
        /// Every named value the host passes is treated as mandatory: a missing name throws
        /// InvalidDataException naming it, while an empty string is returned as is.
        /// </summary>
        private string GetContext(string name)
        {
            string context = null;

            context = Context.Parameters[name];
            if (context == null)
            {
                throw new InvalidDataException("Param: " + name);
            }
            return context;
        }
        /// <summary>
        /// Folder that the other steps work in: the installer assembly's folder plus
        /// "apro_console"; for example assemblypath D\Setup.dll gives D\apro_console.
        /// </summary>
        private string GetApro()
        {
            return Path.Combine(GetRoot(), "apro_console");
        }
        /// <summary>
        /// The host sets "assemblypath" to this installer assembly's full path, so the root is the
        /// folder the assembly sits in.
        /// </summary>
        private string GetRoot()
        {
            return Path.GetDirectoryName(GetContext("assemblypath"));
        }
        /// <summary>
        /// Writes seven values into the [Console] section of apro\Setup.ini, each taken from a p_*
        /// parameter. Because GetContext throws on a missing name, an absent later parameter stops
        /// the sequence with the earlier values already written.
        /// </summary>
        private void Install_Profile(string apro)
        {
            string sec = null;
            string path = null;

            sec = "Console";
            path = Path.Combine(apro, "Setup.ini");
            Profile_Writing(sec, "Connection", GetContext("p_tcp"), path);
            Profile_Writing(sec, "Https", GetContext("p_http"), path);
            Profile_Writing(sec, "AutoDeploy", GetContext("p_auto"), path);
            Profile_Writing(sec, "ManualDeploy", GetContext("p_manual"), path);
            Profile_Writing(sec, "Broadcast", GetContext("p_broadcast"), path);
            Profile_Writing(sec, "Indication", GetContext("p_indication"), path);
            Profile_Writing(sec, "KVM", GetContext("p_kvm"), path);
        }
        /// <summary>
        /// Removes Setup.ini; a failed delete is swallowed so Rollback and Uninstall keep going.
        /// </summary>
        private void Uninstall_Profile(string apro)
        {
            string path = null;

            path = Path.Combine(apro, "Setup.ini");
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Chooses the AsUpIo driver package when the OS reports 10.0 (Windows 10 and 11 both do)
        /// and AsUpIo87 otherwise, then runs its AsUpIoIns.exe with /s in a hidden window and waits
        /// for it.
        /// </summary>
        private void Install_Drivers_AsUpIo(string apro)
        {
            string proc = null;
            Process run = null;
            OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();

            proc = Path.Combine(Path.Combine(apro, "dll"), "BiosManagement");
            osInfo.OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            RtlGetVersion(ref osInfo);
            if (osInfo.MajorVersion == 10 && osInfo.MinorVersion == 0)
            {
                proc = Path.Combine(proc, "AsUpIo");
            }
            else
            {
                proc = Path.Combine(proc, "AsUpIo87");
            }
            proc = Path.Combine(proc, "AsUpIoIns.exe");
            if (!File.Exists(proc))
            {
                throw new FileNotFoundException("Drv: " + proc);
            }
            // Process.Start returns null when no new process was started, which is checked next.
            run = Process.Start(new ProcessStartInfo
            {
                FileName = proc,
                Arguments = " /s",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (run == null)
            {
                throw new InvalidOperationException("Drv: exec " + proc);
            }
            run.WaitForExit();
            // Exit codes 0 and 257 are both treated as success; any other code aborts the install.
            if ((run.ExitCode != 0) && (run.ExitCode != 257))
            {
                throw new InvalidOperationException("Drv: install " + proc);
            }
        }
        /// <summary>
        /// The only driver step; Install calls it before storage setup.
        /// </summary>
        private void Install_Drivers(string apro)
        {
            Install_Drivers_AsUpIo(apro);
        }
        /// <summary>
        /// SQLite needs no setup program; when c_clean is "1" it wipes the top-level files in
        /// apro\config except the three names kept below, and subfolders are not touched. A missing
        /// config folder makes GetFiles throw, and any file that cannot be deleted aborts the
        /// install.
        /// </summary>
        private void Install_Storage_SQLite(string apro)
        {
            if (GetContext("c_clean") == "1")
            {
                DirectoryInfo folder = null;

                folder = new DirectoryInfo(Path.Combine(apro, "config"));
                foreach (FileInfo file in folder.GetFiles())
                {
                    if (file.Name != "AproDataSetup.exe" && file.Name != "static.config" && file.Name != "installer_website_config.json")
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                            throw new InvalidOperationException("Cleanup " + file.FullName);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// MySQL storage setup. It makes sure mysql.exe and mysqld.exe are in apro\config\bin,
        /// copying them from the prerequisite's Location if needed, compares the Version and
        /// Current registry values, and on Windows 11 builds places a catalog file. It then runs
        /// AproDataSetup.exe to uninstall and then install or restore, offering a DBTool repair
        /// loop on failure. The explicit throw paths close regKey first; keep that pattern for new
        /// exits.
        /// </summary>
        private void Install_Storage_MySQL(string apro)
        {
            string appPath = Environment.Is64BitOperatingSystem ? appPathx64 : appPathx86;
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(appPath + @"\" + appKey, true);
            if (regKey == null)
            {
                throw new InvalidDataException("Prerequisite first");
            }

            string data = Path.Combine(apro, "config");
            string setup = Path.Combine(data, "AproDataSetup.exe");
            string prog = Path.Combine(data, "bin");
            string mysql = Path.Combine(prog, "mysql.exe");
            string mysqld = Path.Combine(prog, "mysqld.exe");

            // Binaries already present are reused as they are; copying happens only when at least
            // one is missing.
            if (!(File.Exists(mysql) && File.Exists(mysqld)))
            {
                object location = regKey.GetValue("Location");
                if (location == null)
                {
                    // Deleting Type means the next run reaches the default branch of
                    // Install_Storage and asks for the prerequisite again.
                    try
                    {
                        regKey.DeleteValue("Type");
                    }
                    catch
                    {
                    }
                    regKey.Close();
                    throw new InvalidDataException("Invalid Prerequisite location, install again");
                }
                string progSrc = location as string;
                if (System.IO.Directory.Exists(progSrc) == false || System.IO.Directory.Exists(Path.Combine(progSrc, "bin")) == false)
                {
                    try
                    {
                        regKey.DeleteValue("Type");
                    }
                    catch
                    {
                    }
                    regKey.Close();
                    throw new InvalidDataException("Prerequisite location not exists, install again");
                }
                DirectoryInfo folder = null;
                folder = new DirectoryInfo(Path.Combine(progSrc, "bin"));
                // Copies every top-level file of Location\bin into apro\config\bin, overwriting
                // files with the same name.
                foreach (FileInfo file in folder.GetFiles())
                {
                    try
                    {
                        file.CopyTo(Path.Combine(prog, file.Name), true);
                    }
                    catch
                    {
                        regKey.Close();
                        throw new InvalidOperationException("MySQL file: " + file.Name);
                    }
                }
            }

            // Checked again because the source bin folder may not contain both executables.
            if (!(File.Exists(mysql) && File.Exists(mysqld)))
            {
                regKey.Close();
                throw new FileNotFoundException("MySQL required");
            }
            if (!File.Exists(setup))
            {
                regKey.Close();
                throw new FileNotFoundException("MySQL setup required");
            }

            bool cleanRestore = false;

            // Version is the version to set up now; Current is the Version saved by the last
            // successful run of this method, so it is null on a first install and the comparison
            // is skipped.
            var currentVersion = regKey.GetValue("Version");
            var previousVersion = regKey.GetValue("Current");
            if (previousVersion != null)
            {
                System.Version curVer = new System.Version(previousVersion as string);
                System.Version newVer = new System.Version(currentVersion as string);
                // A downgrade needs a restore: Current "8.0.30" with Version "5.7.40" gives newVer
                // < curVer, so the user must accept, which forces -r below, or cancel the install.
                // System.Version needs two to four numeric parts.
                if (newVer.CompareTo(curVer) < 0)
                {
                    if (MessageBox.Show(
                        "Previous MySQL version is greater than current used.\nData need restore to avoid crash.",
                        "Warning",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        cleanRestore = true;
                    }
                    else
                    {
                        regKey.Close();
                        throw new InvalidOperationException("User cancelled");
                    }
                }
            }

            OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();
            osInfo.OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            RtlGetVersion(ref osInfo);
            // Major 10 with build 22000 or higher means Windows 11; only there apro_mysql.cat is
            // copied from bin into that CatRoot folder, and only when it is not there already. A
            // failed copy closes the key and rethrows the exception.
            if (osInfo.MajorVersion == 10 && osInfo.BuildNumber >= 22000)
            {
                string savedCatPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}\apro_mysql.cat");
                if (!File.Exists(savedCatPath))
                {
                    string derivedCatPath = Path.Combine(prog, @"apro_mysql.cat");

                    try
                    {
                        File.Copy(derivedCatPath, savedCatPath);
                    }
                    catch (Exception e)
                    {
                        regKey.Close();
                        throw e;
                    }
                }
            }

            // Read before the setup runs: if a DataStorage folder already existed under the common
            // application data folder, a later setup failure offers repair instead of aborting at
            // once.
            bool dataInitialized = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DataStorage"));
            Process run = null;
            // The -u pass runs first; a null start or any exit code is tolerated, and only the
            // later run is checked.
            run = Process.Start(new ProcessStartInfo
            {
                FileName = setup,
                Arguments = " -u",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (run != null)
            {
                run.WaitForExit();
            }

            string port = GetContext("p_mysql");
            // With port 3306 and apro D\apro_console this gives " -t 3306 -b \"D\apro_console\"
            // -i"; the quotes keep a path with spaces as one argument.
            string parm = " -t " + port + " -b " + "\"" + apro + "\"";
            // -r (restore) is used after an accepted downgrade or when c_clean is "1"; otherwise
            // -i.
            if (cleanRestore || GetContext("c_clean") == "1")
            {
                parm += " -r";
            }
            else
            {
                parm += " -i";
            }
            run = Process.Start(new ProcessStartInfo
            {
                FileName = setup,
                Arguments = parm,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (run == null)
            {
                regKey.Close();
                throw new InvalidOperationException("Failure to launch " + setup);
            }
            run.WaitForExit();

            // On a fresh install any nonzero exit aborts with the code in hex, e.g. 255 becomes
            // "0xff"; with existing data the user may try a repair instead.
            if (run.ExitCode != 0)
            {
                if (!dataInitialized)
                {
                    regKey.Close();
                    throw new InvalidOperationException("Failure to setup MySQL 0x" + Convert.ToString(run.ExitCode, 16));
                }
                else
                {
                    if (MessageBox.Show(
                        "Unable to install due to the possible damages to previously installed data.\nDo you want to perform database repair?\n\n" +
                            "MySQL installer error: 0x" + Convert.ToString(run.ExitCode, 16),
                        "Error",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error) == DialogResult.Yes)
                    {
                        // Repair loop of at most three attempts: each runs DBTool.exe -r in a
                        // visible window with apro as working folder, then AproDataSetup.exe
                        // --link; only the --link exit code decides success. Before the second and
                        // third attempts the user is asked to go on, and No cancels the install.
                        string dbtool = Path.Combine(apro, "DBTool.exe");
                        int retryCount = 0;

                        if (File.Exists(dbtool) == false)
                        {
                            regKey.Close();
                            throw new FileNotFoundException("DBTool required");
                        }
                        while (retryCount < 3)
                        {
                            if (retryCount != 0 && MessageBox.Show(
                                "The database is still unable to connect,\ndo you want to try again?",
                                "Error",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error) == DialogResult.No)
                            {
                                regKey.Close();
                                throw new InvalidOperationException("User cancelled");
                            }
                            run = Process.Start(new ProcessStartInfo
                            {
                                FileName = dbtool,
                                Arguments = " -r",
                                WindowStyle = ProcessWindowStyle.Normal,
                                WorkingDirectory = apro
                            });
                            if (run == null)
                            {
                                regKey.Close();
                                throw new InvalidOperationException("Failure to launch " + dbtool);
                            }
                            run.WaitForExit();
                            run = Process.Start(new ProcessStartInfo
                            {
                                FileName = setup,
                                Arguments = " --link",
                                WindowStyle = ProcessWindowStyle.Hidden
                            });
                            if (run == null)
                            {
                                regKey.Close();
                                throw new InvalidOperationException("Failure to launch " + setup);
                            }
                            run.WaitForExit();
                            if (run.ExitCode == 0)
                            {
                                break;
                            }
                            retryCount++;
                        }
                        // Reached with retryCount 3 only when all three --link runs failed; a
                        // break on success leaves it below 3.
                        if(retryCount >= 3)
                        {
                            regKey.Close();
                            throw new InvalidOperationException("Unable to connect to the database,\nthe installation process will be aborted.");
                        }
                    }
                    else
                    {
                        regKey.Close();
                        throw new InvalidOperationException("User cancelled");
                    }
                }
            }

            // Current is updated only after a successful setup or repair, so the next run compares
            // against the version actually in use.
            regKey.SetValue("Current", currentVersion as string, RegistryValueKind.String);
            regKey.Close();
        }
        /// <summary>
        /// Reads Type from the prerequisite key, defaulting to -1 when absent; Convert.ToInt32
        /// accepts a DWORD or a numeric string. 0 selects SQLite and 2 MySQL; any other value,
        /// including 1 and a missing value, removes Type and aborts so the prerequisite is
        /// installed again.
        /// </summary>
        private void Install_Storage(string apro)
        {
            string appPath = Environment.Is64BitOperatingSystem ? appPathx64 : appPathx86;
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(appPath + @"\" + appKey, true);
            if (regKey == null)
            {
                throw new InvalidDataException("Prequisite first");
            }
            int storageType = Convert.ToInt32(regKey.GetValue("Type", -1, RegistryValueOptions.None));
            switch (storageType)
            {
                case 0: //SQLite
                case 2: //MySQL
                    // Closed before dispatch because Install_Storage_MySQL opens the same key
                    // itself and owns that handle.
                    regKey.Close();
                    if (storageType == 0)
                    {
                        Install_Storage_SQLite(apro);
                    }
                    if (storageType == 2)
                    {
                        Install_Storage_MySQL(apro);
                    }
                    break;
                default:
                    try
                    {
                        regKey.DeleteValue("Type");
                    }
                    catch
                    {
                    }
                    regKey.Close();
                    throw new InvalidDataException("Invalid Prerequisite type, install again");
            }
        }
        /// <summary>
        /// Stops and removes the data service through AproDataSetup.exe -u when it exists, or by
        /// service name "DataStorage" when it does not, then deletes top-level files in config\bin
        /// except sqlite3.exe and apro_mysql.cat. Errors from single deletes are ignored, so the
        /// rest of the files are still tried.
        /// </summary>
        private void Uninstall_Storage_MySQL(string apro)
        {
            string path = null;
            string prog = null;

            path = Path.Combine(apro, "config", "AproDataSetup.exe");
            if (File.Exists(path))
            {
                Process run;

                run = Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = " -u",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (run != null)
                {
                    run.WaitForExit();
                }
            }
            else
            {
                Uninstall_Service("DataStorage");
            }

            prog = Path.Combine(Path.Combine(apro, "config"), "bin");
            if (Directory.Exists(prog))
            {
                DirectoryInfo folder = null;

                folder = new DirectoryInfo(prog);
                foreach (FileInfo file in folder.GetFiles())
                {
                    if (file.Name != "sqlite3.exe" && file.Name != "apro_mysql.cat")
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rollback and Uninstall always run the MySQL cleanup, whatever Type the install used;
        /// with SQLite it finds nothing to stop and only clears bin.
        /// </summary>
        private void Uninstall_Storage(string apro)
        {
            Uninstall_Storage_MySQL(apro);
        }
        /// <summary>
        /// Sets the service executable's ACL with icacls and then has the executable register
        /// itself. Inheritance is turned off while copying the inherited entries
        /// (/inheritancelevel:d), then /grant:r replaces any explicit grant for Authenticated Users
        /// with read and execute. ACL failures only show a warning; a missing executable or a
        /// failed launch throws.
        /// </summary>
        private void Install_AproSvc(string apro)
        {
            string path = null;
            Process inoRun = null;
            Process grtRun = null;

            path = Path.Combine(apro, "AProConsoleService.exe");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Svc: " + path);
            }
            inoRun = Process.Start(new ProcessStartInfo
            {
                FileName = "icacls",
                Arguments = " " + "\"" + path + "\"" + " " + "/inheritancelevel:d",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (inoRun != null)
            {
                inoRun.WaitForExit();
                // The grant is attempted only when disabling inheritance exited with 0.
                if (inoRun.ExitCode == 0)
                {
                    grtRun = Process.Start(new ProcessStartInfo
                    {
                        FileName = "icacls",
                        Arguments = " " + "\"" + path + "\"" + " " + "/grant:r \"Authenticated Users\":(RX)",
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    if (grtRun != null)
                    {
                        grtRun.WaitForExit();
                        if (grtRun.ExitCode != 0)
                        {
                            MessageBox.Show(string.Format("grant: {0}\nexit: {1}", path, grtRun.ExitCode), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        MessageBox.Show("grant: " + path, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(string.Format("inherit: {0}\nexit: {1}", path, inoRun.ExitCode), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                MessageBox.Show("inherit: " + path, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Runs even if the ACL steps failed; its exit code is not checked, only a failed
            // launch throws.
            Process run = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = " -aproinstall",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (run == null)
            {
                throw new InvalidOperationException("Svc: " + path);
            }
            run.WaitForExit();
        }
        /// <summary>
        /// Removes the service through the executable's -remove switch, or by the name
        /// "AProConsoleService" when the file is gone, and then kills the processes listed in
        /// apro_list.txt.
        /// </summary>
        private void Uninstall_AproSrv(string apro)
        {
            string path = null;
            string file = null;

            path = Path.Combine(apro, "AProConsoleService.exe");
            if (File.Exists(path))
            {
                Process run = null;

                run = Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = " -remove",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (run != null)
                {
                    run.WaitForExit();
                }
            }
            else
            {
                Uninstall_Service("AProConsoleService");
            }

            // apro_list.txt is read as an INI file: [PROCNAME] count=2 with proc1=A and proc2=B
            // kills all processes named A and B. Empty or missing entries are skipped, while a
            // count that is not a number makes Convert.ToInt32 throw.
            file = Path.Combine(apro, "apro_list.txt");
            if (File.Exists(file))
            {
                string count = null;
                string sec = null;

                sec = "PROCNAME";
                count = Profile_Reading(sec, "count", file);
                if (count != null && count.Length > 0)
                {
                    int times = Convert.ToInt32(count);

                    for (int index = 1; index <= times; index++)
                    {
                        string temp = null;

                        temp = Profile_Reading(sec, "proc" + index.ToString(), file);
                        if (temp != null && temp.Length > 0)
                        {
                            Terminate_Process(temp);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs only when c_launch is "1", and works from the root folder rather than apro. It
        /// waits for a TaskSchedulerServerService process, checking up to 10 times and sleeping 3
        /// seconds after each miss (about 30 seconds), then starts ExpressBrowser.exe maximized
        /// whether or not that process appeared.
        /// </summary>
        private void LaunchElectron(string root)
        {
            if (GetContext("c_launch") == "1")
            {
                int timeout = 0;
                string proc = null;
                Process[] run = null;

                proc = Path.Combine(Path.Combine(root, "AProConsole"), "ExpressBrowser.exe");
                if (!File.Exists(proc))
                {
                    throw new FileNotFoundException("Launch: " + proc);
                }
                do
                {
                    run = Process.GetProcessesByName("TaskSchedulerServerService");
                    if (run.Length == 0)
                    {
                        timeout++;
                        Thread.Sleep(3000);
                    }
                } while (run.Length == 0 && timeout < 10);
                Process.Start(new ProcessStartInfo
                {
                    FileName = proc,
                    WindowStyle = ProcessWindowStyle.Maximized
                });
            }
        }
        /// <summary>
        /// Closes the browser first so Rollback and Uninstall can remove files it may be using.
        /// </summary>
        private void RemoveElectron()
        {
            Terminate_Process("ExpressBrowser");
        }

        /// <summary>
        /// Deletes an HKLM subkey and all its children when it can be opened; any error is
        /// swallowed so uninstall goes on.
        /// </summary>
        private void deleteRegSubKey(string valuekey)
        {
            try
            {
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(valuekey) != null)
                {
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(valuekey);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Compares value names with ==, so the case must match exactly; a key with no values
        /// returns false.
        /// </summary>
        private bool isValueKeyExist(RegistryKey key, string valuekey)
        {
            foreach (string v in key.GetValueNames())
            {
                if (v == valuekey)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The onceupdate and timeperiod keys are kept only when aproUpdatequiet holds
        /// fullupdaterun &gt;= 1: 0 or a missing value deletes them, 1 keeps them. Any read error,
        /// such as a non-DWORD value failing the int cast, leaves deleteRegister true and they are
        /// deleted.
        /// </summary>
        private void RemoveUpdateConfig()
        {
            bool deleteRegister = true;
            string v_CheckregisterKey = @"SYSTEM\CurrentControlSet\Control\cfgAdll\aproUpdatequiet";
            string v_onceupdateKey = @"SYSTEM\CurrentControlSet\Control\cfgAdll\onceupdate";
            string v_timeperiodKey = @"SYSTEM\CurrentControlSet\Control\cfgAdll\timeperiod";
            try
            {
                RegistryKey v_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(v_CheckregisterKey);
                if (v_key != null)
                {
                    string valuekeyChkUpdate = "fullupdaterun";
                    if (isValueKeyExist(v_key, valuekeyChkUpdate))
                    {
                        int v_keyValue = (int)v_key.GetValue(valuekeyChkUpdate);
                        if (v_keyValue >= 1)
                        {
                            deleteRegister = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            if (deleteRegister == true)
            {
                deleteRegSubKey(v_onceupdateKey);
                deleteRegSubKey(v_timeperiodKey);
            }
        }
        /// <summary>
        /// When c_backup is "1", copies the top-level files of apro\config, except
        /// AproDataSetup.exe, into backup\&lt;local time as yyyyMMddHHmmssffff&gt;, an 18-digit
        /// folder name. A missing config folder skips the backup without error.
        /// </summary>
        public void BackupSqlite3Config(string apro)
        {
            if (GetContext("c_backup") != "1")
            {
                return;
            }
            string sourceFolder = Path.Combine(apro, "config");
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }
            string backupFolder = Path.Combine(apro, "backup");
            string timeString = "yyyyMMddHHmmssffff";
            string timeFolder = Path.Combine(backupFolder, DateTime.Now.ToString(timeString));
            try
            {
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }
                Directory.CreateDirectory(timeFolder);
            }
            catch (Exception)
            {
                throw;
            }
            DirectoryInfo folder = null;
            folder = new DirectoryInfo(sourceFolder);
            foreach (FileInfo file in folder.GetFiles())
            {
                try
                {
                    if (file.Name != "AproDataSetup.exe")
                        file.CopyTo(Path.Combine(timeFolder, file.Name), true);
                }
                catch (Exception ex)
                {
                    // ServiceNotification shows the box on the active desktop even when no
                    // interactive window owns it. Yes stops copying and keeps the partial backup;
                    // No deletes the timestamp folder and aborts the install.
                    if (MessageBox.Show(
                        "Failed to backup database, do you want to continue installing?\n\n" + ex.Message.ToString(),
                        "Warning",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.ServiceNotification) == DialogResult.Yes)
                    {
                        break;
                    }
                    else
                    {
                        try
                        {
                            Directory.Delete(timeFolder, true);
                        }
                        catch { }
                        throw new InvalidDataException("Failed to backup,\n(" + sourceFolder + " \\ " + file.Name + ")");
                    }
                }
            }
        }
        /// <summary>
        /// Backup runs before Install_Storage because the SQLite clean step deletes config files
        /// when c_clean is "1". An exception from any step fails Install, and the host then calls
        /// Rollback.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string apro = null;

            apro = GetApro();
            BackupSqlite3Config(apro);
            Install_Profile(apro);
            Install_Drivers(apro);
            Install_Storage(apro);
        }
        /// <summary>
        /// The service is registered and the browser launched only at Commit, after every Install
        /// step has succeeded; the browser starts last so the service can come up first.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string root = null;
            string apro = null;

            apro = GetApro();
            Install_AproSvc(apro);
            root = GetRoot();
            LaunchElectron(root);
        }
        /// <summary>
        /// Same teardown order as Uninstall: processes are stopped before the service, storage
        /// files and Setup.ini they use are removed.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            string apro = null;

            apro = GetApro();
            RemoveElectron();
            Uninstall_AproSrv(apro);
            Uninstall_Storage(apro);
            Uninstall_Profile(apro);
        }
        /// <summary>
        /// Like Rollback, and also removes the update registry keys through RemoveUpdateConfig
        /// unless a full update run is flagged.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            string apro = null;

            apro = GetApro();
            RemoveElectron();
            Uninstall_AproSrv(apro);
            Uninstall_Storage(apro);
            Uninstall_Profile(apro);
            RemoveUpdateConfig();
        }
    }
}
