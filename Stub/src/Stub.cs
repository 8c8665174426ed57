using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Stub {
    private const string Name = "QuadeTix";
    private const string ManifestUrl = "https://play.game-launcher.example/client/launcher.json";

    [STAThread]
    private static int Main(string[] args) {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string java = Path.Combine(dir, @"jre\bin\javaw.exe");
        string jar = Path.Combine(dir, "CrownPS.jar");

        bool noUpdate = Array.Exists(args, a => a.Equals("--no-self-update", StringComparison.OrdinalIgnoreCase));
        if (!noUpdate) {
            try {
                SelfUpdate(dir, jar);
            } catch (Exception e) {
                Log(dir, "update skipped: " + e.Message);
            }
        }

        if (!File.Exists(java) || !File.Exists(jar)) {
            MessageBox.Show("QuadeTix is missing files. Please reinstall it from game-launcher.example.", Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        string playArgs = "";
        foreach (string a in args) {
            if (!a.Equals("--no-self-update", StringComparison.OrdinalIgnoreCase)) {
                playArgs += " \"" + a.Replace("\"", "") + "\"";
            }
        }
        var psi = new ProcessStartInfo(java, "-Xmx768m -Xss2m -XX:CompileThreshold=1500 -jar \"" + jar + "\"" + playArgs);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        try {
            Process.Start(psi);
        } catch (Exception e) {
            MessageBox.Show("Could not start QuadeTix:\n" + e.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    private static void SelfUpdate(string dir, string jar) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string manifest;
        using (var wc = new TimeoutWebClient(5000)) manifest = wc.DownloadString(Environment.GetEnvironmentVariable("QUADETIX_MANIFEST_URL") ?? ManifestUrl);
        // tiny JSON: read the two fields with a regex, no extra deps
        string want = Field(manifest, "sha256").ToLowerInvariant();
        string url = Field(manifest, "url");
        if (want.Length != 64 || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            throw new Exception("bad manifest");
        }
        if (File.Exists(jar) && Sha256(jar) == want) {
            return; // already current
        }

        string tmp = jar + ".download";
        Exception error = null;
        var form = new Form {
            Text = Name, Width = 340, Height = 110, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(24, 14, 40), ForeColor = System.Drawing.Color.FromArgb(255, 223, 134),
            ControlBox = false
        };
        try { form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        form.Controls.Add(new Label { Text = "Updating QuadeTix...", Left = 20, Top = 24, Width = 300,
            Font = new System.Drawing.Font("Segoe UI", 11f) });
        form.Shown += delegate {
            var t = new Thread(() => {
                try {
                    using (var wc = new TimeoutWebClient(15000)) wc.DownloadFile(url, tmp);
                    if (Sha256(tmp) != want) throw new Exception("download does not match the manifest");
                    string old = jar + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    if (File.Exists(jar)) File.Move(jar, old);
                    File.Move(tmp, jar);
                    Log(dir, "updated launcher to " + want);
                } catch (Exception e) {
                    error = e; // non fatal, jar stays the way it is
                } finally {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    form.BeginInvoke(new Action(form.Close));
                }
            });
            t.IsBackground = true;
            t.Start();
        };
        Application.EnableVisualStyles();
        Application.Run(form);
        if (error != null) throw error;
    }

    private static string Field(string json, string key) {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string Sha256(string path) {
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void Log(string dir, string line) {
        try {
            File.AppendAllText(Path.Combine(dir, "update.log"),
                DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        } catch { }
    }

    private class TimeoutWebClient : WebClient {
        private readonly int timeout;
        public TimeoutWebClient(int timeoutMs) {
            this.timeout = timeoutMs;
            Headers[HttpRequestHeader.UserAgent] = Name + "-Updater";
        }
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeout;
            return request;
        }
    }
}
