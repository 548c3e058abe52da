using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;

static class Program
{
    [STAThread]
    static void Main()
    {
        // If the runtime rejects TLS 1.3, the fallback enables TLS 1.2 only, and failures are ignored.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch { } }
        // Closing the launcher window ends the application.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new Launcher());
    }
}

// The main window: it updates the launcher, then the game.
class Launcher : Window
{
    const int Build = 1;
    TextBlock status = new TextBlock();
    ProgressBar bar = new ProgressBar { Height = 20 };

    public Launcher()
    {
        Title = "Launcher";
        Content = new StackPanel { Children = { status, bar } };
        Loaded += (s, e) => Task.Run(() => Run());
    }

    // Any thread may call it; v is in percent.
    void Show(string text, double v) => Dispatcher.Invoke(() => {
        status.Text = text;
        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation { To = v });
    });

    void Run()
    {
        try {
            var m = Manifest.Parse(new WebClient().DownloadString(ConfigurationManager.AppSettings["manifest"]));
            Show("Version " + m.Version, 0);
            var exe = Process.GetCurrentProcess().MainModule.FileName;
            if (Updater.SelfUpdate(m, Build, exe)) {
                Process.Start(exe);
                Dispatcher.Invoke(Close);
                return;
            }
            Updater.Install(m, AppDomain.CurrentDomain.BaseDirectory, n =>
                Show($"Version {m.Version}: {n} of {m.DownloadSize} bytes", 100.0 * n / m.DownloadSize));
            Show($"Version {m.Version} installed, {m.TotalSize} bytes", 100);
        } catch (Exception e) { Show(e.Message, 0); }
    }
}

// It touches no WPF type, so tests can run it.
static class Updater
{
    static string Hash(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    // Returns b if it has the size and, unless sha is null, that SHA-256.
    static byte[] Check(byte[] b, long size, string sha, string name)
    {
        if (b.Length != size || sha != null && Hash(b) != sha) throw new InvalidDataException("bad " + name);
        return b;
    }

    static byte[] Fetch(string url, long size, string sha) => Check(new WebClient().DownloadData(url), size, sha, url);

    // Writes each file that differs from the manifest; progress is told the bytes downloaded.
    public static void Install(Manifest m, string dir, Action<long> progress)
    {
        var raw = new Dictionary<string, byte[]>();
        long got = 0;
        foreach (var f in m.Files) {
            var path = Path.Combine(dir, f.Path);
            if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == f.Sha256) continue;
            var s = new MemoryStream();
            foreach (var p in f.Pieces) {
                if (!raw.TryGetValue(p.Blob, out var b)) {
                    var bi = m.Blobs[p.Blob];
                    var z = new MemoryStream();
                    new GZipStream(new MemoryStream(Fetch(m.Base + bi.Key, bi.Size, null)), CompressionMode.Decompress).CopyTo(z);
                    progress(got += bi.Size);
                    raw[p.Blob] = b = Check(z.ToArray(), bi.Raw, null, p.Blob);
                }
                s.Write(b, (int)p.Offset, (int)p.Length);
            }
            var data = Check(s.ToArray(), f.Size, f.Sha256, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }

    // Replaces the launcher at exe if the manifest's build is newer, and tells whether it did.
    public static bool SelfUpdate(Manifest m, int build, string exe)
    {
        if (m.LauncherBuild <= build) return false;
        var b = Fetch(m.Base + m.LauncherKey, m.LauncherSize, m.LauncherSha256);
        // Windows lets a running exe be renamed, not overwritten.
        File.Delete(exe + ".old");
        File.Move(exe, exe + ".old");
        File.WriteAllBytes(exe, b);
        return true;
    }
}
