/*
 * Keeps a registry of shared files keyed by fid in map_, guarded by sync_ and mirrored to
 * files.json on every change. Publishing a local file copies it into shared/ under its fid.
 * Metadata received from peers is registered without a copy. Read serves chunks of local copies to
 * peers. Each mutation saves the full index while holding the lock, then raises Changed after
 * releasing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls
{
    public class FileMeta
    {
        public string Fid = string.Empty;
        public string Name = string.Empty;
        public long Size;
        public string Sha1 = string.Empty;
        public string OwnerId = string.Empty;
        public string OwnerHost = string.Empty;
        public int OwnerTcp;
        public long Ts;
        /// <summary>
        /// Public() leaves this out, but Save writes it back as local_path so it survives a reload.
        /// </summary>
        public string LocalPath = string.Empty;        // 仅本机有：副本或原文件路径，绝不外发

        public Dictionary<string, object> Public()     // 外发字段（无 LocalPath）
        {
            Dictionary<string, object> o = Json.Obj();
            o["fid"] = Fid; o["name"] = Name; o["size"] = Size; o["sha1"] = Sha1;
            o["owner_id"] = OwnerId; o["owner_host"] = OwnerHost; o["owner_tcp"] = (long)OwnerTcp; o["ts"] = Ts;
            return o;
        }
        /// <summary>
        /// Never sets LocalPath, so metadata parsed from a peer arrives with an empty local path.
        /// </summary>
        public static FileMeta From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            return new FileMeta { Fid = Json.S(Json.Get(d, "fid")), Name = Json.S(Json.Get(d, "name")), Size = Json.L(Json.Get(d, "size")),
                Sha1 = Json.S(Json.Get(d, "sha1")), OwnerId = Json.S(Json.Get(d, "owner_id")), OwnerHost = Json.S(Json.Get(d, "owner_host")),
                OwnerTcp = Json.I(Json.Get(d, "owner_tcp")), Ts = Json.L(Json.Get(d, "ts")) };
        }
    }

    /// <summary>共享仓库：files.json 索引 + shared/ 下按 fid 命名的副本。</summary>
    public class FileStore
    {
        readonly object sync_ = new object();
        readonly string dir_, shared_, index_;
        /// <summary>
        /// Only touched under sync_, except in Load, which runs from the constructor before the
        /// store can be shared.
        /// </summary>
        Dictionary<string, FileMeta> map_ = new Dictionary<string, FileMeta>();
        public event StoreChanged Changed;
        public FileStore(string dir)
        {
            dir_ = dir; shared_ = Path.Combine(dir, "shared"); index_ = Path.Combine(dir, "files.json");
            Directory.CreateDirectory(shared_);
            Load();
        }
        /// <summary>
        /// Copies the delegate first so an unsubscribe between the null check and the call cannot
        /// null it.
        /// </summary>
        void Fire() { StoreChanged e = Changed; if (e != null) e(); }

        /// <summary>发布本地文件：拷贝进 shared/，算 sha1，登记。</summary>
        public FileMeta AddLocal(string path, string ownerId, string ownerHost, int ownerTcp)
        {
            if (!File.Exists(path)) return null;
            FileInfo fi = new FileInfo(path);
            string sha, fid, dest;
            try
            {
                sha = Crypto.Sha1File(path);
                // The fid is the first 16 hash characters plus the length in hex; for example, a
                // 1000-byte file ends in "-3e8". Identical content yields the same fid, so the
                // copy below is skipped and the map entry is replaced.
                fid = sha.Substring(0, 16) + "-" + fi.Length.ToString("x");
                dest = Path.Combine(shared_, fid);
                if (!File.Exists(dest)) File.Copy(path, dest);
            }
            catch { return null; }
            FileMeta m = new FileMeta { Fid = fid, Name = Path.GetFileName(path), Size = fi.Length, Sha1 = sha,
                OwnerId = ownerId, OwnerHost = ownerHost, OwnerTcp = ownerTcp, Ts = Crypto.Now(), LocalPath = dest };
            lock (sync_) { map_[fid] = m; Save(); }
            Fire();
            return m;
        }
        /// <summary>接收对端广播的元数据（不拷文件，待下载）。</summary>
        public void Put(FileMeta m)
        {
            if (m == null || m.Fid.Length == 0) return;
            lock (sync_)
            {
                // Incoming metadata carries no local path, so an existing copy's path is kept
                // instead of being lost on re-broadcast.
                FileMeta old; if (map_.TryGetValue(m.Fid, out old) && old.LocalPath.Length > 0) m.LocalPath = old.LocalPath;
                map_[m.Fid] = m; Save();
            }
            Fire();
        }
        public FileMeta Get(string fid) { lock (sync_) { FileMeta m; return map_.TryGetValue(fid, out m) ? m : null; } }
        public List<FileMeta> List()
        {
            lock (sync_)
            {
                List<FileMeta> l = new List<FileMeta>();
                foreach (KeyValuePair<string, FileMeta> kv in map_) l.Add(kv.Value);
                // Newest first: b is compared to a, so a larger Ts sorts earlier.
                l.Sort(delegate(FileMeta a, FileMeta b) { return b.Ts.CompareTo(a.Ts); });
                return l;
            }
        }
        /// <summary>读本地副本的一块（给对端拉）；没有返回 null。</summary>
        public byte[] Read(string fid, long off, int len)
        {
            // Get holds the lock only for the lookup; the file read itself happens unlocked.
            FileMeta m = Get(fid);
            if (m == null || m.LocalPath.Length == 0) return null;
            return ReadFileChunk(m.LocalPath, off, len);
        }
        /// <summary>
        /// 读本地文件的任意一块。
        /// len ≤ 0 或 &gt; 65536 时裁为 65536；off 为负或越界时返回空数组；
        /// 异常或文件不存在返回 null。
        /// </summary>
        public static byte[] ReadFileChunk(string path, long off, int len)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // For example, len 0 becomes a 65536-byte request.
                if (len <= 0 || len > 65536) len = 65536;
                if (off < 0) return new byte[0];
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // 文件有可能被改写/截断——off 可能已经越界
                    if (off >= fs.Length) return new byte[0];
                    long avail = fs.Length - off;
                    // For example, with length 100000, off 65536 and len 65536, avail is 34464, so
                    // need is 34464.
                    int need = (int)Math.Min((long)len, avail);
                    if (need <= 0) return new byte[0];
                    byte[] buf = new byte[need];
                    fs.Seek(off, SeekOrigin.Begin);
                    int got = 0;
                    while (got < need)
                    {
                        int r = fs.Read(buf, got, need - got);
                        // A zero read means the file shrank after Length was taken; the loop stops
                        // and the shorter result is trimmed below.
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got != need)
                    {
                        byte[] r2 = new byte[got];
                        Array.Copy(buf, 0, r2, 0, got);
                        return r2;
                    }
                    return buf;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Drops only the registration; any copy under shared/ stays on disk. Changed fires only
        /// when an entry existed.
        /// </summary>
        public void Remove(string fid)
        {
            lock (sync_) { if (!map_.ContainsKey(fid)) return; map_.Remove(fid); Save(); }
            Fire();
        }
        /// <summary>只删本地副本与登记，不动网络上别人的（用户的“删除文件”操作）。</summary>
        public bool RemoveLocal(string fid)
        {
            FileMeta m;
            // The entry is removed under the lock, and the file deletion is done afterwards
            // outside it.
            lock (sync_) { if (!map_.TryGetValue(fid, out m)) return false; map_.Remove(fid); Save(); }
            if (m != null && m.LocalPath != null && m.LocalPath.Length > 0)
            {
                try
                {
                    string full = Path.GetFullPath(m.LocalPath);
                    string root = Path.GetFullPath(shared_);
                    // Deletes only files inside shared/; a LocalPath elsewhere is unregistered but
                    // left on disk. Adding the separator keeps a sibling directory such as
                    // "shared2" from matching the prefix.
                    if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) File.Delete(full);
                }
                catch { }
            }
            Fire();
            return true;
        }
        /// <summary>返回 downloads/ 下保存该文件名的路径（目录不存在时创建）。</summary>
        public string SaveDir(string name)
        {
            string dd = Path.Combine(dir_, "downloads");
            Directory.CreateDirectory(dd);
            return Path.Combine(dd, Crypto.SafeName(name));
        }
        /// <summary>
        /// Callers hold sync_. The whole index is rewritten each time, and write failures are
        /// swallowed, so disk can fall behind memory.
        /// </summary>
        void Save()
        {
            try
            {
                List<object> arr = Json.Arr();
                foreach (KeyValuePair<string, FileMeta> kv in map_)
                {
                    Dictionary<string, object> o = kv.Value.Public();
                    o["local_path"] = kv.Value.LocalPath;
                    arr.Add(o);
                }
                File.WriteAllText(index_, Json.Stringify(arr), Encoding.UTF8);
            }
            catch { }
        }
        void Load()
        {
            try
            {
                if (!File.Exists(index_)) return;
                string t = File.ReadAllText(index_, Encoding.UTF8);
                // The index is a top-level array, so it is wrapped in an object to obtain a
                // dictionary from Json.Parse.
                Dictionary<string, object> root = Json.Parse("{\"a\":" + t + "}");
                List<object> arr = Json.A(Json.Get(root, "a"));
                if (arr == null) return;
                for (int i = 0; i < arr.Count; i++)
                {
                    Dictionary<string, object> d = Json.O(arr[i]);
                    if (d == null) continue;
                    FileMeta m = FileMeta.From(d);
                    m.LocalPath = Json.S(Json.Get(d, "local_path"));
                    // Entries without a fid are dropped; with duplicate fids, the later one wins.
                    if (m.Fid.Length > 0) map_[m.Fid] = m;
                }
            }
            catch { }
        }
    }
}
