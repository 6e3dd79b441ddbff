/*
 * Keeps an in-memory map from message id to SeenState, guarded by one lock, and mirrors each
 * change as an appended JSON line in seen.log. Load replays the file so that the last line for an
 * id wins, then rewrites the file once enough dead lines pile up. MarkReader and MarkRecv create a
 * state on first use and append a line only when a reader count, a receiver count or the offset
 * actually changed, so repeated calls add nothing. File errors are swallowed, and the map stays
 * the working copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls {
    /// <summary>
    /// BT 阅后即焚的"事实记录"。每条消息一条 SeenState：谁打开过(Readers)、
    /// 谁收完了(RecvBy)、接收方走到哪了(RecvOff)。以 JSONL 落盘
    /// （data/seen.log，每行一条状态，状态变化才追加一行），重启即回放 ——
    /// 接收方的进度靠它续断点，发送方的阅后即焚靠它重启后继续履约。
    /// </summary>
    public class SeenLog {
        readonly string path_;
        readonly object sync_ = new object();
        readonly Dictionary<string, SeenState> map_ = new Dictionary<string, SeenState>();
        // 行数达到"条目数 + CompactOver"时整体重写一次去死行
        const int CompactOver = 64;

        public SeenLog(string dir) {
            // A null or empty dir falls back to "data". A failed directory creation is ignored
            // here, and the appends and rewrites that follow swallow their own errors.
            string d = string.IsNullOrEmpty(dir) ? "data" : dir;
            try { Directory.CreateDirectory(d); } catch { }
            path_ = Path.Combine(d, "seen.log");
        }

        public string FilePath { get { return path_; } }
        public int Count { get { lock (sync_) return map_.Count; } }

        /// <summary>回放 seen.log 重建状态（最后一行胜出），触发膨胀压缩。</summary>
        public void Load() {
            lock (sync_) {
                try {
                    if (!File.Exists(path_)) return;
                    string[] rows = File.ReadAllLines(path_, Encoding.UTF8);
                    for (int i = 0; i < rows.Length; i++) {
                        string ln = rows[i];
                        // Blank lines are skipped, and a line that fails to parse reaches
                        // SeenState.Parse with a null dictionary.
                        if (ln == null || ln.Length == 0) continue;
                        Dictionary<string, object> d = null;
                        try { d = Json.Parse(ln); } catch { }
                        SeenState s = SeenState.Parse(d);
                        // A later line for the same id replaces the earlier one, and states with
                        // an empty Mid are dropped.
                        if (s != null && s.Mid.Length > 0) map_[s.Mid] = s;
                    }
                    // For example, 80 rows holding 10 distinct ids gives 80 > 10 + 64, so the file
                    // is rewritten down to 10 lines.
                    if (rows.Length > map_.Count + CompactOver) Rewrite();
                } catch { }
            }
        }

        public SeenState Get(string mid) {
            if (string.IsNullOrEmpty(mid)) return null;
            lock (sync_) { SeenState s; return map_.TryGetValue(mid, out s) ? s : null; }
        }

        /// <summary>记录"某个接收方已打开/已下载"（阅后即焚认可）。</summary>
        public void MarkReader(string mid, string reader) {
            if (string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(reader)) return;
            // The reader count is compared before and after, so marking a reader who is already
            // present writes no line.
            lock (sync_) { SeenState s = StateOf(mid); int n = s.Readers == null ? 0 : s.Readers.Count; s.MarkReader(reader); if ((s.Readers == null ? 0 : s.Readers.Count) != n) AppendState(s); }
        }

        /// <summary>记录发送方视角下某接收方的进度：done=true 即"已收完"（阅后即焚条件之一），否则更新续传水位。</summary>
        public void MarkRecv(string mid, string peer, long off, long size, bool done) {
            if (string.IsNullOrEmpty(mid)) return;
            lock (sync_) {
                SeenState s = StateOf(mid);
                int n = s.RecvBy == null ? 0 : s.RecvBy.Count; long o = s.RecvOff;
                // RecvOff only ever rises. Done lifts it to at least size, and progress of 2048
                // against a stored 4096 leaves it unchanged and appends nothing.
                if (done) { s.MarkRecvDone(peer); if (size > s.RecvOff) s.RecvOff = size; }
                else if (off > s.RecvOff) s.RecvOff = off;
                if ((s.RecvBy == null ? 0 : s.RecvBy.Count) != n || s.RecvOff != o) AppendState(s);
            }
        }

        public void Clear() {
            lock (sync_) { map_.Clear(); try { if (File.Exists(path_)) File.Delete(path_); } catch { } }
        }

        /// <summary>
        /// Only called under sync_, and it inserts a new empty state for an unknown id.
        /// </summary>
        SeenState StateOf(string mid) { SeenState s; if (!map_.TryGetValue(mid, out s)) { s = new SeenState(); s.Mid = mid; map_[mid] = s; } return s; }

        void AppendState(SeenState s) { try { File.AppendAllText(path_, Json.Stringify(s.ToJson()) + "\n", Encoding.UTF8); } catch { } }

        void Rewrite() {
            try {
                StringBuilder sb = new StringBuilder();
                // Writes one line per map entry, dropping every superseded line. It runs under the
                // lock held by Load.
                foreach (KeyValuePair<string, SeenState> kv in map_) sb.Append(Json.Stringify(kv.Value.ToJson())).Append("\n");
                File.WriteAllText(path_, sb.ToString(), Encoding.UTF8);
            } catch { }
        }
    }
}
