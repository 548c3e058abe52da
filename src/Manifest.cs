/*
 * Turns a JSON manifest into typed objects: version and base, launcher details, a table of blobs
 * by name, and a list of files, each built from pieces that point into blobs by name, offset and
 * length. Parse rejects any format number other than 1, and any file path that contains ".." or is
 * rooted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

class Piece {
    public string Blob;
    public long Offset;
    public long Length;
}

class GameFile {
    public string Path;
    public string Sha256;
    public long Size;
    public List<Piece> Pieces = new List<Piece>();
}

class BlobInfo {
    public string Key;
    public long Size;
    public long Raw;
}

class Manifest {
    public string Version, Base, LauncherKey, LauncherSha256;
    public int LauncherBuild;
    public long LauncherSize, TotalSize, DownloadSize;
    public Dictionary<string, BlobInfo> Blobs = new Dictionary<string, BlobInfo>();
    public List<GameFile> Files = new List<GameFile>();

    public static Manifest Parse(string json) {
        // The serializer returns objects as dictionaries and arrays as object[], which is why
        // every cast below is needed; the raised MaxJsonLength lets large manifests through.
        var root = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
        int fmt = Convert.ToInt32(root["format"]);
        if (fmt != 1) throw new InvalidDataException("unknown manifest format");
        var m = new Manifest {
            Version = (string)root["version"],
            Base = (string)root["base"],
            TotalSize = Convert.ToInt64(root["totalSize"]),
            DownloadSize = Convert.ToInt64(root["downloadSize"]),
        };
        var l = (Dictionary<string, object>)root["launcher"];
        m.LauncherBuild = Convert.ToInt32(l["build"]);
        m.LauncherKey = (string)l["key"];
        m.LauncherSha256 = (string)l["sha256"];
        m.LauncherSize = Convert.ToInt64(l["size"]);
        foreach (var kv in (Dictionary<string, object>)root["blobs"]) {
            var b = (Dictionary<string, object>)kv.Value;
            m.Blobs[kv.Key] = new BlobInfo { Key = (string)b["key"], Size = Convert.ToInt64(b["size"]), Raw = Convert.ToInt64(b["raw"]) };
        }
        foreach (Dictionary<string, object> f in (object[])root["files"]) {
            var gf = new GameFile { Path = (string)f["path"], Size = Convert.ToInt64(f["size"]), Sha256 = (string)f["sha256"] };
            // Each piece is a three-element array of blob name, offset and length, such as ["a",
            // 0, 4096].
            foreach (object[] p in (object[])f["pieces"])
                gf.Pieces.Add(new Piece { Blob = (string)p[0], Offset = Convert.ToInt64(p[1]), Length = Convert.ToInt64(p[2]) });
            // A bad path throws for the whole parse, so the caller gets no partial manifest.
            if (gf.Path.Contains("..") || Path.IsPathRooted(gf.Path)) throw new InvalidDataException("bad path in manifest");
            m.Files.Add(gf);
        }
        return m;
    }
}
