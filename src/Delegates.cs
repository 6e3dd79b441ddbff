/*
 * Declares the delegate signatures used to pass callbacks for messages, log text, chat entries,
 * read receipts, file transfer status and progress, plain notifications, yes/no conditions and
 * JPEG frames.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Ls {
public delegate void MsgHandler(Dictionary<string,object> msg);
public delegate void LogHandler(string text);
public delegate void StoreChanged();

/// <summary>
/// Text, image and file fields share one signature, so every handler receives all of them on each
/// call.
/// </summary>
public delegate void ChatHandler(string fromId, string name, string text, long ts, bool priv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid);
public delegate void SeenHandler(string mid, string reader);
public delegate void FStatHandler(string fid, string from, long off, long size, bool done);
public delegate void ProgressHandler(string fid, long done, long total);
public delegate void Notify();
public delegate bool Cond();

public delegate void FrameHandler(string fromId, byte[] jpeg, int fw, int fh, int sw, int sh);

}
