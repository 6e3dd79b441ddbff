/*
 * Defines the three permission levels as plain ints and the share record in two shapes. ToJson and
 * From are the peer-facing form without the path. ToDisk and FromDisk build on them and add the
 * path and owner id for the local file. ShareEntry is one row of a directory listing.
 */
using System.Collections.Generic;

namespace Ls {
    /// <summary>
    /// 分享权限等级。Ro（只读，默认）：对端可浏览 + 下载；Rw（读写）：
    /// 浏览 + 下载 + 上传 + 删除 + 新建；Wo（只写）：仅上传，目录对访客完全不可见。
    /// </summary>
    public static class SharePerm {
        public const int Ro = 0;
        public const int Rw = 1;
        public const int Wo = 2;
        /// <summary>
        /// Any value other than Rw or Wo, including unknown ones, is named read-only.
        /// </summary>
        public static string Name(int p) { return p == Rw ? "读写" : (p == Wo ? "只写" : "只读"); }
        /// <summary>
        /// Wo is excluded, which is why write-only directories cannot be listed.
        /// </summary>
        public static bool CanBrowse(int p) { return p == Ro || p == Rw; }   // 列目录、下载
        /// <summary>
        /// Ro is excluded, so read-only shares reject uploads.
        /// </summary>
        public static bool CanPut(int p) { return p == Rw || p == Wo; }      // 允许对端上传
    }

    /// <summary>一个分享目录的记录。Path 只存本机，绝不出现在对端可见的字段里。</summary>
    public class ShareItem {
        public string Id = string.Empty, Name = string.Empty;
        public int Perm;
        public long Ts;
        // 仅本机持有（shares.json），从不经任何对端消息发送：路径是本机路由的根
        public string Path = string.Empty;
        public string OwnerId = string.Empty, OwnerName = string.Empty;

        public ShareItem() { }

        // 线上形态：只含安全字段，绝不含 path。
        public Dictionary<string, object> ToJson() {
            Dictionary<string, object> d = Json.Obj();
            // Perm is stored as long, and From reads it back through Json.I.
            d["id"] = Id; d["name"] = Name; d["perm"] = (long)Perm; d["ts"] = Ts;
            return d;
        }
        public static ShareItem From(Dictionary<string, object> d, string ownerId, string ownerName) {
            if (d == null) return null;
            // Null owner arguments become empty strings.
            return new ShareItem { Id = Json.S(Json.Get(d, "id")), Name = Json.S(Json.Get(d, "name")), Perm = Json.I(Json.Get(d, "perm")),
                Ts = Json.L(Json.Get(d, "ts")), OwnerId = ownerId ?? string.Empty, OwnerName = ownerName ?? string.Empty };
        }

        // 落盘形态：本机的 shares.json（含路径），从不经消息发送。
        public Dictionary<string, object> ToDisk() {
            // OwnerName is not written, so a record reloaded through FromDisk has an empty
            // OwnerName.
            Dictionary<string, object> d = ToJson(); d["path"] = Path; d["owner"] = OwnerId; return d;
        }
        public static ShareItem FromDisk(Dictionary<string, object> d) {
            ShareItem s = From(d, Json.S(Json.Get(d, "owner")), string.Empty);
            s.Path = Json.S(Json.Get(d, "path"));
            return s;
        }
    }

    /// <summary>目录条目（对端只拿得到 Name/Size/Dir 这些公开字段，绝不含绝对路径）。</summary>
    public class ShareEntry {
        public string Name = string.Empty;
        public long Size;
        public bool Dir;
        public long Ts;
        public ShareEntry() { }
        public ShareEntry(string name, long size, bool dir, long ts) { Name = name; Size = size; Dir = dir; Ts = ts; }
    }
}
