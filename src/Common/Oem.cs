/*
 * Reads OEM settings from the app config once, through a shared instance. IsDXSetupToBeExecuted is
 * true only for "true", in any letter case.
 */
using System;
using System.Configuration;

namespace BrilaLix.renviNo.Common
{
    public class Oem
    {
        public static Oem Instance = new Oem();

        public string DesktopShortcutFileName = ConfigurationManager.AppSettings["DesktopShortcutFileName"];
        public bool IsDXSetupToBeExecuted =
            String.Compare(ConfigurationManager.AppSettings["IsDXSetupToBeExecuted"], "true", true) == 0;
    }
}
