using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ls {
    public static class Crypto {
        static readonly DateTime Epoch=new DateTime(1970,1,1,0,0,0,
            DateTimeKind.Utc);

        public static long Now() {
            return (long)(DateTime.UtcNow-Epoch).TotalMilliseconds;
        }

        /** 12 位 hex 文件 id（去连字符的 GUID 取前 12） */
        public static string Id() {
            return Guid.NewGuid().ToString("N").Substring(0,12);
        }

        /** sha1 小写 hex（完整性校验，非安全用途） */
        public static string Sha1Hex(byte[] data) {
            using (HashAlgorithm h=new SHA1Managed()) {
                byte[] d=h.ComputeHash(data);
                StringBuilder sb=new StringBuilder(40);
                for (int i=0;i<d.Length;i++)
                    sb.Append(d[i].ToString("x2",
                        CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /** 文件 sha1 小写 hex（流式，大文件不吃内存） */
        public static string Sha1File(string path) {
            using (FileStream fs=new FileStream(path,FileMode.Open,
                FileAccess.Read,FileShare.Read)) {
                using (HashAlgorithm h=new SHA1Managed()) {
                    byte[] buf=new byte[65536];
                    int n;
                    while ((n=fs.Read(buf,0,buf.Length))>0)
                        h.TransformBlock(buf,0,n,null,0);
                    h.TransformFinalBlock(new byte[0],0,0);
                    byte[] d=h.Hash;
                    StringBuilder sb=new StringBuilder(40);
                    for (int i=0;i<d.Length;i++)
                        sb.Append(d[i].ToString("x2",
                            CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
        }

        public static string B64(byte[] b) {
            return Convert.ToBase64String(b);
        }

        public static byte[] UnB64(string s) {
            if (string.IsNullOrEmpty(s)) return new byte[0];
            try { return Convert.FromBase64String(s); }
            catch { return new byte[0]; }
        }

        /** 非法文件名字符替换为 '_' */
        public static string SafeName(string s) {
            if (string.IsNullOrEmpty(s)) return "file.bin";
            StringBuilder sb=new StringBuilder();
            for (int i=0;i<s.Length;i++) {
                char c=s[i];
                if (c=='/' || c=='\\' || c==':' || c=='*' || c=='?'
                    || c=='"' || c=='<' || c=='>' || c=='|' || c<' ')
                    sb.Append('_');
                else sb.Append(c);
            }
            string r=sb.ToString().Trim();
            return r.Length==0 ? "file.bin" : r;
        }

        public static string Size(long n) {
            if (n<1024) return n.ToString(CultureInfo.InvariantCulture)
                +" B";
            if (n<1048576)
                return (n/1024.0).ToString("0.0",
                    CultureInfo.InvariantCulture)+" KB";
            if (n<1073741824L)
                return (n/1048576.0).ToString("0.0",
                    CultureInfo.InvariantCulture)+" MB";
            return (n/1073741824.0).ToString("0.00",
                CultureInfo.InvariantCulture)+" GB";
        }
    }
}
