/*
 * Declares the user32 imports, constants and structures that low-level keyboard and mouse hooks
 * need.
 */
using System;
using System.Runtime.InteropServices;

namespace BelneVel.KCPKeyHandling
{
	/// <summary>
	/// P/Invoke-Deklarationen aus user32.dll für die low-level Keyboard- und Maus-Hooks.
	/// </summary>
	internal sealed class SafeNativeMethods
	{
		#region Konstruktion / Destruktion
		/// <summary>
		/// Private so the class only serves as a holder for static members.
		/// </summary>
		private SafeNativeMethods()
		{
		}
		#endregion

		#region Konstanten
		/// <summary>
		/// When a hook gets a code below HC_ACTION, it must pass the event to CallNextHookEx
		/// without processing it.
		/// </summary>
		public const int HC_ACTION			= 0;

		public const int VK_TAB				= 0x09;
		public const int VK_CONTROL			= 0x11;
		public const int VK_ESCAPE			= 0x1B;
		public const int VK_LEFT_WINDOW		= 0x5B;
		#endregion

		#region Typen
		/// <summary>
		/// A delegate handed to SetWindowsHookEx must stay referenced while the hook is installed,
		/// or the garbage collector may free it.
		/// </summary>
		public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

		public enum HookType : int
		{
			WH_KEYBOARD_LL	= 13,
			WH_MOUSE_LL		= 14,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct KBDLLHOOKSTRUCT
		{
			public const int LLKHF_EXTENDED	= 0x01;
			/// <summary>
			/// Set for events injected by keybd_event or mouse_event, which covers all input the
			/// tests produce.
			/// </summary>
			public const int LLKHF_INJECTED	= 0x10;
			public const int LLKHF_ALTDOWN	= 0x20;
			public const int LLKHF_UP		= 0x80;

			public int		vkCode;
			public int		scanCode;
			public int		flags;
			public int		time;
			public IntPtr	dwExtraInfo;
		}
		#endregion

		#region user32.dll
		/// <summary>
		/// Returns IntPtr.Zero on failure; SetLastError lets Marshal.GetLastWin32Error report why.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr SetWindowsHookEx(HookType hookType, HookProc lpfn, IntPtr hMod, int dwThreadId);

		[DllImport("user32.dll")]
		public static extern bool UnhookWindowsHookEx(IntPtr hhk);

		[DllImport("user32.dll")]
		public static extern int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// GetKeyState reflects the calling thread's message queue, while GetAsyncKeyState reflects
		/// the current state. In both, the high bit means down; for GetKeyState the low bit means
		/// toggled.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern short GetKeyState(int nVirtKey);

		[DllImport("user32.dll")]
		public static extern short GetAsyncKeyState(int vKey);
		#endregion
	}
}
