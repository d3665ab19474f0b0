/*
 * Shows a single-item ContextMenuStrip near the mouse as a wait message during long work, and
 * updates its text with progress and time estimates. All state is static and shared. Show creates
 * or reuses the menu and resets the start time and throttle. Setting iCurrent then rewrites the
 * text at most once per iWaitUpdateInterval milliseconds. Close hides the menu and keeps it for
 * reuse, while Dispose releases it so that the next Show builds it again.
 */
using Library;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RestartNet {
    /// <summary>
    /// 処理中に表示する待ち表示用ポップアップ メニュー
    /// </summary>
    /// <remarks>
    /// 処理中にこのメニューをポップアップ表示し、処理が終了したら消去するためのクラス
    /// 進捗表示の更新間隔と進捗表示の有無は、設定の iWaitUpdateInterval, bWaitHideProgress で調整する。
    /// </remarks>
    /// <example>
    /// <list type="bullet">
    /// <item>CWait.Show (表示) メソッドで、表示するメッセージを文字列で指定する</item>
    /// <item>処理の状況を表示したい場合は、
    /// Show に処理の総量を与え、処理の進捗状況を iCurrent に int 型で設定する。
    /// </item>
    /// <item><see cref="Close"/> メソッドは、表示を閉じる場合に呼び出す。</item>
    /// </list>
    /// </example>
    internal class CWait {
        #region メンバ変数
#pragma warning disable CS1591 // 公開部に XML コメントがありません
        /// <summary>
        /// Only Items[0] carries the message text. Show removes any items after it.
        /// </summary>
        internal static ContextMenuStrip oWait = null;
        internal static string sWaitText;
        internal static int iTotal = 0;
        private static int iCurrent_ = 0;
        internal static DateTime dtNext;
        private static DateTime dtStart;
        private static CSettings.CMain oStgsMain;
#pragma warning restore CS1591 // 公開部に XML コメントがありません
        #endregion

        #region プロパティ
        /// <summary>
        /// 現在の処理進捗値を設定する
        /// </summary>
        /// <remarks>
        /// ここに値を設定した場合で、oWait メニューが開いていた場合は
        /// 表示文字列を変更する。その際、
        /// 前回表示文字列を変更した時点から、oStgsMain.iWaitUpdateInterval ミリ秒以内なら
        /// ただ値を設定するだけで oWait メニューの更新は行わない。
        /// </remarks>
        internal static int iCurrent {
            get { return iCurrent_; }
            set {
                iCurrent_ = value;

                // The value is always stored, but the display is left alone when there is no menu,
                // the menu is hidden, or progress display is turned off.
                if (oWait == null || !oWait.Visible || oStgsMain.bWaitHideProgress) return;

                DateTime nw = DateTime.Now;
                // Throttling check: an update that comes before dtNext only records the value.
                if (nw < dtNext) return;

                string sMsg;
                // The value set counts the item now being started, so the finished count is one
                // less.
                int iDone = value - 1;
                if (iTotal > 0) {
                    // The remaining time is extrapolated from the average time per finished item.
                    // For example, 20 s elapsed with 50 of 100 done gives 20 / 50 × 50 = 20 s,
                    // shown as a whole number because it is over 10. Values of 10 or less are
                    // shown with one decimal place.
                    double dbNokori = iDone > 0 ? (nw - dtStart).TotalSeconds / iDone * (iTotal - iDone) : 0;
                    sMsg = string.Format(iDone <= 0 ? "{0}\r\n現在 {1:#,0} / {2:#,0}  ({3:#,0} %)" : (
                        dbNokori > 10 ? "{0}\r\n現在 {1:#,0} / {2:#,0}  ({3:#,0} %)\r\n予想残り時間 {4:#,0} 秒" :
                        "{0}\r\n現在 {1:#,0} / {2:#,0}  ({3:#,0} %)\r\n予想残り時間 {4:0.0} 秒"), sWaitText, iDone, iTotal, 100.0 * iDone / iTotal, dbNokori);
                } else {
                    // 総量不明なら処理中なので経過時間を表示してやる。
                    sMsg = string.Format(iDone <= 0 ? "{0}\r\n経過時間 {2:#,0} 秒" : "{0}\r\n現在までの処理数 {1:#,0}、時間 {2:#,0} 秒",
                        sWaitText, iDone, (nw - dtStart).TotalSeconds);
                }
                // Update repaints the menu at once, because the caller is busy on the UI thread
                // and normal painting would wait.
                oWait.Items[0].Text = sMsg;
                oWait.Update();
                // The next allowed refresh is counted from this update, not from the previous
                // deadline.
                dtNext = nw.AddMilliseconds(oStgsMain.iWaitUpdateInterval);
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// 表示する (表示されてなかったら、ここで事前表示される)
        /// </summary>
        /// <remarks>
        /// メニューが開いていなければ、ここで事前表示するように
        /// 表示を変更するので、ここで表示の変更を経たら、その後に iCurrent を
        /// 設定して進捗表示に利用してください。
        /// </remarks>
        /// <param name="sText">表示する文字列（Default: "準備中です。\r\nお待ちください。"）</param>
        /// <param name="iTotal">処理の総量。不明の場合は指定しない。</param>
        internal static void Show(string  sText = "準備中です。\r\nお待ちください。", int iTotal = 0) {
            CWait.iTotal = iTotal;
            // The settings are captured only when the menu is created, so later changes to
            // RestartNet.oStgsMain are not seen until Dispose and the next Show.
            bool esc = oWait == null;
            if (esc) {
                oStgsMain = RestartNet.oStgsMain;
                oWait = new ContextMenuStrip();
                // The new menu is registered with RestartNet.dcCMenuCancel along with four close
                // reasons, and wired to the shared Closing and PreviewKeyDown handlers.
                RestartNet.dcCMenuCancel.Add(oWait, new[] { ToolStripDropDownCloseReason.AppClicked,
                    ToolStripDropDownCloseReason.AppFocusChange, ToolStripDropDownCloseReason.ItemClicked,
                    ToolStripDropDownCloseReason.Keyboard });
                oWait.ForeColor = oStgsMain.oWaitForeColor;
                oWait.BackColor = oStgsMain.oWaitBackColor;
                oWait.Closing += RestartNet.ContextMenuClosing;
                oWait.PreviewKeyDown += RestartNet.DropDownMenuPreviewKeyDown;
                oWait.Items.Add(sText);
            } else {
                // Every item after the first is disposed, working backwards so that removals do
                // not shift the indexes still to be visited.
                for (int ic = oWait.Items.Count - 1; ic >= 1; ic--) {
                    ToolStripItem tsi = oWait.Items[ic];
                    RestartNet.MenuDisposeItems(tsi);
                }
                oWait.Items[0].Text = sText;
            }
            sWaitText = sText; // メッセージは開始と終了をだしてやった方がいいので控えとく。

            // マウスの位置にウィンドゥの右下が来る位置
            Point pt = Control.MousePosition;
            // A new menu has no size until it is shown, so it is shown first and then moved so
            // that its lower-right corner sits at the mouse. A reused menu already knows its size,
            // so the point can be offset before showing it.
            if (esc) {
                oWait.Show();
                oWait.Left = pt.X - oWait.Width;
                oWait.Top = pt.Y - oWait.Height;
            } else {
                pt.Offset(-oWait.Width, -oWait.Height);
                oWait.Show(pt);
            }
            // Lets the menu paint before the caller's blocking work starts.
            Application.DoEvents();

            // The timing starts after the display work, so the time spent showing the menu is not
            // counted as elapsed processing time.
            DateTime dt = DateTime.Now;
            dtStart = dt;
            dtNext = dt.AddMilliseconds(oStgsMain.iWaitUpdateInterval);
            // The backing field is written directly so that the reset does not trigger a display
            // update.
            iCurrent_ = 0;
        }

        /// <summary>
        /// oWait メニューを終了する。
        /// </summary>
        internal static void Close() {
            // The menu object stays allocated, so a later Show reuses it and only replaces the
            // text.
            if (oWait != null) oWait.Close();
        }

        /// <summary>
        /// oWait メニューを破棄する。
        /// </summary>
        internal static void Dispose() {
            // Setting the field to null makes the next Show rebuild the menu and register it
            // again.
            if (oWait != null) {
                RestartNet.DisposeContextMenu(oWait);
                oWait = null;
            }
        }
        #endregion
    }
}
