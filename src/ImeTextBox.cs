using System;
using System.Windows.Forms;

namespace Ls {
    /// <summary>窗体里承接输入法的原生编辑框：退格整删表情；输入法组字时回调以定位候选窗。</summary>
    internal class ImeTextBox : TextBox {
        public Func<string, string> BackspaceText;
        public Action<IntPtr> Composition;
        bool composing_;

        public bool Composing { get { return composing_; } }

        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x010D) composing_ = true;            // WM_IME_STARTCOMPOSITION
            else if (m.Msg == 0x010E) composing_ = false;      // WM_IME_ENDCOMPOSITION
            if ((m.Msg == 0x010D || m.Msg == 0x010F) && Composition != null) Composition(Handle);
            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.Handled || e.KeyCode != Keys.Back || composing_ || BackspaceText == null) return;
            int at = SelectionStart;
            if (SelectionLength > 0 || at <= 0) return;
            string t = Text;
            string head = BackspaceText(t.Substring(0, at));
            Text = head + t.Substring(at);
            SelectionStart = head.Length;
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
}
