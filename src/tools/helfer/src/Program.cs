/*
 * Runs a single-instance tray helper that links a game mod's files under the user's Documents
 * folder with a web site. Every 20 seconds a poll reads the farm keys from the mod's settings XML,
 * fetches the open items for each key, and rewrites an inbox XML for the mod. Every 3 seconds the
 * outbox XML the mod writes is scanned, and each new report URL is requested once; sent ids
 * persist in a local text file. Self-update reads a signed version file, downloads the new
 * executable, checks its SHA-256, swaps the files and restarts with "--updated". All network and
 * file work runs on pool threads, and menu and tray changes are marshalled back through a hidden
 * control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace DaldaRel
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The "--updated" flag is passed by InstallUpdate when it starts the new executable,
            // and it turns on the wait loop below.
            bool afterUpdate = Array.IndexOf(Environment.GetCommandLineArgs(), "--updated") >= 0;
            bool created;
            // With initiallyOwned true, created comes back false when another process already
            // holds the named mutex, which is the case while the previous version is still
            // shutting down.
            using (Mutex mutex = new Mutex(true, "CalbeVel", out created))
            {
                // nach einem Update steht die ALTE Version noch auf dem Mutex,
                // bis sie beendet ist – kurz warten, statt zu fragen, ob er schon läuft
                for (int i = 0; !created && afterUpdate && i < 40; i++)
                {
                    // The loop runs at most 40 times at 250 ms, so an updated instance waits about
                    // 10 seconds for the old one to let go before giving up.
                    Thread.Sleep(250);
                    // An abandoned mutex means the old process ended without releasing it;
                    // ownership still passes to this thread, so that counts as acquired.
                    try { created = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { created = true; }
                }
                if (!created)
                {
                    MessageBox.Show("Der DaldaRel-Helfer läuft schon (Symbol unten rechts neben der Uhr).",
                        "DaldaRel-Helfer");
                    return;
                }
                // Set before any WebClient is created, so every request in HelperContext uses TLS
                // 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                // Run blocks until Application.Exit, so the mutex stays held for the whole
                // lifetime of the helper and is released only when the using block ends.
                Application.Run(new HelperContext());
            }
        }
    }

    /// <summary>
    /// Owns the tray icon, both timers and all state shared between the UI thread and the
    /// pool-thread workers that poll, report and update.
    /// </summary>
    class HelperContext : ApplicationContext
    {
        // die Adresse der Seite lässt sich mit DALDAREL_SITE umstellen (z. B. auf den Stand-in in stubs/)
        static readonly string SiteUrl = Environment.GetEnvironmentVariable("DALDAREL_SITE") ?? "https://daldarel.example/";
        /// <summary>
        /// The farm key is appended directly, so a poll for one key requests c.php?id= followed by
        /// that key.
        /// </summary>
        static readonly string ApiUrl = SiteUrl + "c.php?id=";
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string RunName = "CalbeVel";
        /// <summary>
        /// RSA public key in XML form, used only by SignatureValid to check the version file.
        /// </summary>
        const string UpdatePublicKey = "<RSAKeyValue><Modulus>zqvGTX+ewA/EQB6cJg1t1gFpfkzAvOpZNoB74IhD6dp4XrzP6Wj7X3nGK+kvreDjod9JmuREBMEtXUAaWsQ+cbMCZ5hrvJIbcUX7lQvCtEeobdFN81dib/O0pfo9SQf2cvpxkOBPKkOrOHueUf8zqWYdKKPiZdWYewaq8lrn+oHd95HjFQ+3/5YmuAxm5nb7aUHWiZtb/Mr0ivpIAo+EtF//lh9JO9Ludv1bdfVkqhQ7WyyKDLCUnMyuBNvTshtR9+gqlpaK+LoIoFt2Kwy7BDYsgUOnsduiD1NVU+IQVmQftDuhE1iUsqPVzzQvIuKiBQpjxrLcOnP+mDxgL3R4mSRfiBoMCYI1Q2skXuIZ6blXVhfGbu5YukISo0qcb2Q/WIl7HvSi6RvHFvFHYdZgYgI7AWjXRZp1ym37NMCcLp6WFPCnadakLknSMUzVBCAltq0n6nT2cqAZr/vkhlgQZuGgWGVTrltohUTqzt+8DfgUAWGFXz/K6VtYzplslORl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        static readonly string UpdateUrl = SiteUrl + "download/helfer-version.txt";

        readonly NotifyIcon tray;
        /// <summary>
        /// A hidden control that is never shown; pool-thread work calls BeginInvoke on it so menu
        /// and tray changes run on the thread that created them.
        /// </summary>
        readonly Control invoker;
        readonly ToolStripMenuItem statusItem;
        readonly ToolStripMenuItem autostartItem;
        readonly ToolStripMenuItem updateItem;
        /// <summary>
        /// updateFile and updateHash are null until CheckForUpdate accepts a newer signed version;
        /// InstallUpdate does nothing while updateFile is null.
        /// </summary>
        string updateFile;
        string updateHash;
        /// <summary>
        /// Counts poll ticks between update checks and is reset to zero each time a check is
        /// started.
        /// </summary>
        int updateCheckTicks;
        readonly Timer timer;
        readonly Timer outboxTimer;
        bool outboxBusy;
        /// <summary>
        /// Incremented by every poll that finds farm keys and written into the inbox root; the
        /// new-item balloon is suppressed while it is 1.
        /// </summary>
        int seq;
        bool busy;
        /// <summary>
        /// Input ids seen so far, kept in memory only; after a restart the first keyed poll refills
        /// it, and seq &gt; 1 keeps that refill from raising a balloon.
        /// </summary>
        readonly HashSet<string> known = new HashSet<string>();
        /// <summary>
        /// sentIds answers "already reported?" quickly, while sentOrder keeps the same ids in
        /// arrival order so the oldest can be dropped past 3000 and the file can be written in
        /// order.
        /// </summary>
        readonly HashSet<string> sentIds = new HashSet<string>();
        readonly Queue<string> sentOrder = new Queue<string>();

        public HelperContext()
        {
            invoker = new Control();
            // BeginInvoke throws on a control without a handle, so reading Handle here forces it
            // to be created on the UI thread before any worker runs.
            var handle = invoker.Handle; // Empfänger im eigenen Thread, damit immer BeginInvoke geht

            statusItem = new ToolStripMenuItem("Startet …") { Enabled = false };
            autostartItem = new ToolStripMenuItem("Mit Windows starten", null, delegate { ToggleAutostart(); });
            autostartItem.Checked = IsAutostart();
            // Hidden until CheckForUpdate offers a version; bold so it stands out in the menu.
            updateItem = new ToolStripMenuItem("Update installieren", null, delegate { InstallUpdate(); }) { Visible = false };
            updateItem.Font = new Font(updateItem.Font, FontStyle.Bold);

            var menu = new ContextMenuStrip();
            menu.Items.Add(statusItem);
            menu.Items.Add(updateItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Jetzt abrufen", null, delegate { Poll(); }));
            menu.Items.Add(autostartItem);
            menu.Items.Add(new ToolStripMenuItem("daldarel.example öffnen", null,
                delegate { Process.Start(SiteUrl); }));
            menu.Items.Add(new ToolStripMenuItem("Version " + CurrentVersion()) { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Beenden", null, delegate { Exit(); }));

            Icon icon = SystemIcons.Application;
            // If the icon cannot be taken from the executable, the generic application icon is
            // kept.
            try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            tray = new NotifyIcon { Icon = icon, Text = "DaldaRel-Helfer", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { Poll(); };

            // Clears a leftover .old file from a previous update in the background.
            CleanupOldVersion();

            timer = new Timer { Interval = 20000 };
            timer.Tick += delegate
            {
                Poll();
                // alle sechs Stunden (20-s-Takt × 1080) nach einer neuen Version schauen
                if (++updateCheckTicks >= 1080) { updateCheckTicks = 0; CheckForUpdate(); }
            };
            timer.Start();

            // Known ids are loaded before the outbox timer starts, so reports from earlier runs
            // are not sent again.
            LoadSentIds();
            outboxTimer = new Timer { Interval = 3000 };
            outboxTimer.Tick += delegate { SendOutbox(); };
            outboxTimer.Start();

            bool afterUpdate = Array.IndexOf(Environment.GetCommandLineArgs(), "--updated") >= 0;
            tray.ShowBalloonTip(4000, afterUpdate ? "Update installiert" : "DaldaRel-Helfer läuft",
                afterUpdate ? "Der Helfer läuft jetzt mit Version " + CurrentVersion() + "."
                            : "Gutschriften, Käufe und Rückgaben werden jetzt automatisch in dein Spiel gebucht.",
                ToolTipIcon.Info);
            // A first poll and update check run right away instead of waiting for the first
            // 20-second tick.
            Poll();
            CheckForUpdate();
        }

        static string CurrentVersion()
        {
            // The assembly version feeds the User-Agent, the menu text and the comparison in
            // CheckForUpdate.
            return typeof(Program).Assembly.GetName().Version.ToString();
        }

        // signierte Versionsdatei lesen – neu ist die Version, wenn ihre Nummer höher ist
        void CheckForUpdate()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        web.Headers[HttpRequestHeader.UserAgent] = "CalbeVel/" + CurrentVersion();
                        // Cache-Schutz, denn der Text steht jetzt direkt beim Download
                        string[] lines = web.DownloadString(UpdateUrl + "?t=" + DateTime.Now.Ticks).Replace("\r", "").Split('\n');
                        if (lines.Length < 4) return;
                        if (!SignatureValid(lines[0].Trim() + "\n" + lines[1].Trim() + "\n" + lines[2].Trim(), lines[3].Trim())) return;
                        Version latest = new Version(lines[0].Trim());
                        // Version compares numerically part by part, so "1.10.0" counts as newer
                        // than "1.9.0", which a string comparison would not give.
                        if (latest <= new Version(CurrentVersion())) return;
                        string url = lines[1].Trim();
                        string hash = lines[2].Trim().ToLowerInvariant();
                        if (!url.StartsWith(SiteUrl)) return; // nur von der eigenen Seite
                        invoker.BeginInvoke((MethodInvoker)delegate
                        {
                            // The balloon appears only when the item turns visible; later checks
                            // update the stored URL, hash and text without another popup.
                            bool wasOffered = updateItem.Visible;
                            updateFile = url;
                            updateHash = hash;
                            updateItem.Text = "Update auf Version " + latest + " installieren";
                            updateItem.Visible = true;
                            if (!wasOffered)
                                tray.ShowBalloonTip(6000, "Update für den DaldaRel-Helfer",
                                    "Version " + latest + " ist da. Rechtsklick auf das Symbol → „Update installieren“.",
                                    ToolTipIcon.Info);
                        });
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// VerifyData hashes the UTF-8 bytes with SHA-256 and checks the signature against the
        /// embedded key; any exception, for example a malformed base64 string, yields false.
        /// </summary>
        static bool SignatureValid(string data, string signature)
        {
            try
            {
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
                {
                    key.FromXmlString(UpdatePublicKey);
                    return key.VerifyData(Encoding.UTF8.GetBytes(data), "SHA256", Convert.FromBase64String(signature));
                }
            }
            catch
            {
                return false;
            }
        }

        // Datei tauschen, neu starten, alte Version beenden – die neue räumt .old auf
        void InstallUpdate()
        {
            if (updateFile == null) return;
            // Disabling the item keeps a second click from starting a parallel download.
            updateItem.Enabled = false;
            updateItem.Text = "Update wird geladen …";
            string exe = Application.ExecutablePath;
            string fresh = exe + ".new";
            string old = exe + ".old";
            // The URL and hash are copied to locals so the worker does not depend on fields that a
            // later CheckForUpdate may change.
            string url = updateFile;
            string expected = updateHash;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        web.Headers[HttpRequestHeader.UserAgent] = "CalbeVel/" + CurrentVersion();
                        web.DownloadFile(url + "?t=" + DateTime.Now.Ticks, fresh); // Cache-Schutz
                    }
                    string actual;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(fresh))
                        actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    if (actual != expected)
                    {
                        File.Delete(fresh);
                        throw new Exception("Prüfsumme stimmt nicht – Download beschädigt");
                    }
                    // File.Move fails if the target exists, so an old copy from an earlier update
                    // is removed first.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(exe, old);     // die laufende .exe darf umbenannt werden
                    // The running executable is moved aside before the new file takes its name, so
                    // the path stays occupied by either the old or the new program.
                    File.Move(fresh, exe);
                }
                catch (Exception e) { error = e.Message; }
                // Success or failure is reported on the UI thread; on failure the item is enabled
                // again so the user can retry.
                invoker.BeginInvoke((MethodInvoker)delegate
                {
                    if (error != null)
                    {
                        updateItem.Enabled = true;
                        updateItem.Text = "Update erneut versuchen";
                        tray.ShowBalloonTip(6000, "Update fehlgeschlagen", error, ToolTipIcon.Warning);
                    }
                    else
                    {
                        // The new process starts with "--updated" and waits in Main for this
                        // process's mutex, which is released once Exit ends the message loop.
                        Process.Start(exe, "--updated");
                        Exit();
                    }
                });
            });
        }

        // die .old-Datei kann die alte Version selbst nicht löschen, solange sie noch läuft
        static void CleanupOldVersion()
        {
            string old = Application.ExecutablePath + ".old";
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Deletion fails while the old process still has the file open; up to 20 tries
                // with 500 ms pauses cover about the same 10 seconds that Main waits.
                for (int i = 0; i < 20 && File.Exists(old); i++)
                {
                    try { File.Delete(old); }
                    catch { Thread.Sleep(500); }
                }
            });
        }

        static string GameFolder()
        {
            // The Personal special folder is the user's Documents folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "My Games\\FarmingSimulator2025");
        }

        // die Hof-Schlüssel stehen in der Mod-Datei unter modSettings
        static List<string> ReadFarmKeys()
        {
            List<string> keys = new List<string>();
            string file = Path.Combine(GameFolder(), "modSettings\\FS25_DaldaRel.xml");
            if (!File.Exists(file)) return keys;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // Identity elements are matched at any depth; keys shorter than 16 characters are
            // skipped and duplicates are kept once, in file order.
            foreach (XmlNode n in doc.SelectNodes("//identity"))
            {
                XmlAttribute a = n.Attributes["farmKey"];
                if (a != null && a.Value.Length >= 16 && !keys.Contains(a.Value)) keys.Add(a.Value);
            }
            return keys;
        }

        void Poll()
        {
            // The flag is set on the UI thread and cleared in the worker's finally, so manual,
            // double-click and timer polls never overlap.
            if (busy) return;
            busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string status;
                // Collects the text of items whose input id was not seen before, for the balloon.
                List<string> fresh = new List<string>();
                try
                {
                    List<string> keys = ReadFarmKeys();
                    if (keys.Count == 0)
                    {
                        status = "Noch kein Hof gefunden – Spielstand mit dem Mod laden";
                    }
                    else
                    {
                        int count = 0;
                        StringBuilder doc = new StringBuilder();
                        seq++;
                        doc.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>\n");
                        doc.AppendFormat("<daldaRelInbox seq=\"{0}\">\n", seq);
                        using (WebClient web = new WebClient())
                        {
                            web.Encoding = Encoding.UTF8;
                            web.Headers[HttpRequestHeader.UserAgent] = "CalbeVel/" + CurrentVersion();
                            foreach (string key in keys)
                            {
                                // A reply starts with "OK", then one tab-separated line per item:
                                // "OK\nabc\tbuy\tTractor" gives input "abc", type "buy", text
                                // "Tractor". Any other first line skips that farm, and no farm
                                // element is written for it.
                                string body = web.DownloadString(ApiUrl + key).Replace("\r", "");
                                string[] lines = body.Split('\n');
                                if (lines.Length == 0 || lines[0] != "OK") continue;
                                doc.AppendFormat("  <farm key=\"{0}\">\n", Esc(key));
                                for (int i = 1; i < lines.Length; i++)
                                {
                                    string[] f = lines[i].Split('\t');
                                    // Lines with fewer than three fields, such as the empty line
                                    // after a trailing newline, are ignored; fields after the
                                    // third are dropped.
                                    if (f.Length < 3) continue;
                                    doc.AppendFormat("    <item input=\"{0}\" type=\"{1}\" text=\"{2}\"/>\n",
                                        Esc(f[0]), Esc(f[1]), Esc(f[2]));
                                    count++;
                                    if (known.Add(f[0])) fresh.Add(f[2]);
                                }
                                doc.Append("  </farm>\n");
                            }
                        }
                        doc.Append("</daldaRelInbox>\n");
                        // The inbox is rewritten completely on each successful poll, so items the
                        // site no longer returns disappear from it.
                        WriteInbox(doc.ToString());
                        status = string.Format("Verbunden – {0} {1} offen, {2:HH:mm:ss}",
                            count, count == 1 ? "Vorgang" : "Vorgänge", DateTime.Now);
                    }
                }
                catch (Exception e)
                {
                    // When an exception occurs WriteInbox is not reached, so the mod keeps reading
                    // the previous inbox.
                    status = "Keine Verbindung: " + e.Message;
                }
                try
                {
                    invoker.BeginInvoke((MethodInvoker)delegate
                    {
                        // Status text is cut to 60 characters plus an ellipsis to keep the menu
                        // narrow.
                        statusItem.Text = status.Length > 60 ? status.Substring(0, 60) + "…" : status;
                        if (fresh.Count > 0 && seq > 1)
                            tray.ShowBalloonTip(5000, "DaldaRel", string.Join("\n", fresh.ToArray()) + "\nWird im Spiel automatisch eingebucht.", ToolTipIcon.Info);
                    });
                }
                catch { }
                finally { busy = false; }
            });
        }

        // --- Ausgang: LS-Vorgänge direkt an die Seite melden ---

        static string SentFile()
        {
            // The folder under local application data is named RunName and created if missing; the
            // same path is used for reading and writing.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunName);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "gesendet.txt");
        }

        void LoadSentIds()
        {
            try
            {
                // One id per line; empty lines and duplicates are skipped so the set and the queue
                // hold the same ids.
                if (File.Exists(SentFile()))
                    foreach (string line in File.ReadAllLines(SentFile()))
                        if (line.Length > 0 && sentIds.Add(line)) sentOrder.Enqueue(line);
            }
            catch { }
        }

        void SendOutbox()
        {
            // The existence check runs on the UI thread; the flag is set only when there is a file
            // to process.
            if (outboxBusy) return;
            string path = Path.Combine(GameFolder(), "modSettings\\FS25_DaldaRel_outbox.xml");
            if (!File.Exists(path)) return;
            outboxBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);
                    List<KeyValuePair<string, string>> todo = new List<KeyValuePair<string, string>>();
                    // Each u element needs an id and a url attribute; ids already in sentIds are
                    // skipped before any request is made.
                    foreach (XmlNode n in doc.SelectNodes("//u"))
                    {
                        XmlAttribute ida = n.Attributes["id"];
                        XmlAttribute ua = n.Attributes["url"];
                        // nur noch nicht gesendete Fälle der eigenen Domain annehmen, der Rest bleibt liegen
                        if (ida != null && ua != null && !sentIds.Contains(ida.Value) && ua.Value.StartsWith(SiteUrl))
                            todo.Add(new KeyValuePair<string, string>(ida.Value, ua.Value));
                    }
                    if (todo.Count > 0)
                    {
                        using (WebClient web = new WebClient())
                        {
                            web.Headers[HttpRequestHeader.UserAgent] = "CalbeVel/" + CurrentVersion();
                            foreach (KeyValuePair<string, string> t in todo)
                            {
                                // The GET request is the report itself and its response is
                                // discarded; an exception stops the loop, leaving ids reported so
                                // far in memory but not yet in the file.
                                web.DownloadData(t.Value);
                                sentIds.Add(t.Key);
                                sentOrder.Enqueue(t.Key);
                            }
                        }
                        while (sentOrder.Count > 3000) sentIds.Remove(sentOrder.Dequeue());
                        // The file is rewritten only when something was sent, from the queue in
                        // arrival order.
                        File.WriteAllLines(SentFile(), sentOrder.ToArray());
                    }
                }
                catch { }
                finally { outboxBusy = false; }
            });
        }

        static void WriteInbox(string content)
        {
            string folder = Path.Combine(GameFolder(), "modSettings");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "FS25_DaldaRel_inbox.xml");
            string tmp = path + ".tmp";
            // Writing to a temporary file first means the mod never reads a half-written inbox;
            // UTF8Encoding(false) writes no byte-order mark before the XML declaration.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        static string Esc(string s)
        {
            // Escapes <, >, &, " and ' so server text can sit inside double-quoted XML attributes.
            return SecurityElement.Escape(s);
        }

        static bool IsAutostart()
        {
            // Opened read-only; a missing Run key or missing value both count as autostart off.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(RunName) != null;
        }

        void ToggleAutostart()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (k == null) return;
                // The value is the quoted executable path, so a path with spaces still starts
                // correctly at login.
                if (IsAutostart()) k.DeleteValue(RunName, false);
                else k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
            }
            // The checkbox is set from the registry again rather than flipped, so it shows the
            // real state even when the key could not be opened.
            autostartItem.Checked = IsAutostart();
        }

        void Exit()
        {
            timer.Stop();
            // Hiding the icon before exiting keeps a dead icon from staying in the notification
            // area until the mouse passes over it.
            tray.Visible = false;
            Application.Exit();
        }
    }
}
