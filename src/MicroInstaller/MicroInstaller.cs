/*
 * Runs either an install or an uninstall of the game manager, depending on the command line. With
 * no recognised argument, it sets up logging and looks up an existing install in the registry. If
 * one is found, it backs up that install's PNG files and installed-apps list to TEMP and runs the
 * old uninstaller. It then makes sure the setup folder exists and hands control to the installer
 * UI. The argument "uninstall" copies the installed executable, its config and two native DLLs to
 * TEMP and relaunches that copy with "-u", so the process doing the deleting runs from outside the
 * folder it deletes. "-u" stops related processes, removes shortcuts, the install folder and
 * registry keys, then exits.
 */
using System;
using System.Net;
using System.Data;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace BrilaLix.renviNo.MicroInstaller
{
    internal class MicroInstaller : Form
    {
        /// <summary>
        /// These paths are built once from the machine-wide application data folder, so install and
        /// uninstall work on the same folders.
        /// </summary>
        private static String sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static String sSetupDir = Path.Combine(sProgramData, "BrilaLixSetup");
        private static String sInstallDir = Path.Combine(sProgramData, "BrilaLixGameManager");
        /// <summary>
        /// Filled in Main from Oem before either uninstall branch runs;
        /// DeleteShortCutIconsOnUninstall strips ".lnk" from it to get the shortcut name.
        /// </summary>
        private static String sShortcutName = string.Empty;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Logging and the crash handlers are set up first, so a failure in any later step is
            // logged and reported.
            Init();
            ServicePointManager.DefaultConnectionLimit = 10;
            // The handler is added to the global callback, so every HTTPS request in this process
            // accepts a server only when no policy errors were reported.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            sShortcutName = Oem.Instance.DesktopShortcutFileName;
            // An argument matches only when it is the sole argument and is equal after trimming,
            // compared case-sensitively. "Uninstall" or any extra argument falls through to the
            // install path.
            if(args.Length == 1 && String.Compare(args[0].Trim(), "uninstall") == 0)
            {
                PrepareUninstall();
                return 0;
            }

            if (args.Length == 1 && String.Compare(args[0].Trim(), "-u") == 0)
            {
                // Environment.Exit ends the process with PerformUninstall's result, so the install
                // steps below never run.
                Environment.Exit(PerformUninstall());
            }

            // A key at GMBasePath marks an earlier install, and its InstallDir value points to the
            // folder to back up and remove first.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.GMBasePath);
            if (key != null) {
                string gmInstallDir = (string)key.GetValue("InstallDir");
                key.Close();
                if (gmInstallDir != "") {
                    // A failed upgrade step is only logged, and installation still continues.
                    try {
                        PreserveAndRemoveOldGM(gmInstallDir);
                    } catch(Exception e) {
                        Logger.Error("Exception when preparing for upgrade");
                        Logger.Error(e.ToString());
                    }
                }
            }

            if(!Directory.Exists(sSetupDir)) {
                Directory.CreateDirectory(sSetupDir);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // PrepareInstallation drives the rest of the install; Main returns 0 once it comes
            // back.
            MicroInstallerUi mInstallerObj = new MicroInstallerUi();
            mInstallerObj.PrepareInstallation();
            return 0;
        }

        /// <summary>
        /// Accepts a certificate only when the name, chain and availability checks all passed; the
        /// sender, cert and chain arguments are not inspected.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, 
                                                      System.Security.Cryptography.X509Certificates.X509Certificate cert,
                                                      System.Security.Cryptography.X509Certificates.X509Chain chain,
                                                      System.Net.Security.SslPolicyErrors policyErrors)
        {

            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// The log goes under the current user's local application data, not under the machine-wide
        /// folders used for installing.
        /// </summary>
        private static void Init()
        {
            String localAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix");
            localAppDataDir = Path.Combine(localAppDataDir, "Logs");
            String logFile = Path.Combine(localAppDataDir, "MicroInstaller.log");

            Logger.InitLogAtPath(logFile, "MicroInstaller");
            Logger.Info("CLR version {0}", Environment.Version);

            // Set up global handlers for uncaught exceptions.
            Application.ThreadException += new ThreadExceptionEventHandler(delegate(object obj, ThreadExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                MessageBox.Show("Failed to install BrilaLix App Player.\nError: " + evt.Exception.Message);
                Environment.Exit(1);
            });
            // CatchException sends UI-thread exceptions to the ThreadException handler instead of
            // ending the process. Both handlers show the error and exit with code 1.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(delegate(object obj, UnhandledExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                MessageBox.Show("Failed to install BrilaLix App Player.\nError: " + ((Exception)evt.ExceptionObject).Message);
                Environment.Exit(1);
            });
        }

        /// <summary>
        /// Order matters here: the data is copied out of installDir before that folder's
        /// uninstaller runs with -u.
        /// </summary>
        private static void PreserveAndRemoveOldGM(String installDir)
        {
            PreserveData(installDir);
            UninstallOldGM(installDir);
        }

        /// <summary>
        /// Copies each *.png in UserData\Home to TEMP as BST_&lt;name&gt;_backup, and
        /// installedApps.json to BST_installedApps.json_backup, overwriting older copies.
        /// </summary>
        private static void PreserveData(String installDir) {
            Logger.Info("In PreserveData");
            String oldHomeDir = Path.Combine(installDir, @"UserData\Home");

            String installedAppsFile = Path.Combine(oldHomeDir, "installedApps.json");
            String tempDir = Environment.GetEnvironmentVariable("TEMP");
            String backupInstalledApps = Path.Combine(tempDir, "BST_installedApps.json_backup");
            int count = 20;
            // wait till file is not deleted
            while (File.Exists(backupInstalledApps) && count > 0) {
                File.Delete(backupInstalledApps);
                count--;
                Thread.Sleep(100);
            }

            // Directory.GetFiles throws if the home folder is missing. Main's catch then logs the
            // error, and UninstallOldGM is skipped as well.
            foreach (string file in Directory.GetFiles(oldHomeDir)) {
                // With ignoreCase true this also matches "PNG". It checks only the last three
                // characters, so a name ending in "png" without a dot also matches.
                if (file.EndsWith("png",true,null)) {
                    string destFileName = string.Format("BST_{0}_backup", Path.GetFileName(file));
                    string destFile = Path.Combine(tempDir, destFileName);
                    Logger.Info("Copying {0} to {1}", file, destFile);
                    File.Copy(file, destFile, true);
                }
            }
            if (File.Exists(installedAppsFile)) {
                Logger.Info("Copying {0} to {1}", installedAppsFile, backupInstalledApps);
                File.Copy(installedAppsFile, backupInstalledApps, true);
            }

            // wait till file is not created
            count = 20;
            // Polls up to 20 times at 100 ms for the backup to appear. When there was no
            // installedApps.json, the loop runs its full two seconds.
            while (!File.Exists(backupInstalledApps) && count > 0) {
                count--;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Runs the old install's uninstall.exe with -u, hidden, and blocks until it exits; its
        /// exit code is not read.
        /// </summary>
        private static void UninstallOldGM(String installDir) {
            Logger.Info("in UninstallOldGM");
            string uninstallExe = Path.Combine(installDir, "uninstall.exe");

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.FileName = uninstallExe;
            proc.StartInfo.Arguments = "-u";
            proc.Start();
            proc.WaitForExit();
        }

        /// <summary>
        /// The running executable's own file name (FriendlyName) is looked up in the install
        /// folder, so the TEMP copy is named the same. A missing file makes File.Copy throw, which
        /// reaches the unhandled-exception handler set in Init.
        /// </summary>
        private static void PrepareUninstall()
        {
            Logger.Info("Preparing uninstall...");
            String tempDir = Environment.GetEnvironmentVariable("temp");
            String curExeFName = AppDomain.CurrentDomain.FriendlyName;
            String source = Path.Combine(MicroInstaller.sInstallDir, curExeFName);
            String target = Path.Combine(tempDir, curExeFName);
            String sourceShortcutHandlerdll = Path.Combine(sInstallDir, "HD-ShortcutHandler.dll");
            String targetShortcutHandlerdll = Path.Combine(tempDir, "HD-ShortcutHandler.dll");
            String sourceLoggerDll = Path.Combine(sInstallDir, "HD-Logger-Native.dll");
            String targetLoggerDll = Path.Combine(tempDir, "HD-Logger-Native.dll");

            File.Copy(source, target, true);
            File.Copy(sourceShortcutHandlerdll, targetShortcutHandlerdll, true);
            File.Copy(sourceLoggerDll, targetLoggerDll, true);

            String sourceConfig = source + ".config";
            String targetConfig = target + ".config";

            File.Copy(sourceConfig, targetConfig, true);

            Logger.Info("starting uninstall from path: " + target);
            // The TEMP copy does the actual removal. This process exits at once so it keeps
            // nothing in the install folder in use.
            Process.Start(target, "-u");
            Environment.Exit(0);
        }

        static int PerformUninstall()
        {
            // The "started" event goes out on a separate thread so that sending it does not hold
            // up the removal; its errors are only logged.
            ThreadStart threadStart = new ThreadStart(delegate
            {
                try
                {
                    Utils.SendInstallEvent("mi-uninstall", "started");
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                }
            });
            Thread updateInstallEventThread = new Thread(threadStart);
            updateInstallEventThread.Start();

            string[] imagenames = { "HD-ApkHandler", "HD-Adb", "HD-Frontend", "HD-Restart", "HD-RunApp", "BrilaLix", "HD-OBS" };
            // These processes are stopped before deletion so their files in the install folder are
            // not held open.
            Utils.KillProcessesByName(imagenames);
            try
            {
                // A failure to stop the agent is ignored and removal goes on.
                Utils.ExitAgent();
            }
            catch
            {}

            // unpin from taskbar
            UnpinShortcutFromTaskBar();
            DeleteShortCutIconsOnUninstall();
            Logger.Info("shortcut Icons deletion process finished");

            try
            {
                // Recursive delete. If it fails, files are left behind but the registry cleanup
                // below still runs.
                Directory.Delete(sInstallDir, true);
            }
            catch(Exception e)
            {
                Logger.Error("Failed to delete files. Ignoring. Error: " + e.Message);
            }

            // Under install key remove brilalix game manager
            RegistryKey softwareKey = Registry.LocalMachine.CreateSubKey("Software");
            // A key that is already gone is no error.
            softwareKey.DeleteSubKeyTree("BrilaLixGameManager", false);
            softwareKey.Close();

            // Only the game manager's entry under the uninstall key is removed. DeleteSubKeyTree
            // without the flag throws when the entry is absent, and the empty catch absorbs that.
            String bgmKeyName = Strings.GameManagerName;
            try
            {
                // Deleting only the BGM uninstall entry from the uninstall key
                RegistryKey uninstallKey = Registry.LocalMachine.CreateSubKey(Strings.UninstallKey);
                uninstallKey.DeleteSubKeyTree(bgmKeyName);
                uninstallKey.Close();
            }
            catch
            {
            }
            // Unlike the "started" event, this one is sent on the calling thread, so it finishes
            // before 0 is returned.
            Utils.SendInstallEvent("mi-uninstall", "completed");
            return 0;
        }

        static void UnpinShortcutFromTaskBar()
        {
            // The working directory is switched to the install folder for the helper run and
            // restored in finally, even when starting the helper throws.
            String tempCurrDir = Directory.GetCurrentDirectory();
            try
            {
                Logger.Info("UnpinShortcutFromTaskBar");
                Directory.SetCurrentDirectory(sInstallDir);
                Logger.Info("Current Dir: " + tempCurrDir);
                Logger.Info("Install Dir: " + sInstallDir);
                Process p = new Process();
                p.StartInfo.FileName = @"PinUnpinShortcut.exe";
                p.StartInfo.Arguments = Strings.UnpinFromTaskBar;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit();
            }
            catch (Exception e)
            {

                Logger.Error(e.ToString());
            }
            finally
            {
                Directory.SetCurrentDirectory(tempCurrDir);
            }
        }
        
        /// <summary>
        /// Removes the desktop and Start-menu shortcuts named by the OEM file name without ".lnk",
        /// then the Start-menu entry named MicroInstallerUi.sAppName, then the shortcut icons of
        /// every installed app. Any exception is only logged, and the uninstall continues.
        /// </summary>
        static void DeleteShortCutIconsOnUninstall()
        {
            try
            {
                Logger.Info("shortcut path " + sShortcutName);
                GMAppsManager.RemoveShortcut(sShortcutName.Replace(".lnk",""));
                GMAppsManager.RemoveStartMenuShortCut(sShortcutName.Replace(".lnk",""));
                GMAppsManager.RemoveStartMenuShortCut(MicroInstallerUi.sAppName);
                Logger.Info("the gameManager icon is deleted");
                // delete shortcut icon of installed apps 
                GMAppsManager gmAppsMgr = new GMAppsManager(GMAppsManager.JSON_TYPE_INSTALLED_APPS);
                 gmAppsMgr.DeleteAllAppsShortcutIcons();
            }
            catch (Exception e)
            {
                Logger.Info("Got an exception while deleting shortcut icons");
                Logger.Info("the exception raised is"+e.ToString());
            }
        }
    }
}
