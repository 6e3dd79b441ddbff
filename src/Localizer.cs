/*
 * Translates Simplified Chinese interface strings into Traditional Chinese or English using two
 * static tables that the static constructor fills once, keyed by the Simplified text. SetLang
 * passes any language code through Normalize, and when the language really changes it empties the
 * shared result cache, because cached entries are keyed by source text alone. Translate returns
 * input unchanged under zh-CN. Otherwise it tries the cache, then an exact table hit, then a scan
 * for the longest key usable as a leading or trailing fragment, translating only that fragment.
 * Every outcome, misses included, is stored through Cache, which resets itself after 3000 entries.
 */
using System;
using System.Collections.Generic;

namespace Ls {
    /// <summary>
    /// 内置简单多语言（只读目录 + 前后缀组合，零外部依赖）。
    ///
    /// 目录是「中文原文 → 译文」的整串查找表；带动态内容的消息仍用中文原样拼接，
    /// 只有目录里的整串命中，或能拆出目录里的前缀/后缀词时才会换语言。
    /// </summary>
    public static class Localizer {
        /// <summary>
        /// These three codes are the only values Normalize ever returns and the only values lang_
        /// ever holds. The English code is the bare "en", so code elsewhere should compare against
        /// these constants rather than against a spelled-out culture name such as "en-US".
        /// </summary>
        public const string ZH_CN = "zh-CN";
        public const string ZH_TW = "zh-TW";
        public const string EN_US = "en";

        /// <summary>
        /// The current language is one static value shared by every caller. It starts as zh-CN, and
        /// under zh-CN Translate hands back its input without touching the cache or the tables.
        /// Only SetLang changes it.
        /// </summary>
        static string lang_ = ZH_CN;

        // 整串查找表；未命中则按 前缀/后缀 组合再查一次
        static readonly Dictionary<string, string> tw_ = new Dictionary<string, string>();
        /// <summary>
        /// Both tables use the default string comparer, which is ordinal. A lookup hits only when
        /// the source text matches a key character for character, so a single extra or missing
        /// space gives a miss and sends the string on to fragment matching.
        /// </summary>
        static readonly Dictionary<string, string> en_ = new Dictionary<string, string>();
        /// <summary>
        /// Holds finished translations for the current language only, keyed by source text. Misses
        /// are stored as well, mapping the source to itself, so a string with no table match costs
        /// one full table scan the first time and a hash probe afterwards. SetLang empties the
        /// cache on a language change, and Cache empties it once it holds more than 3000 entries.
        /// </summary>
        static readonly Dictionary<string, string> cache_ = new Dictionary<string, string>();
        // 前缀里允许本身结尾是英文字符的依附词：「版本 v」+ "0.6.73"
        static readonly string[] composableExtra_ = { "版本 v" };

        /// <summary>
        /// Runs once, before any member of the class is first used, so both tables are complete
        /// before the first Translate call. Entries are written through the indexer rather than
        /// Add, so a key registered twice keeps its last value instead of throwing.
        /// </summary>
        static Localizer() {
            // 验证码 / 语言 / 网卡等对照（繁体与英文成对登记）
            tw_["本机验证码"] = "本機驗證碼";
            en_["本机验证码"] = "Local PIN";
            tw_["远程桌面验证码"] = "遠端桌面驗證碼";
            en_["远程桌面验证码"] = "Remote desktop PIN";
            tw_["请输入被控端验证码"] = "請輸入被控端驗證碼";
            en_["请输入被控端验证码"] = "Enter the remote host's PIN";
            tw_["记住验证码"] = "記住驗證碼";
            en_["记住验证码"] = "Remember PIN";
            tw_["确定"] = "確定";
            en_["确定"] = "OK";
            // The key starts with a closing corner bracket rather than a space, so
            // ComposableSuffix rejects it. It translates only text that is exactly this string and
            // is never used as the trailing fragment of a longer message.
            tw_["」验证码错误"] = "」驗證碼錯誤";
            en_["」验证码错误"] = "\" has an incorrect PIN";
            tw_["语言"] = "語言";
            en_["语言"] = "Language";
            tw_["简体中文"] = "簡體中文";
            tw_["繁体中文"] = "繁體中文";
            tw_["英语"] = "英語";
            en_["简体中文"] = "Simplified Chinese";
            en_["繁体中文"] = "Traditional Chinese";
            en_["英语"] = "English";
            // The English value keeps both spaces and the ▾ marker, so the translated label keeps
            // the layout of the source. The plain 以太网 entry further down is a separate key for the
            // label without the marker.
            tw_["以太网  ▾"] = "乙太網  ▾";
            en_["以太网  ▾"] = "Ethernet  ▾";
            // Single full-width parentheses map to ASCII ones in English and to themselves in
            // Traditional Chinese. Each is one character long, so it applies only when a
            // parenthesis is passed on its own. The scan in Translate never picks these for longer
            // strings, because they neither end in a separator nor start with a space.
            en_["）"] = ")";
            en_["（"] = "(";
            tw_["）"] = "）";
            tw_["（"] = "（";

            // 繁体中文目录
            tw_["适应窗口"] = "適應視窗";
            // The Traditional Chinese block starts here. Many entries map a key to an identical
            // value, such as 表情, 清屏 and 正在控制. Under zh-TW these still give an exact hit that
            // returns the text unchanged, so the fragment scan never runs for them.
            tw_["对端屏幕 1:1"] = "對端螢幕 1:1";
            tw_["实际大小（100%）"] = "實際大小（100%）";
            tw_["表情"] = "表情";
            tw_["图片"] = "圖片";
            tw_["文件"] = "檔案";
            tw_["截图"] = "截圖";
            tw_["清屏"] = "清屏";
            tw_["你撤回了一条消息"] = "你撤回了一條訊息";
            // The leading space makes this a suffix fragment, so any sender label written before
            // it is carried over unchanged and only the trailing words switch to Traditional
            // characters.
            tw_[" 撤回了一条消息"] = " 撤回了一條訊息";
            tw_["对方撤回了一条消息"] = "對方撤回了一條訊息";
            // The trailing ": " makes this a prefix fragment, and whatever follows it is kept as
            // written. For example, "正在接收远程桌面文件: a.txt" becomes "正在接收遠端桌面檔案: a.txt" under zh-TW,
            // because no key that begins with a space ends that string.
            tw_["正在接收远程桌面文件: "] = "正在接收遠端桌面檔案: ";
            tw_["（自动保存到 data/downloads）"] = "（自動儲存到 data/downloads）";
            tw_["接收远程桌面文件失败: "] = "接收遠端桌面檔案失敗: ";
            tw_["」未开启或已关闭远程桌面许可"] = "」未開啟或已關閉遠端桌面許可";
            tw_["系统"] = "系統";
            tw_["欢迎使用 Cowo Cowo，节点自动互联，无需中心服务器。"] = "歡迎使用 Cowo Cowo，節點自動互聯，無需中心伺服器。";
            tw_["[图片]"] = "[圖片]";
            tw_[" 条未读"] = " 條未讀";
            tw_["收到一条新消息"] = "收到一條新訊息";
            tw_["新消息"] = "新訊息";
            tw_[" · 新消息"] = " · 新訊息";
            tw_["设置"] = "設定";
            tw_["节点背景色"] = "節點背景色";
            tw_["恢复默认（跟随主题）"] = "恢復預設（跟隨主題）";
            tw_["提示音"] = "提示音";
            tw_["消息声音"] = "訊息聲音";
            tw_["下载完成声音"] = "下載完成聲音";
            tw_["截图快捷键"] = "截圖快捷鍵";
            tw_["按下组合键…"] = "按下組合鍵…";
            tw_["远程桌面许可"] = "遠端桌面許可";
            tw_["正在控制"] = "正在控制";
            tw_["状态栏日志"] = "狀態列日誌";
            tw_["声音文件"] = "聲音檔案";
            tw_["系统音（点击选择）"] = "系統音（點選選擇）";
            tw_["行背景"] = "行背景";
            tw_["悬停背景"] = "懸停背景";
            tw_["选中背景"] = "選中背景";
            // The key ends in a letter, so ComposablePrefix accepts it only through the
            // composableExtra_ list, and that check uses exact string equality. Any change to this
            // key must be made to the list entry as well, or the key stops acting as a prefix.
            tw_["版本 v"] = "版本 v";
            tw_["选择消息声音（WAV）"] = "選擇訊息聲音（WAV）";
            tw_["选择下载完成声音（WAV）"] = "選擇下載完成聲音（WAV）";
            // File-dialog filter strings are translated in one piece. The keys contain bars but do
            // not end with one, so they never act as prefixes and match only when passed whole.
            // The value keeps the same description and pattern pairs as the key, with only the
            // descriptions translated.
            tw_["WAV 声音|*.wav|全部文件|*.*"] = "WAV 聲音|*.wav|全部檔案|*.*";
            tw_["个人资料"] = "個人資料";
            tw_["昵称"] = "暱稱";
            tw_["圆形"] = "圓形";
            tw_["圆角"] = "圓角";
            tw_["换图片…"] = "換圖片…";
            tw_["选图片…"] = "選圖片…";
            tw_["恢复默认"] = "恢復預設";
            tw_["按节点 Id 取色"] = "按節點 Id 取色";
            tw_["选择头像图片"] = "選擇頭像圖片";
            tw_["图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件 (*.*)|*.*"] = "圖片檔案 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有檔案 (*.*)|*.*";
            tw_["打开主窗口"] = "開啟主視窗";
            tw_["清空未读"] = "清空未讀";
            tw_["退出"] = "退出";
            tw_["广播会话"] = "廣播會話";
            tw_["全部节点"] = "全部節點";
            tw_["搜索节点 / IP"] = "搜尋節點 / IP";
            // The key ends in a space, so it is a prefix fragment. In English, "在线节点  ·  3"
            // becomes "Online nodes  -  3". Only the final character decides whether a key
            // qualifies, so the middle dot inside the key plays no part.
            tw_["在线节点  ·  "] = "線上節點  ·  ";
            tw_["所有在线节点可见"] = "所有線上節點可見";
            tw_["隐藏会话截图"] = "隱藏會話截圖";
            tw_["取消置顶"] = "取消置頂";
            tw_["置顶"] = "置頂";
            tw_["关于"] = "關於";
            tw_["显示分辨率"] = "顯示解析度";
            tw_["退出全屏"] = "退出全屏";
            tw_["全屏"] = "全屏";
            tw_["⌨ 组合键"] = "⌨ 組合鍵";
            tw_["聊天"] = "聊天";
            tw_["共享"] = "共享";
            tw_["远程桌面"] = "遠端桌面";
            tw_["广播会话   ·   所有在线节点可见"] = "廣播會話   ·   所有線上節點可見";
            tw_["计算机名"] = "計算機名";
            tw_["地址"] = "地址";
            tw_["[私聊]"] = "[私聊]";
            // The key begins and ends with a space, so the scan can pick it as either a prefix or
            // a suffix. Which fragment is applied depends only on length, not on where the key
            // sits in the table.
            tw_[" 个共享文件夹 · "] = " 個共享資料夾 · ";
            tw_[" 个文件"] = " 個檔案";
            tw_[" · 真实画面 "] = " · 真實畫面 ";
            tw_[" · 鼠标实时回传"] = " · 滑鼠實時回傳";
            tw_["在左侧选择一个在线节点，点「▶ 连接」接管其屏幕"] = "在左側選擇一個線上節點，點「▶ 連線」接管其螢幕";
            tw_["已连接"] = "已連線";
            tw_["以太网"] = "乙太網";
            tw_["自动选择（所有网卡并行发现）"] = "自動選擇（所有網絡卡並行發現）";
            tw_["已恢复自动选择网卡"] = "已恢復自動選擇網絡卡";
            tw_["已切换网卡: "] = "已切換網絡卡: ";
            tw_["定向广播补充：开（点击关闭）"] = "定向廣播補充：開（點選關閉）";
            tw_["定向广播补充：关（点击开启）"] = "定向廣播補充：關（點選開啟）";
            tw_["已开启定向广播补充"] = "已開啟定向廣播補充";
            tw_["已关闭定向广播补充"] = "已關閉定向廣播補充";
            tw_["对方已接收"] = "對方已接收";
            // This is a prefix fragment, so a progress figure can follow it. In English, "已接收 42%"
            // becomes "Received 42%", because this 4-character key is the only key that string
            // starts with and that ends in a separator.
            tw_["已接收 "] = "已接收 ";
            tw_["接收中 "] = "接收中 ";
            tw_["对方待接收"] = "對方待接收";
            tw_["已发送"] = "已傳送";
            tw_["已读"] = "已讀";
            // The spaced and unspaced forms are separate keys. Only the spaced one can be a
            // prefix, since 已读 ends in a Chinese character and matches only as the whole string.
            // "已读 2" is therefore composed from the spaced key and gives "Read 2" in English.
            tw_["已读 "] = "已讀 ";
            tw_["未读"] = "未讀";
            tw_["[私聊] "] = "[私聊] ";
            tw_["与 "] = "與 ";
            // In "与 PC-01 的单独会话  ·  消息仅对方可见", this 18-character suffix is longer than the
            // 2-character prefix "与 ". The suffix therefore wins and is the only part rewritten,
            // and the leading 与 and the name stay as written.
            tw_[" 的单独会话  ·  消息仅对方可见"] = " 的單獨會話  ·  訊息僅對方可見";
            tw_["输入消息…  Enter 发送 · Shift+Enter 换行"] = "輸入訊息…  Enter 傳送 · Shift+Enter 換行";
            tw_["（私聊 "] = "（私聊 ";
            tw_["（广播给所有节点）"] = "（廣播給所有節點）";
            tw_["发送 (S)"] = "傳送 (S)";
            tw_["点击下载"] = "點選下載";
            tw_["下载中 "] = "下載中 ";
            tw_[" · 点击暂停"] = " · 點選暫停";
            tw_["已暂停 "] = "已暫停 ";
            // The key starts with a percent sign rather than a space, so ComposableSuffix rejects
            // it. It applies only to text that is exactly this string.
            tw_["% · 点击继续"] = "% · 點選繼續";
            tw_["已下载"] = "已下載";
            tw_["继续下载 "] = "繼續下載 ";
            tw_["已用系统默认程序打开: "] = "已用系統預設程式開啟: ";
            tw_["无法用默认程序打开，本机路径: "] = "無法用預設程式開啟，本機路徑: ";
            tw_["本机源文件已不存在，接收端将无法下载该附件"] = "本機原始檔已不存在，接收端將無法下載該附件";
            tw_["无法用默认程序打开，副本路径: "] = "無法用預設程式開啟，副本路徑: ";
            tw_["已暂停下载，点击文件片可继续: "] = "已暫停下載，點選檔案片可繼續: ";
            tw_["暂停失败：该下载已结束或已中断"] = "暫停失敗：該下載已結束或已中斷";
            tw_["已取消，未开始下载: "] = "已取消，未開始下載: ";
            tw_["该附件正在下载中或无法下载"] = "該附件正在下載中或無法下載";
            tw_["继续下载聊天文件（已收 "] = "繼續下載聊天檔案（已收 ";
            tw_["保存到 "] = "儲存到 ";
            tw_["（下载中）"] = "（下載中）";
            tw_["保存文件"] = "儲存檔案";
            tw_["已保存到: "] = "已儲存到: ";
            tw_["下载完成，但 downloads 里没有成品: "] = "下載完成，但 downloads 裡沒有成品: ";
            tw_["移动到保存位置失败（成品保留在 downloads）: "] = "移動到儲存位置失敗（成品保留在 downloads）: ";
            tw_["该消息没有原图文件"] = "該訊息沒有原圖檔案";
            tw_["已保存到 "] = "已儲存到 ";
            tw_["原图文件缺失，无法保存"] = "原圖檔案缺失，無法儲存";
            tw_["已保存"] = "已儲存";
            tw_["已复制"] = "已複製";
            tw_["原图不可用（文件已被清理）"] = "原圖不可用（檔案已被清理）";
            tw_["复制图片路径"] = "複製圖片路徑";
            tw_["在文件夹中显示"] = "在資料夾中顯示";
            tw_["关闭查看"] = "關閉檢視";
            tw_["放大"] = "放大";
            tw_["缩小"] = "縮小";
            tw_["实际大小 100%"] = "實際大小 100%";
            tw_["保存副本"] = "儲存副本";
            tw_["全屏查看"] = "全屏檢視";
            tw_["更多"] = "更多";
            tw_["已复制路径: "] = "已複製路徑: ";
            tw_["复制失败，路径: "] = "複製失敗，路徑: ";
            tw_["原图文件不存在"] = "原圖檔案不存在";
            tw_["已在文件夹中显示"] = "已在資料夾中顯示";
            tw_["无法打开所在文件夹"] = "無法開啟所在資料夾";
            tw_["选择要发送的图片"] = "選擇要傳送的圖片";
            tw_["无法读取图片文件: "] = "無法讀取圖片檔案: ";
            tw_["已发送图片: "] = "已傳送圖片: ";
            tw_["图片发送失败（超过 4 MB 或格式不支持）"] = "圖片傳送失敗（超過 4 MB 或格式不支援）";
            tw_["文件对话框不可用"] = "檔案對話方塊不可用";
            tw_["选择要发送的文件"] = "選擇要傳送的檔案";
            tw_["所有文件 (*.*)|*.*"] = "所有檔案 (*.*)|*.*";
            tw_["已发送文件: "] = "已傳送檔案: ";
            tw_["文件发送失败（文件不存在或无法读取）"] = "檔案傳送失敗（檔案不存在或無法讀取）";
            tw_["拖放内容里没有文件"] = "拖放內容裡沒有檔案";
            tw_["已拖放发送 "] = "已拖放傳送 ";
            // Several drag-and-drop fragments here begin or end with a space. Only a fragment at
            // the very start of the whole string (one ending in a separator) or at its very end
            // (one starting with a space) is translated. A fragment that sits in the middle of an
            // assembled message, such as " / 文件 ", is left as it is there.
            tw_[" 个（图片 "] = " 個（圖片 ";
            tw_[" / 文件 "] = " / 檔案 ";
            tw_[" 个失败"] = " 個失敗";
            // The key ends in a full-width bracket, which ComposablePrefix does not accept, so it
            // is matched only as a whole string.
            tw_["拖放发送失败（"] = "拖放傳送失敗（";
            tw_[" 个文件无法读取）"] = " 個檔案無法讀取）";
            tw_["松开鼠标，共享文件 / 文件夹"] = "鬆開滑鼠，共享檔案 / 資料夾";
            tw_["松开鼠标，传给远程桌面另一端"] = "鬆開滑鼠，傳給遠端桌面另一端";
            tw_["松开鼠标，发送文件到当前会话"] = "鬆開滑鼠，傳送檔案到當前會話";
            tw_["文件夹整目录共享 · 文件按只读共享"] = "資料夾整目錄共享 · 檔案按只讀共享";
            tw_["主控端→被控端 · 或反向传给正在观看你的主控端"] = "主控端→被控端 · 或反向傳給正在觀看你的主控端";
            tw_["支持一次拖入多个文件 · 图片走图片消息"] = "支援一次拖入多個檔案 · 圖片走圖片訊息";
            tw_["已共享 "] = "已共享 ";
            tw_[" 项"] = " 項";
            tw_[" 项失败"] = " 項失敗";
            tw_["共享失败（"] = "共享失敗（";
            tw_[" 项无法共享）"] = " 項無法共享）";
            tw_["远程桌面未连接、也没有主控端在观看本机，无法传文件"] = "遠端桌面未連線、也沒有主控端在觀看本機，無法傳檔案";
            tw_[" 个目录未传（请先压缩）"] = " 個目錄未傳（請先壓縮）";
            tw_["已通过远程桌面传 "] = "已透過遠端桌面傳 ";
            tw_[" 个文件给 "] = " 個檔案給 ";
            tw_[" 端"] = " 端";
            tw_[" 失败"] = " 失敗";
            tw_["远程桌面传文件失败（"] = "遠端桌面傳檔案失敗（";
            tw_[" 个）"] = " 個）";
            tw_["截图不可用（无法读取屏幕）"] = "截圖不可用（無法讀取螢幕）";
            tw_["截图无法编码"] = "截圖無法編碼";
            // The trailing hyphen makes this a prefix. "截图-1.png" becomes "截圖-1.png" under zh-TW
            // and "Screenshot-1.png" in English, with the rest appended unchanged.
            tw_["截图-"] = "截圖-";
            tw_["已发送截图（"] = "已傳送截圖（";
            tw_["已取消截图"] = "已取消截圖";
            tw_["截图已复制到剪贴板"] = "截圖已複製到剪貼簿";
            tw_["无法写入剪贴板"] = "無法寫入剪貼簿";
            tw_["保存截图"] = "儲存截圖";
            tw_["PNG 图片|*.png"] = "PNG 圖片|*.png";
            tw_["截图已保存: "] = "截圖已儲存: ";
            tw_["截图保存失败: "] = "截圖儲存失敗: ";
            tw_["已取消保存截图"] = "已取消儲存截圖";
            tw_["截图已钉在屏幕上（拖动移动 · 双击关闭）"] = "截圖已釘在螢幕上（拖動移動 · 雙擊關閉）";
            tw_["钉屏失败: "] = "釘屏失敗: ";
            tw_["没有可下载的聊天文件"] = "沒有可下載的聊天檔案";
            tw_["查看图片: "] = "檢視圖片: ";
            tw_["无法打开查看器（文件不存在）"] = "無法開啟檢視器（檔案不存在）";
            tw_["常用表情"] = "常用表情";
            tw_["共享文件夹  ·  "] = "共享資料夾  ·  ";
            tw_["来自 "] = "來自 ";
            tw_["本机"] = "本機";
            tw_["暂无"] = "暫無";
            tw_["共享文件  ·  "] = "共享檔案  ·  ";
            tw_["● 已共享"] = "● 已共享";
            tw_["移除"] = "移除";
            tw_["取消共享"] = "取消共享";
            tw_["下载"] = "下載";
            tw_["新建文件夹"] = "新增資料夾";
            tw_["删除"] = "刪除";
            tw_["确定删除"] = "確定刪除";
            tw_["重命名"] = "重新命名";
            tw_["请输入文件夹名称"] = "請輸入資料夾名稱";
            tw_["请输入新名称"] = "請輸入新名稱";
            tw_["选择要上传的文件"] = "選擇要上傳的檔案";
            tw_["文件夹"] = "資料夾";
            tw_["收藏"] = "收藏";
            tw_["所属节点"] = "所屬節點";
            tw_["权限"] = "許可權";
            tw_["日期"] = "日期";
            tw_["操作"] = "操作";
            tw_["文件名"] = "檔名";
            tw_["大小"] = "大小";
            tw_["来源"] = "來源";
            tw_["上传"] = "上傳";
            tw_["已暂停"] = "已暫停";
            tw_["已暂停上传"] = "已暫停上傳";
            tw_["已继续上传"] = "已繼續上傳";
            tw_["已取消上传"] = "已取消上傳";
            tw_["浏览"] = "瀏覽";
            tw_["根目录"] = "根目錄";
            tw_["正在读取目录…"] = "正在讀取目錄…";
            tw_["读取失败（共享不存在或无读取权限）"] = "讀取失敗（共享不存在或無讀取許可權）";
            tw_["← 返回上级"] = "← 返回上級";
            tw_["（空目录）"] = "（空目錄）";
            tw_["目录点击进入 · 文件点「下载」先选保存位置"] = "目錄點選進入 · 檔案點「下載」先選儲存位置";
            tw_["副本路径: "] = "副本路徑: ";
            tw_["继续下载（已收 "] = "繼續下載（已收 ";
            tw_["（下载中）: "] = "（下載中）: ";
            tw_["该文件正在下载中或无法下载: "] = "該檔案正在下載中或無法下載: ";
            tw_["（可浏览与下载）"] = "（可瀏覽與下載）";
            tw_["（可浏览、下载与上传）"] = "（可瀏覽、下載與上傳）";
            tw_["（仅可上传写入）"] = "（僅可上傳寫入）";
            tw_["已将共享 "] = "已將共享 ";
            tw_[" 设为"] = " 設為";
            tw_["撤回"] = "撤回";
            tw_["撤回（对方已读，不可撤回）"] = "撤回（對方已讀，不可撤回）";
            tw_["已撤回消息"] = "已撤回訊息";
            tw_["选择要共享的文件夹"] = "選擇要共享的資料夾";
            tw_["已共享文件夹: "] = "已共享資料夾: ";
            tw_["（默认只读，可在行内修改权限）"] = "（預設只讀，可在行內修改許可權）";
            tw_["共享失败（目录无效或已共享）"] = "共享失敗（目錄無效或已共享）";
            tw_["文件夹对话框不可用"] = "資料夾對話方塊不可用";
            tw_["选择要上传到 "] = "選擇要上傳到 ";
            tw_[" 的文件"] = " 的檔案";
            tw_["▶ 连接"] = "▶ 連線";
            tw_["■ 断开"] = "■ 斷開";
            tw_["● 已连接"] = "● 已連線";
            tw_["○ 未连接"] = "○ 未連線";
            tw_["已连接，正在等待对端画面…（若长时间无画面，说明对端抓屏不可用）"] = "已連線，正在等待對端畫面…（若長時間無畫面，說明對端抓屏不可用）";
            tw_["当前未连接。"] = "當前未連線。";
            tw_["对端 1:1"] = "對端 1:1";
            tw_["对端 "] = "對端 ";
            tw_[" · 帧 "] = " · 幀 ";
            tw_[" fps · 帧 "] = " fps · 幀 ";
            tw_[" · 显示 "] = " · 顯示 ";
            tw_[" · 键鼠直通"] = " · 鍵鼠直通";
            tw_["鼠标移动 / 左键 / 右键 / 双击 / 滚轮实时回传"] = "滑鼠移動 / 左鍵 / 右鍵 / 雙擊 / 滾輪實時回傳";
            tw_["选择要共享的文件"] = "選擇要共享的檔案";
            tw_["文件对话框不可用，可用 --cli 的 /put 命令共享"] = "檔案對話方塊不可用，可用 --cli 的 /put 命令共享";
            tw_["已请求 "] = "已請求 ";
            tw_[" 的远程桌面"] = " 的遠端桌面";
            tw_["请先在左侧选择一个在线节点"] = "請先在左側選擇一個線上節點";
            tw_["剪贴板图片无法转换"] = "剪貼簿圖片無法轉換";
            tw_["剪贴板图片-"] = "剪貼簿圖片-";
            tw_["已发送剪贴板图片（"] = "已傳送剪貼簿圖片（";
            tw_["图片读取失败: "] = "圖片讀取失敗: ";
            // The key ends in a period and starts with a Chinese character, so it is matched only
            // whole. The English value keeps the bar and semicolon layout and replaces only the
            // field names.
            tw_["延迟ms|会话索引|文本;..."] = "延遲ms|會話索引|文字;...";
            tw_["发送"] = "傳送";
            tw_["取消"] = "取消";
            tw_["暂停上传"] = "暫停上傳";
            tw_["继续上传"] = "繼續上傳";
            tw_["取消上传"] = "取消上傳";
            tw_["矩形"] = "矩形";
            tw_["椭圆"] = "橢圓";
            tw_["箭头"] = "箭頭";
            tw_["画笔"] = "畫筆";
            tw_["文字"] = "文字";
            tw_["序号"] = "序號";
            tw_["马赛克"] = "馬賽克";
            tw_["颜色"] = "顏色";
            tw_["撤销"] = "撤銷";
            tw_["复制"] = "複製";
            tw_["保存"] = "儲存";
            tw_["抖动"] = "抖動";
            // Neither key here qualifies as a fragment. The first ends in a Chinese character and
            // the second starts with one, so each is translated only when it is passed on its own.
            tw_["抖动太频繁，请"] = "抖動太頻繁，請";
            tw_["秒后再试"] = "秒後再試";
            tw_["窗口抖动已发送"] = "視窗抖動已傳送";
            tw_["摇晃了你的窗口"] = "搖晃了你的視窗";
            tw_["钉屏"] = "釘屏";
            tw_["长截图"] = "長截圖";
            tw_["速度"] = "速度";
            tw_["慢"] = "慢";
            tw_["快"] = "快";
            tw_["开始滚动截图"] = "開始捲動截圖";
            tw_["正在滚动拼接…"] = "正在捲動拼接…";
            tw_["已就绪"] = "已就緒";
            tw_["Enter 显示长图 / Esc 取消截图"] = "Enter 顯示長圖 / Esc 取消截圖";
            tw_["长截图完成"] = "長截圖完成";
            tw_["发送/保存为原图，Esc 取消"] = "傳送/儲存為原圖，Esc 取消";
            tw_["长截图：请手动向下滚动窗口，再点工具条「长截图」抓一屏，重复拼接；点发送完成"] = "長截圖：請手動向下捲動視窗，再點工具列「長截圖」擷取一螢幕，重複拼接；點傳送完成";
            tw_["雅黑"] = "雅黑";
            tw_["宋体"] = "宋體";
            tw_["黑体"] = "黑體";
            tw_["楷体"] = "楷體";
            tw_["小"] = "小";
            tw_["中"] = "中";
            tw_["大"] = "大";
            tw_["特大"] = "特大";
            tw_["CowoCowo 截图"] = "CowoCowo 截圖";
            tw_["拖拽选择截图区域 · Esc 取消"] = "拖拽選擇截圖區域 · Esc 取消";
            tw_["字体"] = "字型";
            tw_["字号"] = "字號";
            tw_["起始"] = "起始";
            tw_["荧光笔"] = "熒光筆";
            tw_["仅对方可见"] = "僅對方可見";
            // These are comma-separated field names. Neither end of either key qualifies as a
            // fragment, so only the exact string is translated.
            tw_["颜色序号,形状序号"] = "顏色序號,形狀序號";
            tw_["img,形状"] = "img,形狀";
            tw_["无法识别的图片格式"] = "無法識別的圖片格式";
            tw_["许可已关闭，停止向 "] = "許可已關閉，停止向 ";
            tw_[" 推送本机屏幕"] = " 推送本機螢幕";
            tw_["远程桌面许可已开启：其他节点可观看并控制本机"] = "遠端桌面許可已開啟：其他節點可觀看並控制本機";
            tw_["远程桌面许可已关闭：拒绝所有远程桌面请求"] = "遠端桌面許可已關閉：拒絕所有遠端桌面請求";
            tw_["自动"] = "自動";
            tw_["切换网卡"] = "切換網絡卡";
            tw_["网络已刷新 · "] = "網路已重新整理 · ";
            tw_[" 个网卡端点"] = " 個網絡卡端點";
            tw_["直连地址随网卡切换更新: "] = "直連地址隨網絡卡切換更新: ";
            tw_["网络变化"] = "網路變化";
            tw_["TCP 端口 "] = "TCP 埠 ";
            tw_[" 监听失败: "] = " 監聽失敗: ";
            tw_["UDP 组播初始化失败（将仅靠 --join / 手动连接）: "] = "UDP 組播初始化失敗（將僅靠 --join / 手動連線）: ";
            // Tie case, traced: in "节点已启动 · PC-01 · 组播+广播", this prefix and the suffix " · 组播+广播"
            // are both 8 characters. Translate prefers the prefix when lengths are equal, so
            // English gives "Node started - PC-01 · 组播+广播".
            tw_["节点已启动 · "] = "節點已啟動 · ";
            tw_["等待对端响应超时"] = "等待對端響應超時";
            tw_["等待对端响应，正在重试下载: "] = "等待對端響應，正在重試下載: ";
            tw_["连接 "] = "連線 ";
            // The key both starts and ends with a space, so it qualifies as a prefix and as a
            // suffix. It is chosen only where a string actually starts or ends with it.
            tw_[" 失败: "] = " 失敗: ";
            tw_["节点离线: "] = "節點離線: ";
            tw_["发现节点: "] = "發現節點: ";
            tw_["节点地址更新: "] = "節點地址更新: ";
            tw_["共享失败（文件不存在或无法读取）: "] = "共享失敗（檔案不存在或無法讀取）: ";
            tw_["已共享: "] = "已共享: ";
            tw_["已取消共享: "] = "已取消共享: ";
            tw_["（原文件保留）"] = "（原檔案保留）";
            tw_["图片缩略图生成失败，已放弃发送"] = "圖片縮圖生成失敗，已放棄傳送";
            tw_["图片过大，缩略图超过 96 KB，已放弃发送"] = "圖片過大，縮圖超過 96 KB，已放棄傳送";
            tw_["原图读取失败，已放弃发送"] = "原圖讀取失敗，已放棄傳送";
            tw_["原图超过 4 MB，已放弃发送（可先压缩）"] = "原圖超過 4 MB，已放棄傳送（可先壓縮）";
            tw_["发送文件失败: 文件不存在 "] = "傳送檔案失敗: 檔案不存在 ";
            tw_["发送文件失败: "] = "傳送檔案失敗: ";
            tw_["发送文件失败: 无法登记文件出处"] = "傳送檔案失敗: 無法登記檔案出處";
            tw_["无法建立下载临时文件: "] = "無法建立下載臨時檔案: ";
            tw_["聊天文件已完整（沿用上次进度）: "] = "聊天檔案已完整（沿用上次進度）: ";
            tw_["聊天文件下载完成: "] = "聊天檔案下載完成: ";
            tw_["无法写入下载文件: "] = "無法寫入下載檔案: ";
            tw_["继续下载聊天文件（"] = "繼續下載聊天檔案（";
            tw_["开始下载聊天文件: "] = "開始下載聊天檔案: ";
            tw_["已暂停下载（已收 "] = "已暫停下載（已收 ";
            tw_["），点击文件片可继续: "] = "），點選檔案片可繼續: ";
            tw_["聊天文件已不存在，无法提供下载: "] = "聊天檔案已不存在，無法提供下載: ";
            tw_["发送端已不存在或已中断"] = "傳送端已不存在或已中斷";
            tw_["写聊天附件失败: "] = "寫聊天附件失敗: ";
            tw_["下载中断（"] = "下載中斷（";
            tw_["），已保留进度 "] = "），已保留進度 ";
            tw_["，可稍后继续: "] = "，可稍後繼續: ";
            tw_["下载失败（"] = "下載失敗（";
            tw_["共享文件夹失败（目录不存在或已共享）: "] = "共享資料夾失敗（目錄不存在或已共享）: ";
            tw_["已移除共享文件夹"] = "已移除共享資料夾";
            tw_["共享权限已改为"] = "共享許可權已改為";
            tw_["共享文件已完整（沿用上次进度）: "] = "共享檔案已完整（沿用上次進度）: ";
            tw_["共享下载完成: "] = "共享下載完成: ";
            tw_["继续下载共享文件（"] = "繼續下載共享檔案（";
            tw_["开始下载共享文件: "] = "開始下載共享檔案: ";
            tw_["共享上传失败: 文件不存在"] = "共享上傳失敗: 檔案不存在";
            tw_["共享上传失败（对端拒绝或超时）: "] = "共享上傳失敗（對端拒絕或超時）: ";
            tw_["共享上传失败（对端拒绝）: "] = "共享上傳失敗（對端拒絕）: ";
            tw_["共享上传完成: "] = "共享上傳完成: ";
            tw_["共享上传失败: "] = "共享上傳失敗: ";
            tw_["文件已在本机: "] = "檔案已在本機: ";
            tw_["文件已完整（沿用上次进度）: "] = "檔案已完整（沿用上次進度）: ";
            tw_["下载完成: "] = "下載完成: ";
            tw_["继续下载（"] = "繼續下載（";
            tw_["开始下载: "] = "開始下載: ";
            tw_["对端已不可读或已中断"] = "對端已不可讀或已中斷";
            tw_["写文件失败: "] = "寫檔案失敗: ";
            tw_["拒绝共享目录浏览（不存在或无读取权限）: sid="] = "拒絕共享目錄瀏覽（不存在或無讀取許可權）: sid=";
            tw_["拒绝共享文件读取（不存在或无读取权限）: "] = "拒絕共享檔案讀取（不存在或無讀取許可權）: ";
            tw_["共享方已不可读或已中断"] = "共享方已不可讀或已中斷";
            tw_["写共享下载文件失败: "] = "寫共享下載檔案失敗: ";
            tw_["共享不存在"] = "共享不存在";
            tw_["共享为"] = "共享為";
            tw_["，拒绝写入"] = "，拒絕寫入";
            tw_["偏移量非法"] = "偏移量非法";
            tw_["非法路径"] = "非法路徑";
            tw_["拒绝共享写入: "] = "拒絕共享寫入: ";
            tw_["已拒绝 "] = "已拒絕 ";
            tw_[" 的远程桌面请求（未开启远程桌面许可）"] = " 的遠端桌面請求（未開啟遠端桌面許可）";
            // The leading spaces make these framework lines suffix fragments. In English,
            // "CowoCowo  ·  .NET Framework 3.5 / C# 3.0 原生窗口" becomes "CowoCowo  -  .NET Framework
            // 3.5 / C# 3.0 native window", because no prefix key matches its start.
            tw_["  ·  .NET Framework 3.5 / C# 3.0 原生窗口"] = "  ·  .NET Framework 3.5 / C# 3.0 原生視窗";
            tw_["程序集版本 "] = "程式集版本 ";
            // The key begins with spaces but ends in a letter that is not in composableExtra_, so
            // it can be a suffix and never a prefix.
            tw_["  ·  发行文件 CowoCowo-v"] = "  ·  發行檔案 CowoCowo-v";
            tw_["CowoCowo · 可用 IPv4 网卡（组播 / 广播发现端点）"] = "CowoCowo · 可用 IPv4 網絡卡（組播 / 廣播發現端點）";
            tw_["主网卡: "] = "主網絡卡: ";
            tw_["提示: [Wi-Fi] 为无线网卡；AP 开启客户端隔离时请关闭隔离或用 --join。"] = "提示: [Wi-Fi] 為無線網絡卡；AP 開啟客戶端隔離時請關閉隔離或用 --join。";
            // In "节点启动失败：TCP 端口 9001 可能被占用。", this 14-character prefix beats the 7-character
            // suffix " 可能被占用。". English therefore gives "Node startup failed: TCP port 9001 "
            // followed by the untouched Chinese tail.
            tw_["节点启动失败：TCP 端口 "] = "節點啟動失敗：TCP 埠 ";
            tw_[" 可能被占用。"] = " 可能被佔用。";
            tw_["图形界面启动失败： "] = "圖形介面啟動失敗： ";
            tw_["无图形环境时可加 --cli 使用终端模式。"] = "無圖形環境時可加 --cli 使用終端模式。";
            tw_["  ·  .NET Framework 3.5 / 原生窗口"] = "  ·  .NET Framework 3.5 / 原生視窗";
            tw_["用法: CowoCowo.exe [选项]"] = "用法: CowoCowo.exe [選項]";
            // Help lines are whole-string entries. Each option line begins with spaces, so it also
            // counts as a suffix candidate, and a longer string ending with an exact option line
            // would have just that line replaced. The column padding in each value is part of the
            // text and is returned as written.
            tw_["  --name <名称>          本机显示名称（默认 系统计算机名）"] = "  --name <名稱>          本機顯示名稱（預設 系統計算機名）";
            tw_["  --nick <昵称>          本机昵称：在线节点里优先显示，留空则显示计算机名"] = "  --nick <暱稱>          本機暱稱：線上節點裡優先顯示，留空則顯示計算機名";
            tw_["  --tcp-port <端口>      P2P 直连端口（默认 9001）"] = "  --tcp-port <埠>      P2P 直連埠（預設 9001）";
            tw_["  --udp-port <端口>      UDP 组播发现端口（默认 54545）"] = "  --udp-port <埠>      UDP 組播發現埠（預設 54545）";
            tw_["  --join <IP:端口>       跨网段时连接到相邻节点"] = "  --join <IP:埠>       跨網段時連線到相鄰節點";
            tw_["  --token <口令>         同一口令的节点才能互联"] = "  --token <口令>         同一口令的節點才能互聯";
            tw_["  --announce-host <IP>   指定对外宣告的 IP"] = "  --announce-host <IP>   指定對外宣告的 IP";
            tw_["  --iface <名称/IP>      指定发现用网卡（Wi-Fi 名称或 IP，默认自动）"] = "  --iface <名稱/IP>      指定發現用網絡卡（Wi-Fi 名稱或 IP，預設自動）";
            tw_["  --prefer-wireless      多网卡时优先无线网卡"] = "  --prefer-wireless      多網絡卡時優先無線網絡卡";
            tw_["  --no-broadcast         关闭定向广播补充（仅用组播）"] = "  --no-broadcast         關閉定向廣播補充（僅用組播）";
            tw_["  --list-ifaces          列出本机网卡与无线标识后退出"] = "  --list-ifaces          列出本機網絡卡與無線標識後退出";
            tw_["  --data <目录>          运行时数据目录（默认 data）"] = "  --data <目錄>          執行時資料目錄（預設 data）";
            tw_["  --width / --height     窗口尺寸（默认 980 × 660）"] = "  --width / --height     視窗尺寸（預設 980 × 660）";
            tw_["  --say <文本>           启动后自动广播一条消息（脚本化 / 演示）"] = "  --say <文字>           啟動後自動廣播一條訊息（指令碼化 / 演示）";
            tw_["  --say-peer <文本>      启动后自动给第一个在线节点发一条私聊（演示）"] = "  --say-peer <文字>      啟動後自動給第一個線上節點發一條私聊（演示）";
            tw_["  --image <路径>         启动后自动广播一张本地图片（演示 / 脚本化）"] = "  --image <路徑>         啟動後自動廣播一張本地圖片（演示 / 指令碼化）";
            tw_["  --viewer <路径>        启动后打开图片查看浮层（演示 / 截图）"] = "  --viewer <路徑>        啟動後開啟圖片檢視浮層（演示 / 截圖）";
            tw_["  --file <路径>          启动后自动发送一个本地聊天文件（演示 / 脚本化）"] = "  --file <路徑>          啟動後自動傳送一個本地聊天檔案（演示 / 指令碼化）";
            tw_["  --getfile              启动后自动下载最近收到的聊天附件（演示）"] = "  --getfile              啟動後自動下載最近收到的聊天附件（演示）";
            tw_["  --cli                  终端模式（无图形环境）"] = "  --cli                  終端模式（無圖形環境）";
            tw_["  --no-tray              不创建系统托盘图标"] = "  --no-tray              不建立系統托盤圖示";
            tw_["  --no-sound             关闭新消息提示音"] = "  --no-sound             關閉新訊息提示音";
            tw_["  --collapsed            启动时左侧栏收起为头像条"] = "  --collapsed            啟動時左側欄收起為頭像條";
            tw_["  --version              显示版本号后退出"] = "  --version              顯示版本號後退出";
            tw_["  --smoke                运行内核双节点自检"] = "  --smoke                執行核心雙節點自檢";
            tw_["  --help                 显示本帮助"] = "  --help                 顯示本幫助";
            tw_["防火墙需放行：54545/udp、9001/tcp（或自定义端口），Wi-Fi 需设为「专用网络」。"] = "防火牆需放行：54545/udp、9001/tcp（或自定義埠），Wi-Fi 需設為「專用網路」。";
            tw_["同一局域网内直接运行即可自动发现；不同网段用 --join 串联。"] = "同一區域網內直接執行即可自動發現；不同網段用 --join 串聯。";
            tw_["无线网卡自动识别并在所有活动网卡上并行发现；AP 客户端隔离会阻断组播/广播，"] = "無線網絡卡自動識別並在所有活動網絡卡上並行發現；AP 客戶端隔離會阻斷組播/廣播，";
            tw_["此时请关闭 AP 隔离，或用 --join 手动串联。漫游、DHCP 换 IP 会自动重连。"] = "此時請關閉 AP 隔離，或用 --join 手動串聯。漫遊、DHCP 換 IP 會自動重連。";
            tw_["左侧会话列表首项「广播」= 广播模式；点击其他在线主机即与其单独私聊。"] = "左側會話列表首項「廣播」= 廣播模式；點選其他線上主機即與其單獨私聊。";
            tw_["不加 --nick 时，本机与在线设备一律显示各自的系统计算机名；"] = "不加 --nick 時，本機與線上裝置一律顯示各自的系統計算機名；";
            tw_["设了昵称则列表里优先显示昵称（昵称保存在 data/prefs.json，可随时在头像面板改）；"] = "設了暱稱則列表裡優先顯示暱稱（暱稱儲存在 data/prefs.json，可隨時在頭像面板改）；";
            tw_["同一台机器运行多个实例请用 --name 指定不同名称以便区分。"] = "同一臺機器執行多個例項請用 --name 指定不同名稱以便區分。";
            // The key ends in a space, so it is a prefix. "CowoCowo  ·  终端模式  ·  PC-01" becomes
            // "CowoCowo  -  Terminal mode  -  PC-01" in English.
            tw_["CowoCowo  ·  终端模式  ·  "] = "CowoCowo  ·  終端模式  ·  ";
            // These two suffixes can never both match the same string, because one ends in 广播 and
            // the other in 组播. At most one of them is a candidate for any message.
            tw_[" · 组播+广播"] = " · 組播+廣播";
            tw_[" · 组播"] = " · 組播";
            tw_["命令: /peers  /files  /put <路径>  /get <序号>  /getfile <fid>  /to <ID> <文本>  /rd <ID>  /quit"] = "命令: /peers  /files  /put <路徑>  /get <序號>  /getfile <fid>  /to <ID> <文字>  /rd <ID>  /quit";
            tw_["直接输入文本即广播消息。"] = "直接輸入文字即廣播訊息。";
            tw_["[文件 "] = "[檔案 ";
            tw_["[图片 "] = "[圖片 ";
            tw_[" (私聊)"] = " (私聊)";
            // The bracketed tags start and end with spaces, so each can be a prefix or a suffix.
            // When a string starts with one key and ends with another, the longer of the two is
            // the one replaced.
            tw_["  [桌面帧] "] = "  [桌面幀] ";
            tw_["抓屏不可用"] = "抓屏不可用";
            tw_["  [下载] "] = "  [下載] ";
            tw_["  [本机]"] = "  [本機]";
            tw_["  （暂无共享文件）"] = "  （暫無共享檔案）";
            tw_["  已共享: "] = "  已共享: ";
            tw_["  开始下载聊天文件: "] = "  開始下載聊天檔案: ";
            tw_["  已在下载中或无法下载"] = "  已在下載中或無法下載";
            tw_["  未找到该附件（fid 不存在）"] = "  未找到該附件（fid 不存在）";
            tw_["  已请求远程桌面: "] = "  已請求遠端桌面: ";
            tw_["微软雅黑"] = "微軟雅黑";
            // Color names are whole-string entries. None ends in a separator or starts with a
            // space, so none ever acts as a fragment.
            tw_["蓝"] = "藍";
            tw_["靛蓝"] = "靛藍";
            tw_["紫"] = "紫";
            tw_["青绿"] = "青綠";
            tw_["棕橙"] = "棕橙";
            tw_["玫红"] = "玫紅";
            tw_["绿"] = "綠";
            tw_["红"] = "紅";
            tw_["青蓝"] = "青藍";
            tw_["橙"] = "橙";
            tw_["灰蓝"] = "灰藍";
            tw_["洋红"] = "洋紅";
            tw_["未知网卡"] = "未知網絡卡";
            tw_["其他"] = "其他";
            // These adapter labels start with two spaces, so they are suffix candidates. In
            // English, "eth0  · 虚拟网卡" becomes "eth0  - virtual adapter", because no prefix key
            // matches the adapter name.
            tw_["  · 默认网关"] = "  · 預設閘道器";
            tw_["  · 不支持组播"] = "  · 不支援組播";
            tw_["  · 虚拟网卡"] = "  · 虛擬網絡卡";
            tw_["无线"] = "無線";
            tw_["自动检测"] = "自動檢測";
            tw_["默认接口"] = "預設介面";
            tw_["（未发现可用 IPv4 网卡）"] = "（未發現可用 IPv4 網絡卡）";
            // These permission names are whole-string entries. None ends in a separator or starts
            // with a space, so they never act as fragments.
            tw_["读写"] = "讀寫";
            tw_["只写"] = "只寫";
            tw_["只读"] = "只讀";
            tw_["截图钉屏"] = "截圖釘屏";
            tw_["豆腐块"] = "豆腐塊";

            // 英文目录
            en_["适应窗口"] = "Fit to window";
            // The English block starts here. Translate joins a fragment's value directly to the
            // untouched remainder, so all spacing in a composed result comes from the value. A
            // value may drop the separator its key carries; for example, " 的文件" maps to a single
            // space.
            en_["对端屏幕 1:1"] = "Peer screen 1:1";
            en_["实际大小（100%）"] = "Actual size (100%)";
            en_["表情"] = "Emoji";
            en_["图片"] = "Image";
            en_["文件"] = "File";
            en_["截图"] = "Screenshot";
            en_["清屏"] = "Clear chat";
            en_["你撤回了一条消息"] = "You recalled a message";
            // Traced in English: "PC-01 撤回了一条消息" misses the exact lookup, and no separator-ending
            // key is a prefix of it. This 8-character key is the only matching suffix, so the
            // result is "PC-01" + " recalled a message" = "PC-01 recalled a message".
            en_[" 撤回了一条消息"] = " recalled a message";
            en_["对方撤回了一条消息"] = "The other party recalled a message";
            en_["正在接收远程桌面文件: "] = "Receiving remote desktop file: ";
            en_["（自动保存到 data/downloads）"] = "(auto-saved to data/downloads)";
            en_["接收远程桌面文件失败: "] = "Failed to receive remote desktop file: ";
            en_["」未开启或已关闭远程桌面许可"] = "\" has not enabled or has disabled remote desktop permission";
            en_["系统"] = "System";
            en_["欢迎使用 Cowo Cowo，节点自动互联，无需中心服务器。"] = "Welcome to Cowo Cowo. Nodes connect automatically - no central server required.";
            en_["[图片]"] = "[Image]";
            // "5 条未读" has no prefix candidate, and this 4-character key is its suffix, so English
            // gives "5" + " unread" = "5 unread".
            en_[" 条未读"] = " unread";
            en_["收到一条新消息"] = "New message received";
            en_["新消息"] = "New message";
            en_[" · 新消息"] = " - New message";
            en_["设置"] = "Settings";
            en_["节点背景色"] = "Node background colors";
            en_["恢复默认（跟随主题）"] = "Restore defaults (follow theme)";
            en_["提示音"] = "Notification sounds";
            en_["消息声音"] = "Message sound";
            en_["下载完成声音"] = "Download-complete sound";
            en_["截图快捷键"] = "Screenshot hotkey";
            en_["按下组合键…"] = "Press a key combination...";
            en_["远程桌面许可"] = "Remote desktop permission";
            en_["正在控制"] = "is controlling";
            en_["状态栏日志"] = "Status bar log";
            en_["声音文件"] = "Sound file";
            en_["系统音（点击选择）"] = "System sound (click to choose)";
            en_["行背景"] = "Row background";
            en_["悬停背景"] = "Hover background";
            en_["选中背景"] = "Selected background";
            // This key reaches ComposablePrefix only through composableExtra_. With it, "版本
            // v0.6.73" becomes "Version v0.6.73", while the Traditional entry maps the key to
            // itself and leaves that text unchanged.
            en_["版本 v"] = "Version v";
            en_["选择消息声音（WAV）"] = "Choose message sound (WAV)";
            en_["选择下载完成声音（WAV）"] = "Choose download-complete sound (WAV)";
            en_["WAV 声音|*.wav|全部文件|*.*"] = "WAV sound|*.wav|All files|*.*";
            en_["个人资料"] = "Profile";
            en_["昵称"] = "Nickname";
            en_["圆形"] = "Circle";
            en_["圆角"] = "Rounded square";
            en_["换图片…"] = "Change picture...";
            en_["选图片…"] = "Choose picture...";
            en_["恢复默认"] = "Restore default";
            en_["按节点 Id 取色"] = "Color by node ID";
            en_["选择头像图片"] = "Choose avatar image";
            en_["图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件 (*.*)|*.*"] = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files (*.*)|*.*";
            en_["打开主窗口"] = "Open main window";
            en_["清空未读"] = "Clear unread";
            en_["退出"] = "Exit";
            en_["广播会话"] = "Broadcast chat";
            en_["全部节点"] = "All nodes";
            en_["搜索节点 / IP"] = "Search node / IP";
            en_["在线节点  ·  "] = "Online nodes  -  ";
            en_["所有在线节点可见"] = "Visible to all online nodes";
            en_["隐藏会话截图"] = "Hide chat screenshot";
            en_["取消置顶"] = "Unpin";
            en_["置顶"] = "Pin to top";
            en_["关于"] = "About";
            en_["显示分辨率"] = "Display resolution";
            en_["退出全屏"] = "Exit fullscreen";
            en_["全屏"] = "Fullscreen";
            en_["⌨ 组合键"] = "⌨ Combo keys";
            en_["聊天"] = "Chat";
            en_["共享"] = "Share";
            en_["远程桌面"] = "Remote desktop";
            // The combined label needs its own key. The shorter 广播会话 entry cannot act as its
            // prefix, because it ends in a Chinese character.
            en_["广播会话   ·   所有在线节点可见"] = "Broadcast chat   -   visible to all online nodes";
            en_["计算机名"] = "Computer name";
            en_["地址"] = "Address";
            en_["[私聊]"] = "[Private]";
            en_[" 个共享文件夹 · "] = " shared folders - ";
            en_[" 个文件"] = " files";
            en_[" · 真实画面 "] = " - Live screen ";
            en_[" · 鼠标实时回传"] = " - mouse relayed live";
            en_["在左侧选择一个在线节点，点「▶ 连接」接管其屏幕"] = "Select an online node on the left, then click \"Connect\" to take over its screen";
            en_["已连接"] = "Connected";
            en_["以太网"] = "Ethernet";
            en_["自动选择（所有网卡并行发现）"] = "Auto (discover on all adapters in parallel)";
            en_["已恢复自动选择网卡"] = "Restored automatic adapter selection";
            en_["已切换网卡: "] = "Switched adapter: ";
            en_["定向广播补充：开（点击关闭）"] = "Directed broadcast fallback: On (click to turn off)";
            en_["定向广播补充：关（点击开启）"] = "Directed broadcast fallback: Off (click to turn on)";
            en_["已开启定向广播补充"] = "Directed broadcast fallback enabled";
            en_["已关闭定向广播补充"] = "Directed broadcast fallback disabled";
            en_["对方已接收"] = "Received by peer";
            en_["已接收 "] = "Received ";
            en_["接收中 "] = "Receiving ";
            en_["对方待接收"] = "Awaiting peer receipt";
            en_["已发送"] = "Sent";
            en_["已读"] = "Read";
            en_["已读 "] = "Read ";
            en_["未读"] = "Unread";
            en_["[私聊] "] = "[Private] ";
            en_["与 "] = "With ";
            en_[" 的单独会话  ·  消息仅对方可见"] = " private chat  -  messages visible only to them";
            en_["输入消息…  Enter 发送 · Shift+Enter 换行"] = "Type a message...  Enter to send - Shift+Enter for a new line";
            en_["（私聊 "] = "(Private ";
            en_["（广播给所有节点）"] = "(Broadcast to all nodes)";
            en_["发送 (S)"] = "Send (S)";
            en_["点击下载"] = "Click to download";
            en_["下载中 "] = "Downloading ";
            en_[" · 点击暂停"] = " - click to pause";
            en_["已暂停 "] = "Paused ";
            en_["% · 点击继续"] = "% - click to resume";
            en_["已下载"] = "Downloaded";
            en_["继续下载 "] = "Resume download ";
            en_["已用系统默认程序打开: "] = "Opened with the system default app: ";
            en_["无法用默认程序打开，本机路径: "] = "Cannot open with default app, local path: ";
            en_["本机源文件已不存在，接收端将无法下载该附件"] = "The source file no longer exists locally; the recipient cannot download this attachment";
            en_["无法用默认程序打开，副本路径: "] = "Cannot open with default app, copy path: ";
            en_["已暂停下载，点击文件片可继续: "] = "Download paused; click the file chip to resume: ";
            en_["暂停失败：该下载已结束或已中断"] = "Pause failed: this download has ended or was interrupted";
            en_["已取消，未开始下载: "] = "Cancelled; download not started: ";
            en_["该附件正在下载中或无法下载"] = "This attachment is downloading or cannot be downloaded";
            en_["继续下载聊天文件（已收 "] = "Resuming chat file download (received ";
            en_["保存到 "] = "Save to ";
            en_["（下载中）"] = "(Downloading)";
            en_["保存文件"] = "Save file";
            en_["已保存到: "] = "Saved to: ";
            en_["下载完成，但 downloads 里没有成品: "] = "Download finished but no output found in downloads: ";
            en_["移动到保存位置失败（成品保留在 downloads）: "] = "Failed to move to save location (output kept in downloads): ";
            en_["该消息没有原图文件"] = "This message has no original image file";
            en_["已保存到 "] = "Saved to ";
            en_["原图文件缺失，无法保存"] = "Original image missing; cannot save";
            en_["已保存"] = "Saved";
            en_["已复制"] = "Copied";
            en_["原图不可用（文件已被清理）"] = "Original image unavailable (file cleaned up)";
            en_["复制图片路径"] = "Copy image path";
            en_["在文件夹中显示"] = "Show in folder";
            en_["关闭查看"] = "Close viewer";
            en_["放大"] = "Zoom in";
            en_["缩小"] = "Zoom out";
            en_["实际大小 100%"] = "Actual size 100%";
            en_["保存副本"] = "Save a copy";
            en_["全屏查看"] = "View fullscreen";
            en_["更多"] = "More";
            en_["已复制路径: "] = "Copied path: ";
            en_["复制失败，路径: "] = "Copy failed, path: ";
            en_["原图文件不存在"] = "Original image file does not exist";
            en_["已在文件夹中显示"] = "Shown in folder";
            en_["无法打开所在文件夹"] = "Cannot open the containing folder";
            en_["选择要发送的图片"] = "Choose an image to send";
            en_["无法读取图片文件: "] = "Cannot read image file: ";
            en_["已发送图片: "] = "Image sent: ";
            en_["图片发送失败（超过 4 MB 或格式不支持）"] = "Image send failed (over 4 MB or unsupported format)";
            en_["文件对话框不可用"] = "File dialog unavailable";
            en_["选择要发送的文件"] = "Choose a file to send";
            en_["所有文件 (*.*)|*.*"] = "All files (*.*)|*.*";
            en_["已发送文件: "] = "File sent: ";
            en_["文件发送失败（文件不存在或无法读取）"] = "File send failed (missing or unreadable)";
            en_["拖放内容里没有文件"] = "No files in the dropped content";
            en_["已拖放发送 "] = "Sent via drag-and-drop: ";
            en_[" 个（图片 "] = " items (images: ";
            en_[" / 文件 "] = " / files: ";
            en_[" 个失败"] = " failed";
            en_["拖放发送失败（"] = "Drag-and-drop send failed (";
            en_[" 个文件无法读取）"] = " files could not be read)";
            en_["松开鼠标，共享文件 / 文件夹"] = "Release to share file / folder";
            en_["松开鼠标，传给远程桌面另一端"] = "Release to send to the other remote-desktop end";
            en_["松开鼠标，发送文件到当前会话"] = "Release to send files to this chat";
            en_["文件夹整目录共享 · 文件按只读共享"] = "Folders shared as a whole - files shared read-only";
            en_["主控端→被控端 · 或反向传给正在观看你的主控端"] = "Controller->target - or reverse to viewers watching you";
            en_["支持一次拖入多个文件 · 图片走图片消息"] = "Multiple files at once - images sent as image messages";
            en_["已共享 "] = "Shared ";
            en_[" 项"] = " items";
            en_[" 项失败"] = " failed";
            en_["共享失败（"] = "Share failed (";
            en_[" 项无法共享）"] = " items could not be shared)";
            en_["远程桌面未连接、也没有主控端在观看本机，无法传文件"] = "Remote desktop not connected and no controller is watching; cannot transfer files";
            en_[" 个目录未传（请先压缩）"] = " folders skipped (compress them first)";
            en_["已通过远程桌面传 "] = "Sent over remote desktop: ";
            en_[" 个文件给 "] = " files to ";
            // In "已通过远程桌面传 3 个文件给 2 端", the 9-character prefix "已通过远程桌面传 " beats this 2-character
            // suffix. English gives "Sent over remote desktop: 3 个文件给 2 端", and the middle
            // fragment " 个文件给 " is not translated.
            en_[" 端"] = " endpoint(s)";
            en_[" 失败"] = " failed";
            en_["远程桌面传文件失败（"] = "Remote desktop file transfer failed (";
            en_[" 个）"] = " items)";
            en_["截图不可用（无法读取屏幕）"] = "Screenshot unavailable (cannot read screen)";
            en_["截图无法编码"] = "Screenshot encoding failed";
            en_["截图-"] = "Screenshot-";
            en_["已发送截图（"] = "Screenshot sent (";
            en_["已取消截图"] = "Screenshot cancelled";
            en_["截图已复制到剪贴板"] = "Screenshot copied to clipboard";
            en_["无法写入剪贴板"] = "Cannot write to clipboard";
            en_["保存截图"] = "Save screenshot";
            en_["PNG 图片|*.png"] = "PNG image|*.png";
            en_["截图已保存: "] = "Screenshot saved: ";
            en_["截图保存失败: "] = "Screenshot save failed: ";
            en_["已取消保存截图"] = "Screenshot save cancelled";
            en_["截图已钉在屏幕上（拖动移动 · 双击关闭）"] = "Screenshot pinned to screen (drag to move - double-click to close)";
            en_["钉屏失败: "] = "Pin to screen failed: ";
            en_["没有可下载的聊天文件"] = "No chat file available to download";
            en_["查看图片: "] = "View image: ";
            en_["无法打开查看器（文件不存在）"] = "Cannot open viewer (file missing)";
            en_["常用表情"] = "Frequent emoji";
            en_["共享文件夹  ·  "] = "Shared folders  -  ";
            en_["来自 "] = "From ";
            en_["本机"] = "This device";
            en_["暂无"] = "None";
            en_["共享文件  ·  "] = "Shared files  -  ";
            en_["● 已共享"] = "* Shared";
            en_["移除"] = "Remove";
            en_["取消共享"] = "Stop sharing";
            en_["下载"] = "Download";
            en_["新建文件夹"] = "New folder";
            en_["删除"] = "Delete";
            // 确定删除 and 删除 share the English value Delete. Different keys may map to the same
            // value, because Translate only ever looks up keys, never values.
            en_["确定删除"] = "Delete";
            en_["重命名"] = "Rename";
            en_["请输入文件夹名称"] = "Enter folder name";
            en_["请输入新名称"] = "Enter new name";
            en_["选择要上传的文件"] = "Choose files to upload";
            en_["文件夹"] = "Folder";
            en_["收藏"] = "Favorite";
            en_["所属节点"] = "Owner node";
            en_["权限"] = "Permission";
            en_["日期"] = "Date";
            en_["操作"] = "Action";
            en_["文件名"] = "File name";
            en_["大小"] = "Size";
            en_["来源"] = "Source";
            en_["上传"] = "Upload";
            en_["已暂停"] = "Paused";
            en_["已暂停上传"] = "Upload paused";
            en_["已继续上传"] = "Upload resumed";
            en_["已取消上传"] = "Upload cancelled";
            en_["浏览"] = "Browse";
            en_["根目录"] = "Root directory";
            en_["正在读取目录…"] = "Reading directory...";
            en_["读取失败（共享不存在或无读取权限）"] = "Read failed (share missing or no read permission)";
            en_["← 返回上级"] = "<- Parent folder";
            en_["（空目录）"] = "(Empty folder)";
            en_["目录点击进入 · 文件点「下载」先选保存位置"] = "Click a folder to enter - click \"Download\" on a file to choose a save location";
            en_["副本路径: "] = "Copy path: ";
            en_["继续下载（已收 "] = "Resume download (received ";
            en_["（下载中）: "] = "(Downloading): ";
            en_["该文件正在下载中或无法下载: "] = "This file is downloading or cannot be downloaded: ";
            en_["（可浏览与下载）"] = "(browsable and downloadable)";
            en_["（可浏览、下载与上传）"] = "(browsable, downloadable and uploadable)";
            en_["（仅可上传写入）"] = "(upload/write only)";
            en_["已将共享 "] = "Shared item ";
            en_[" 设为"] = " set to";
            en_["撤回"] = "Recall";
            en_["撤回（对方已读，不可撤回）"] = "Recall (already read by peer, cannot recall)";
            en_["已撤回消息"] = "Message recalled";
            en_["选择要共享的文件夹"] = "Choose a folder to share";
            en_["已共享文件夹: "] = "Shared folder: ";
            en_["（默认只读，可在行内修改权限）"] = "(read-only by default; change permission inline)";
            en_["共享失败（目录无效或已共享）"] = "Share failed (invalid or already shared folder)";
            en_["文件夹对话框不可用"] = "Folder dialog unavailable";
            en_["选择要上传到 "] = "Choose a file to upload to ";
            // The value is a single space, so when this suffix is chosen it replaces the Chinese
            // words with a space. In "选择要上传到 X 的文件", the 7-character prefix "选择要上传到 " is longer
            // than this 4-character suffix, so the prefix branch runs instead.
            en_[" 的文件"] = " ";
            en_["▶ 连接"] = "> Connect";
            en_["■ 断开"] = "# Disconnect";
            en_["● 已连接"] = "● Connected";
            en_["○ 未连接"] = "o Not connected";
            en_["已连接，正在等待对端画面…（若长时间无画面，说明对端抓屏不可用）"] = "Connected, waiting for the peer's screen... (if it stays blank, the peer's screen capture is unavailable)";
            en_["当前未连接。"] = "Not connected.";
            en_["对端 1:1"] = "Peer 1:1";
            en_["对端 "] = "Peer ";
            en_[" · 帧 "] = " - frame ";
            en_[" fps · 帧 "] = " fps - frame ";
            en_[" · 显示 "] = " - display ";
            en_[" · 键鼠直通"] = " - keyboard/mouse passthrough";
            en_["鼠标移动 / 左键 / 右键 / 双击 / 滚轮实时回传"] = "Mouse move / left / right / double-click / scroll relayed live";
            en_["选择要共享的文件"] = "Choose a file to share";
            en_["文件对话框不可用，可用 --cli 的 /put 命令共享"] = "File dialog unavailable; use --cli /put to share";
            en_["已请求 "] = "Requested ";
            // In "已请求 PC-01 的远程桌面", this 6-character suffix beats the 4-character prefix "已请求 ".
            // English therefore gives "已请求 PC-01" followed by "'s remote desktop", and the prefix
            // is not rewritten in the same call.
            en_[" 的远程桌面"] = "'s remote desktop";
            en_["请先在左侧选择一个在线节点"] = "Please select an online node on the left first";
            en_["剪贴板图片无法转换"] = "Clipboard image cannot be converted";
            // Like 截图-, the hyphen makes this key a prefix. "剪贴板图片-1.png" becomes
            // "ClipboardImage-1.png".
            en_["剪贴板图片-"] = "ClipboardImage-";
            en_["已发送剪贴板图片（"] = "Clipboard image sent (";
            en_["图片读取失败: "] = "Image read failed: ";
            en_["延迟ms|会话索引|文本;..."] = "delayMs|sessionIndex|text;...";
            en_["发送"] = "Send";
            en_["取消"] = "Cancel";
            en_["暂停上传"] = "Pause upload";
            en_["继续上传"] = "Resume upload";
            en_["取消上传"] = "Cancel upload";
            en_["矩形"] = "Rectangle";
            en_["椭圆"] = "Ellipse";
            en_["箭头"] = "Arrow";
            en_["画笔"] = "Pen";
            en_["文字"] = "Text";
            en_["序号"] = "Number";
            en_["马赛克"] = "Mosaic";
            en_["颜色"] = "Color";
            en_["撤销"] = "Undo";
            en_["复制"] = "Copy";
            en_["保存"] = "Save";
            en_["抖动"] = "Shake";
            en_["抖动太频繁，请"] = "Shaking too fast, please wait";
            en_["秒后再试"] = "seconds and try again";
            en_["窗口抖动已发送"] = "Window shake sent";
            en_["摇晃了你的窗口"] = "shook your window";
            en_["钉屏"] = "Pin";
            en_["长截图"] = "Long shot";
            en_["速度"] = "Speed";
            en_["慢"] = "Slow";
            en_["快"] = "Fast";
            en_["开始滚动截图"] = "Start scrolling";
            en_["正在滚动拼接…"] = "Scrolling and stitching…";
            en_["已就绪"] = "Ready";
            en_["Enter 显示长图 / Esc 取消截图"] = "Enter to view long shot / Esc to cancel";
            en_["长截图完成"] = "Long screenshot complete";
            en_["发送/保存为原图，Esc 取消"] = "Send/save full image · Esc to cancel";
            en_["长截图：请手动向下滚动窗口，再点工具条「长截图」抓一屏，重复拼接；点发送完成"] = "Long shot: scroll the window down manually, click the Long shot button to capture each screen, repeat to stitch; click Send to finish";
            en_["雅黑"] = "YaHei";
            // The English values here are the usual Latin names of these typefaces rather than
            // literal translations of the characters.
            en_["宋体"] = "SimSun";
            en_["黑体"] = "SimHei";
            en_["楷体"] = "KaiTi";
            en_["小"] = "Small";
            en_["中"] = "Medium";
            en_["大"] = "Large";
            en_["特大"] = "Huge";
            en_["CowoCowo 截图"] = "CowoCowo Screenshot";
            en_["拖拽选择截图区域 · Esc 取消"] = "Drag to select a screenshot area - Esc to cancel";
            en_["字体"] = "Font";
            en_["字号"] = "Font size";
            en_["起始"] = "Start";
            en_["荧光笔"] = "Highlighter";
            en_["仅对方可见"] = "Visible only to the peer";
            en_["颜色序号,形状序号"] = "colorIndex,shapeIndex";
            en_["img,形状"] = "img,shape";
            en_["无法识别的图片格式"] = "Unrecognized image format";
            en_["许可已关闭，停止向 "] = "Permission disabled; stopped pushing screen to ";
            // In "许可已关闭，停止向 PC-01 推送本机屏幕", the 10-character prefix beats this 7-character suffix.
            // The prefix is translated and the trailing Chinese is kept.
            en_[" 推送本机屏幕"] = " local screen";
            en_["远程桌面许可已开启：其他节点可观看并控制本机"] = "Remote desktop permission enabled: other nodes can view and control this device";
            en_["远程桌面许可已关闭：拒绝所有远程桌面请求"] = "Remote desktop permission disabled: all remote desktop requests are rejected";
            en_["自动"] = "Auto";
            en_["切换网卡"] = "Switch adapter";
            en_["网络已刷新 · "] = "Network refreshed - ";
            en_[" 个网卡端点"] = " adapter endpoints";
            en_["直连地址随网卡切换更新: "] = "Direct address updated after adapter switch: ";
            en_["网络变化"] = "Network change";
            en_["TCP 端口 "] = "TCP port ";
            en_[" 监听失败: "] = " listen failed: ";
            en_["UDP 组播初始化失败（将仅靠 --join / 手动连接）: "] = "UDP multicast init failed (will rely on --join / manual connections): ";
            en_["节点已启动 · "] = "Node started - ";
            en_["等待对端响应超时"] = "Timed out waiting for peer response";
            en_["等待对端响应，正在重试下载: "] = "Waiting for peer response, retrying download: ";
            en_["连接 "] = "Connection ";
            en_[" 失败: "] = " failed: ";
            en_["节点离线: "] = "Node offline: ";
            en_["发现节点: "] = "Discovered node: ";
            en_["节点地址更新: "] = "Node address updated: ";
            en_["共享失败（文件不存在或无法读取）: "] = "Share failed (file missing or unreadable): ";
            en_["已共享: "] = "Shared: ";
            en_["已取消共享: "] = "Share cancelled: ";
            en_["（原文件保留）"] = "(original file kept)";
            en_["图片缩略图生成失败，已放弃发送"] = "Thumbnail generation failed; send abandoned";
            en_["图片过大，缩略图超过 96 KB，已放弃发送"] = "Image too large (thumbnail over 96 KB); send abandoned";
            en_["原图读取失败，已放弃发送"] = "Original image read failed; send abandoned";
            en_["原图超过 4 MB，已放弃发送（可先压缩）"] = "Original image over 4 MB; send abandoned (compress it first)";
            en_["发送文件失败: 文件不存在 "] = "Send file failed: file does not exist ";
            en_["发送文件失败: "] = "Send file failed: ";
            en_["发送文件失败: 无法登记文件出处"] = "Send file failed: cannot register file source";
            en_["无法建立下载临时文件: "] = "Cannot create temporary download file: ";
            en_["聊天文件已完整（沿用上次进度）: "] = "Chat file already complete (resumed previous progress): ";
            en_["聊天文件下载完成: "] = "Chat file download complete: ";
            en_["无法写入下载文件: "] = "Cannot write to download file: ";
            en_["继续下载聊天文件（"] = "Resuming chat file download (";
            en_["开始下载聊天文件: "] = "Starting chat file download: ";
            en_["已暂停下载（已收 "] = "Download paused (received ";
            en_["），点击文件片可继续: "] = "), click the file chip to resume: ";
            en_["聊天文件已不存在，无法提供下载: "] = "Chat file no longer exists; cannot serve download: ";
            en_["发送端已不存在或已中断"] = "Sender is offline or interrupted";
            en_["写聊天附件失败: "] = "Writing chat attachment failed: ";
            en_["下载中断（"] = "Download interrupted (";
            en_["），已保留进度 "] = "), progress kept ";
            en_["，可稍后继续: "] = ", resume later: ";
            en_["下载失败（"] = "Download failed (";
            en_["共享文件夹失败（目录不存在或已共享）: "] = "Folder share failed (directory missing or already shared): ";
            en_["已移除共享文件夹"] = "Shared folder removed";
            en_["共享权限已改为"] = "Share permission changed to";
            en_["共享文件已完整（沿用上次进度）: "] = "Shared file already complete (resumed previous progress): ";
            en_["共享下载完成: "] = "Shared file download complete: ";
            en_["继续下载共享文件（"] = "Resuming shared file download (";
            en_["开始下载共享文件: "] = "Starting shared file download: ";
            en_["共享上传失败: 文件不存在"] = "Shared upload failed: file does not exist";
            en_["共享上传失败（对端拒绝或超时）: "] = "Shared upload failed (peer rejected or timed out): ";
            en_["共享上传失败（对端拒绝）: "] = "Shared upload failed (peer rejected): ";
            en_["共享上传完成: "] = "Shared upload complete: ";
            en_["共享上传失败: "] = "Shared upload failed: ";
            en_["文件已在本机: "] = "File already on this device: ";
            en_["文件已完整（沿用上次进度）: "] = "File already complete (resumed previous progress): ";
            en_["下载完成: "] = "Download complete: ";
            en_["继续下载（"] = "Resuming download (";
            en_["开始下载: "] = "Starting download: ";
            en_["对端已不可读或已中断"] = "Peer unreadable or interrupted";
            en_["写文件失败: "] = "File write failed: ";
            en_["拒绝共享目录浏览（不存在或无读取权限）: sid="] = "Directory browse denied (missing or no read permission): sid=";
            en_["拒绝共享文件读取（不存在或无读取权限）: "] = "Shared file read denied (missing or no read permission): ";
            en_["共享方已不可读或已中断"] = "Sharer unreadable or interrupted";
            en_["写共享下载文件失败: "] = "Writing shared download file failed: ";
            en_["共享不存在"] = "Share does not exist";
            en_["共享为"] = "Share as";
            en_["，拒绝写入"] = ", write denied";
            en_["偏移量非法"] = "Invalid offset";
            en_["非法路径"] = "Invalid path";
            en_["拒绝共享写入: "] = "Shared write denied: ";
            en_["已拒绝 "] = "Rejected ";
            en_[" 的远程桌面请求（未开启远程桌面许可）"] = "'s remote desktop request (remote desktop permission is off)";
            en_["  ·  .NET Framework 3.5 / C# 3.0 原生窗口"] = "  -  .NET Framework 3.5 / C# 3.0 native window";
            en_["程序集版本 "] = "Assembly version ";
            en_["  ·  发行文件 CowoCowo-v"] = "  -  release file CowoCowo-v";
            en_["CowoCowo · 可用 IPv4 网卡（组播 / 广播发现端点）"] = "CowoCowo - Available IPv4 adapters (multicast / broadcast discovery endpoints)";
            en_["主网卡: "] = "Primary adapter: ";
            en_["提示: [Wi-Fi] 为无线网卡；AP 开启客户端隔离时请关闭隔离或用 --join。"] = "Tip: [Wi-Fi] marks a wireless adapter; if AP client isolation is on, turn it off or use --join.";
            en_["节点启动失败：TCP 端口 "] = "Node startup failed: TCP port ";
            en_[" 可能被占用。"] = " may be in use.";
            en_["图形界面启动失败： "] = "GUI startup failed: ";
            en_["无图形环境时可加 --cli 使用终端模式。"] = "Without a graphical environment, use --cli for terminal mode.";
            en_["  ·  .NET Framework 3.5 / 原生窗口"] = "  -  .NET Framework 3.5 / native window";
            en_["用法: CowoCowo.exe [选项]"] = "Usage: CowoCowo.exe [options]";
            en_["  --name <名称>          本机显示名称（默认 系统计算机名）"] = "  --name <name>          Local display name (default: computer name)";
            en_["  --nick <昵称>          本机昵称：在线节点里优先显示，留空则显示计算机名"] = "  --nick <nickname>      Local nickname: shown first to peers; empty = computer name";
            en_["  --tcp-port <端口>      P2P 直连端口（默认 9001）"] = "  --tcp-port <port>      P2P direct port (default 9001)";
            en_["  --udp-port <端口>      UDP 组播发现端口（默认 54545）"] = "  --udp-port <port>      UDP multicast discovery port (default 54545)";
            en_["  --join <IP:端口>       跨网段时连接到相邻节点"] = "  --join <IP:port>       Connect to a neighbor across subnets";
            en_["  --token <口令>         同一口令的节点才能互联"] = "  --token <secret>       Only nodes with the same token can connect";
            en_["  --announce-host <IP>   指定对外宣告的 IP"] = "  --announce-host <IP>   IP to announce to peers";
            en_["  --iface <名称/IP>      指定发现用网卡（Wi-Fi 名称或 IP，默认自动）"] = "  --iface <name/IP>      Discovery adapter (Wi-Fi name or IP, default auto)";
            en_["  --prefer-wireless      多网卡时优先无线网卡"] = "  --prefer-wireless      Prefer wireless adapters";
            en_["  --no-broadcast         关闭定向广播补充（仅用组播）"] = "  --no-broadcast         Disable directed-broadcast fallback (multicast only)";
            en_["  --list-ifaces          列出本机网卡与无线标识后退出"] = "  --list-ifaces          List local adapters and wireless flags, then exit";
            en_["  --data <目录>          运行时数据目录（默认 data）"] = "  --data <dir>           Runtime data directory (default data)";
            en_["  --width / --height     窗口尺寸（默认 980 × 660）"] = "  --width / --height     Window size (default 980 x 660)";
            en_["  --say <文本>           启动后自动广播一条消息（脚本化 / 演示）"] = "  --say <text>           Broadcast a message at startup (scripting / demo)";
            en_["  --say-peer <文本>      启动后自动给第一个在线节点发一条私聊（演示）"] = "  --say-peer <text>      Send a private message to the first peer at startup (demo)";
            en_["  --image <路径>         启动后自动广播一张本地图片（演示 / 脚本化）"] = "  --image <path>         Broadcast a local image at startup (demo / scripting)";
            en_["  --viewer <路径>        启动后打开图片查看浮层（演示 / 截图）"] = "  --viewer <path>        Open the image viewer at startup (demo / screenshot)";
            en_["  --file <路径>          启动后自动发送一个本地聊天文件（演示 / 脚本化）"] = "  --file <path>          Send a local chat file at startup (demo / scripting)";
            en_["  --getfile              启动后自动下载最近收到的聊天附件（演示）"] = "  --getfile              Auto-download the latest chat attachment at startup (demo)";
            en_["  --cli                  终端模式（无图形环境）"] = "  --cli                  Terminal mode (no GUI required)";
            en_["  --no-tray              不创建系统托盘图标"] = "  --no-tray              Do not create a system tray icon";
            en_["  --no-sound             关闭新消息提示音"] = "  --no-sound             Disable new-message sounds";
            en_["  --collapsed            启动时左侧栏收起为头像条"] = "  --collapsed            Start with the sidebar collapsed to avatars";
            en_["  --version              显示版本号后退出"] = "  --version              Print the version and exit";
            en_["  --smoke                运行内核双节点自检"] = "  --smoke                Run the two-node core self-test";
            en_["  --help                 显示本帮助"] = "  --help                 Show this help";
            en_["防火墙需放行：54545/udp、9001/tcp（或自定义端口），Wi-Fi 需设为「专用网络」。"] = "Allow 54545/udp and 9001/tcp (or custom ports) through the firewall; set Wi-Fi to \"Private network\".";
            en_["同一局域网内直接运行即可自动发现；不同网段用 --join 串联。"] = "On the same LAN, just run it to auto-discover; use --join across subnets.";
            en_["无线网卡自动识别并在所有活动网卡上并行发现；AP 客户端隔离会阻断组播/广播，"] = "Wireless adapters are detected automatically and discovery runs on all active adapters in parallel; AP client isolation blocks multicast/broadcast,";
            en_["此时请关闭 AP 隔离，或用 --join 手动串联。漫游、DHCP 换 IP 会自动重连。"] = "so turn off AP isolation or chain manually with --join. Roaming and DHCP IP changes reconnect automatically.";
            en_["左侧会话列表首项「广播」= 广播模式；点击其他在线主机即与其单独私聊。"] = "The first item \"Broadcast\" in the left list is broadcast mode; click another online host for a private chat.";
            en_["不加 --nick 时，本机与在线设备一律显示各自的系统计算机名；"] = "Without --nick, this device and peers all show their system computer names;";
            en_["设了昵称则列表里优先显示昵称（昵称保存在 data/prefs.json，可随时在头像面板改）；"] = "with a nickname set, the list shows it first (stored in data/prefs.json; change it in the avatar panel);";
            en_["同一台机器运行多个实例请用 --name 指定不同名称以便区分。"] = "When running multiple instances on one machine, use --name to give each a distinct name.";
            en_["CowoCowo  ·  终端模式  ·  "] = "CowoCowo  -  Terminal mode  -  ";
            en_[" · 组播+广播"] = " - multicast+broadcast";
            en_[" · 组播"] = " - multicast";
            en_["命令: /peers  /files  /put <路径>  /get <序号>  /getfile <fid>  /to <ID> <文本>  /rd <ID>  /quit"] = "Commands: /peers  /files  /put <path>  /get <index>  /getfile <fid>  /to <ID> <text>  /rd <ID>  /quit";
            en_["直接输入文本即广播消息。"] = "Type text directly to broadcast a message.";
            en_["[文件 "] = "[File ";
            en_["[图片 "] = "[Image ";
            en_[" (私聊)"] = " (private)";
            en_["  [桌面帧] "] = "  [desktop frame] ";
            en_["抓屏不可用"] = "Screen capture unavailable";
            en_["  [下载] "] = "  [download] ";
            en_["  [本机]"] = "  [local]";
            en_["  （暂无共享文件）"] = "  (no shared files yet)";
            en_["  已共享: "] = "  Shared: ";
            en_["  开始下载聊天文件: "] = "  Starting chat file download: ";
            en_["  已在下载中或无法下载"] = "  already downloading or unavailable";
            en_["  未找到该附件（fid 不存在）"] = "  attachment not found (fid does not exist)";
            en_["  已请求远程桌面: "] = "  Remote desktop requested: ";
            // This key is separate from 雅黑. The full name hits it exactly, and 雅黑 cannot serve as
            // a suffix of the full name, because 雅黑 does not begin with a space.
            en_["微软雅黑"] = "Microsoft YaHei";
            en_["蓝"] = "Blue";
            en_["靛蓝"] = "Indigo";
            en_["紫"] = "Purple";
            en_["青绿"] = "Teal";
            en_["棕橙"] = "Brown-orange";
            en_["玫红"] = "Rose";
            en_["绿"] = "Green";
            en_["红"] = "Red";
            en_["青蓝"] = "Cyan-blue";
            en_["橙"] = "Orange";
            en_["灰蓝"] = "Slate blue";
            en_["洋红"] = "Magenta";
            en_["未知网卡"] = "Unknown adapter";
            en_["其他"] = "Other";
            // Traced: "eth0  · 默认网关" has no prefix candidate and this suffix matches its end, so
            // English gives "eth0" + "  - default gateway".
            en_["  · 默认网关"] = "  - default gateway";
            en_["  · 不支持组播"] = "  - multicast unsupported";
            en_["  · 虚拟网卡"] = "  - virtual adapter";
            en_["无线"] = "Wireless";
            en_["自动检测"] = "Auto-detect";
            en_["默认接口"] = "Default interface";
            en_["（未发现可用 IPv4 网卡）"] = "(No usable IPv4 adapter found)";
            en_["读写"] = "Read/write";
            en_["只写"] = "Write-only";
            en_["只读"] = "Read-only";
            en_["截图钉屏"] = "Screenshot pinned";
            // The constructor finishes with both tables fully populated. Nothing else in the class
            // writes to tw_ or en_ afterwards, so they are effectively read-only.
            en_["豆腐块"] = "Tofu block";
        }

        /// <summary>归一化语言码（不支持的一律回落 zh-CN）。</summary>
        public static string Normalize(string code) {
            // Maps any code supplied by a user or by configuration onto one of the three
            // constants. Null or empty input gives zh-CN before any other check.
            if (string.IsNullOrEmpty(code)) return ZH_CN;
            // Trimming and invariant lower-casing make the ASCII aliases insensitive to case and
            // padding; for example, " EN-US " becomes "en-us" and then "en". Lower-casing leaves
            // the Chinese aliases unchanged, so they must match exactly.
            string c = code.Trim().ToLowerInvariant();
            if (c == "zh-cn" || c == "zh" || c == "cn" || c == "简体" || c == "简") return ZH_CN;
            // Hong Kong and Macau codes map to Traditional Chinese. Both the traditional-script
            // spelling 繁體 and the simplified-script spelling 繁体 are accepted.
            if (c == "zh-tw" || c == "zh-hk" || c == "zh-mo" || c == "tw" || c == "繁體" || c == "繁" || c == "繁体")
                return ZH_TW;
            if (c == "en" || c == "en-us" || c == "en-gb" || c == "english" || c == "英文") return EN_US;
            // Anything else, such as "fr" or "en-au", falls back to zh-CN rather than failing, so
            // callers always get one of the three constants back.
            return ZH_CN;
        }

        /// <summary>
        /// Returns the normalized code set by SetLang, never the raw string a caller passed in.
        /// </summary>
        public static string Lang { get { return lang_; } }
        /// <summary>
        /// True for both Simplified and Traditional Chinese; only English gives false.
        /// </summary>
        public static bool IsChinese { get { return lang_ != EN_US; } }

        // 切换语言时清空已缓存的译文
        public static void SetLang(string code) {
            // Normalizing first means "EN" and "en-US" count as the same language. Switching
            // between them takes the early return below and keeps the cache.
            string c = Normalize(code);
            if (c == lang_) return;
            lang_ = c;
            // Cache keys contain only the source text, so entries produced for the old language
            // would otherwise be returned for the new one. Clearing the cache here ties every
            // cached result to the current lang_.
            cache_.Clear();
        }

        // 可作前缀拼接头的词：以空格 / 冒号 / 竖线 / 连字符结尾，或是登记的依附词
        static bool ComposablePrefix(string k) {
            // Only the final character decides, and it must be an ASCII space, colon, bar or
            // hyphen. A key ending in a full-width colon or bracket is not a prefix fragment
            // unless a space follows that character.
            char z = k[k.Length - 1];
            if (z == ' ' || z == ':' || z == '|' || z == '-') return true;
            // This covers keys that end in a letter but still lead into appended text. The
            // comparison is exact string equality, so the entry here and the table key must stay
            // identical.
            for (int i = 0; i < composableExtra_.Length; i++)
                if (composableExtra_[i] == k) return true;
            return false;
        }

        // 可拆出的后缀词：以空格开头，如「… 个共享文件夹」
        static bool ComposableSuffix(string k) {
            // Only a leading ASCII space qualifies, and the length test guards the index against
            // an empty key. A key can satisfy both this check and ComposablePrefix, as " 失败: "
            // does.
            return k.Length > 0 && k[0] == ' ';
        }

        /// <summary>
        /// 把中文字符串译成当前语言。整串命中则直接返回译文；
        /// 否则取能挂住整条消息的最长前缀词或后缀词，只翻译该词，其余部分原样保留。
        /// 都找不到则按原文返回。
        /// </summary>
        public static string Translate(string s) {
            // Under zh-CN the input is already in the target language, so it is returned without
            // any cache or table access. Null and empty strings are returned as given in every
            // language.
            if (string.IsNullOrEmpty(s) || lang_ == ZH_CN) return s;
            string hit;
            // A cached value can equal its input when an earlier call found no match.
            if (cache_.TryGetValue(s, out hit)) return hit;
            // lang_ can only hold one of the three constants, and zh-CN has already returned
            // above, so any language that is not English is Traditional Chinese here.
            Dictionary<string, string> dict = lang_ == EN_US ? en_ : tw_;
            // Exact hits are cached too, so later calls need only the single cache probe.
            if (dict.TryGetValue(s, out hit)) { Cache(s, hit); return hit; }
            // 前后缀组合：找出最长的可拼接前缀词与后缀词，较长者优先（等长时取前缀）
            string pre = null, post = null;
            // This is a linear scan over every key of the active table. It runs once per distinct
            // string until the cache is reset. Enumeration order cannot change the result, because
            // two different keys of the same length cannot both be prefixes, or both suffixes, of
            // one string, so the strict comparisons always pick a unique longest key.
            foreach (KeyValuePair<string, string> e in dict) {
                string k = e.Key;
                // Skipping keys at least as long as the input ensures that a match leaves at least
                // one character of remainder. As a result, the Substring calls below never produce
                // an empty rest.
                if (k.Length >= s.Length) continue;  // 整串词在上面的哈希查找里已经处理
                // Ordinal comparison keeps fragment matching consistent with the ordinal
                // dictionary lookups. Culture-sensitive StartsWith can treat some characters as
                // equal or ignorable.
                if (ComposablePrefix(k) && s.StartsWith(k, StringComparison.Ordinal) &&
                    (pre == null || k.Length > pre.Length)) pre = k;
                // The prefix and the suffix are searched independently in the same pass, so both
                // can be found, but only one is applied.
                if (ComposableSuffix(k) && s.EndsWith(k, StringComparison.Ordinal) &&
                    (post == null || k.Length > post.Length)) post = k;
            }
            // No usable fragment was found. The input itself is cached, so the next call with the
            // same text skips the scan.
            if (pre == null && post == null) { Cache(s, s); return s; }
            // The longer fragment wins, and a tie goes to the prefix. Traced: "下载中 42% · 点击暂停" has
            // prefix "下载中 " (4 characters) and suffix " · 点击暂停" (6 characters), so the suffix
            // branch runs and English gives "下载中 42% - click to pause".
            if (pre != null && (post == null || pre.Length >= post.Length))
                hit = dict[pre] + s.Substring(pre.Length);            // 前缀译文 + 剩余原文
            else
                hit = s.Substring(0, s.Length - post.Length) + dict[post];  // 剩余原文 + 后缀译文
            // Composed results are cached like exact hits, so the scan and the concatenation
            // happen only once per text.
            Cache(s, hit);
            return hit;
        }

        static void Cache(string k, string v) {
            // The cache is bounded by a full reset rather than by eviction. The check runs before
            // the insert, so the cache holds at most 3001 entries, and the entry that triggers a
            // reset starts a fresh cache of one. Writing through the indexer replaces an existing
            // key instead of throwing.
            if (cache_.Count > 3000) cache_.Clear();
            cache_[k] = v;
        }
    }
}
