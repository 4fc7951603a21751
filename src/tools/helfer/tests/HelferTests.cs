/*
 * Tests the tray helper end to end by creating the real HelperContext inside this process and
 * clicking its context-menu items, as a player would. Each test runs on its own STA thread and
 * pumps Windows Forms messages until the status text or a file shows the expected result. The
 * tests share a temporary folder, the modSettings directory (emptied before each test), a local
 * site process started with that folder and port, and the captured tray icon. Call StartSite
 * before Start when the helper must reach the site during startup, and call Start before using
 * Item, Status or Poll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace DaldaRel.Tests
{
    // Die Tests bedienen den echten HelperContext über sein Tray-Menü, wie ein Spieler es tut, einer nach dem anderen.
    // HOME (frisch), MONO_IOMAP=all und die Anzeige (xvfb-run) kommen von außen, siehe README.
    public class HelferTests : IDisposable
    {
        /// <summary>
        /// These 19-character keys are accepted, while OhneGueltigenHofKeinEingang expects keys of
        /// 7 and 15 characters to be ignored.
        /// </summary>
        const string KeyA = "DR-AAAA1111BBBB2222";
        const string KeyB = "DR-CCCC3333DDDD4444";
        const string NoFarm = "Noch kein Hof gefunden – Spielstand mit dem Mod laden";
        /// <summary>
        /// The port is chosen once per test run, and every test and the site process share it.
        /// </summary>
        static readonly int Port = FreePort();
        static readonly string Site = "http://127.0.0.1:" + Port + "/";
        static readonly string ModSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "My Games", "FarmingSimulator2025", "modSettings");
        static readonly string Inbox = Path.Combine(ModSettings, "FS25_DaldaRel_inbox.xml");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder for
        /// farms.txt, calls.txt and downloads.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "daldarel-" + Guid.NewGuid().ToString("N"));
        Process site;
        NotifyIcon tray;

        static HelferTests()
        {
            Environment.SetEnvironmentVariable("DALDAREL_SITE", Site); // bevor HelperContext zum ersten Mal läuft
        }

        public HelferTests()
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(ModSettings);
            // Only files are deleted, so farms, inbox and outbox files left by an earlier test
            // cannot affect this one.
            foreach (string f in Directory.GetFiles(ModSettings)) File.Delete(f);
        }

        public void Dispose()
        {
            // Dispose also runs when a test throws, so the site process is killed either way.
            StopSite();
        }

        [Fact]
        public void AutostartSchaltetDenRunEintragEinUndAus()
        {
            Run(delegate
            {
                const string run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
                Registry.CurrentUser.CreateSubKey(run).Close(); // unter Windows ist der Schlüssel immer da
                Start();
                ToolStripMenuItem item = Item("Mit Windows starten");
                item.PerformClick();
                // The helper runs in this process, so it registers the same quoted executable path
                // under the value name CalbeVel.
                Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(run).GetValue("CalbeVel"));
                Assert.True(item.Checked);
                item.PerformClick();
                Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("CalbeVel"));
                Assert.False(item.Checked);
            });
        }

        [Fact]
        public void OhneGueltigenHofKeinEingang()
        {
            Run(delegate
            {
                Start();
                // No farms file exists yet, so a poll reports that no farm has been found.
                Assert.Equal(NoFarm, Poll());
                Farms("DR-kurz", "DR-AAAA1111BBBB"); // 7 und 15 Zeichen
                Assert.Equal(NoFarm, Poll());
                Assert.False(File.Exists(Inbox));
            });
        }

        [Fact]
        public void AbrufSchreibtDenEingangFuerJedenBekanntenHof()
        {
            Run(delegate
            {
                File.WriteAllText(Path.Combine(folder, "farms.txt"), KeyA + "\tgut-1\tGutschrift\t500 € für \"Weizen\" & <Gerste>\n" +
                    KeyA + "\tkauf-2\tKauf\tTraktor\n" + KeyB + "\trueck-3\tRückgabe\tPflug\n");
                StartSite();
                Farms(KeyA, "DR-UNBEKANNT-0000", KeyA, "DR-kurz", KeyB);
                Start(); // ruft gleich beim Start ab
                // The count of 3 is KeyA's two items plus KeyB's one. The unknown farm adds none.
                Assert.StartsWith("Verbunden – 3 Vorgänge offen, ", Status.Text);
                XmlDocument inbox = new XmlDocument();
                inbox.Load(Inbox);
                // The inbox is flattened to "key:input/type,…" for each farm element, with farms
                // joined by spaces.
                Assert.Equal(KeyA + ":gut-1/Gutschrift,kauf-2/Kauf " + KeyB + ":rueck-3/Rückgabe", string.Join(" ",
                    inbox.SelectNodes("//farm").Cast<XmlElement>().Select(f => f.GetAttribute("key") + ":" + string.Join(",",
                        f.SelectNodes("item").Cast<XmlElement>().Select(i => i.GetAttribute("input") + "/" + i.GetAttribute("type"))))));
                Assert.Equal("500 € für \"Weizen\" & <Gerste>", inbox.SelectSingleNode("//item[@input='gut-1']/@text").Value);
                // Substring(10) removes the 10-character prefix "/c.php?id=", which leaves only
                // the key.
                Assert.Equal(new[] { KeyA, "DR-UNBEKANNT-0000", KeyB }, Calls("/c.php?id=").Select(c => c.Substring(10)));

                StopSite();
                // Once the site is killed, a manual poll must report that there is no connection.
                Assert.StartsWith("Keine Verbindung", Poll());
            });
        }

        [Fact]
        public void AusgangMeldetJedenFallDerSeiteEinmal()
        {
            Run(delegate
            {
                StartSite();
                File.WriteAllText(Path.Combine(ModSettings, "FS25_DaldaRel_outbox.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<outbox>\n" +
                    "  <u id=\"ls-1\" url=\"" + Site + "meldung.php?id=ls-1\"/>\n" +
                    "  <u id=\"ls-2\" url=\"" + Site + "meldung.php?id=ls-2\"/>\n" +
                    "  <u id=\"ls-3\" url=\"http://localhost:" + Port + "/meldung.php?id=ls-3\"/>\n</outbox>\n");
                string sent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeVel", "gesendet.txt");
                Start();
                Assert.True(Pump(() => File.Exists(sent), 10));
                Exit();
                Start(); // Neustart: die gemerkten Fälle gehen nicht noch einmal raus
                // This waits the full 7 seconds with no exit condition, giving the restarted
                // helper time to resend anything it would resend.
                Pump(() => false, 7);
                Assert.Equal(new[] { "/meldung.php?id=ls-1", "/meldung.php?id=ls-2" }, Calls("/meldung.php"));
                Assert.Equal(new[] { "ls-1", "ls-2" }, File.ReadAllLines(sent));
            });
        }

        [Fact]
        public void UpdateMitFremderSignaturWirdNichtAngeboten()
        {
            Run(delegate
            {
                StartSite();
                Directory.CreateDirectory(Path.Combine(folder, "download"));
                // The version file has four lines: a higher version, the download URL, 64 zero
                // characters and the base64 form of 384 zero bytes.
                File.WriteAllText(Path.Combine(folder, "download", "helfer-version.txt"), "99.0.0.0\n" + Site + "download/helfer.exe\n" +
                    new string('0', 64) + "\n" + Convert.ToBase64String(new byte[384]) + "\n");
                Start();
                // The helper requests the version file with a "?t=" query. The test waits until
                // that request is logged, then gives the helper one more second to handle the
                // answer.
                Assert.True(Pump(() => Calls("/download/helfer-version.txt?t=").Any(), 10));
                Pump(() => false, 1);
                Assert.False(Item("Update").Available);
            });
        }

        // --- wie ein Spieler: Menü anklicken, warten, lesen ---

        // jeder Test auf eigenem Thread: die Timer beendeter Helfer (Beenden stoppt nur den Abruf) ticken nur dort
        void Run(ThreadStart test)
        {
            Exception error = null;
            // WinForms needs an STA thread. An exception is caught here and rethrown on the xUnit
            // thread so the test fails, and Exit runs only when the test passed with a helper
            // still open.
            Thread thread = new Thread(delegate ()
            {
                try { test(); if (tray != null) Exit(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw error;
        }

        void Start()
        {
            Type type = Type.GetType("DaldaRel.HelperContext, helfer");
            // The true argument allows a non-public constructor. The type is looked up by its
            // assembly-qualified name in the assembly "helfer".
            object helper = Activator.CreateInstance(type, true);
            // The private field tray is read by reflection, because the menu is the only surface
            // the tests drive.
            tray = (NotifyIcon)type.GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper);
            // Waits until the status has left its start-up text, which shows that the first poll
            // has finished.
            Assert.True(Pump(() => Status.Text != "Startet …", 10)); // der Abruf beim Start ist durch
        }

        void Exit()
        {
            Item("Beenden").PerformClick();
            Assert.False(tray.Visible);
            tray = null;
        }

        // Status leeren, "Jetzt abrufen" klicken (wieder, solange noch ein Abruf läuft) und auf den neuen Status warten
        string Poll()
        {
            // Clearing the text lets any new text signal the result. While it stays empty, the
            // loop clicks "Jetzt abrufen" again every 50 ms.
            Status.Text = "";
            Assert.True(Pump(() =>
            {
                if (Status.Text != "") return true;
                Item("Jetzt abrufen").PerformClick();
                return false;
            }, 10));
            return Status.Text;
        }

        ToolStripItem Status
        {
            get { return tray.ContextMenuStrip.Items[0]; }
        }

        ToolStripMenuItem Item(string text)
        {
            // Matching by prefix also finds items whose text has a suffix. First throws if no item
            // matches.
            return tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
        }

        static bool Pump(Func<bool> done, int seconds)
        {
            // Checks about every 50 ms. DoEvents lets the helper's timers and menu handlers run on
            // this thread, and the method returns false when the time runs out.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            {
                Application.DoEvents();
                if (done()) return true;
            }
            return false;
        }

        static void Farms(params string[] keys)
        {
            // Keys are written without escaping, which the plain test keys do not need.
            File.WriteAllText(Path.Combine(ModSettings, "FS25_DaldaRel.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<daldaRel>\n" +
                string.Concat(keys.Select(k => "  <identity farmKey=\"" + k + "\"/>\n")) + "</daldaRel>\n");
        }

        string[] Calls(string start)
        {
            string file = Path.Combine(folder, "calls.txt");
            // Returns an empty array when the site was never started or has never been called.
            return File.Exists(file) ? File.ReadAllLines(file).Where(c => c.StartsWith(start)).ToArray() : new string[0];
        }

        void StartSite()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "daldarel.exe");
            site = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + folder + "\" " + Port)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first output line blocks until the site reports that it is listening.
            site.StandardOutput.ReadLine(); // "DaldaRel-Stand-in auf …": er lauscht
        }

        void StopSite()
        {
            // Returning early lets both Dispose and a test that stopped the site call this method
            // safely.
            if (site == null) return;
            site.Kill();
            site.WaitForExit();
            site = null;
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped again so
            // that the site can bind to that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
