/*
 * Wraps one TCP connection as a UTF-8 line channel whose writes are serialized and never throw,
 * and holds the progress state of one file download.
 */
using System.IO;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
namespace Ls {
    internal class Link {
        public TcpClient Client;
        public NetworkStream Stream;
        public StreamReader Reader;
        public StreamWriter Writer;
        public bool Outgoing;
        public bool HelloSent;
        public string PeerId = string.Empty;
        public bool Alive = true;
        public readonly object WriteLock = new object();

        public Link(TcpClient c, bool outgoing) {
            Client = c; Outgoing = outgoing; Stream = c.GetStream();
            // Both encodings are built with false, so no byte-order mark is written ahead of the
            // first line.
            Reader = new StreamReader(Stream, new UTF8Encoding(false));
            Writer = new StreamWriter(Stream, new UTF8Encoding(false));
            Writer.NewLine = "\n"; Writer.AutoFlush = false;
        }
        /// <summary>
        /// Writes the line and flushes it under WriteLock so lines from concurrent senders cannot
        /// interleave; any write failure only clears Alive, so callers must check it.
        /// </summary>
        public void Send(string line) {
            lock (WriteLock) {
                try { Writer.WriteLine(line); Writer.Flush(); }
                catch { Alive = false; }
            }
        }
        public void Close() {
            Alive = false;
            try { Client.Close(); } catch { }
        }
    }

    internal class DownloadTask {
        public string Fid = string.Empty;
        public string Path = string.Empty;
        public long Size;
        public string Owner = string.Empty;
        public string Sid = string.Empty;
        public long Off;
        public FileStream Out;
        public long LastTick;
        public long StartTick;
        public int Retries;
        public string Rel = string.Empty;
        public string Show = string.Empty;
    }
}
