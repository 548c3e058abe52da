/*
 * Tests Updater and Manifest against a per-instance temp directory, where one gzipped blob "z" is
 * both the file source and the launcher payload. M builds a manifest whose base URI points at that
 * directory, and each optional argument breaks one field. The tests cover install, rejected input,
 * progress and launcher replacement.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class Tests
{
    /// <summary>
    /// The trailing slash lets file names be appended directly, and new Uri(dir) turns this path
    /// into the manifest's base.
    /// </summary>
    string dir = Path.GetTempPath() + Guid.NewGuid() + "/";
    byte[] gz;

    // Blob "z", "ABCDEFGH" gzipped, is also the new launcher.
    public Tests()
    {
        Directory.CreateDirectory(dir);
        using (var z = new GZipStream(File.Create(dir + "z"), CompressionMode.Compress)) z.Write(Encoding.ASCII.GetBytes("ABCDEFGH"), 0, 8);
        gz = File.ReadAllBytes(dir + "z");
    }

    static string Hex(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    Manifest M(string sha = null, int fmt = 1, string path = "d/f", int build = 2, long? size = null, string lsha = null) =>
        Manifest.Parse($"{{'format':{fmt},'version':'2','base':'{new Uri(dir)}','totalSize':8,'downloadSize':{gz.Length}," +
            $"'launcher':{{'build':{build},'key':'z','sha256':'{lsha ?? Hex(gz)}','size':{size ?? gz.Length}}},'blobs':{{'z':{{'key':'z','size':{gz.Length},'raw':8}}}}," +
            $"'files':[{{'path':'{path}','size':8,'sha256':'{sha ?? Hex(Encoding.ASCII.GetBytes("EFGHABCD"))}','pieces':[['z',4,4],['z',0,4]]}}]}}");

    [Fact]
    public void InstallsGameFiles()
    {
        Assert.Throws<InvalidDataException>(() => M(fmt: 2));
        Assert.Throws<InvalidDataException>(() => M(path: "d/../../f"));
        long got = 0;
        Updater.Install(M(), dir + "g", n => got = n);
        Assert.Equal("EFGHABCD", File.ReadAllText(dir + "g/d/f"));
        // The progress callback's final value equals the compressed blob length, which matches
        // downloadSize.
        Assert.Equal(gz.Length, got);
        Assert.Throws<InvalidDataException>(() => Updater.Install(M("0"), dir + "b", _ => { }));
        // A hash mismatch must leave no output file behind.
        Assert.False(File.Exists(dir + "b/d/f"));
        File.Delete(dir + "z");
        Updater.Install(M(), dir + "g", _ => { });
    }

    [Fact]
    public void ReplacesLauncher()
    {
        var exe = dir + "L.exe";
        File.WriteAllText(exe, "old");
        // Build 1 is not newer than the current build 1, so nothing is replaced.
        Assert.False(Updater.SelfUpdate(M(build: 1), 1, exe));
        Assert.Throws<InvalidDataException>(() => Updater.SelfUpdate(M(size: 4), 1, exe));
        Assert.Throws<InvalidDataException>(() => Updater.SelfUpdate(M(lsha: "0"), 1, exe));
        // A rejected size or hash leaves the existing launcher untouched.
        Assert.Equal("old", File.ReadAllText(exe));
        Assert.True(Updater.SelfUpdate(M(), 1, exe));
        Assert.Equal(gz, File.ReadAllBytes(exe));
        // On success, the previous launcher is kept beside the new one with a ".old" suffix.
        Assert.Equal("old", File.ReadAllText(exe + ".old"));
    }
}
