/*
 * Holds the registry key paths, product names, data folders, command arguments and stats URL parts
 * that the installer shares.
 */
using System;
using System.Configuration;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    public static class Strings
    {
        /// <summary>
        /// This is the machine-wide application data folder. JobTests resolves it the same way, so
        /// the tests find these paths.
        /// </summary>
        private static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public const string GMBasePath = "Software\\BrilaLixGameManager";
        public const string GMConfigPath = GMBasePath + "\\Config";
        public const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        public const string GameManagerName = "BrilaLix Game Manager";
        public const string CompanyName = "BrilaLix";

        // The app player's folder, holding its apps.json and the apps' icons.
        public static string GadgetDir = Path.Combine(sProgramData, "BrilaLix\\UserData\\Gadget");
        /// <summary>
        /// Holds the game manager's app lists, such as installedApps.json, and the app icons.
        /// </summary>
        public static string GameManagerHomeDir = Path.Combine(sProgramData, "BrilaLixGameManager\\UserData\\Home");

        // Arguments of PinUnpinShortcut.exe
        public const string PinToTaskBar = "-pin";
        public const string UnpinFromTaskBar = "-unpin";

        /// <summary>
        /// Read from the app config when the type is first used. It is null if the setting is
        /// missing.
        /// </summary>
        public static string ChannelsUrl = ConfigurationManager.AppSettings["ChannelsUrl"];
        /// <summary>
        /// Utils.SendInstallEvent appends this to ChannelsUrl after a '/'.
        /// </summary>
        public const string BsInstallStatsUrl = "stats/installstats";
    }
}
