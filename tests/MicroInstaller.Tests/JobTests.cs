using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrilaLix.renviNo.Common;
using CodeTitans.JSon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaLix.renviNo.MicroInstaller.Tests
{
    // Each job as its user starts it, through stubs/run.sh, from a clean state.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Goes five levels up from the test output folder,
        /// tests/MicroInstaller.Tests/bin/Debug/&lt;framework&gt;/, to the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLixGameManager");
        /// <summary>
        /// Mono stores the LocalMachine registry as folders with values.xml files, using lowercase
        /// key names.
        /// </summary>
        const string Registry = "/etc/mono/registry/LocalMachine/software/";
        const string UninstallEntry = Registry + "microsoft/windows/currentversion/uninstall/brilalix game manager";
        const string Work = "/tmp/brilalix-tests";
        const string Temp = Work + "/temp";
        const string Desktop = Work + "/Public/Desktop";

        /// <summary>
        /// Picked once per test instance. It is passed to run.sh as STATS_PORT and used for the
        /// server.
        /// </summary>
        readonly int port = FreePort();
        readonly Process stats;

        public JobTests()
        {
            // Removing all of these means each test starts with nothing installed and no apps.
            foreach (string dir in new string[] { InstallDir, Strings.GadgetDir, Registry + "brilalixgamemanager", UninstallEntry, Work })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            Directory.CreateDirectory(Temp);
            // The server writes every request it receives to stats.log, which Events() parses.
            stats = StartStats(port, Temp + "/stats.log");
        }

        public void Dispose()
        {
            stats.Kill();
        }

        [Fact]
        public void Install()
        {
            Run();

            // A fresh install writes an empty app list.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(Strings.GameManagerHomeDir, "installedApps.json")));
            Assert.True(File.Exists(InstallDir + "/uninstall.exe.config"));
            Assert.Contains(InstallDir, File.ReadAllText(Registry + "brilalixgamemanager/values.xml"));
            Assert.Contains("UseScaling", File.ReadAllText(Registry + "brilalixgamemanager/config/values.xml"));
            Assert.Contains("USER_GUID", File.ReadAllText(Registry + "brilalix/values.xml"));
            Assert.Contains(InstallDir + "/uninstall.exe uninstall", File.ReadAllText(UninstallEntry + "/values.xml"));
            Assert.Contains("target=" + InstallDir + "/BrilaLix.exe", File.ReadAllText(Desktop + "/BrilaLix.lnk"));
            // The game manager is started last and not waited for.
            WaitFor(delegate { return File.ReadAllText(Temp + "/standins.log").Contains(InstallDir + "/BrilaLix.exe"); });
            string log = File.ReadAllText(Temp + "/standins.log");
            Assert.Contains("netsh.exe http add urlacl url=http://*:2881/", log);
            Assert.Contains("netsh.exe http add urlacl url=http://*:2890/", log);
            Assert.Contains("PinUnpinShortcut.exe -pin", log);
            Assert.Contains("DXSETUP.exe /silent", log);
            Assert.Contains("mi-install/started", Events());
            Assert.Contains("mi-install/completed", Events());
        }

        [Fact]
        public void AppPlayerAppsJoinTheGameManager()
        {
            Directory.CreateDirectory(Strings.GadgetDir);
            File.WriteAllText(Path.Combine(Strings.GadgetDir, "new.png"), "icon");
            // Three entries: com.new, the help package and com.new again. Only one com.new entry
            // is expected, with its version text "3" stored as 3 and its icon copied as
            // com.new.png.
            File.WriteAllText(Path.Combine(Strings.GadgetDir, "apps.json"), "[" +
                "{'img':'new.png','name':'New','system':'0','package':'com.new','activity':'.Main','version':'3'}," +
                "{'img':'new.png','name':'Help','system':'0','package':'com.brilalix.help','activity':'.Main'}," +
                "{'img':'new.png','name':'New','system':'0','package':'com.new','activity':'.Main','version':'3'}]");

            Run();

            MicroInstallerUi.App[] apps = InstalledApps();
            Assert.Single(apps);
            Assert.Equal("com.new", apps[0].pkgName);
            Assert.Equal(3, apps[0].version);
            Assert.Equal("icon", File.ReadAllText(Path.Combine(Strings.GameManagerHomeDir, "com.new.png")));
        }

        [Fact]
        public void CorruptAppsJsonIsSkipped()
        {
            Directory.CreateDirectory(Strings.GadgetDir);
            // Truncated JSON, yet the install must still complete with an empty list.
            File.WriteAllText(Path.Combine(Strings.GadgetDir, "apps.json"), "[{'img':");

            Run();

            Assert.Equal("[]", File.ReadAllText(Path.Combine(Strings.GameManagerHomeDir, "installedApps.json")));
            Assert.Contains("mi-install/completed", Events());
        }

        [Fact]
        public void UpgradeKeepsUserApps()
        {
            // The first run installs. The second runs over that install, uninstalling first, yet
            // the user's app and icon must survive.
            Run();
            AddUserApp();

            Run();

            Assert.Contains("mi-uninstall/completed", Events());
            Assert.Equal("com.user.mine", Assert.Single(InstalledApps()).pkgName);
            Assert.Equal("icon", File.ReadAllText(Path.Combine(Strings.GameManagerHomeDir, "com.user.mine.png")));
        }

        [Fact]
        public void FailureIsReported()
        {
            // Only the exe and its config are copied, with no DataDir.zip beside them. The install
            // fails and posts its log file along with the failure event.
            Directory.CreateDirectory(Work + "/nozip");
            foreach (string file in new string[] { "MicroInstaller.exe", "MicroInstaller.exe.config" })
            {
                File.Copy(Path.Combine(Root, "src/MicroInstaller/bin/Debug/net48", file), Work + "/nozip/" + file);
            }

            Run(Work + "/nozip/MicroInstaller.exe");

            Assert.Contains("mi-install/failed", Events());
            string posted = File.ReadAllText(Temp + "/stats.log");
            Assert.Contains("filename=\"MicroInstaller.log\"", posted);
            Assert.Contains("DataDir.zip", posted);
        }

        [Fact]
        public void Uninstall()
        {
            Run();
            AddUserApp();
            File.WriteAllText(Desktop + "/Mine.lnk", "shortcut");

            // The uninstall finishes after run.sh returns, so the test waits for its completed
            // event.
            Run(InstallDir + "/uninstall.exe", "uninstall");
            WaitFor(delegate { return Events().Contains("mi-uninstall/completed"); });

            Assert.Contains("mi-uninstall/started", Events());
            Assert.False(Directory.Exists(InstallDir));
            Assert.False(Directory.Exists(Registry + "brilalixgamemanager"));
            Assert.False(Directory.Exists(UninstallEntry));
            // Mine.lnk matches the added app's title "Mine", so it is removed along with the
            // installer's own shortcut.
            Assert.Empty(Directory.GetFiles(Desktop));
        }

        static void AddUserApp()
        {
            // A single app entry in the member names that MicroInstallerUi.GetJson reads.
            File.WriteAllText(Path.Combine(Strings.GameManagerHomeDir, "installedApps.json"),
                "[{'title':'Mine','pkgName':'com.user.mine','activity':'.A','iconUrl':'com.user.mine.png'," +
                "'apkUrl':'','helpurl':'','version':1,'last_used':''}]");
            File.WriteAllText(Path.Combine(Strings.GameManagerHomeDir, "com.user.mine.png"), "icon");
        }

        static MicroInstallerUi.App[] InstalledApps()
        {
            string json = File.ReadAllText(Path.Combine(Strings.GameManagerHomeDir, "installedApps.json"));
            return MicroInstallerUi.GetJson(new JSonReader().ReadAsJSonObject(json));
        }

        void Run(params string[] args)
        {
            // The arguments are joined with spaces and not quoted. With none, run.sh runs the
            // installer.
            ProcessStartInfo start = new ProcessStartInfo(Root + "/stubs/run.sh", string.Join(" ", args));
            start.UseShellExecute = false;
            start.EnvironmentVariables["TEMP"] = Temp;
            start.EnvironmentVariables["PUBLIC"] = Work + "/Public";
            start.EnvironmentVariables["STATS_PORT"] = port.ToString();
            using (Process proc = Process.Start(start))
            {
                // The script gets 60 seconds before it is killed and the test fails.
                if (!proc.WaitForExit(60000))
                {
                    proc.Kill();
                    Assert.Fail("run.sh " + start.Arguments + " did not end");
                }
            }
        }

        // "install_type/install_status" of each post to the stats stand-in.
        List<string> Events()
        {
            List<string> events = new List<string>();
            string log = File.Exists(Temp + "/stats.log") ? File.ReadAllText(Temp + "/stats.log") : "";
            // Each chunk after "POST /" is one request. A chunk holding
            // name="install_type"\r\n\r\nmi-install\r\n and a status of completed gives
            // "mi-install/completed".
            foreach (string post in log.Split(new string[] { "POST /" }, StringSplitOptions.RemoveEmptyEntries))
            {
                events.Add(Field(post, "install_type") + "/" + Field(post, "install_status"));
            }
            return events;
        }

        static string Field(string post, string name)
        {
            string head = "name=\"" + name + "\"\r\n\r\n";
            // The value starts right after the header's blank line and ends at the next CRLF.
            int at = post.IndexOf(head) + head.Length;
            return post.Substring(at, post.IndexOf("\r\n", at) - at);
        }

        static void WaitFor(Func<bool> done)
        {
            // Tries up to 600 times, 100 ms apart (about 60 s), then asserts one last time.
            for (int i = 0; i < 600 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out");
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. Stopping the listener frees it again for
            // the stats server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process StartStats(int port, string log)
        {
            // Runs stubs/stats_server.py with the port and the log path.
            Process server = Process.Start("python3", string.Format("{0}/stubs/stats_server.py {1} {2}", Root, port, log));
            WaitFor(delegate
            {
                try
                {
                    // The server counts as ready once a TCP connection succeeds.
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return server;
        }
    }
}
