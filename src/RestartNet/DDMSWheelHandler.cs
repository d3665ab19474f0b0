using System;
using System.Drawing;
using System.Windows.Forms;

namespace RestartNet {
	/// <summary>
	/// ドロップダウンメニューのホイールスクロール。
	/// While Enabled, a wheel turn over an open ToolStripDropDownMenu moves it by the wheel's delta
	/// times dPolarityAndSensitivity (0: no scrolling, negative: the other way), within the screen's
	/// working area, so that a menu taller than the screen brings its hidden items into view. A
	/// message filter moves the drop-down, which works under Mono too.
	/// </summary>
	internal class DDMSWheelHandler : IMessageFilter {
		private const int ciWmMouseWheel = 0x020A;
		private static DDMSWheelHandler oFilter = null;

		/// <summary>向きと感度</summary>
		internal static double dPolarityAndSensitivity = 0;

		internal static bool Enabled {
			get { return oFilter != null; }
			set {
				if (value == (oFilter != null)) {
					return;
				}
				if (value) {
					oFilter = new DDMSWheelHandler ();
					Application.AddMessageFilter (oFilter);
				} else {
					Application.RemoveMessageFilter (oFilter);
					oFilter = null;
				}
			}
		}

		public bool PreFilterMessage (ref Message m) {
			if (m.Msg != ciWmMouseWheel || dPolarityAndSensitivity == 0 || oFilter == null) {
				return false;
			}
			Control oC = Control.FromChildHandle (m.HWnd);
			while (oC != null && !(oC is ToolStripDropDownMenu)) {
				oC = oC.Parent;
			}
			if (oC == null || !oC.Visible) {
				return false;
			}
			// WParam の上位ワードが符号付きの回転量
			int iDelta = (short)(((long)m.WParam >> 16) & 0xFFFF);
			Rectangle oWa = Screen.FromControl (oC).WorkingArea;
			int iTop = oC.Top + (int)Math.Round (iDelta * dPolarityAndSensitivity);
			int iLimit = oWa.Bottom - oC.Height;
			oC.Top = Math.Max (Math.Min (oWa.Top, iLimit), Math.Min (Math.Max (oWa.Top, iLimit), iTop));
			return true;
		}
	}
}
