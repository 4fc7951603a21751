// Stand-in für die DaldaRel-Seite (daldarel.example), die hier nicht zu erreichen ist – nur für Läufe und Tests.
// Aufruf: mono daldarel.exe ORDNER PORT, lauscht auf http://127.0.0.1:PORT/ und schreibt jeden Aufruf nach ORDNER/calls.txt.
// c.php?id=… wird aus ORDNER/farms.txt beantwortet, eine Datei unter ORDNER wird geliefert, alles andere mit "OK".
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DaldaRel.Stub
{
    static class Site
    {
        static void Main(string[] args)
        {
            string folder = args[0];
            string prefix = "http://127.0.0.1:" + args[1] + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("DaldaRel-Stand-in auf " + prefix);
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                string call = c.Request.Url.PathAndQuery;
                File.AppendAllText(Path.Combine(folder, "calls.txt"), call + "\n");
                Console.WriteLine(call);
                string file = Path.Combine(folder, c.Request.Url.AbsolutePath.TrimStart('/'));
                byte[] body;
                if (c.Request.Url.AbsolutePath == "/c.php") body = Encoding.UTF8.GetBytes(Farm(folder, c.Request.QueryString["id"]));
                else if (File.Exists(file)) body = File.ReadAllBytes(file);
                else body = Encoding.UTF8.GetBytes("OK");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        // farms.txt: Hof-Schlüssel, Eingabe, Art, Text – durch Tabs getrennt; ein Schlüssel allein ist ein Hof ohne offene Vorgänge
        static string Farm(string folder, string key)
        {
            bool known = false;
            StringBuilder answer = new StringBuilder("OK");
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "farms.txt"), Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f[0] != key) continue;
                known = true;
                if (f.Length >= 4) answer.Append("\n" + f[1] + "\t" + f[2] + "\t" + f[3]);
            }
            return known ? answer.ToString() : "Unbekannter Hof";
        }
    }
}
