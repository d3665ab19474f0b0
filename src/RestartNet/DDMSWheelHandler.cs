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
			if (m.Msg != ciWmMouseWheel || dPolarityAndSensitivity == 0) {
				return false;
			}
			// The message's window and coordinates differ between Windows and Mono, so the open
			// drop-down under the pointer is looked up from the program's menus.
			ToolStripDropDown oDD = null;
			foreach (ContextMenuStrip oCms in RestartNet.dcCMenuCancel.Keys) {
				oDD = oDropDownAt (oCms, Control.MousePosition) ?? oDD;
			}
			if (oDD == null) {
				return false;
			}
			// WParam の上位ワードが符号付きの回転量
			int iDelta = (short)(((long)m.WParam >> 16) & 0xFFFF);
			Rectangle oWa = Screen.FromControl (oDD).WorkingArea;
			int iTop = oDD.Top + (int)Math.Round (iDelta * dPolarityAndSensitivity);
			int iLimit = oWa.Bottom - oDD.Height;
			oDD.Top = Math.Max (Math.Min (oWa.Top, iLimit), Math.Min (Math.Max (oWa.Top, iLimit), iTop));
			return true;
		}

		/// <summary>The deepest open drop-down at oP, from oDD down through its open submenus.</summary>
		private static ToolStripDropDown oDropDownAt (ToolStripDropDown oDD, Point oP) {
			if (!oDD.Visible) {
				return null;
			}
			foreach (ToolStripItem oItem in oDD.Items) {
				ToolStripMenuItem oMi = oItem as ToolStripMenuItem;
				if (oMi != null && oMi.HasDropDownItems && oMi.DropDown.Visible) {
					ToolStripDropDown oSub = oDropDownAt (oMi.DropDown, oP);
					if (oSub != null) {
						return oSub;
					}
				}
			}
			return oDD.Bounds.Contains (oP) ? oDD : null;
		}
	}
}
