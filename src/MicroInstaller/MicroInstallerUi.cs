/*
 * Installs the game manager from a zip that ships beside the installer. The constructor fixes the
 * install paths under the common application data folder, then writes a user GUID and a scaling
 * flag to the machine registry. PrepareInstallation then ends running processes and sends a
 * "started" event on a background thread. It runs Install and then LaunchGM, and uploads a failure
 * report if either throws. Install sets registry values and permissions, reserves HTTP ports,
 * extracts files, restores backups from TEMP and merges app lists into installedApps.json. It then
 * creates shortcuts, copies itself as the uninstaller and registers it. All paths are static
 * fields that Init fills, so Init must run before Install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Permissions;
using CodeTitans.JSon;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.Interop;
using BrilaLix.renviNo.Common.HTTP;
using Microsoft.Win32;

namespace BrilaLix.renviNo.MicroInstaller 
{
    /// <summary>
    /// Code-access security demand: callers without full trust get a SecurityException when they
    /// use this class.
    /// </summary>
    [PermissionSetAttribute(SecurityAction.Demand, Name="FullTrust")]
    public class MicroInstallerUi : Form
    {
        public static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string sStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        /// <summary>
        /// Asks the shell for the all-users desktop, so the desktop shortcut goes to the shared
        /// desktop and not the current user's.
        /// </summary>
        public static string sDesktopPath = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);

        /// <summary>
        /// Install root; with a common data folder of C:\ProgramData this becomes
        /// C:\ProgramData\BrilaLixGameManager.
        /// </summary>
        private static string sInstallDir = Path.Combine(sProgramData, "BrilaLixGameManager");
        /// <summary>
        /// Holds installedApps.json and the data files that RestoreData moves back from TEMP; Init
        /// creates it, along with its UserData parent.
        /// </summary>
        private static string sDataDir = Path.Combine(sInstallDir, "UserData\\Home");
        private static string sInstalledAppsJson = 
            Path.Combine(sDataDir, "installedApps.json");
        private static string sAssetsDir = Path.Combine(sInstallDir, "UserData\\AppImages");
        /// <summary>
        /// ExtractZipFiles replaces this with the executing assembly's folder when DataDir.zip is
        /// not found here; RunDxSetup later receives the final value.
        /// </summary>
        private static string sExePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Created if absent and given Everyone full control at the end of CopyFiles.
        /// </summary>
        private static string sSetupDir = Path.Combine(sProgramData, "BrilaLixSetup");

        public static string sAppName = "BrilaLix";
        private static string sGameManagerName = "BrilaLix.exe";
        /// <summary>
        /// Empty until the constructor reads it from Oem, and Init joins it to the desktop path, so
        /// that order is required.
        /// </summary>
        public static string sShortcutName = string.Empty;
        /// <summary>
        /// Joined to the install directory in Init to form sInstallerPath.
        /// </summary>
        private static string sInstallerName = AppDomain.CurrentDomain.FriendlyName;

        static string sFontName  = Utils.GetSystemFontName();
        /// <summary>
        /// Standard Win32 values: sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a
        /// mouse press as a press on the title bar.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        private const int SM_CXSCREEN = 0;
        /// <summary>
        /// Shell folder id for the common (all users) desktop, used by GetFolderPath.
        /// </summary>
        private const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
        /// <summary>
        /// Shared by Install, which copies the installer to this name, and CreateUninstallEntry,
        /// which points the uninstall string at that copy.
        /// </summary>
        private const string UNINSTALLER_NAME = "uninstall.exe";
        private const string TERMS_LINK = "http://www.vendor.example/terms.html";
        private const string BRILALIX_IMAGE_FILE = "ProductLogo.png";
        private const string CONTINUE_TERMS_TEXT = "By clicking Continue, I accept the terms.";

        /// <summary>
        /// Or'ed into the window and class styles in CreateParams to add a minimize box and to
        /// deliver double-click messages.
        /// </summary>
        private const int WS_MINIMIZEBOX = 0x20000;
        private const int CS_DBLCLKS = 0x8;
        private static string sGameManagerPath;
        public static string sShortcutPath;
        private static string sInstallerPath;

        /// <summary>
        /// Packages from apps.json that MergeGameManagerAndAppPlayerJson never adds to
        /// installedApps.json; Array.IndexOf matches them exactly, case included.
        /// </summary>
        public static string[] sIgnoredPackages = { "com.brilalix.help","com.facebook.katana", 
            "com.twitter.android", "com.amazon.venezia", "getjar.android.client",
            "me.onemobile.android", "com.brilalix.chartappV3" };

        /// <summary>
        /// Native shortcut helper; Install treats any nonzero return as failure, logs it and
        /// continues, and passes 0 for initializeCom.
        /// </summary>
        [DllImport("HD-ShortcutHandler.dll",
            CharSet = CharSet.Auto)]
        private static extern int CreateShortcut(string target, 
            string shortcutName, string desc, string iconPath,
            string targetArgs, int initializeCom);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

         [DllImport("user32.dll")]
        public static extern Int32 SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int which);

        /// <summary>
        /// Writes the folder path into a caller-supplied buffer and returns an HRESULT.
        /// </summary>
        [DllImport("shell32.dll", CharSet=CharSet.Auto)]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder,
                                    IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);
        /// <summary>
        /// Uses a 260-character buffer (MAX_PATH) and flag 0, which asks for the current folder
        /// location; the HRESULT is not examined, so the method returns whatever the buffer holds.
        /// </summary>
        public static string GetFolderPath(int CSIDL)
        {
            StringBuilder path = new StringBuilder(260);
            // flags: 0: specifies the current value. 1: specifies the default value.
            SHGetFolderPath(IntPtr.Zero, CSIDL, IntPtr.Zero, 0, path);
            return path.ToString();
        }

        /// <summary>
        /// Returns ProgramFiles(x86) for a 64-bit process (IntPtr.Size 8) or a 32-bit process under
        /// WOW64 (PROCESSOR_ARCHITEW6432 set). Otherwise it returns ProgramFiles, which on 32-bit
        /// Windows is the only Program Files folder.
        /// </summary>
        public static String ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Adds a minimize box and double-click support to the styles the base Form would use when
        /// its window handle is created.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.Style |= WS_MINIMIZEBOX;
                cp.ClassStyle |= CS_DBLCLKS;
                return cp;
            }
        }

        /// <summary>
        /// The shortcut name must be set before Init, because Init builds sShortcutPath from it.
        /// </summary>
        public MicroInstallerUi()
        {
            sShortcutName = Oem.Instance.DesktopShortcutFileName;
            this.Init();
        }

        /// <summary>
        /// One entry of the app player's apps.json. Reading img, name, package, activity or system
        /// lets any exception from the JSON library propagate, which makes the whole file count as
        /// corrupt. A missing or unreadable appstore or version becomes "Unknown".
        /// </summary>
        public class AppPlayerJson
        {
            public string img;
            public string name;
            public string system;
            public string package;
            public string appstore;
            public string activity;
            public string version;

            public AppPlayerJson(IJSonObject app)
            {
                this.img = app["img"].StringValue;
                this.name = app["name"].StringValue;
                this.package = app["package"].StringValue;
                this.activity = app["activity"].StringValue;
                this.system = app["system"].StringValue;

                try
                {
                    this.appstore = app["appstore"].StringValue;
                }
                catch
                {
                    this.appstore = "Unknown";
                }

                try
                {
                    this.version = app["version"].StringValue;
                } catch
                {
                    this.version = "Unknown";
                }
            }
           
        }

        /// <summary>
        /// One entry of installedApps.json, read and written with the same eight member names that
        /// WriteJson emits.
        /// </summary>
        public class App
        {
            public string title;
            public string pkgName;
            public string activity;
            public string iconUrl;
            public string apkUrl;
            public string helpurl;
            public string last_used;
            public Int32 version;

            public App(IJSonObject app)
            {
                this.title = app["title"].StringValue;
                this.pkgName = app["pkgName"].StringValue;
                this.activity = app["activity"].StringValue;
                this.iconUrl = app["iconUrl"].StringValue;
                this.apkUrl = app["apkUrl"].StringValue;
                this.helpurl = app["helpurl"].StringValue;
                this.version = app["version"].Int32Value;
                this.last_used = app["last_used"].StringValue;
            }
            /// <summary>
            /// Sets every field except version, which stays 0.
            /// </summary>
            public App(string _title, string _pkgName, string _activity, string _iconUrl,
                       string _apkurl, string _helpurl, string _last_used)
            {
                this.title = _title;
                this.pkgName = _pkgName;
                this.activity = _activity;
                this.iconUrl = _iconUrl;
                this.apkUrl = _apkurl;
                this.helpurl = _helpurl;
                this.last_used = _last_used;
            }
        }

        /// <summary>
        /// Creates the install and data directories before anything writes into them, then derives
        /// the installer, game manager and desktop shortcut paths.
        /// </summary>
        private void Init()
        {
            sGameManagerName = "BrilaLix.exe";

            if (!Directory.Exists(sInstallDir))
            {
                Directory.CreateDirectory(sInstallDir);
            }
            if (!Directory.Exists(sDataDir))
            {
                Directory.CreateDirectory(sDataDir);
            }
            sInstallerPath = Path.Combine(sInstallDir, sInstallerName);

            sGameManagerPath = Path.Combine(sInstallDir, sGameManagerName);
            sShortcutPath = Path.Combine(sDesktopPath, sShortcutName);
            
            CreateUserGuid();
            MarkScalingRequired();
        }

        /// <summary>
        /// Keeps the GUID that Utils.GetUserGUID returns, or creates one when that is null or
        /// empty, and in both cases writes it to HKLM\Software\BrilaLix. Any failure, including a
        /// rethrown UUID error or a registry access error, is only logged, so construction
        /// continues without a stored GUID.
        /// </summary>
        private void CreateUserGuid()
        {
            try
            {
                string userGuid = Utils.GetUserGUID();
                if (string.IsNullOrEmpty(userGuid))
                {
                    Logger.Info("Creating new USER_GUID");
                    Guid newGuid;
                    try {
                        // A globally unique UUID is tried first; EUUIDLocalOnly falls back to a
                        // random Guid, and any other EUUID error is logged and rethrown to the
                        // outer catch.
                        newGuid = UUID.GenerateUUID(UUID.UUIDTYPE.GLOBAL);
                        Logger.Info("Using UUID.GenerateUUID()");
                    }
                    catch (UUID.EUUIDLocalOnly) {
                        newGuid = Guid.NewGuid();
                        Logger.Info("Using Guid.NewGuid()");
                    }
                    catch (UUID.EUUID ex) {
                        Logger.Info(ex.ToString());
                        throw ex;
                    }
                    userGuid = newGuid.ToString();
                    Logger.Info("Created USER_GUID " + newGuid.ToString());
                }
                RegistryKey uguidKey = Registry.LocalMachine.CreateSubKey("Software\\BrilaLix");
                uguidKey.SetValue("USER_GUID", userGuid);
                uguidKey.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Sets UseScaling to 0 under the game manager config key; unlike CreateUserGuid there is
        /// no catch, so a registry failure propagates out of the constructor.
        /// </summary>
        private void MarkScalingRequired()
        {
            RegistryKey scaleKey = Registry.LocalMachine.CreateSubKey(Strings.GMConfigPath);
            scaleKey.SetValue("UseScaling", 0);
            scaleKey.Close();
        }

        public void PrepareInstallation()
        {
            // Running processes with these names are ended before any file is extracted into the
            // install directory.
            Utils.KillProcessesByName(new String[] {
                                        "HD-ApkHandler"
                                        , "HD-Adb"
                                        , "HD-Frontend"
                                        , "HD-Restart"
                                        , "HD-RunApp"
                                        , "BrilaLix" });

            // The "started" event runs on its own thread alongside the install; its errors are
            // logged there and never reach the install path.
            ThreadStart threadStart = delegate()
            {
                try
                {
                    Utils.SendInstallEvent("mi-install", "started");
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                }
            };
            Thread updateInstallEventThread = new Thread(threadStart);
            updateInstallEventThread.Start();
            // LaunchGM runs only if Install finishes without throwing; any exception from either
            // sends the failure report instead.
            try {
                this.Install();
                this.LaunchGM();
            } catch (Exception ex) {
                Logger.Error(ex.ToString());
                ReportFailure();
            }
            // Waits for the "started" event thread, so the method returns only after both the
            // install and the event are done.
            updateInstallEventThread.Join();
        }

        /// <summary>
        /// Order matters: registry values and permissions first, then ports and files. Shortcuts
        /// come next, which need the extracted icon and executable, and last the uninstaller and
        /// the "completed" event.
        /// </summary>
        private void Install()
        {
            // Gives Everyone read access to both game manager keys before values are written under
            // them.
            GrantReadAccessPermission(Strings.GMBasePath);
            GrantReadAccessPermission(Strings.GMConfigPath);
            RegistryKey instdirKey = Registry.LocalMachine.CreateSubKey(Strings.GMBasePath);
            instdirKey.SetValue("InstallDir", sInstallDir);
            instdirKey.Close();

            ReserveHTTPPort();

            this.CopyFiles();

            // The following steps run with the install directory as the current directory, so
            // relative names such as PinUnpinShortcut.exe are looked up there.
            Directory.SetCurrentDirectory(sInstallDir);
            string icon = Path.Combine(sInstallDir, "BrilaLix.ico");
            int rc = CreateShortcut(sGameManagerPath, sShortcutPath, "", icon, "", 0);
            if (rc != 0)
            {
                Logger.Error("Couldn't create Desktop shortcut. Ignoring");
            }
            PinShortcutToTaskBar();
            // SpecialFolder.StartMenu is the current user's Start Menu, while the desktop shortcut
            // goes to the common desktop.
            string linkPath = Path.Combine(sStartMenu, sShortcutName);
            rc = CreateShortcut(sGameManagerPath, linkPath, "", icon, "", 0);
            if (rc != 0)
            {
                Logger.Error("Couldn't create start menu shortcut. Ignoring");
            }
            // Create a simple internal-use-only uninstaller
            string installerPath = Assembly.GetEntryAssembly().Location;
            string uninstallerPath = Path.Combine(sInstallDir, UNINSTALLER_NAME);
            // The running installer executable is copied, overwriting any previous copy, to become
            // uninstall.exe. Its .config file is copied too; File.Copy throws if that file is
            // absent, which aborts Install and triggers the failure report.
            File.Copy(installerPath, uninstallerPath, true);
            string installerConfig = installerPath + ".config";
            string uninstallerConfig = uninstallerPath + ".config";
            File.Copy(installerConfig, uninstallerConfig, true);
            CreateUninstallEntry();
            // Runs DirectX setup from sExePath, which may have been changed to the assembly folder
            // by ExtractZipFiles.
            if (Oem.Instance.IsDXSetupToBeExecuted)
            {
                Utils.RunDxSetup(sExePath);
            }
            // Sent synchronously, so an exception here still reaches the failure report in
            // PrepareInstallation.
            Utils.SendInstallEvent("mi-install", "completed");
        }

        /// <summary>
        /// Resolves the world SID to its localized account name and grants that account ReadKey on
        /// the key, inherited by subkeys and values. Only security, access-denied and platform
        /// exceptions are caught and logged; any other exception propagates into Install.
        /// </summary>
        protected void GrantReadAccessPermission(string key)
        {
            try
            {
                SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount everyoneName = ((NTAccount)everyoneSid.Translate(typeof(NTAccount)));
                
                using (RegistryKey regSubKey = Registry.LocalMachine.CreateSubKey(key))
                {
                    RegistrySecurity regSecurity = new RegistrySecurity();
                    RegistryAccessRule rule = new RegistryAccessRule(everyoneName.ToString(),
                                               RegistryRights.ReadKey,
                                               InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                                               AccessControlType.Allow);

                    regSecurity.AddAccessRule(rule);
                    regSubKey.SetAccessControl(regSecurity);
                }
            }
            catch (System.Security.SecurityException sex)
            {
                Logger.Error(string.Format("An exception in GrantReadAccessPermission, security exception! {0}", key), sex);
            }
            catch (UnauthorizedAccessException uaex)
            {
                Logger.Error(string.Format ("An exception in GrantReadAccessPermission, access denied! {0}", key), uaex);
            }
            catch (PlatformNotSupportedException pnex)
            {
                Logger.Error(string.Format("An exception in GrantReadAccessPermission, not supported! {0}", key), pnex);
            }
        }

        private void ReserveHTTPPort()
        {
            string sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();
            string file = "netsh.exe";
            for (int port = 2881; port < 2891; port++)
            {
                string args = string.Format("http add urlacl url=http://*:{0}/ User=\"{1}\"", port, sid);
                Utils.RunCmd(file, args, null);
            }
        }

        /// <summary>
        /// Extraction must come first because installedApps.json comes from the zip. Restore
        /// failures are only logged. The app player merge reads the result of both steps, and the
        /// permissions are set afterwards.
        /// </summary>
        private void CopyFiles()
        {
           this.ExtractZipFiles();
           
           try
           {
               RestoreData();
           }
           catch (Exception ex)
           {
               Logger.Error("Exception when restoring backed up data");
               Logger.Error(ex.ToString());
           }

           this.MergeGameManagerAndAppPlayerJson();

           ModifyDirectoryPermissions(Path.Combine(sInstallDir, "UserData"));
           ModifyDirectoryPermissions(sSetupDir);
        }

        /// <summary>
        /// Looks for DataDir.zip in the base directory, falling back to the executing assembly's
        /// folder. Each entry is written into the install directory with the first directory level
        /// of its zip path removed. For example, DataDir\UserData\Home\installedApps.json gives
        /// relative path \UserData\Home\ and lands under sInstallDir\UserData\Home. An entry whose
        /// directory has no separator, such as DataDir\BrilaLix.exe or a top-level file, lands
        /// directly in the install root. The method always returns 0.
        /// </summary>
        private int ExtractZipFiles()
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string loc = Assembly.GetExecutingAssembly().Location;

            if (!File.Exists(Path.Combine(sExePath, "DataDir.zip")))
            {
                sExePath = Path.GetDirectoryName(loc);
            }

            Logger.Info("exe path ----------  " + sExePath);
            ZipStorer zip = ZipStorer.Open(Path.Combine(sExePath, "DataDir.zip"), 
                FileAccess.Read);
            try
            {
                List<ZipStorer.ZipFileEntry> zipdir = zip.ReadCentralDir();
                foreach (ZipStorer.ZipFileEntry ent in zipdir)
                {
                    string fileNameInZip = ent.FilenameInZip;
                    string dirName = Path.GetDirectoryName(fileNameInZip);
                    string relativePath = separator;
                    if (dirName.IndexOf(separator) != -1)
                    {
                        relativePath = dirName.Substring(dirName.IndexOf(separator)) + separator;
                    }
                    string justName = Path.GetFileName(ent.FilenameInZip);
                    string destPath = sInstallDir + relativePath + justName;

                    zip.ExtractFile(ent, destPath);
                }
            }
            finally
            {
                // Closes the archive even when an extraction throws; the exception still
                // propagates to Install.
                zip.Close();
            }

            return 0;
        }

        /// <summary>
        /// Restores files backed up in TEMP with the name pattern BST_&lt;name&gt;_backup. The
        /// installedApps backup is merged into the extracted file and deleted first, so the loop
        /// below no longer sees it. Every other match has its prefix and suffix stripped, so
        /// BST_foo.json_backup becomes foo.json. It is moved into the data directory, or simply
        /// deleted if a file of that name already exists there. If TEMP is unset, Path.Combine
        /// throws and CopyFiles logs the error.
        /// </summary>
        private void RestoreData()
        {
            string tempDirPath = Environment.GetEnvironmentVariable("TEMP");
            string tempInstalledAppsFile = Path.Combine(tempDirPath, 
                "BST_installedApps.json_backup");
            if (File.Exists(tempInstalledAppsFile))
            {
                string tempInstalledAppsJson = File.ReadAllText(tempInstalledAppsFile);
                MergeJson(sInstalledAppsJson, tempInstalledAppsJson);
                File.Delete(tempInstalledAppsFile);
            }

            string[] filePathList = Directory.GetFiles(tempDirPath);
            foreach (string filePath in filePathList)
            {
                string prefix = "BST_";
                string suffix = "_backup";
                string fileName = Path.GetFileName(filePath);
                if (fileName.StartsWith(prefix) && fileName.EndsWith(suffix))
                {
                    string origFileName = 
                        fileName.Substring(prefix.Length, 
                            fileName.Length - (prefix.Length + suffix.Length));
                    string origFilePath = Path.Combine(sDataDir, origFileName);

                    if (File.Exists(origFilePath))
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        Logger.Info("Moving {0} to {1}", filePath, origFilePath);
                        File.Move(filePath, origFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the merged list with every backup entry first, unchanged, followed by installed
        /// entries whose pkgName the backup lacks. With backup [A, B] and installed [B, C], the
        /// result is [A, B from backup, C]. A corrupt backup leaves only the installed entries. A
        /// corrupt or missing original file throws out to RestoreData's caller.
        /// </summary>
        private static void MergeJson(string originalJsonFile, string backupJsonFileContent)
        {
            Logger.Info("Merging json");

            StreamReader sr;
            string originalJsonFileContent;
            JSonReader reader;
            List<string> duplicateCheckList = new List<string>();

            sr = new StreamReader(originalJsonFile);
            originalJsonFileContent = sr.ReadToEnd();
            sr.Close();
            reader = new JSonReader();
            App[] installedApps = GetJson(reader.ReadAsJSonObject(originalJsonFileContent));

            reader = new JSonReader();
            App[] existingApps = new App[] { };
            try
            {
                existingApps = GetJson(reader.ReadAsJSonObject(backupJsonFileContent));
            }
            catch (Exception ex)
            {
                Logger.Error("Backup json corrupt:");
                Logger.Error(ex.ToString());
            }

            for (int i = 0; i < existingApps.Length; i++)
            {
                duplicateCheckList.Add(existingApps[i].pkgName);
            }

            string appIconSrcFilePath;

            int numAppsToAdd = 0;
            for (int i = 0; i < installedApps.Length; i++)
            {
                string origInstalledAppsIconFilePath = installedApps[i].iconUrl;
                // Icon paths in the installed file are relative to the data directory and are
                // turned into file URIs, including for entries that are then dropped as
                // duplicates.
                appIconSrcFilePath = Path.Combine(sDataDir, origInstalledAppsIconFilePath);

                installedApps[i].iconUrl =
                    Utils.GetFileURI(appIconSrcFilePath);
                if (!duplicateCheckList.Contains(installedApps[i].pkgName))
                {
                    numAppsToAdd++;
                }
            }

            // Sized exactly from the counts, so both copy loops fill every slot.
            App[] allApps = new App[existingApps.Length + numAppsToAdd];

            int count = 0;
            for (; count < existingApps.Length; count++)
            {
                allApps[count] = existingApps[count];
            }

            for (int j = 0; j < installedApps.Length; j++)
            {
                if (!duplicateCheckList.Contains(installedApps[j].pkgName))
                {
                    allApps[count] = installedApps[j];
                    count++;
                }
            }

            // The merged JSON is written to a .tmp file first, the original is saved as .bak, then
            // .tmp overwrites it. If any step throws, the .bak copy, when it exists, is put back.
            try
            {
                JSonWriter writer = new JSonWriter();
                WriteJson(allApps, writer);

                StreamWriter sw = new StreamWriter(originalJsonFile + ".tmp");
                sw.Write(writer.ToString());
                sw.Close();

                File.Copy(originalJsonFile, originalJsonFile + ".bak", true);
                File.Copy(originalJsonFile + ".tmp", originalJsonFile, true);
                File.Delete(originalJsonFile + ".tmp");
                File.Delete(originalJsonFile + ".bak");
            }
            catch (Exception ex)
            {
                Logger.Error("Exception when writing merged json");
                Logger.Error(ex.ToString());

                // Writing new json failed, restore original
                if (File.Exists(originalJsonFile + ".bak"))
                {
                    File.Copy(originalJsonFile + ".bak", originalJsonFile, true);
                }
            }
        }

        /// <summary>
        /// Writes a JSON array with one object per App, members in a fixed order and version as a
        /// number; this matches what the App(IJSonObject) constructor reads.
        /// </summary>
        public static void WriteJson(App[] json, IJSonWriter writer)
        {
            Logger.Info("Writing json object array to json writer");

            writer.WriteArrayBegin();
            for (int i = 0; i < json.Length; i++)
            {
                writer.WriteObjectBegin();

                writer.WriteMember("title", json[i].title);
                writer.WriteMember("pkgName", json[i].pkgName);
                writer.WriteMember("activity", json[i].activity);
                writer.WriteMember("iconUrl", json[i].iconUrl);
                writer.WriteMember("apkUrl", json[i].apkUrl);
                writer.WriteMember("helpurl", json[i].helpurl);
                writer.WriteMember("version", json[i].version);
                writer.WriteMember("last_used", json[i].last_used);

                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
        }


        /// <summary>
        /// Adds apps from the app player's apps.json to installedApps.json. It does nothing when
        /// apps.json is missing or either file fails to parse. Packages already in
        /// installedApps.json or listed in sIgnoredPackages are skipped. If installedApps.json
        /// itself does not exist, StreamReader throws, and that exception is not caught here.
        /// </summary>
        private void MergeGameManagerAndAppPlayerJson()
        {
            Logger.Info("Merging game manager and app player json");

            string appPlayerJsonPath =
                Path.Combine(Strings.GadgetDir, "apps.json");
            if (!File.Exists(appPlayerJsonPath))
            {
                Logger.Info(appPlayerJsonPath + " does not exist");
                return;
            }

            string appPlayerJsonStr;
            StreamReader sr = new StreamReader(appPlayerJsonPath);
            appPlayerJsonStr = sr.ReadToEnd();
            sr.Close();
            JSonReader reader = new JSonReader();
            AppPlayerJson[] appPlayerJsonList;
            try
            {
                appPlayerJsonList = GetAppPlayerJson(reader.ReadAsJSonObject(appPlayerJsonStr));
            }
            catch (Exception ex)
            {
                Logger.Error(appPlayerJsonPath + " is corrupt:");
                Logger.Error(ex.ToString());
                return;
            }

            sr = new StreamReader(sInstalledAppsJson);
            string gameManagerJsonStr = sr.ReadToEnd();
            sr.Close();
            App[] gameManagerJsonList;
            try
            {
                gameManagerJsonList = GetJson(reader.ReadAsJSonObject(gameManagerJsonStr));
            }
            catch (Exception ex)
            {
                Logger.Error(sInstalledAppsJson + " is corrupt:");
                Logger.Error(ex.ToString());
                return;
            }

            List<string> duplicateCheckList = new List<string>();
            for (int i = 0; i < gameManagerJsonList.Length; i++)
            {
                duplicateCheckList.Add(gameManagerJsonList[i].pkgName);
            }

            for (int i = 0; i < appPlayerJsonList.Length; i++)
            {
                if (!duplicateCheckList.Contains(appPlayerJsonList[i].package))
                {
                    int match = Array.IndexOf(sIgnoredPackages, appPlayerJsonList[i].package);
                    if (-1 == match) {
                        AddToGameManagerJson(appPlayerJsonList[i].name, appPlayerJsonList[i].package,
                                                  appPlayerJsonList[i].activity, appPlayerJsonList[i].img,
                                                  appPlayerJsonList[i].version);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the app's icon from the gadget directory to the game manager home directory as
        /// &lt;package&gt;.png, so com.example.game gives com.example.game.png. A failed copy is
        /// only logged, and the URI is still built. The entry is added through GMAppsManager with
        /// empty apk and help URLs, and its timestamp is then updated.
        /// </summary>
        private static void AddToGameManagerJson(string appName, string package, string activity,
                                                 string icon, string version)
        {
            GMAppInfo appInfo = null;
            string imageFileName = package + ".png";
            string imageFilePath = Path.Combine(Strings.GadgetDir, icon);

            string instImgFilePath =
                Path.Combine(Strings.GameManagerHomeDir, imageFileName);

            try
            {
                File.Copy(imageFilePath, instImgFilePath, true);
            }
            catch (Exception ex)
            {
                Logger.Error("There occured an error while copying image...Err : " + ex.ToString());
            }
            string instImgFileUri = Utils.GetFileURI(instImgFilePath);

            appInfo = new GMAppInfo(appName, instImgFileUri, package, activity, "", "", version);

            Logger.Debug("Adding to installedApps json");
            if (appInfo != null)
            {
                GMAppsManager manager = new GMAppsManager(GMAppsManager.JSON_TYPE_INSTALLED_APPS);
                manager.AddToJson(appInfo);
                manager.UpdateAppTimeStamp(appInfo.package);
            }
        }

        /// <summary>
        /// Creates the directory if needed and adds an inherited Everyone full-control rule to its
        /// existing ACL. It reads the current ACL, unlike GrantReadAccessPermission, which starts
        /// from an empty RegistrySecurity. All failures are only logged.
        /// </summary>
        private void ModifyDirectoryPermissions(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            try
            {
                Logger.Info("Setting directory permissions: " + dir);
                string sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();
                DirectoryInfo di = new DirectoryInfo(dir);
                DirectorySecurity dirAcl = di.GetAccessControl();

                dirAcl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));

                di.SetAccessControl(dirAcl);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set permissions. err: " + ex.ToString());
            }

        }

        /// <summary>
        /// Registers the copied uninstaller in the machine's uninstall list under the game manager
        /// name. Its uninstall string is the uninstall.exe path followed by the argument
        /// "uninstall". Any exception is swallowed, so a missing entry never fails the install.
        /// </summary>
        private void CreateUninstallEntry()
        {
            try
            {
                string uninstKey = Strings.GameManagerName;
                string uninstallerFile = Path.Combine(sInstallDir, UNINSTALLER_NAME);
                string icon = Path.Combine(sInstallDir, "BrilaLix.ico");
                string uninstallString = uninstallerFile + " uninstall";

                String keyPath = Strings.UninstallKey + "\\" + uninstKey;
                RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath);

                const string version = "2.2.18.6014";
                key.SetValue("DisplayName", uninstKey);
                key.SetValue("DisplayIcon", icon);
                key.SetValue("Publisher", Strings.CompanyName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", uninstallString);
                key.Flush();
                key.Close();
            }
            catch { /* Non-critical error */ }
        }

        /// <summary>
        /// Uploads a failed-install status along with the MicroInstaller log. The log is taken from
        /// the common data Logs folder first, then from the local application data folder. When
        /// neither exists, a null file path is passed. Upload errors are only logged, because this
        /// already runs inside the install's catch.
        /// </summary>
        private static void ReportFailure()
        {
            string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string bstProgramDataDir = Path.Combine(programDataDir, "BrilaLix" + '\\' + "Logs");
            string logPath = Path.Combine(bstProgramDataDir, "MicroInstaller.log");
            string localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string bstLocalAppDataDir = Path.Combine(localAppDataDir, "BrilaLix" + '\\' + "Logs");
            string localLogPath = Path.Combine(bstLocalAppDataDir, "MicroInstaller.log");

            string setupStatsLogFilePath = null;

            if (File.Exists(logPath))
            {
                setupStatsLogFilePath = logPath;
            }
            else if (File.Exists(localLogPath))
            {
                setupStatsLogFilePath = localLogPath;
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("install_status", "failed");
            parameters.Add("install_type", "mi-install");
            string url = Strings.ChannelsUrl + '/' + Strings.BsInstallStatsUrl;
            try
            {
                string response = Client.HTTPGaeFileUploader(url, parameters,
                    null, setupStatsLogFilePath, "text/plain", false);
                Logger.Info("HTTPGaeFileUploader response: " + response);
            }
            catch (Exception ex)
            {
                Logger.Info("Exception when trying to report mi-install failure");
                Logger.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Starts the pin helper with no window and does not wait for it. Close only releases the
        /// process handle. If the helper cannot be started, the exception propagates into Install.
        /// </summary>
        private void PinShortcutToTaskBar()
        {
            Logger.Info("In PinShortCutToTaskBar");
            Process p = new Process();

            p.StartInfo.FileName = "PinUnpinShortcut.exe";
            p.StartInfo.Arguments = Strings.PinToTaskBar;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.Close();
        }

        /// <summary>
        /// Starts the installed game manager with the install directory as its working directory
        /// and returns without waiting.
        /// </summary>
        private void LaunchGM()
        {
            Process p = new Process();

            p.StartInfo.FileName = sGameManagerPath;
            p.StartInfo.WorkingDirectory = sInstallDir;

            p.Start();
            p.Close();
        }

        /// <summary>
        /// Treats the input as a JSON array and builds one App per element, so an empty array gives
        /// an empty result. Any element missing a required member makes the whole call throw.
        /// </summary>
        public static MicroInstallerUi.App[] GetJson(IJSonObject input)
        {
            Logger.Info("Converting json string to object array");
            MicroInstallerUi.App[] apps = new MicroInstallerUi.App[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                apps[i] = new MicroInstallerUi.App(input[i]);
            }
            return apps;
        }

        /// <summary>
        /// Same conversion for apps.json entries; any element missing a required member makes the
        /// whole call throw, which the caller treats as a corrupt file.
        /// </summary>
        public static MicroInstallerUi.AppPlayerJson[] GetAppPlayerJson(IJSonObject input)
        {
            Logger.Info("Converting app Player json string to object array");
            MicroInstallerUi.AppPlayerJson[] apps = new MicroInstallerUi.AppPlayerJson[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                apps[i] = new MicroInstallerUi.AppPlayerJson(input[i]);
            }
            return apps;
        }
    }
}
