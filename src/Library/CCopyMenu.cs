/*
 * Turns a ToolStrip menu tree into indented plain text and puts it on the clipboard. The public
 * Copy(ToolStrip) walks the top-level items, and the recursive Copy(depth, item, ...) adds one
 * string per visible item to a shared list. Each line gets a depth prefix built from sDepth, a
 * disabled marker, and a check mark image from saCheckState. The list is then joined with CRLF.
 * All formatting comes from static fields shared by every call, and the sDepth and saCheckState
 * setters check new values before storing them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Library {
    /// <summary>
    /// メニューのツリーをコピーするための補助クラス
    /// </summary>
    /// <remarks>
    /// メニュー項目をテキストに展開してクリップボードにコピーします。
    /// 出力の書式は、このクラスの静的な設定値で変更できます。
    /// </remarks>
    internal class CCopyMenu {
        #region Properties
        /// <summary>
        /// エラーが発生しても、それを無視する
        /// <para>
        /// true (null参照や書式エラー等を無視して、設定値を変更しない)
        /// </para>
        /// </summary>
        internal static bool bIgnoreError = true;
        /// <summary>
        /// コピー像の区切り線
        /// </summary>
        /// <see cref="CCopyMenu"/>
        internal static string sSeparator = "-----";
        /// <summary>
        /// 無効なメニューを示す文字列 (null なら無効なメニューは出力しない)
        /// </summary>
        internal static string sDisabled = "[d]";
        /// <summary>
        /// ツールチップを記入を示す文字列
        /// </summary>
        /// <remarks>
        /// メニュー内容のコピー時に、ツールチップ文字列が設定されている場合は、
        /// コピー文字列の次の行に <see cref="sTooltip"/> を出力した上で、ツールチップを展開して出力します。
        /// 行頭には深さレベルの文字列が付きます。
        /// </remarks>
        internal static string sTooltip = "Tooltip: ";
        /// <summary>
        /// コピーの深さレベルの区切り記号
        /// <para>
        /// C 形式の深さレベル設定で、繰り返す文字列と書式とを区切る文字です。
        /// メニューで使用しない文字を指定して下さい。
        /// </para>
        /// </summary>
        /// <remarks>
        /// C 形式の設定に区切り文字が存在しない場合、bIgnoreError が false なら例外が発生します。
        /// </remarks>
        internal static char cDepthDelimiter = '❖';
        /// <summary>
        /// Holds the validated depth rule. Copy reads this field directly and never runs the
        /// setter's checks again. A null value means no depth prefix.
        /// </summary>
        private static string sDepth_ = "R\t";
        /// <summary>
        /// コピーの深さレベル
        /// </summary>
        /// <example>
        /// <list type="bullet">
        /// <item>既定値 <c>R\t</c></item>
        /// <item>R: R の後の文字列を深さレベル回数繰り返して出力</item>
        /// <item>N: N の後の文字列を書式とし、{0} に深さレベル値 (最上位は 0) を入れて出力</item>
        /// <item>C: C と区切り文字の間の文字列を深さレベル回数繰り返し、
        /// 続けて区切り文字の後の文字列を書式とし、{0} に深さレベル値を入れて出力</item>
        /// </list>
        /// </example>
        /// <exception cref="FormatException">
        /// 書式が「R」「N<c>書式指定</c>」「C<c>文字列</c>区切り文字<c>書式指定</c>」
        /// 以外の場合に発生 (bIgnoreError が false の場合)。
        /// </exception>
        internal static string sDepth {
            get { return sDepth_; }
            set {
                // null is accepted and means no depth prefix; an empty string has no type letter and
                // is refused as an unknown type.
                if (value != null) {
                    // An empty string gives '\0' and falls to the default branch, so it is refused
                    // like any unknown type letter.
                    switch (value.Length > 0 ? value[0] : '\0') {
                    case 'R':
                        break;
                    case 'N': {
                        string sFormat = value.Substring(1);
                        try {
                            // Formats a trial value of 0 so that a bad format such as "{1}" or an
                            // unmatched brace fails now rather than during Copy.
                            string.Format(sFormat, 0);
                        } catch (Exception e) {
                            // When errors are ignored, the setter returns before the assignment
                            // below, so the previous rule stays in effect.
                            if (bIgnoreError) return;
                            throw new FormatException("コピーの深さレベル設定が不正です。" + value, e);
                        }
                        break;
                    }
                    case 'C': {
                        // The delimiter is looked up with the current cDepthDelimiter. Copy looks
                        // it up again later, so the same character must still be present then.
                        int ppos = value.IndexOf(cDepthDelimiter);
                        if (ppos < 0) {
                            if (bIgnoreError) return;
                            throw new FormatException("コピーの深さレベル設定が不正です。\r\n区切り文字 '" +
                                cDepthDelimiter + "' がありません。" + value);
                        }
                        string sFormat = value.Substring(ppos + 1);
                        try {
                            string.Format(sFormat, 0);
                        } catch (Exception e) {
                            if (bIgnoreError) return;
                            throw new FormatException("コピーの深さレベル設定が不正です。" + value, e);
                        }
                        break;
                    }
                    default:
                        if (bIgnoreError) return;
                        throw new FormatException("コピーの深さレベル設定が不正です。\r\nタイプが R, N, C の何れでもありません。" + value);
                    }
                }
                // Reached only after the type letter and any format part have passed, or when the
                // value is null.
                sDepth_ = value;
            }
        }
        private static string[] saCheckState_ = new[] { "[ ]", "[i]", "[c]" };
        /// <summary>
        /// コピーの [x] イメージ (Unchecked, Indeterminate, Checked の順)
        /// </summary>
        /// <exception cref="Exception">
        /// null参照、配列長が３未満の場合に発生 (bIgnoreError が false の場合)。
        /// </exception>
        internal static string[] saCheckState {
            get { return saCheckState_; }
            set {
                // Only the first three elements are read, so longer arrays are accepted. The array
                // is stored as given, not copied.
                if (value == null || value.Length < 3) {
                    if (bIgnoreError) return;
                    throw new Exception("チェック状態が不正です。\r\n" +
                        (value == null ? "null が指定されました。" : "Unchecked, Indeterminate, Checked の 3つが必要です。Length: " + value.Length));
                }
                saCheckState_ = value;
            }
        }
        #endregion

        /// <summary>
        /// コピーする。
        /// </summary>
        /// <param name="oToolStrip">コピー元のメニュー</param>
        /// <exception cref="System.Exception">
        /// クリップボードにコピーできない場合に発生
        /// </exception>
        internal static void Copy(ToolStrip oToolStrip) {
            List<string> lsMenus = new List<string>();
            // The strip must be a ToolStripDropDownMenu or this cast throws. Its ShowCheckMargin
            // decides whether top-level items get a check image.
            bool bChecked = ((ToolStripDropDownMenu)oToolStrip).ShowCheckMargin;
            foreach (ToolStripItem oItem in oToolStrip.Items) {
                Copy(0, oItem, bChecked, lsMenus);
            }
            // The trailing empty entry makes the joined text end with CRLF after the last item.
            lsMenus.Add("");
            try {
                // A clipboard failure is swallowed when bIgnoreError is true, so nothing is copied
                // and the caller is not told.
                Clipboard.SetText(string.Join("\r\n", lsMenus.ToArray()));
            } catch (Exception e) {
                if (bIgnoreError) return;
                throw new Exception("クリップボードにコピーできません。", e);
            }
        }

        /// <summary>
        /// 項目ツリーを一つずつコピーする。
        /// </summary>
        /// <param name="iDepth">項目ツリーの深さ</param>
        /// <param name="oItem">ここから下がコピーされる</param>
        /// <param name="bChecked">チェックマーク欄をコピーするか否か</param>
        /// <param name="ls">収納</param>
        internal static void Copy(int iDepth, ToolStripItem oItem, bool bChecked, List<string> ls) {
            // Items that are not Available are skipped together with their whole subtree.
            if (!oItem.Available) return;
            string sDep = null;
            // The prefix is rebuilt for every item from its depth. For example, "N{0}. " at depth
            // 2 gives "2. ".
            if (sDepth_ != null) {
                switch (sDepth_[0]) {
                case 'N':
                    sDep = string.Format(sDepth_.Substring(1), iDepth);
                    break;
                case 'R':
                    // With a single repeated character, new string(char, count) builds the prefix
                    // at once. At depth 0 it yields an empty string, while the loop below leaves
                    // sDep null. Both add nothing when concatenated.
                    if (sDepth_.Length == 2) {
                        sDep = new string(sDepth_[1], iDepth);
                    }
                    else {
                        for (int ic = 0; ic < iDepth; ic++) {
                            sDep += sDepth_.Substring(1);
                        }
                    }
                    break;
                case 'C': {
                    // For "C-❖{0} " at depth 3, the part between 'C' and the delimiter ("-") is
                    // repeated three times, then "{0} " is formatted, giving "---3 ".
                    int ppos = sDepth_.IndexOf(cDepthDelimiter);
                    for (int ic = 0; ic < iDepth; ic++) {
                        sDep += sDepth_.Substring(1, ppos - 1);
                    }
                    sDep += string.Format(sDepth_.Substring(ppos + 1), iDepth);
                    break;
                }
                }
            }
            // A separator becomes a single line of sSeparator, or nothing at all when sSeparator
            // is null. It never has a check mark or tooltip.
            if (oItem is ToolStripSeparator) {
                if (sSeparator != null) { ls.Add(sDep + sSeparator); }
                return;
            }
            string sDsbld = null;
            // A disabled item is dropped together with its children when sDisabled is null.
            // Otherwise the marker comes right after the depth prefix.
            if (!oItem.Enabled) {
                if (sDisabled == null) return;
                sDsbld = sDisabled;
            }
            string sCheck = null;
            ToolStripMenuItem oTsm = null;
            if (oItem is ToolStripMenuItem) {
                oTsm = (ToolStripMenuItem)oItem;
                // Only ToolStripMenuItems in a drop-down whose check margin is shown get a check
                // image. Other item types get none.
                if (bChecked) {
                    switch (oTsm.CheckState) {
                    case CheckState.Unchecked:
                        sCheck = saCheckState[0];
                        break;
                    case CheckState.Indeterminate:
                        sCheck = saCheckState[1];
                        break;
                    case CheckState.Checked:
                        sCheck = saCheckState[2];
                        break;
                    }
                }
            }
            // Mnemonic ampersands are removed while "&&" survives as a literal "&". "Save &&
            // &Exit" becomes "Save & Exit". Each embedded CRLF is followed by the depth prefix so
            // that extra lines keep the same indentation.
            string sLine = sDep + sDsbld + sCheck + oItem.Text.Replace("&&", "\0").Replace("&", "").Replace("\0", "&").Replace("\r\n", "\r\n" + sDep);
            // The tooltip goes into the same list entry on following lines, each starting with the
            // depth prefix and sTooltip.
            if (sTooltip != null && !string.IsNullOrEmpty(oItem.ToolTipText)) {
                sLine += "\r\n" + sDep + sTooltip + oItem.ToolTipText.Replace("\r\n", "\r\n" + sDep + sTooltip);
            }
            ls.Add(sLine);
            if (oTsm != null) {
                // Each child level uses its own drop-down's check margin setting. This cast also
                // requires the drop-down to be a ToolStripDropDownMenu.
                bool bChk = ((ToolStripDropDownMenu)oTsm.DropDown).ShowCheckMargin;
                // Children of a disabled item are not copied, even when its line was written with
                // the sDisabled marker.
                if (oTsm.Enabled && oTsm.DropDownItems.Count > 0) {
                    foreach (ToolStripItem oChild in oTsm.DropDownItems) {
                        Copy(iDepth + 1, oChild, bChk, ls);
                    }
                }
            }
        }
    }
}
