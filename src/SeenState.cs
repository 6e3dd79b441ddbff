using System.Collections.Generic;

namespace Ls {
    /// <summary>
    /// seen.log 的一行：某条消息谁打开过(Readers)、谁收完了(RecvBy)、接收方走到哪(RecvOff)。
    /// RecvOff 与 MainForm.ChatItem 一致：-2 无记录，-1 已知未开始。
    /// </summary>
    public class SeenState {
        public string Mid = string.Empty;
        public List<string> Readers = null;
        public List<string> RecvBy = null;
        public long RecvOff = -2;

        public void MarkReader(string id) { if (Readers == null) Readers = new List<string>(); if (!Readers.Contains(id)) Readers.Add(id); }
        public void MarkRecvDone(string id) { if (RecvBy == null) RecvBy = new List<string>(); if (!RecvBy.Contains(id)) RecvBy.Add(id); }

        public Dictionary<string, object> ToJson() {
            Dictionary<string, object> d = Json.Obj();
            d["mid"] = Mid;
            if (Readers != null) d["r"] = Strs(Readers);
            if (RecvBy != null) d["rb"] = Strs(RecvBy);
            d["ro"] = RecvOff;
            return d;
        }

        public static SeenState Parse(Dictionary<string, object> d) {
            if (d == null) return null;
            SeenState s = new SeenState();
            s.Mid = Json.S(Json.Get(d, "mid"));
            s.Readers = ToStrings(Json.A(Json.Get(d, "r")));
            s.RecvBy = ToStrings(Json.A(Json.Get(d, "rb")));
            object ro = Json.Get(d, "ro");
            if (ro != null) s.RecvOff = Json.L(ro);
            return s;
        }

        static List<object> Strs(List<string> l) { List<object> a = Json.Arr(); for (int i = 0; i < l.Count; i++) a.Add(l[i]); return a; }

        static List<string> ToStrings(List<object> a) {
            if (a == null) return null;
            List<string> r = new List<string>();
            for (int i = 0; i < a.Count; i++) r.Add(Json.S(a[i]));
            return r;
        }
    }
}
