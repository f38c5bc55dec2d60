/*
 * Unit tests against real files and a local stats server. GMAppsManager's JSON must read back
 * through MicroInstallerUi.GetJson, and Client must post fields and a file raw, and throw when
 * nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.HTTP;
using CodeTitans.JSon;
using Xunit;

namespace BrilaLix.renviNo.MicroInstaller.Tests
{
    public class RuleTests
    {
        [Fact]
        public void AppsManagerWritesEntriesTheInstallerReads()
        {
            string json = Path.Combine(Strings.GameManagerHomeDir, "installedApps.json");
            Directory.CreateDirectory(Strings.GameManagerHomeDir);
            // GMAppsManager reads the file when it is built, so the file must exist first.
            File.WriteAllText(json, "[]");

            GMAppsManager manager = new GMAppsManager(GMAppsManager.JSON_TYPE_INSTALLED_APPS);
            // "1.2b" is no integer, so this app's version becomes 0.
            manager.AddToJson(new GMAppInfo("Game", "file:///game.png", "com.game", ".Main", "", "", "1.2b"));
            // Same package as "Game", so this add is skipped and only two apps remain.
            manager.AddToJson(new GMAppInfo("Again", "file:///again.png", "com.game", ".Main", "", "", "2"));
            manager.AddToJson(new GMAppInfo("Other", "file:///other.png", "com.other", ".Main", "", "", "7"));
            // Only com.game gets a timestamp. com.other keeps the empty last_used.
            manager.UpdateAppTimeStamp("com.game");

            MicroInstallerUi.App[] apps = MicroInstallerUi.GetJson(new JSonReader().ReadAsJSonObject(File.ReadAllText(json)));
            Assert.Equal(2, apps.Length);
            Assert.Equal("Game", apps[0].title);
            Assert.Equal("file:///game.png", apps[0].iconUrl);
            Assert.Equal(0, apps[0].version);
            Assert.NotEqual("", apps[0].last_used);
            Assert.Equal(7, apps[1].version);
            Assert.Equal("", apps[1].last_used);
        }

        [Fact]
        public void ClientPostsFieldsAndFileAndThrowsOnError()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brilalix-client-test");
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "stats.log");
            string upload = Path.Combine(dir, "upload.log");
            File.Delete(log);
            // The braces show that the file bytes are posted raw and never pass through string
            // formatting.
            File.WriteAllText(upload, "log line {0}");
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("install_status", "failed");
            int port = JobTests.FreePort();
            string url = "http://127.0.0.1:" + port + "/stats";

            // No server listens on the port yet, so the refused connection throws WebException.
            Assert.Throws<WebException>(delegate { Client.HTTPGaeFileUploader(url, fields, null, null, null, false); });
            Process stats = JobTests.StartStats(port, log);
            try
            {
                Assert.Equal("ok", Client.HTTPGaeFileUploader(url, fields, null, upload, "text/plain", false));
            }
            finally
            {
                stats.Kill();
            }

            string posted = File.ReadAllText(log);
            Assert.Contains("POST /stats", posted);
            Assert.Contains("name=\"install_status\"\r\n\r\nfailed\r\n", posted);
            Assert.Contains("filename=\"upload.log\"\r\nContent-Type: text/plain\r\n\r\nlog line {0}\r\n", posted);
        }
    }
}
