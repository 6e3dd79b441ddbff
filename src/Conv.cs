namespace Ls {
    /// <summary>会话键："##broadcast##"（空串亦是）= 广播会话，其余为对端节点 Id。</summary>
    internal static class Conv {
        public static bool IsBroadcast(string key) { return string.IsNullOrEmpty(key) || key == "##broadcast##"; }

        /// <summary>选中项 → 发送目标：广播或本机 → ""（广播），其他节点 → 其 Id（私聊）。</summary>
        public static string SendTarget(string selected, string selfId) {
            return IsBroadcast(selected) || selected == selfId ? string.Empty : selected;
        }

        /// <summary>消息归属的会话：广播 → "##broadcast##"；私聊 → 对方（自己发的归目标，收到的归发送方）。</summary>
        public static string Key(bool priv, string to, string from, string selfId) {
            if (!priv) return "##broadcast##";
            return from == selfId ? to : from;
        }
    }
}
