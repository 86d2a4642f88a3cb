/*
 * Provides the window that picks a UI language from the current culture, lists backup files found
 * in a chosen folder, and runs database maintenance operations by launching the setup tool with
 * arguments for each operation. Choosing an item in the function combo box validates its input,
 * asks for confirmation, hides the controls and starts a BackgroundWorker whose DoWork handler
 * runs the tool and waits for it to exit. Every handler except backup passes the tool's exit code
 * and output to ShowResult, which on success restarts or starts the console service. When the
 * worker completes, the controls come back, the combo box is reset and the backup list is
 * rescanned.
 */
using System;
using System.Runtime.InteropServices;

using System.ComponentModel;
using System.Windows;

using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Controls;

namespace DBTool
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Subkeys under HKEY_LOCAL_MACHINE used by WriteToDBToolRegistry; the one through
        /// WOW6432Node is chosen whenever the operating system is 64-bit, the other only on a
        /// 32-bit system.
        /// </summary>
        static string appPathx64 = "SOFTWARE\\WOW6432Node\\975B70D5-6C1A-445C-8F77-30850E30E0BF";
        static string appPathx86 = "SOFTWARE\\975B70D5-6C1A-445C-8F77-30850E30E0BF";
        /// <summary>
        /// The setup tool in the config folder beside this program, whatever the working directory.
        /// </summary>
        static string setupTool = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "AproDataSetup.exe");

        /// <summary>
        /// Trailing block of a backup file, mapped byte for byte: with sequential layout and Pack =
        /// 1, declaration order is byte order, so reordering, adding or resizing a field changes
        /// which file byte each one reads. The marker bytes and the time fields are stored out of
        /// their natural order and must stay declared that way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
        private struct AcceBackupHeader
        {
            /// <summary>
            /// Together with Briveria0 and Briveria1, these four bytes are compared with fixed
            /// values in Updated_ListView to decide whether a file is listed at all.
            /// </summary>
            public byte Acce3;
            public byte Acce0;
            public byte Briveria1;
            public byte Acce1;
            public byte Briveria0;
            public byte Acce2;
            /// <summary>
            /// ByValArray with SizeConst 8 makes the marshaler copy eight inline bytes into a new
            /// managed array when the block is converted.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] GuidH;
            public byte MySQLMajor;
            public byte MySQLMinor;
            public byte MySQLBuild;
            public byte MySQLPrivate;
            /// <summary>
            /// Time fields follow the C struct tm convention, as Updated_ListView decodes them:
            /// Year counts from 1900 and Month starts at 0.
            /// </summary>
            public byte Second;
            public byte Day;
            public byte Hour;
            public byte Year;
            public byte Minute;
            public byte Month;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] GuidL;
            public byte AproMajor;
            public byte AproMinor;
            public byte AproBuild;
            public byte AproPrivate;
            public byte CheckSum;
        }

        /// <summary>
        /// Swaps the string table by replacing slot 1 of the application's merged dictionaries, so
        /// the application resources must already hold at least two merged dictionaries or the
        /// indexer throws. Code that reads Application.Current.Resources afterwards, as every
        /// message box here does, gets the new strings.
        /// </summary>
        private void LoadLanguageFile(string languagefileName)
        {
            Application.Current.Resources.MergedDictionaries[1] = new ResourceDictionary()
            {
                Source = new Uri(languagefileName, UriKind.RelativeOrAbsolute)
            };
        }

        /// <summary>
        /// Takes the startup arguments so that the command line decides which operation items are
        /// made visible.
        /// </summary>
        public MainWindow(StartupEventArgs e)
        {

            // Matches the exact culture name; any culture not listed, including neutral names such
            // as "de" or other regions such as "en-GB", falls to the English table. Several
            // regional names share one table, so zh-HK, for example, loads the zh-cn file.
            switch (System.Globalization.CultureInfo.CurrentCulture.Name)
            {
                case "zh-TW" : LoadLanguageFile("Cultures/StringResource_zh-tw.xaml");break;
                case "zh-CHT" : LoadLanguageFile("Cultures/StringResource_zh-tw.xaml");break;
                case "zh-CN" : LoadLanguageFile("Cultures/StringResource_zh-cn.xaml");break;
                case "zh-HK" : LoadLanguageFile("Cultures/StringResource_zh-cn.xaml");break;
                case "zh-MO" : LoadLanguageFile("Cultures/StringResource_zh-cn.xaml");break;
                case "zh-SG" : LoadLanguageFile("Cultures/StringResource_zh-cn.xaml");break;
                case "zh-CHS" : LoadLanguageFile("Cultures/StringResource_zh-cn.xaml");break;
                case "de-AT" : LoadLanguageFile("Cultures/StringResource_de-de.xaml");break;
                case "de-DE" : LoadLanguageFile("Cultures/StringResource_de-de.xaml");break;
                case "de-LI" : LoadLanguageFile("Cultures/StringResource_de-de.xaml");break;
                case "de-LU" : LoadLanguageFile("Cultures/StringResource_de-de.xaml");break;
                case "de-CH" : LoadLanguageFile("Cultures/StringResource_de-de.xaml");break;
                case "es-AR" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-BO" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-CL" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-CO" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-CR" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-DO" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-EC" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-SV" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-GT" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-HN" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-MX" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-NI" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-PA" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-PY" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-PE" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-PR" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-ES" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-UY" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "es-VE" : LoadLanguageFile("Cultures/StringResource_es-es.xaml");break;
                case "fr-BE" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "fr-CA" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "fr-FR" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "fr-LU" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "fr-MC" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "fr-CH" : LoadLanguageFile("Cultures/StringResource_fr-fr.xaml");break;
                case "ja-JP" : LoadLanguageFile("Cultures/StringResource_ja-jp.xaml");break;
                case "ko-KR" : LoadLanguageFile("Cultures/StringResource_ko-kr.xaml");break;
                case "ru-RU" : LoadLanguageFile("Cultures/StringResource_ru-ru.xaml");break;
                default : LoadLanguageFile("Cultures/StringResource_en-us.xaml");break;

            }

            // Runs after the language load so resource lookups made while the XAML is built
            // already see the chosen table.
            InitializeComponent();
            // Visibility is only ever set to Visible here: "-d" reveals all seven operations, "-r"
            // only Recovery, Restore and Rescure, any other first argument reveals none, and no
            // arguments reveal BackUp plus those three. Arguments after the first are ignored.
            if(e.Args.Length!=0)
            {
                if(e.Args[0]== "-d")
                {
                    BackUp.Visibility = Visibility.Visible;
                    CleanUp.Visibility = Visibility.Visible;
                    Install.Visibility = Visibility.Visible;
                    Recovery.Visibility = Visibility.Visible;
                    Restore.Visibility = Visibility.Visible;
                    Rescure.Visibility = Visibility.Visible;
                    UnInstall.Visibility = Visibility.Visible;
                    
                }
                else if(e.Args[0]== "-r")
                {
                    Recovery.Visibility = Visibility.Visible;
                    Restore.Visibility = Visibility.Visible;
                    Rescure.Visibility = Visibility.Visible;
                }
            }
            else
            {
                BackUp.Visibility = Visibility.Visible;
                Recovery.Visibility = Visibility.Visible;
                Restore.Visibility = Visibility.Visible;
                Rescure.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies a raw byte block into a struct through the marshaler, which follows the struct's
        /// marshal layout rather than its managed one. The array must hold at least
        /// Marshal.SizeOf(T) bytes.
        /// </summary>
        private T ByteArrayToStructure<T>(byte[] bytes)
      where T : struct
        {
            // Pinning keeps the garbage collector from moving the array while PtrToStructure reads
            // from its address.
            GCHandle handle =
              GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(
                  handle.AddrOfPinnedObject(),
                  typeof(T));
            }
            finally
            {
                // Freed in finally so the pin is released even when marshaling throws; a pinned
                // handle left open would hold the array in place.
                handle.Free();
            }
        }

        /// <summary>
        /// Rebuilds the backup list from the folder in Folder_Path: each file whose path contains
        /// ".bkp" and whose trailing block carries the expected marker bytes becomes one FileData
        /// row.
        /// </summary>
        private void Updated_ListView()
        {
            if(!string.IsNullOrEmpty(Folder_Path.Text))
            {
                // Only the top level of the folder is scanned, and each returned name starts with
                // the folder text, so it can be used directly as FileData.Path.
                string[] strList = System.IO.Directory.GetFiles(Folder_Path.Text);
                System.Collections.Generic.List<FileData> newLst = new System.Collections.Generic.List<FileData>();
                
                foreach (string name in strList)
                {
                    if(name.Contains(".bkp"))
                    {
                        // The block size comes from the marshaler, so it always matches what
                        // ByteArrayToStructure copies.
                        int size = Marshal.SizeOf(typeof(AcceBackupHeader));
                        Byte[] bytes = new Byte[size];
                        using (var fileStream = System.IO.File.OpenRead(name))
                        {
                            // Files no longer than the block are skipped, so a listed file holds
                            // at least one byte before its trailing block.
                            if(fileStream.Length>size)
                            {
                                // The header sits at the end of the file; seeking -size from the
                                // end lands on its first byte.
                                fileStream.Seek(-size, System.IO.SeekOrigin.End);
                                fileStream.Read(bytes, 0, size);
                                AcceBackupHeader headerData = ByteArrayToStructure<AcceBackupHeader>(bytes);
                                // All six marker bytes must match; a file that fails is left out
                                // of the list without any message.
                                if(headerData.Acce0==65 && headerData.Acce1==112 && headerData.Acce2==114 && headerData.Acce3==111
                                && headerData.Briveria0==67 && headerData.Briveria1==16)
                                {
                                    // Year is 1900 plus the byte, so it ranges from 1900 to 2155,
                                    // and Month adds 1 to the zero-based byte, so 0 shows as "01".
                                    // Hour 9, Minute 5 and Second 7 give Number "090507". Name
                                    // keeps the text after the last backslash; with no backslash
                                    // LastIndexOf gives -1 and the whole path is kept.
                                    newLst.Add(new FileData
                                    {
                                        Year = string.Format("{0:0000}", 1900 + headerData.Year),
                                        Month = string.Format("{0:00}", 1 + headerData.Month),
                                        Day = string.Format("{0:00}", headerData.Day),
                                        Number = string.Format("{0:00}{1:00}{2:00}", headerData.Hour, headerData.Minute, headerData.Second),
                                        Path = name,
                                        Apro = string.Format("{0}.{1}.{2}.{3}",headerData.AproMajor, headerData.AproMinor, headerData.AproBuild, headerData.AproPrivate),
                                        MySQL = string.Format("{0}.{1}.{2}.{3}",headerData.MySQLMajor, headerData.MySQLMinor, headerData.MySQLBuild, headerData.MySQLPrivate),
                                        Name = name.Substring(name.LastIndexOf("\\")+1)
                                    });
                                }
                                
                            }
                            
                        }
                    }
                }
                // Assigning a new list replaces every previous row; when the folder text is empty
                // ItemsSource is not touched and the old rows stay.
                listView.ItemsSource = newLst;
            }
        }

        /// <summary>
        /// Undoes HideUI once a worker has finished.
        /// </summary>
        private void ShowUI()
        {
            LoadingCircle.Visibility = Visibility.Hidden;
            Folder_Path.IsEnabled = true;
            Port.IsEnabled = true;
            listView.IsEnabled = true;
            Button_Select.IsEnabled = true;
            ComboBox_Function.IsEnabled = true;
            // Returning to the first item lets the same operation be chosen again, because
            // SelectionChanged fires only on a change; when the index was not already 0, this
            // assignment raises ComboBox_Function_SelectionChanged once more.
            ComboBox_Function.SelectedIndex = 0;
        }
        /// <summary>
        /// Shows the loading indicator and disables the inputs so no second operation can be picked
        /// while a worker runs.
        /// </summary>
        private void HideUI()
        {
            LoadingCircle.Visibility = Visibility.Visible;
            Folder_Path.IsEnabled = false;
            Port.IsEnabled = false;
            listView.IsEnabled = false;
            Button_Select.IsEnabled = false;
            ComboBox_Function.IsEnabled = false;
        }

        /// <summary>
        /// Reports a finished tool run and is called from the DoWork handlers, so it runs on the
        /// worker thread. Exit code 0 counts as success: after a restart warning, a running console
        /// service is stopped and started again, and a stopped one is just started. Any other code
        /// is shown together with stderr and stdout.
        /// </summary>
        private void ShowResult(int exitCode, string stdMsg, string errorMsg)
        {
            if (exitCode == 0)
            {
                // The controller is created before the warning box, but its Status is first read
                // only after the user closes that box.
                System.ServiceProcess.ServiceController sc = new ServiceController("AProConsoleService");
                string restartMsg = (string)Application.Current.Resources["RestartConsoleMsg"];
                MessageBox.Show(restartMsg, (string)Application.Current.Resources["Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    // The flag is set before the stop and cleared after the catch, so it reads 1
                    // for the whole restart, whether the restart succeeds or fails.
                    WriteToDBToolRegistry(1);
                    try
                    {
                        sc.Stop();
                        // Each WaitForStatus blocks this worker thread until the service reaches
                        // that state, so Start is issued only once the stop has completed.
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.MaxValue);
                        sc.Start();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.MaxValue);
                        MessageBox.Show((string)Application.Current.Resources["Success"], (string)Application.Current.Resources["Message"], MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        // A failed restart is reported here and does not skip resetting the flag
                        // to 0.
                        MessageBox.Show((string)Application.Current.Resources["Error"] + ex.Message.ToString(), (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    WriteToDBToolRegistry(0);
                }
                else
                {
                    // Not inside a try: if starting fails, the exception leaves the DoWork handler
                    // and Worker_RunWorker_Completed shows it through e.Error.
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.MaxValue);
                    MessageBox.Show((string)Application.Current.Resources["Success"], (string)Application.Current.Resources["Message"], MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            else
            {
                // Example: exit code 2, errorMsg "bad" and an empty stdMsg give "Exit code: 2  bad
                // "; each non-empty stream adds its own leading space.
                MessageBox.Show("Exit code: " + exitCode.ToString() + " " + (!String.IsNullOrEmpty(errorMsg) ? " " + errorMsg : "") + " " + (!String.IsNullOrEmpty(stdMsg) ? " " + stdMsg : ""), (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stores value as the dbtool entry of the subkey chosen by operating system bitness; an
        /// int is written as a DWORD. CreateSubKey opens the key or creates it, and writing under
        /// HKEY_LOCAL_MACHINE needs administrative rights, otherwise it throws.
        /// </summary>
        public void WriteToDBToolRegistry(int value)
        {
            string appPath = appPathx64;
            if (!Environment.Is64BitOperatingSystem)
            {
                appPath = appPathx86;
            }

            Microsoft.Win32.RegistryKey registryForAppState = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(appPath);
            registryForAppState.SetValue("dbtool", value);
            registryForAppState.Close();
        }

        /// <summary>
        /// Lets the user pick the backup folder and rescans it at once; cancelling leaves both the
        /// path and the list unchanged.
        /// </summary>
        private void Button_BackUp_Select(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Folder_Path.Text = dialog.SelectedPath;
                    Updated_ListView(); 
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread with Folder_Path's text as e.Argument, which follows --file on
        /// the tool's command line.
        /// </summary>
        private void Worker_DoWork_Backup(object sender, DoWorkEventArgs e)
        {
            // The tool is found beside this executable, whatever the working directory. The folder
            // path is quoted so spaces survive. BackUp shows its own result and does not restart
            // the console service.
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "--backup --file \"" + e.Argument.ToString() + "\"", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            // Both pipes are read while the tool runs, so a full pipe cannot stop it.
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            // ExitCode can be read only after the process has exited, so the wait comes before it.
            proc.WaitForExit();
            // Result blocks until the stderr read has reached the end of the stream.
            var errorMsg = errorRead.Result;
            if (proc.ExitCode == 0)
            {
                MessageBox.Show((string)Application.Current.Resources["Success"], (string)Application.Current.Resources["Message"], MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Exit code: " + proc.ExitCode.ToString() + " " + (!String.IsNullOrEmpty(errorMsg) ? " " + errorMsg : "") + " " + (!String.IsNullOrEmpty(stdMsg) ? " " + stdMsg : ""), (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Close releases the process handle and its streams; the tool has already exited at
            // this point.
            proc.Close();
        }

        /// <summary>
        /// Runs the tool with -c and takes no input from the window; the reading and waiting follow
        /// the same order as the backup handler.
        /// </summary>
        private void Worker_DoWork_Cleanup(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "-c", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // The result, including the console service restart on success, is handled on this
            // worker thread before the worker completes.
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// e.Argument is the port already parsed by ushort.TryParse, so it is a plain number from 0
        /// to 65535 and needs no quoting after -i -t.
        /// </summary>
        private void Worker_DoWork_Install(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "-i -t " + e.Argument.ToString(), CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// e.Argument is the FileData.Path of the selected list row; it is quoted so a path with
        /// spaces stays one argument.
        /// </summary>
        private void Worker_DoWork_Recovery(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "--recovery --file \"" + e.Argument.ToString() + "\"", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// Same order as the install handler but with -r; e.Argument is the validated port.
        /// </summary>
        private void Worker_DoWork_Restore(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "-r -t " + e.Argument.ToString(), CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// Passes only --rescure to the tool.
        /// </summary>
        private void Worker_DoWork_Rescure(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "--rescure", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// e.Argument is the empty string set by the combo box handler, so the tool receives "-u "
        /// with a trailing space.
        /// </summary>
        private void Worker_DoWork_UnInstall(object sender, DoWorkEventArgs e)
        {
            var proc = Process.Start(new ProcessStartInfo { FileName = setupTool, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, Arguments = "-u " + e.Argument.ToString(), CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            var errorRead = proc.StandardError.ReadToEndAsync();
            var stdMsg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            ShowResult(proc.ExitCode, stdMsg, errorRead.Result);
            proc.Close();
        }

        /// <summary>
        /// Runs on the UI thread once DoWork returns or throws; an exception from DoWork, such as a
        /// missing setup tool or a failed service start, arrives here as e.Error. The list is
        /// rescanned afterwards so files written by the operation show up.
        /// </summary>
        private void Worker_RunWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show((string)Application.Current.Resources["Error"] + e.Error.Message, (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            ShowUI();
            Updated_ListView();
        }

        /// <summary>
        /// Starts the chosen operation. Each case checks its input and, where it asks, the user's
        /// confirmation; bad input shows an error, resets the box to its first item and returns
        /// without starting anything.
        /// </summary>
        private void ComboBox_Function_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The operation is identified by the Name of the newly selected ComboBoxItem, so item
            // names must match the case labels below.
            string str = (e.AddedItems[0] as ComboBoxItem).Name;
            if (str != null){
                Console.WriteLine(str);
                // A new worker is made for each operation, so handlers attached for earlier runs
                // never fire again.
                BackgroundWorker worker = new BackgroundWorker();
                // arg stays empty for operations that take no input, and is handed to DoWork as
                // e.Argument.
                string arg = "";
                ushort port;
                switch(str)
                {
                    case "BackUp":
                                    arg = Folder_Path.Text; 
                                    if(string.IsNullOrEmpty(arg))
                                    {
                                        MessageBox.Show((string)Application.Current.Resources["SelectFolderPath"], (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                        // Resetting the index re-enters this handler; returning at
                                        // once keeps the current call from also starting a worker.
                                        ComboBox_Function.SelectedIndex = 0;
                                        return;
                                    }
                                    worker.DoWork += Worker_DoWork_Backup; 
                                    break;
                    
                    // On No, no DoWork handler is attached, but the worker still starts below: it
                    // completes at once and the completion handler restores the UI and rescans the
                    // list. The same holds for every confirmation prompt in this switch.
                    case "CleanUp":
                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecCleanUp"] + "\n\n" + (string)Application.Current.Resources["HelpCleanUp"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_Cleanup;
                                    }
                                    break; 
                    
                    case "Install":
                                    arg = Port.Text;
                                    // TryParse rejects values outside 0 to 65535 and text with
                                    // other characters, so "70000" or "80a" both show the port
                                    // error.
                                    if(string.IsNullOrEmpty(arg) || !ushort.TryParse(arg, out port))
                                    {
                                        MessageBox.Show((string)Application.Current.Resources["SetPort"], (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                        ComboBox_Function.SelectedIndex = 0;
                                        return;
                                    }
                                    // The port is rewritten from the parsed value, so " 080"
                                    // becomes "80" before it reaches the command line.
                                    arg = port.ToString();
                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecInstall"] + "\n\n" + (string)Application.Current.Resources["HelpInstall"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_Install;
                                    }
                                    break; 
                    
                    case "Recovery":
                                    // arg is still empty if no row is selected, and the check
                                    // below turns that into an error.
                                    if(listView.SelectedItem != null)
                                    {
                                        arg = (listView.SelectedItem as FileData).Path;
                                    }
                                    
                                    if(string.IsNullOrEmpty(arg))
                                    {
                                        MessageBox.Show((string)Application.Current.Resources["SelectFolderAndFile"], (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                        ComboBox_Function.SelectedIndex = 0;
                                        return;
                                    }
                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecRecovery"] + "\n\n" + (string)Application.Current.Resources["HelpRecovery"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_Recovery;
                                    }
                                    break; 
                    
                    // Validated like Install; the parsed port goes to the restore handler.
                    case "Restore":
                                    arg = Port.Text;
                                    if(string.IsNullOrEmpty(arg) || !ushort.TryParse(arg, out port))
                                    {
                                        MessageBox.Show((string)Application.Current.Resources["SetPort"], (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                        ComboBox_Function.SelectedIndex = 0;
                                        return;
                                    }
                                    arg = port.ToString();

                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecRestore"] + "\n\n" + (string)Application.Current.Resources["HelpRestore"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_Restore;
                                    }
                                    break; 
                    
                    // Requires a non-empty port box before asking for confirmation.
                    case "Rescure":
                                    arg = Port.Text;
                                    if(string.IsNullOrEmpty(arg))
                                    {
                                        MessageBox.Show((string)Application.Current.Resources["SetPort"], (string)Application.Current.Resources["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                        ComboBox_Function.SelectedIndex = 0;
                                        return;
                                    }
                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecRescure"] + "\n\n" + (string)Application.Current.Resources["HelpRescure"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_Rescure;
                                    }
                                    break; 
                    
                    // Needs no input, so arg stays empty.
                    case "UnInstall":
                                    if (System.Windows.Forms.MessageBox.Show((string)Application.Current.Resources["ExecUnInstall"] + "\n\n" + (string)Application.Current.Resources["HelpUnInstall"], (string)Application.Current.Resources["Message"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        worker.DoWork += Worker_DoWork_UnInstall;
                                    }
                                    break; 
                    
                    // Any other item name returns without hiding the UI or starting a worker.
                    default:
                                    return;  
                }
                
                // The UI is disabled before the worker starts and is enabled again only by
                // Worker_RunWorker_Completed.
                HideUI();
                worker.WorkerReportsProgress = true;
                // Attached before RunWorkerAsync so the completion event cannot be raised before a
                // handler is in place.
                worker.RunWorkerCompleted += Worker_RunWorker_Completed;
                // Returns at once; DoWork runs on a thread-pool thread with arg as e.Argument.
                worker.RunWorkerAsync(arg);
            }
        }
    }
}
