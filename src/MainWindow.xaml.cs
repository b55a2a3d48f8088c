/*
 * Drives a WPF installer window that downloads a setup program over FTP and then runs a chain of
 * optional installers, marking each step on screen as waiting, in progress or done. The start
 * button hides itself and hands off to a BackgroundWorker, which writes the setup file into the
 * working directory and reports progress. When the worker finishes, its completion handler either
 * resets the window or starts the async chain in SecondInstaller. That chain runs the setup, then
 * asks about each optional package in a fixed order. Most installer helpers poll the uninstall
 * registry or a folder size once a second until the install shows up or the process exits.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Threading;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using System.IO;
using System.Diagnostics;

namespace InstallerGARSATECBeta
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once per process from the current user's Shell Folders key; GetValue falls back to
        /// the empty string when the named value is absent, which makes every path built from it
        /// relative.
        /// </summary>
        private static readonly string downloadDirectory = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", string.Empty).ToString();
        /// <summary>
        /// The three labels share one dotted leader so the status column lines up; only the
        /// trailing text (waiting, in progress, check mark) changes.
        /// </summary>
        string status_wait = ". . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . В ожидании";
        string status_proc = ". . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . В процессе";
        string status_comp = ". . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . ✅";
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Puts every step label, the progress bar and both buttons into their starting state
        /// before any work runs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            text_2_status.Text = status_wait;
            text_3_status.Text = status_wait;
            text_4_status.Text = status_wait;
            text_5_status.Text = status_wait;
            text_6_status.Text = status_wait;
            progress.Value = 0;
            text_progress.Text = "0%";
            butt_complete.Visibility = Visibility.Hidden;
            butt_start.Visibility = Visibility.Visible;
        }

        private void butt_start_Click(object sender, RoutedEventArgs e)
        {
            butt_start.Visibility = Visibility.Hidden;
            FirstInstaller();
        }

        /// <summary>
        /// The folder-size check lets the finish button close the window once the report package
        /// folder is large enough, and otherwise retries that package's install instead of closing.
        /// </summary>
        private async void butt_complete_Click(object sender, RoutedEventArgs e)
        {
            string frnfolder = @"C:\Program Files (x86)\FastReports\FastReport.Net Trial";
            if (CalculateFolderSize(frnfolder) > 139999999) this.Close();
            else await FRNDemoInstaller();
        }

        private void FirstInstaller()
        {
            SetupDownloader();
        }

        /// <summary>
        /// async void lets the worker's completion handler start this chain without awaiting it.
        /// Each step sets the finished label to done and the next label to in progress, so
        /// answering No still advances the display.
        /// </summary>
        private async void SecondInstaller()
        {
            text_3_status.Text = status_proc;
            await SetupInstaller();
            MessageBoxResult resultnetrun = MessageBox.Show("Вы хотите установить .Net?", ".Net установка", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultnetrun == MessageBoxResult.Yes)
            {
                // Not awaited: the runtime installer is only launched, so the next prompt can
                // appear while it is still running.
                NetRuntimeInstaller();
            }
            text_3_status.Text = status_comp;
            text_4_status.Text = status_proc;

            MessageBoxResult resultfrnrun = MessageBox.Show("Вы хотите установить FRNet", "FRNet установка", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultfrnrun == MessageBoxResult.Yes)
            {
                await FRNDemoInstaller();
            }
            text_4_status.Text = status_comp;
            text_5_status.Text = status_proc;

            MessageBoxResult resultanyrun = MessageBox.Show("Вы хотите установить Anydesk", "Anydesk установка", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultanyrun == MessageBoxResult.Yes)
            {
                await AnydeskInstaller();
            }
            text_5_status.Text = status_comp;
            text_6_status.Text = status_proc;

            MessageBoxResult resultdriverrun = MessageBox.Show("Вы хотите установить Printer", "Printer установка", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultdriverrun == MessageBoxResult.Yes)
            {
                await PrinterDriverInstaller();
            }
            text_6_status.Text = status_comp;

            // The finish button becomes visible only after the last prompt has been answered.
            butt_complete.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Skips everything when an uninstall entry with this exact display name exists. Otherwise
        /// it opens the download page through the shell and blocks the calling thread, checking
        /// every five seconds until the file appears in downloadDirectory, then runs it and waits
        /// for it to exit.
        /// </summary>
        private void ArchiveProcess()
        {
            string downloadURLWinrar = @"https://www.win-rar.com/postdownload.html?&L=4&Version=32bit";
            string filenameWinrar = "winrar-x32-611ru.exe";
            if (CheckApplicationsInstalled("WinRAR 6.11 (32-разрядная)")) return;
            if (!new FileInfo(downloadDirectory + "\\" + filenameWinrar).Exists)
            {
                try
                {
                    System.Diagnostics.Process.Start(downloadURLWinrar);
                    while (!new FileInfo(downloadDirectory + "\\" + filenameWinrar).Exists)
                    {
                        Task.Delay(5000).Wait();
                    } // wait download
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Archiver can not be downloaded\n" + ex);
                }
            }

            // Reached even when the download branch failed and showed its error, in which case
            // Start throws and the second message box is shown.
            var processArchiver = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(downloadDirectory + "\\" + filenameWinrar) };
            try
            {
                processArchiver.Start();
                processArchiver.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Archiver cant install\n" + ex);
            }
        }

        /// <summary>
        /// The worker is built on the UI thread, so its ProgressChanged and RunWorkerCompleted
        /// handlers run back on that thread and can touch the controls.
        /// </summary>
        private void SetupDownloader()
        {
            text_2_status.Text = status_proc;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync(10000);
        }

        /// <summary>
        /// Asks the server for a detailed listing of the file and takes the 22nd space-separated
        /// token as its size. The position depends on the server's column layout and padding. Parse
        /// or index errors propagate to worker_DoWork's catch.
        /// </summary>
        private long FtpGetFileSize(string downloadURL, string user, string password)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(downloadURL);
            request.Credentials = new NetworkCredential(user, password);
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

            FtpWebResponse response = (FtpWebResponse)request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            string line = reader.ReadToEnd();
            String[] tokens = line.Split(' ');
            reader.Close();
            responseStream.Close();
            response.Close();

            return Int64.Parse(tokens[21]);
        }

        /// <summary>
        /// Skips the run when the setup is already registered. Otherwise it polls the registry
        /// every second while the UI stays responsive.
        /// </summary>
        private async Task SetupInstaller()
        {
            var processInstall = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo("GarsatecSetup.exe") };
            if (CheckApplicationsInstalled("GARSATECBeta")) return;
            try
            {
                processInstall.Start();
                while (!CheckApplicationsInstalled("GARSATECBeta"))
                {
                    if (processInstall.HasExited)
                    {
                        // Calling Start again on the same Process object relaunches the same
                        // executable. Declining leaves the loop with the setup still unregistered.
                        if (MessageBox.Show("Начать установку компонента заново? (Setup Installer)", "Установка компонентов", MessageBoxButton.YesNo) == MessageBoxResult.Yes) processInstall.Start();
                        else break;
                    }
                    await Task.Delay(1000);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Setup cant install\n" + ex);
            }
        }

        /// <summary>
        /// Done when the target folder already holds more than the first threshold. Otherwise it
        /// waits until the installer exits or the folder grows past a slightly higher limit,
        /// whichever comes first.
        /// </summary>
        private async Task FRNDemoInstaller()
        {
            string path = @"C:\Program Files (x86)\GARSATECBeta\Packeges\FRNetDemo.msi";
            string frnfolder = @"C:\Program Files (x86)\FastReports\FastReport.Net Trial";
            if (CalculateFolderSize(frnfolder) > 139999999) return;
            var processFRnDemo = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(path) };
            try
            {
                processFRnDemo.Start();
                while (!processFRnDemo.HasExited && CalculateFolderSize(frnfolder) <= 140198481) await Task.Delay(1000);
            }
            catch (Exception ex) { MessageBox.Show("FRNet cant install\n" + ex); }
        }

        /// <summary>
        /// Returns at once when the package is already registered, and stops waiting when either
        /// the process exits or the registry entry appears.
        /// </summary>
        private async Task AnydeskInstaller()
        {
            if (CheckApplicationsInstalled("AnyDesk")) return;
            string path = @"C:\Program Files (x86)\GARSATECBeta\Packeges\AnyDesk.exe";
            var processAnydesk = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(path) };
            try
            {
                processAnydesk.Start();
                while (!processAnydesk.HasExited && !CheckApplicationsInstalled("AnyDesk")) await Task.Delay(1000);
            }
            catch (Exception ex) { MessageBox.Show("Anydesk cant install\n" + ex); }
        }

        /// <summary>
        /// Unlike the other helpers, it keeps offering to relaunch the driver setup until its
        /// registry entry appears or the user says No. Once the entry appears, it still waits for
        /// the setup to exit, on a pool thread, so the window is not blocked.
        /// </summary>
        private async Task PrinterDriverInstaller()
        {
            string path = @"C:\Program Files (x86)\GARSATECBeta\Packeges\XPrinter Driver Setup V7.77.exe";
            var processDriver = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(path) };
            try
            {
                processDriver.Start();
                while (!CheckApplicationsInstalled("XPrinter Driver V7.77 version 7.77"))
                {
                    if (processDriver.HasExited)
                    {
                        if (MessageBox.Show("Начать установку компонента заново? Driver", "Установка компонентов", MessageBoxButton.YesNo) == MessageBoxResult.Yes) processDriver.Start();
                        else return;
                    }
                    await Task.Delay(1000);
                }
                await Task.Run(() => processDriver.WaitForExit());
            }
            catch (Exception ex) { MessageBox.Show("Printer cant install\n" + ex); }
        }

        /// <summary>
        /// Checks the uninstall list for the runtime's display name, then only launches the bundled
        /// installer without waiting for it.
        /// </summary>
        private void NetRuntimeInstaller()
        {
            if (CheckApplicationsInstalled("windowsdesktop-runtime-6.0.21-win-x64")) return;
            string path = @"C:\Program Files (x86)\GARSATECBeta\Packeges\windowsdesktop-runtime-6.0.21-win-x64.exe";
            var processNET = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo(path) };
            try
            {
                processNET.Start();
            }
            catch (Exception ex) { MessageBox.Show(".Net cant install\n" + ex); }
        }

        /// <summary>
        /// Sums file lengths recursively as a float, so very large totals are rounded. A missing
        /// folder yields 0. An access error ends the walk and returns whatever was summed before
        /// it.
        /// </summary>
        private float CalculateFolderSize(string folder)
        {
            float folderSize = 0.0f;
            try
            {

                //Checks if the path is valid or not
                if (!Directory.Exists(folder))
                    return folderSize;
                else
                {
                    try
                    {
                        foreach (string file in Directory.GetFiles(folder))
                        {
                            // Files can disappear between listing and reading; skipping them
                            // avoids a FileInfo length error.
                            if (File.Exists(file))
                            {
                                FileInfo finfo = new FileInfo(file);
                                folderSize += finfo.Length;
                            }
                        }

                        foreach (string dir in Directory.GetDirectories(folder))
                            folderSize += CalculateFolderSize(dir);
                    }
                    catch (NotSupportedException e)
                    {
                        Console.WriteLine("Unable to calculate folder size: {0}", e.Message);
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Unable to calculate folder size: {0}", e.Message);
            }
            return folderSize;
        }

        /// <summary>
        /// Matches the display name exactly and case-sensitively against the subkeys under HKLM's
        /// Uninstall key. The first match returns true; subkeys without a DisplayName are skipped.
        /// </summary>
        private bool CheckApplicationsInstalled(String name)
        {
            var displayName = "";
            var uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                    using (var subKey = key.OpenSubKey(subKeyName))
                    {
                        displayName = subKey.GetValue("DisplayName") == null ? null : subKey.GetValue("DisplayName").ToString();
                        if (displayName != null)
                            if (displayName == name) return (true);
                    }
            }
            return (false);
        }

        /// <summary>
        /// Extracts the archive from downloadDirectory into a fixed Program Files folder,
        /// overwriting existing files.
        /// </summary>
        private void Anarchive()
        {
            string zipPath = downloadDirectory + "\\GARSATECDemo.zip";
            string extractPath = @"C:\Program Files (x86)\Your Product";

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string completeFileName = Path.Combine(extractPath, entry.FullName);

                    // Entries whose Name is empty are folder entries (FullName ends in a slash),
                    // so they only create the directory.
                    if (entry.Name == "")
                    {
                        Directory.CreateDirectory(completeFileName);
                        continue;
                    }

                    entry.ExtractToFile(completeFileName, true);
                }
            }
        }
        /// <summary>
        /// Runs on the UI thread. Example: 50 reported gives a bar at 50 and the text "50%".
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progress.Value = e.ProgressPercentage;
            text_progress.Text = e.ProgressPercentage.ToString() + "%";
        }

        /// <summary>
        /// Exits at once when the file is already in the working directory. The completion handler
        /// then sees no cancellation and moves on to the installs.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string downloadURL = "ftp://ftp_user@203.0.113.10/packages/setup/Beta/GarsatecSetup.exe";
            string user = "ftp_user";
            string password = "<FTP_PASSWORD>";
            string filenameGarsatec = "GarsatecSetup";
            if (new FileInfo(filenameGarsatec + ".exe").Exists) return;
            try
            {

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(downloadURL);
                request.Credentials = new NetworkCredential(user, password);
                // Active mode makes the server open the data connection back to this machine.
                request.UsePassive = false;
                int bufferSize = 64;
                long fileDownloaded = 0;
                // The size comes from a separate listing request before the download starts; it is
                // the divisor for every progress report.
                long fileSize = FtpGetFileSize(downloadURL, user, password);
                request.Method = WebRequestMethods.Ftp.DownloadFile;

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream resStream = response.GetResponseStream())
                using (FileStream fs = File.Create(filenameGarsatec + ".exe"))
                {
                    byte[] resBuffer = new byte[bufferSize];
                    int readCount = resStream.Read(resBuffer, 0, resBuffer.Length);
                    while (readCount > 0)
                    {
                        fs.Write(resBuffer, 0, readCount);
                        // Percent uses long arithmetic. Example: 640 of 1000 bytes gives
                        // 640*100/1000 = 64. A size of 0 throws DivideByZeroException, which lands
                        // in the catch.
                        fileDownloaded += readCount;
                        (sender as BackgroundWorker).ReportProgress((int)(fileDownloaded * 100 / fileSize));
                        readCount = resStream.Read(resBuffer, 0, resBuffer.Length);
                    }
                    fs.Close();
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // Deleting the partial file keeps the existence check in this method from treating
                // a broken download as complete next time.
                MessageBox.Show("Setup can not be downloaded\n" + ex);
                File.Delete(filenameGarsatec + ".exe");
                // Setting Cancel is what RunWorkerCompleted reads as e.Cancelled to reset the
                // window.
                e.Cancel = true;

            }
        }
        /// <summary>
        /// On cancellation it restores the waiting label and start button so the user can retry.
        /// Otherwise it marks the download done and starts the install chain.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                text_2_status.Text = status_wait;
                butt_start.Visibility = Visibility.Visible;
                return;
            }
            text_2_status.Text = status_comp;
            SecondInstaller();
        }

        /// <summary>
        /// On close, it launches the first Desktop file whose name contains the product name. The
        /// close itself is never cancelled.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string userPathDesktop = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Desktop", null).ToString();
            var target = "";
            DirectoryInfo dirInfo = new DirectoryInfo(userPathDesktop);
            foreach (FileInfo f in dirInfo.GetFiles())
            {
                if (f.Name.Contains("GARSATECBeta"))
                {
                    target = f.FullName;
                    break;
                }
            }
            // When no file matched, the target stays empty, Start throws, and the empty catch lets
            // the window close quietly.
            var process = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo { FileName = target } };
            try
            {
                process.Start();
            }
            catch { }
        }
    }
}
