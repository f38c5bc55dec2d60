/*
 * Loads a JSON app list from the game manager's home folder when it is built and keeps it in
 * memory as MicroInstallerUi.App entries. After each add or timestamp change it writes the whole
 * list back. MicroInstallerUi.GetJson turns the parsed file into entries and
 * MicroInstallerUi.WriteJson writes them out. Shortcut removal deletes .lnk files named after app
 * titles from the desktop and start menu folders that MicroInstallerUi names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CodeTitans.JSon;
using BrilaLix.renviNo.MicroInstaller;

namespace BrilaLix.renviNo.Common
{
    // Keeps the game manager's app list (GameManagerHomeDir\<type>.json) in the shape
    // MicroInstallerUi.App reads.
    public class GMAppsManager
    {
        public const string JSON_TYPE_INSTALLED_APPS = "installedApps";

        private string mJsonFile;
        private List<MicroInstallerUi.App> mApps;

        public GMAppsManager(string type)
        {
            // The file must already exist, holding at least "[]", because File.ReadAllText throws
            // on a missing file.
            mJsonFile = Path.Combine(Strings.GameManagerHomeDir, type + ".json");
            JSonReader reader = new JSonReader();
            mApps = new List<MicroInstallerUi.App>(
                MicroInstallerUi.GetJson(reader.ReadAsJSonObject(File.ReadAllText(mJsonFile))));
        }

        public void AddToJson(GMAppInfo appInfo)
        {
            // Apps are keyed by package. A second add for the same package keeps the first entry
            // and does not save, so in RuleTests "Again" is dropped and "Game" stays.
            if (mApps.Exists(delegate(MicroInstallerUi.App app) { return app.pkgName == appInfo.package; }))
            {
                Logger.Info("{0} is already in {1}", appInfo.package, mJsonFile);
                return;
            }
            MicroInstallerUi.App newApp = new MicroInstallerUi.App(appInfo.name, appInfo.package,
                appInfo.activity, appInfo.img, appInfo.apkUrl, appInfo.helpUrl, "");
            // The app player's version may be no number; it is then 0.
            Int32.TryParse(appInfo.version, out newApp.version);
            mApps.Add(newApp);
            Save();
        }

        public void UpdateAppTimeStamp(string package)
        {
            foreach (MicroInstallerUi.App app in mApps)
            {
                if (app.pkgName == package)
                {
                    // Every entry with this package gets the local time. The list is saved even
                    // when no entry matched.
                    app.last_used = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            Save();
        }

        public void DeleteAllAppsShortcutIcons()
        {
            foreach (MicroInstallerUi.App app in mApps)
            {
                RemoveShortcut(app.title);
            }
        }

        public static void RemoveShortcut(string name)
        {
            DeleteLink(MicroInstallerUi.sDesktopPath, name);
        }

        public static void RemoveStartMenuShortCut(string name)
        {
            DeleteLink(MicroInstallerUi.sStartMenu, name);
        }

        private static void DeleteLink(string dir, string name)
        {
            string link = Path.Combine(dir, name + ".lnk");
            Logger.Info("Deleting shortcut " + link);
            // File.Delete does not throw when the shortcut file is missing. It does throw when the
            // folder is missing.
            File.Delete(link);
        }

        private void Save()
        {
            JSonWriter writer = new JSonWriter();
            // The file is rewritten whole from the in-memory list, so any change made to it by
            // another process since loading is lost.
            MicroInstallerUi.WriteJson(mApps.ToArray(), writer);
            File.WriteAllText(mJsonFile, writer.ToString());
        }
    }
}
