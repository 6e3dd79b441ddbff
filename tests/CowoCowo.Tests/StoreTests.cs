using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Ls.Tests {
    public class StoreTests {
        [Fact]
        public void JsonRoundTrip() {
            Dictionary<string, object> o = Json.Obj();
            o["s"] = "中文 \"引号\" \\ 反斜杠 \n 换行 😀";
            o["n"] = 1234567890123L;
            o["d"] = 1.5;
            o["b"] = true;
            o["z"] = null;
            List<object> a = Json.Arr(); a.Add("x"); a.Add(7L); o["arr"] = a;
            string text = Json.Stringify(o);
            Assert.DoesNotContain("\n", text);
            Dictionary<string, object> rt = Json.Parse(text);
            Assert.Equal(Json.S(o["s"]), Json.S(Json.Get(rt, "s")));
            Assert.IsType<long>(Json.Get(rt, "n"));
            Assert.Equal(1234567890123L, Json.L(Json.Get(rt, "n")));
            Assert.IsType<double>(Json.Get(rt, "d"));
            Assert.True(Json.B(Json.Get(rt, "b")));
            Assert.Null(Json.Get(rt, "z"));
            Assert.Equal(2, Json.A(Json.Get(rt, "arr")).Count);
            Assert.Equal("x", Json.S(Json.A(Json.Get(rt, "arr"))[0]));
        }

        [Fact]
        public void JsonMalformedInputFails() {
            foreach (string bad in new string[] { "{", "{\"a\":", "{\"a\" 1}", "{\"a\":1,}", "{\"a\":\"x}", "{\"a\":1} x", "nope" }) {
                Dictionary<string, object> d = null;
                try { d = Json.Parse(bad); } catch (FormatException) { }
                Assert.Null(d);
            }
            Assert.Null(Json.Parse("[1,2]"));
            Assert.Null(Json.Get(null, "k"));
            Assert.Equal(string.Empty, Json.S(null));
            Assert.Equal(0, Json.I("abc"));
        }

        [Fact]
        public void SeenLogReplaysStates() {
            string dir = Util.TempDir();
            SeenLog log = new SeenLog(dir);
            log.MarkReader("m1", "b");
            log.MarkReader("m1", "c");
            log.MarkReader("m1", "b");
            log.MarkRecv("m2", "b", 40, 100, false);
            log.MarkRecv("m2", "b", 100, 100, true);
            SeenLog back = new SeenLog(dir);
            back.Load();
            Assert.Equal(2, back.Get("m1").Readers.Count);
            Assert.Null(back.Get("m1").RecvBy);
            Assert.Equal(-2, back.Get("m1").RecvOff);
            Assert.Equal(100, back.Get("m2").RecvOff);
            Assert.Equal(1, back.Get("m2").RecvBy.Count);
            Assert.Null(SeenState.Parse(null));
        }

        [Fact]
        public void ShareStoreAddPermReloadAndRefuseDuplicate() {
            string data = Util.TempDir();
            string folder = Util.TempDir();
            ShareStore st = new ShareStore(data);
            ShareItem s = st.Add(folder, SharePerm.Ro, "me", "本机");
            Assert.NotNull(s);
            Assert.Null(st.Add(folder, SharePerm.Rw, "me", "本机"));
            Assert.Null(st.Add(Path.Combine(folder, "missing"), SharePerm.Ro, "me", "本机"));
            Assert.True(st.SetPerm(s.Id, SharePerm.Rw));
            Assert.False(st.SetPerm(s.Id, 3));
            ShareStore back = new ShareStore(data);
            Assert.Equal(1, back.List().Count);
            Assert.Equal(SharePerm.Rw, back.Find(s.Id).Perm);
            Assert.Equal(s.Path, back.Find(s.Id).Path);
        }
    }
}
