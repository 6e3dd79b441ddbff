using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ls {
    /// <summary>
    /// 极简 JSON：对象 = Dictionary&lt;string,object&gt;，数组 = List&lt;object&gt;，
    /// 整数读成 long、带小数读成 double。输出永不含原始换行（一行一条的线协议）。
    /// </summary>
    public static class Json {
        public static Dictionary<string, object> Obj() { return new Dictionary<string, object>(); }
        public static List<object> Arr() { return new List<object>(); }

        public static object Get(Dictionary<string, object> d, string key) {
            if (d == null || key == null) return null;
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        public static string S(object v) {
            if (v == null) return string.Empty;
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long L(object v) {
            try {
                if (v == null) return 0;
                if (v is long) return (long)v;
                if (v is int) return (int)v;
                if (v is double) return (long)(double)v;
                if (v is bool) return (bool)v ? 1 : 0;
                string s = v as string;
                if (s != null) {
                    long r;
                    if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
                    double d;
                    if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
                    return 0;
                }
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            } catch { return 0; }
        }

        public static int I(object v) {
            long l = L(v);
            if (l > int.MaxValue) return int.MaxValue;
            if (l < int.MinValue) return int.MinValue;
            return (int)l;
        }

        public static bool B(object v) {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = v as string;
            if (s != null) return s.Trim().ToLowerInvariant() == "true" || s.Trim() == "1";
            return L(v) != 0;
        }

        public static List<object> A(object v) { return v as List<object>; }
        public static Dictionary<string, object> O(object v) { return v as Dictionary<string, object>; }

        // ---------- 解析 ----------
        public static Dictionary<string, object> Parse(string s) {
            if (s == null) return null;
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            if (i != s.Length) throw new FormatException("JSON 尾部多余字符");
            return v as Dictionary<string, object>;
        }

        static void Ws(string s, ref int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i) {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON 意外结束");
            char c = s[i];
            if (c == '{') {
                Dictionary<string, object> d = Obj();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true) {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("JSON 缺少键");
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("JSON 缺少冒号");
                    i++;
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("JSON 对象未闭合");
                }
            }
            if (c == '[') {
                List<object> a = Arr();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true) {
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw new FormatException("JSON 数组未闭合");
                }
            }
            if (c == '"') return Str(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Num(s, ref i);
        }

        static bool Word(string s, ref int i, string w) {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static object Num(string s, ref int i) {
            int st = i;
            bool frac = false;
            while (i < s.Length) {
                char c = s[i];
                if (c >= '0' && c <= '9' || c == '-' || c == '+') { i++; continue; }
                if (c == '.' || c == 'e' || c == 'E') { frac = true; i++; continue; }
                break;
            }
            string t = s.Substring(st, i - st);
            if (t.Length == 0) throw new FormatException("JSON 非法字符");
            long l;
            if (!frac && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i) {
            i++;
            StringBuilder sb = new StringBuilder();
            while (true) {
                if (i >= s.Length) throw new FormatException("JSON 字符串未闭合");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON 转义未完");
                char e = s[i++];
                switch (e) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON \\u 转义不完整");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
        }

        // ---------- 输出 ----------
        public static string Stringify(object v) {
            StringBuilder sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v) {
            if (v == null) { sb.Append("null"); return; }
            string s = v as string;
            if (s != null) { Quote(sb, s); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float) {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("0");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is long || v is int || v is short || v is byte || v is uint || v is ulong) {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            Dictionary<string, object> d2 = v as Dictionary<string, object>;
            if (d2 != null) {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in d2) {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            System.Collections.IEnumerable en = v as System.Collections.IEnumerable;
            if (en != null) {
                sb.Append('[');
                bool first = true;
                foreach (object o in en) {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
                return;
            }
            Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder sb, string s) {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
