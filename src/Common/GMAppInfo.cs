/*
 * Holds one app's details as public fields for GMAppsManager.AddToJson, which copies them into a
 * MicroInstallerUi.App entry.
 */
using System;

namespace BrilaLix.renviNo.Common
{
    public class GMAppInfo
    {
        public string name;
        public string img;
        public string package;
        public string activity;
        public string apkUrl;
        public string helpUrl;
        /// <summary>
        /// Kept as text; GMAppsManager stores it as a number, and text that is no integer, such as
        /// "1.2b", becomes 0.
        /// </summary>
        public string version;

        public GMAppInfo(string name, string img, string package, string activity,
                         string apkUrl, string helpUrl, string version)
        {
            this.name = name;
            this.img = img;
            this.package = package;
            this.activity = activity;
            this.apkUrl = apkUrl;
            this.helpUrl = helpUrl;
            this.version = version;
        }
    }
}
