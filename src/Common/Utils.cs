/*
 * Helpers for the installer: posting install events, ending and starting processes, reading the
 * user GUID from the registry, and small font and path lookups. SendInstallEvent uses GetUserGUID
 * and the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using BrilaLix.renviNo.Common.HTTP;
using Microsoft.Win32;

namespace BrilaLix.renviNo.Common
{
    public static class Utils
    {
        // Posts the event to the install stats service; a failed post throws.
        public static void SendInstallEvent(string type, string status)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("install_type", type);
            data.Add("install_status", status);
            // Without the BrilaLix registry key this is null, and the guid field is posted with an
            // empty value.
            data.Add("guid", GetUserGUID());
            // This gives ChannelsUrl followed by "/stats/installstats".
            string url = Strings.ChannelsUrl + '/' + Strings.BsInstallStatsUrl;
            Logger.Info("Sending install event {0} {1}", type, status);
            Client.HTTPGaeFileUploader(url, data, null, null, null, false);
        }

        public static void KillProcessesByName(string[] names)
        {
            foreach (string name in names)
            {
                foreach (Process proc in Process.GetProcessesByName(name))
                {
                    // Each process gets its own try, so one that has already exited or cannot be
                    // killed does not stop the others.
                    try
                    {
                        Logger.Info("Killing {0} ({1})", name, proc.Id);
                        proc.Kill();
                        // Waits for exit so the process's files are released when the method
                        // returns.
                        proc.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to kill " + name + ": " + ex.Message);
                    }
                }
            }
        }

        public static void ExitAgent()
        {
            // The name has no ".exe", as GetProcessesByName expects.
            KillProcessesByName(new string[] { "HD-Agent" });
        }

        public static string GetSystemFontName()
        {
            return SystemFonts.MessageBoxFont.Name;
        }

        public static string GetUserGUID()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\BrilaLix"))
            {
                // Returns null when the key is missing. The value is cast to string.
                return key == null ? null : (string)key.GetValue("USER_GUID");
            }
        }

        public static int RunCmd(string file, string args, string workingDir)
        {
            Logger.Info("Running {0} {1}", file, args);
            Process proc = new Process();
            proc.StartInfo.FileName = file;
            proc.StartInfo.Arguments = args;
            // Without the shell, file must name an executable, not a document. CreateNoWindow
            // hides a console window.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            if (workingDir != null)
            {
                proc.StartInfo.WorkingDirectory = workingDir;
            }
            proc.Start();
            // Blocks until the command ends and returns its exit code.
            proc.WaitForExit();
            Logger.Info("{0} exited with {1}", file, proc.ExitCode);
            return proc.ExitCode;
        }

        public static void RunDxSetup(string exeDir)
        {
            string dxDir = Path.Combine(exeDir, "DXSETUP");
            // DXSETUP.exe runs silently with its own folder, exeDir\DXSETUP, as the working
            // directory.
            RunCmd(Path.Combine(dxDir, "DXSETUP.exe"), "/silent", dxDir);
        }

        public static string GetFileURI(string path)
        {
            return new Uri(path).AbsoluteUri;
        }
    }
}
