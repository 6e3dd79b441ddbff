/*
 * Holds one screenshot annotation: its points, text with font family and size, a colour defaulting
 * to ARGB 229,72,77, and an optional bitmap. Pts is readonly, so its list is never replaced.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace Ls {
    internal class ShotStroke {
        public int Type;
        public bool Hi;
        public int Num;
        public int Dia;
        public readonly List<Point> Pts = new List<Point>();
        public string Text = string.Empty;
        public Color Col = Color.FromArgb(229, 72, 77);
        public string FontF = string.Empty;
        public float FontSz;
        public Bitmap Mos;
    }
}
