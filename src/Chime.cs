using System;
using System.IO;
using System.Media;

namespace Ls {
    /// <summary>提示音：内存合成的 PCM16 单声道 22050 Hz WAV；可换成用户自选的 WAV 文件。</summary>
    internal static class Chime {
        const int Rate = 22050;

        /// <summary>新消息：双音。</summary>
        public static byte[] Wav() { return Tones(new int[] { 988, 1319 }, new int[] { 90, 130 }); }

        /// <summary>下载完成：单音。</summary>
        public static byte[] WavDone() { return Tones(new int[] { 784 }, new int[] { 170 }); }

        static byte[] Tones(int[] hz, int[] ms) {
            int total = 0;
            for (int i = 0; i < ms.Length; i++) total += Rate * ms[i] / 1000;
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write(new char[] { 'R', 'I', 'F', 'F' }); w.Write(36 + total * 2);
            w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(new char[] { 'd', 'a', 't', 'a' }); w.Write(total * 2);
            for (int t = 0; t < hz.Length; t++) {
                int n = Rate * ms[t] / 1000;
                for (int i = 0; i < n; i++) {
                    double env = Math.Min(1.0, Math.Min(i, n - i) / (Rate * 0.01));   // 10ms 淡入淡出
                    w.Write((short)(Math.Sin(2 * Math.PI * hz[t] * i / Rate) * 9000 * env));
                }
            }
            w.Flush();
            return s.ToArray();
        }

        public static void Play() { Play(string.Empty); }
        public static void Play(string file) { Start(file, Wav()); }
        public static void PlayDone() { PlayDone(string.Empty); }
        public static void PlayDone(string file) { Start(file, WavDone()); }

        static SoundPlayer last_;   // 播放中的那一个，防止被回收

        /// <summary>异步播放：文件存在则播文件，否则播内置音；没有声卡等一切失败都静默，不占用调用线程。</summary>
        static void Start(string file, byte[] builtin) {
            try {
                SoundPlayer p = !string.IsNullOrEmpty(file) && File.Exists(file) ? new SoundPlayer(file) : new SoundPlayer(new MemoryStream(builtin));
                p.Play();
                last_ = p;
            } catch { }
        }
    }
}
