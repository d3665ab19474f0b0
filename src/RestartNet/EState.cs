using System;

namespace RestartNet {
	/// <summary>
	/// Show is Exist and Selected together: deselecting leaves Exist, and a vanished adapter or
	/// property loses Exist. Block1, the first block, has no bit of its own, so Show | Block1 is
	/// Show.
	/// </summary>
	[Flags]
	internal enum EState {
		Block1 = 0,
		Exist = 1,
		Selected = 2,
		Show = Exist | Selected,
		WriteOnly = 4
	}
}
