/*
 * Resolves a peer-supplied relative path against a share root with one static function. Cheap
 * textual rejections come first, then full normalization, and finally a prefix check that the
 * result is still inside the root.
 */
using System;
using System.IO;

namespace Ls {
    /// <summary>
    /// 对端报上来的相对路径检查（纯函数）。分享功能的机密性底线是
    /// "相对路径只暴露相对部分"：每个目录操作（浏览/下载/上传/删除）
    /// 都必须先经过它，绝不直接拼用户输入。
    /// </summary>
    public static class SharePath {
        /// <summary>
        /// 把对端的相对路径安全地落到 root 之下。rel 为 null/空 时返回规范化后的 root 自身。
        /// 一律拒绝（返回 null）：绝对路径、盘符（含 ":"）、"." 与 ".." 段、
        /// 以及任何在规范化后会逃出 root 的结果。调用方不得绕开本函数拼路径。
        /// </summary>
        public static string SafeJoin(string root, string rel) {
            if (string.IsNullOrEmpty(root)) return null;                 // 未打开分享不该发生，防御一下
            string r = rel == null ? string.Empty : rel.Replace('\\', '/');   // 允许对端用反斜杠
            try { if (Path.IsPathRooted(r)) return null; } catch { return null; }   // 绝对路径（含驱动器根）
            // Trims surrounding whitespace and slashes, so "a/b/" becomes "a/b". A leading slash
            // was already rejected as rooted.
            string t = r.Trim().Trim('/');
            string full;
            try { full = Path.GetFullPath(root); } catch { return null; }
            if (t.Length == 0) return full;
            if (Path.IsPathRooted(t)) return null;
            foreach (string seg in t.Split('/')) {
                // An empty segment, as in "a//b", is rejected as well.
                if (seg.Length == 0 || seg == "." || seg == "..") return null;   // 防逃逸
                if (seg.IndexOf(':') >= 0) return null;                            // 盘符
            }
            string combined;
            // Peer slashes are turned into the native separator before combining.
            try { combined = Path.GetFullPath(Path.Combine(full, t.Replace('/', Path.DirectorySeparatorChar))); }
            catch { return null; }
            // 规范化后必须仍在 root 之内（前面把段全拒了，这里是兜底）
            string pref = full.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? full : full + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(pref, StringComparison.OrdinalIgnoreCase)) return null;
            return combined;
        }
    }
}
