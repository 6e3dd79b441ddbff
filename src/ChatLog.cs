using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls {
    /** 一条会话消息记录。Key 会话 key；From 发送者账号；
        Name 昵称；Text 正文(文字消息)；ImgFile/ImgName/ImgSize
        图片消息的存储名、文件名与大小；FileId 文件消息 id
        (与 ImgName/ImgSize 共用文件名与大小)；Mid 消息 id；
        Ts 时间戳；Self 是否自己发出；Priv 是否私聊。 */
    public class ChatRecord {
        public string Key = string.Empty, From = string.Empty,
            Name = string.Empty, Text = string.Empty,
            ImgFile = string.Empty, ImgName = string.Empty,
            FileId = string.Empty, Mid = string.Empty;
        public long ImgSize, Ts;
        public bool Self, Priv;

        public ChatRecord() {}

        public Dictionary<string,object> ToJson() {
            Dictionary<string,object> o=Json.Obj();
            o["k"]=Key;o["f"]=From;o["n"]=Name;o["x"]=Text;
            if (ImgFile.Length>0) {
                o["imgf"]=ImgFile;o["fnm"]=ImgName;o["fsz"]=ImgSize;
            } else if (FileId.Length>0) {
                o["fid"]=FileId;o["fnm"]=ImgName;o["fsz"]=ImgSize;
            }
            o["mid"]=Mid;o["t"]=Ts;o["s"]=Self;o["p"]=Priv;
            return o;
        }

        public static ChatRecord Parse(Dictionary<string,object> d) {
            if (d==null) return null;
            return new ChatRecord{
                Key=Json.S(Json.Get(d,"k")),From=Json.S(Json.Get(d,"f")),
                Name=Json.S(Json.Get(d,"n")),Text=Json.S(Json.Get(d,"x")),
                ImgFile=Json.S(Json.Get(d,"imgf")),
                FileId=Json.S(Json.Get(d,"fid")),
                ImgName=Json.S(Json.Get(d,"fnm")),
                ImgSize=Json.L(Json.Get(d,"fsz")),
                Mid=Json.S(Json.Get(d,"mid")),
                Ts=Json.L(Json.Get(d,"t")),
                Self=Json.B(Json.Get(d,"s")),Priv=Json.B(Json.Get(d,"p"))};
        }
    }

    /** 本地聊天记录持久化。
        A) 存放：<dir>/chat.log（默认 data），每行一条 JSON。
        B) 体量：Load 只保留最近 KeepMax 条（旧部分就地
           裁掉）；文件超 TrimBytes 时同样裁到最近 400/200 条。 */
    public class ChatLog {
        private const int KeepMax = 800;
        private const long TrimBytes = 512*1024L;

        private readonly string path_;
        private readonly object sync_=new object();

        public ChatLog(string dir) {
            string d=string.IsNullOrEmpty(dir)?"data":dir;
            try { Directory.CreateDirectory(d); } catch {}
            path_=Path.Combine(d,"chat.log");
        }

        public string FilePath { get { return path_; } }

        /** 追加一条会话记录（仅文字/图片/文件元数据） */
        public void Append(ChatRecord r) {
            if (r==null) return;
            if (r.Text.Length==0 && r.ImgFile.Length==0
                && r.FileId.Length==0) return;
            lock (sync_) {
                try {
                    File.AppendAllText(path_,
                        Json.Stringify(r.ToJson())+"\n",
                        Encoding.UTF8);
                } catch {}
            }
        }

        /** 读取最近 max 条，时间正序 */
        public List<ChatRecord> Load(int max) {
            List<ChatRecord> L=new List<ChatRecord>();
            lock (sync_) {
                try {
                    if (!File.Exists(path_)) return L;
                    string[] lines=File.ReadAllLines(path_,
                        Encoding.UTF8);
                    int start=0;
                    // 保留最近 KeepMax 条，旧部分重写
                    if (lines.Length>KeepMax) {
                        start=lines.Length-KeepMax;
                        try {
                            StringBuilder sb=new StringBuilder();
                            for (int i=start;i<lines.Length;i++)
                                sb.Append(lines[i]).Append("\n");
                            File.WriteAllText(path_,sb.ToString(),
                                Encoding.UTF8);
                        } catch {}
                    } else {
                        try {
                            FileInfo fi=new FileInfo(path_);
                            if (fi.Length>TrimBytes
                                && lines.Length>200) {
                                int keep=lines.Length>400
                                    ?400:200;
                                int s=Math.Max(0,
                                    lines.Length-keep);
                                start=s;
                                StringBuilder sb=
                                    new StringBuilder();
                                for (int i=s;i<lines.Length;
                                    i++)
                                    sb.Append(lines[i])
                                      .Append("\n");
                                File.WriteAllText(path_,
                                    sb.ToString(),
                                    Encoding.UTF8);
                            }
                        } catch {}
                    }
                    for (int i=start;i<lines.Length;i++) {
                        string ln=lines[i];
                        if (ln==null || ln.Length==0) continue;
                        Dictionary<string,object> d=null;
                        try { d=Json.Parse(ln); } catch {}
                        ChatRecord r=ChatRecord.Parse(d);
                        if (r!=null
                            && (r.Text.Length>0
                                || r.ImgFile.Length>0
                                || r.FileId.Length>0))
                            L.Add(r);
                    }
                } catch {}
            }
            if (max>0 && L.Count>max)
                L.RemoveRange(0,L.Count-max);
            return L;
        }

        /** 清空本地聊天记录（删除 chat.log） */
        public void Clear() {
            lock (sync_) {
                try {
                    if (File.Exists(path_)) File.Delete(path_);
                } catch {}
            }
        }
    }
}
