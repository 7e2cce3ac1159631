/*
 * Installs process-wide low-level keyboard and mouse hooks on a dedicated thread and turns key
 * presses of the pendant keys into grouped up/down events. Each keystroke goes from
 * OnLowLevelKeyboardProc to FilterKey, which records the key's up/down state and, if the key's
 * group is enabled in KeyFilter, raises that group's event through RaiseKeyEvent; a handled key is
 * swallowed by returning 1 to Windows. Keys that are not pendant keys are checked only for the
 * task-switch shortcuts. Both hooks also set an activity flag that OnIdle reads and clears at most
 * once per slice, raising UserActivityDetected. Shrinking KeyFilter sends synthetic key-up events
 * for keys still held in the groups being dropped.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;



using BelneVel.KRCModel.Robot.Kcp;

namespace BelneVel.KCPKeyHandling
{
	public class KCPFilter : IDisposable
	{
		#region Konstruktion / Destruktion
		/// <summary>
		/// Single shared instance; creating it installs the hooks, so the hook thread starts the
		/// first time this type is used.
		/// </summary>
		public static readonly KCPFilter Instance = new KCPFilter();
		#endregion


		
		#region Member
		/// <summary>
		/// Handles from SetWindowsHookEx; they stay IntPtr.Zero if installation failed, and every
		/// CallNextHookEx and the unhook in Dispose use them.
		/// </summary>
		IntPtr				keyboardHookHandle			= IntPtr.Zero;
		IntPtr				mouseHookHandle				= IntPtr.Zero;
		/// <summary>
		/// Holding the delegates in fields keeps them alive for as long as native code may call
		/// them through the installed hooks.
		/// </summary>
		SafeNativeMethods.HookProc	keyboardProcedure;
		SafeNativeMethods.HookProc	mouseProcedure;
		Thread				hookThread;
		/// <summary>
		/// Message loop of the hook thread; ending it in Dispose lets Application.Run in InitHooks
		/// return.
		/// </summary>
		ApplicationContext	applContext;
		bool				disableTaskSwitching		= true;
		/// <summary>
		/// Maps a KcpKeys value to the last IsUp seen for it; written on the hook thread under
		/// lockKeyHandling.
		/// </summary>
		Hashtable			keyState					= new Hashtable(40);
		/// <summary>
		/// Bit set of key groups whose events are raised and whose keys may be swallowed; None lets
		/// every pendant key through.
		/// </summary>
		KcpKeyFilters		keyFilter;
		/// <summary>
		/// Set by either hook on any input and cleared by OnIdle; guarded by lockActivityDetection.
		/// </summary>
		bool				activityDetected;
		#endregion
		
		#region Konstruktion / Destruktion
		/// <summary>
		/// Hook delegates are created before the thread starts because InitHooks passes them to
		/// SetWindowsHookEx. Application.Idle is subscribed on the thread that first touches
		/// Instance, so OnIdle runs when that thread's message loop goes idle.
		/// </summary>
		private KCPFilter()
		{
			this.keyboardProcedure = new SafeNativeMethods.HookProc(this.OnLowLevelKeyboardProc);
			this.mouseProcedure    = new SafeNativeMethods.HookProc(this.OnLowLevelMouseProc);

			Application.Idle += new EventHandler(this.OnIdle);

			this.hookThread = new Thread(new ThreadStart(this.InitHooks));
			this.hookThread.Name = "HookThread";
			this.hookThread.Start();
		}
		
		/// <summary>
		/// The disposed flag is set first so both hook procedures start passing input straight
		/// through. Unhooking, detaching OnIdle and ending the hook thread's loop happen only on an
		/// explicit Dispose, not from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				this.disposed = true;

				if (disposing)
				{
					if (this.keyboardHookHandle != IntPtr.Zero) SafeNativeMethods.UnhookWindowsHookEx(this.keyboardHookHandle);
					if (this.mouseHookHandle    != IntPtr.Zero) SafeNativeMethods.UnhookWindowsHookEx(this.mouseHookHandle);

					Application.Idle -= new EventHandler(this.OnIdle);

					if (this.applContext != null) this.applContext.ExitThread();
				}
			}
		}
		
		/// <summary>
		/// Finalizer path calls Dispose(false), which only sets the disposed flag.
		/// </summary>
		~KCPFilter()
		{
			this.Dispose(false);
		}
		#endregion
		
		#region Methoden
		/// <summary>
		/// Runs on the hook thread: installs both hooks, then blocks in Application.Run so the
		/// thread has a message loop through which Windows delivers low-level hook calls. Any
		/// exception is traced and the thread ends, leaving the hooks unserviced.
		/// </summary>
		private void InitHooks()
		{
			// Wir müssen einen eigenen Nachrichtenthread starten,
			// damit die low-level Keyboard-Hook Methode aufgerufen wird und wir Keyboard-Events abfangen könnnen
			// (anscheinend ist es nicht entscheidend, ob der Thread ein "Windows-Thread" ist, es reicht, einen ApplicationContext zu erzeugen).
			
			try 
			{
				// Module handle of the assembly that contains this type, or IntPtr.Zero if no
				// matching process module was found.
				IntPtr modHndl = this.GetBaseAddress();

				this.keyboardHookHandle = SafeNativeMethods.SetWindowsHookEx(SafeNativeMethods.HookType.WH_KEYBOARD_LL, this.keyboardProcedure, modHndl, 0);
				this.CheckHandle(this.keyboardHookHandle, "keyboard");

				this.mouseHookHandle = SafeNativeMethods.SetWindowsHookEx(SafeNativeMethods.HookType.WH_MOUSE_LL, this.mouseProcedure, modHndl, 0);
				this.CheckHandle(this.mouseHookHandle, "mouse");

				// The loop starts only after both hooks are requested; a failed hook is traced by
				// CheckHandle but does not stop the loop from running.
				this.applContext = new ApplicationContext();
				Application.Run(this.applContext);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("KCPKeyHandling: Exception in InitHooks(): " + ex.ToString());
			}
		}
		
		/// <summary>
		/// Only traces a failed installation together with the last Win32 error; it does not throw
		/// or retry.
		/// </summary>
		private void CheckHandle(IntPtr handle, string hookName)
		{
			if (handle == IntPtr.Zero)
			{
				Trace.WriteLine("KCPKeyHandling: Could not create global " + hookName + " hook! (Win32Error=" + Marshal.GetLastWin32Error() + ")");
			}
		}
		#endregion
		
		#region IDisposable Member

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
		

		#region Properties
		/// <summary>
		/// Setting a different value computes the groups that are switched off and sends key-up
		/// events for their held keys. Example: old MenuKeys|SoftKeys (0x3), new SoftKeys (0x2)
		/// gives 0x3 &amp; ~0x2 = 0x1 = MenuKeys, so only held menu keys get released.
		/// </summary>
		public KcpKeyFilters KeyFilter
		{
			get { return this.keyFilter; }
			set 
			{
				if (this.keyFilter != value)
				{
					KcpKeyFilters releaseKeys;

					lock (this.lockKeyHandling)
					{
						// Computed under the same lock FilterKey holds, so a keystroke being
						// processed sees either the old or the new filter, never a half-updated
						// one.
						releaseKeys = this.keyFilter & ~value;

						this.keyFilter = value;
					}

					// Called after the lock is released, so the handlers of the synthetic key-up
					// events run without holding lockKeyHandling.
					this.ReleaseKeys(releaseKeys);
				}
			}
		}

		public bool DisableTaskSwitching
		{
			get { return this.disableTaskSwitching; }
			set { this.disableTaskSwitching = value; }
		}
		#endregion


		#region Keyboard Status
		/// <summary>
		/// Uses the thread's message-queue key state; any set bit other than the lowest (the toggle
		/// bit) counts as pressed.
		/// </summary>
		public bool IsKeyPressdState(KcpKeys key)
		{
			return ((SafeNativeMethods.GetKeyState((int)key) & 0xfffe) == 0) ? false : true;
		}

		/// <summary>
		/// The lowest bit of GetKeyState is the toggle state, for example Caps Lock on.
		/// </summary>
		public bool IsKeyToggled(KcpKeys key)
		{
			return ((SafeNativeMethods.GetKeyState((int)key) & 0x1) == 1);
		}

		/// <summary>
		/// Same test as IsKeyPressdState but on the asynchronous, physical key state rather than
		/// the message-queue state.
		/// </summary>
		public bool IsAsyncKeyPressdState(KcpKeys key)
		{
			return ((SafeNativeMethods.GetAsyncKeyState((int)key) & 0xfffe) == 0) ? false : true;
		}
		#endregion

		#region Events
		/// <summary>
		/// Fallback event: RaiseKeyEvent fires it only when the group's specific up/down event has
		/// no handler or its handler leaves Handled false.
		/// </summary>
		public event KcpKeyEventHandler KcpKey;

		/// <summary>
		/// One up/down pair per key group; which keys map to which pair is decided by the switch in
		/// FilterKey.
		/// </summary>
		public event KcpKeyEventHandler MenuKeyUp;
		public event KcpKeyEventHandler MenuKeyDown;
		
		public event KcpKeyEventHandler SoftKeyUp;
		public event KcpKeyEventHandler SoftKeyDown;
		
		public event KcpKeyEventHandler LeftKeyUp;
		public event KcpKeyEventHandler LeftKeyDown;
		
		public event KcpKeyEventHandler RightKeyUp;
		public event KcpKeyEventHandler RightKeyDown;
		
		public event KcpKeyEventHandler StartStopKeyUp;
		public event KcpKeyEventHandler StartStopKeyDown;
		
		public event KcpKeyEventHandler SaftyKeyUp;
		public event KcpKeyEventHandler SaftyKeyDown;
		
		public event KcpKeyEventHandler WindowKeyUp;
		public event KcpKeyEventHandler WindowKeyDown;
		
		public event KcpKeyEventHandler SymWindowKeyUp;
		public event KcpKeyEventHandler SymWindowKeyDown;
		
		public event KcpKeyEventHandler SixDMouseKeyUp;
		public event KcpKeyEventHandler SixDMouseKeyDown;
		#endregion

		#region Keyboard Hook (WH_KEYBOARD_LL)
		/// <summary>
		/// Negative codes must go straight to CallNextHookEx, and after Dispose all keys pass.
		/// Returning 1 swallows the keystroke so no window receives it.
		/// </summary>
		private int OnLowLevelKeyboardProc(int code, IntPtr wParam, IntPtr hs)
		{
			if (code < 0 || this.disposed) return SafeNativeMethods.CallNextHookEx(this.keyboardHookHandle, code, wParam, hs); 
			
			// Activity is recorded for every HC_ACTION keystroke, even when the key is not
			// filtered.
			if (code == SafeNativeMethods.HC_ACTION)
			{
				// Tastatur-Aktivität merken
				lock (this.lockActivityDetection)
				{
					this.activityDetected = true;
				}

				// Wenn das SharedPendantClient die Tastatur holt, dann lassen wir von uns aus alle Tasten durch.
				if (!WindowHelper.IsASharedPendantClientActive)
				{
					// Ausführlicherer Struktur füllen und testen
					SafeNativeMethods.KBDLLHOOKSTRUCT kbs = (SafeNativeMethods.KBDLLHOOKSTRUCT) Marshal.PtrToStructure(hs, typeof(SafeNativeMethods.KBDLLHOOKSTRUCT));

					// Die Sicherheitstaste wird immer an die nativen Key-Events weitergereicht.
					if (FilterKey(kbs) && kbs.vkCode != (int)KcpKeys.KeySafety)
					{
						// The key was handled and is not the safety key, so the keystroke is
						// swallowed.
						return 1;
					}
				}
			}
			
			// Every other keystroke is passed on to the next hook unchanged.
			return SafeNativeMethods.CallNextHookEx(this.keyboardHookHandle, code, wParam, hs);
		}
		
		/// <summary>
		/// Returns true when the keystroke should be swallowed. Exceptions from handlers are traced
		/// and turn into false, so the key passes through instead of the exception reaching the
		/// hook callback.
		/// </summary>
		private bool FilterKey(SafeNativeMethods.KBDLLHOOKSTRUCT kbs)
		{
			bool filterKey = false;

			KcpKeyEventArgs ea = new KcpKeyEventArgs(kbs);

			try
			{
				if (ea.IsKCPKey)
				{
					lock (this.lockKeyHandling)
					{
						// Stores the state before the group check, so IsKeyUp knows a key's state
						// even if its group was disabled when it was pressed.
						this.keyState[ea.KeyCode] = ea.IsUp;

						switch (ea.KeyCode)
						{
							case KcpKeys.KeyMenu1:
							case KcpKeys.KeyMenu2:
							case KcpKeys.KeyMenu3:
							case KcpKeys.KeyMenu4:
							case KcpKeys.KeyMenu5:
							case KcpKeys.KeyMenu6:
							case KcpKeys.KeyMenu7:
							case KcpKeys.KeyMenu8:

								// A group flag only enables events; the key is swallowed only if
								// RaiseKeyEvent reports it handled, so with no handlers attached
								// it still passes.
								if ((this.KeyFilter & KcpKeyFilters.MenuKeys) != 0x00)										
									filterKey = this.RaiseKeyEvent(ea, this.MenuKeyUp, this.MenuKeyDown);

								break;
					
							case KcpKeys.KeyF1:
							case KcpKeys.KeyF2:
							case KcpKeys.KeyF3:
							case KcpKeys.KeyF4:
							case KcpKeys.KeyF5:
							case KcpKeys.KeyF6:
							case KcpKeys.KeyF7:
								
								if ((this.KeyFilter & KcpKeyFilters.SoftKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.SoftKeyUp, this.SoftKeyDown);

								break;

							case KcpKeys.Three_63d_Xp:
							case KcpKeys.Three_63d_Xn:
							case KcpKeys.Three_63d_Yp:
							case KcpKeys.Three_63d_Yn:
							case KcpKeys.Three_63d_Zp:
							case KcpKeys.Three_63d_Zn:

							case KcpKeys.Six_63d_Xp:
							case KcpKeys.Six_63d_Xn:
							case KcpKeys.Six_63d_Yp:
							case KcpKeys.Six_63d_Yn:
							case KcpKeys.Six_63d_Zp:
							case KcpKeys.Six_63d_Zn:

								if ((this.KeyFilter & KcpKeyFilters.RightKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.RightKeyUp, this.RightKeyDown);

								break;

							case KcpKeys.Three_mkB:
							case KcpKeys.Three_mkA0:
							case KcpKeys.Three_mkA1:
							case KcpKeys.Three_mkA2:
							case KcpKeys.Three_mkA3:
							case KcpKeys.Three_mkA4:

								if ((this.KeyFilter & KcpKeyFilters.LeftKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.LeftKeyUp, this.LeftKeyDown);

								break;

							// Even when this group raises events and they are handled,
							// OnLowLevelKeyboardProc never swallows the safety key.
							case KcpKeys.KeySafety:

								if ((this.KeyFilter & KcpKeyFilters.SafetyKey) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.SaftyKeyUp, this.SaftyKeyDown);

								break;

							case KcpKeys.KeyMouse6dOnOff:

								if ((this.KeyFilter & KcpKeyFilters.SixDMouseKey) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.SixDMouseKeyUp, this.SixDMouseKeyDown);

								break;

							// Start and stop keys share the StartStopKeyUp/Down events but are
							// enabled by separate flags, StartKeys and StopKey.
							case KcpKeys.KeyReady:
							case KcpKeys.KeyMove:

								if ((this.KeyFilter & KcpKeyFilters.StartKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.StartStopKeyUp, this.StartStopKeyDown);

								break;

							case KcpKeys.KeyStop:

								if ((this.KeyFilter & KcpKeyFilters.StopKey) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.StartStopKeyUp, this.StartStopKeyDown);

								break;

							// Key2D_3D and Key1 are both enabled by WindowKeys but go to different
							// event pairs.
							case KcpKeys.Key2D_3D:

								if ((this.KeyFilter & KcpKeyFilters.WindowKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.SymWindowKeyUp, this.SymWindowKeyDown);

								break;

							case KcpKeys.Key1:

								if ((this.KeyFilter & KcpKeyFilters.WindowKeys) != 0x00)
									filterKey = this.RaiseKeyEvent(ea, this.WindowKeyUp, this.WindowKeyDown);

								break;

							// nicht gemappt (d00-d11)
							case KcpKeys.KeyCursorUp:
							// These defined keys, and any defined key not listed in the switch,
							// raise nothing and leave filterKey false, so they always pass.
							case KcpKeys.KeyCursorDown:
							case KcpKeys.KeyCursorLeft:
							case KcpKeys.KeyCursorRight:
							case KcpKeys.KeyTH:
							case KcpKeys.KeyDel:
							case KcpKeys.KeySign:
							case KcpKeys.KeyMF1:
							case KcpKeys.KeyMF2:

							// unbekannt:
							case KcpKeys.KeySpare_1:
							case KcpKeys.KeySpare_2:
							case KcpKeys.KeySpare_3:
							case KcpKeys.KeySpare_4:
							case KcpKeys.KeySpare_5:
							case KcpKeys.KeySpare_6:
							case KcpKeys.KeySpare_7:
							case KcpKeys.KeySpare_8:
							case KcpKeys.KeyInlineForm:
								break;
						}
					}
				}
				else
				{
					// Wir fangen auch die Task-Switch-Keys ab
					if (this.disableTaskSwitching)
					{
						// Task-switch shortcuts are checked only for keys that are not pendant
						// keys. Ctrl state comes from the asynchronous key state, while Alt comes
						// from the LLKHF_ALTDOWN flag of the hook data.
						short res = SafeNativeMethods.GetAsyncKeyState(SafeNativeMethods.VK_CONTROL);
						bool isCtrlKeyDown = ((res & 0xfffe) == 0) ? false : true;
						res = SafeNativeMethods.GetAsyncKeyState(SafeNativeMethods.VK_LEFT_WINDOW);

						// ctrl + ESC
						if (ea.VKeyCode == SafeNativeMethods.VK_ESCAPE && isCtrlKeyDown)
						{
							// Ctrl+Esc is swallowed without raising any event.
							filterKey = true;
						}

						// ALT + TAB
						else if (ea.VKeyCode == SafeNativeMethods.VK_TAB && ea.IsAltDown)		// ALT + TAB
						{
							filterKey = true;
						}

						// ALT + ESC
						else if (ea.VKeyCode == SafeNativeMethods.VK_ESCAPE && ea.IsAltDown)		// ALT + ESC
						{
							filterKey = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Reset so a handler that threw after setting Handled does not cause the key to be
				// swallowed.
				Trace.WriteLine("KCPKeyHandling: Exception in FilterKey(): " + ex.ToString());
				filterKey = false;
			}

			return filterKey;
		}
		#endregion
		
		#region Maus-Hook (WH_MOUSE_LL)
		/// <summary>
		/// Only records activity; the mouse input is always passed on, including after Dispose.
		/// </summary>
		private int OnLowLevelMouseProc(int code, IntPtr wParam, IntPtr hs)
		{
			// Maus-Aktivität merken
			if (code >= 0 && !this.disposed)
			{
				lock (this.lockActivityDetection)
				{
					this.activityDetected = true;
				}
			}

			return SafeNativeMethods.CallNextHookEx(this.mouseHookHandle, code, wParam, hs); 
		}
		#endregion

		#region Methoden
		/// <summary>
		/// Keys never seen by the hook default to up, so ReleaseKeys sends nothing for them.
		/// </summary>
		private bool IsKeyUp(KcpKeys key)
		{
			object val = this.keyState[key];

			return (val != null) ? (bool) val : true;
		}

		/// <summary>
		/// For each group bit set in released, sends a synthetic key-up to that group's up event
		/// for every key whose last recorded state is down. The down handler is null, and the
		/// synthetic args always report IsUp.
		/// </summary>
		private void ReleaseKeys(KcpKeyFilters released)
		{
			if ((released & KcpKeyFilters.MenuKeys) != 0x00)
			{
				// A held key gets only one synthetic release; keyState itself is not changed here,
				// so it reads as down until the hook sees the real key-up.
				if (!this.IsKeyUp(KcpKeys.KeyMenu1)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu1, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu2)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu2, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu3)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu3, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu4)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu4, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu5)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu5, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu6)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu6, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu7)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu7, true), this.MenuKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMenu8)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMenu8, true), this.MenuKeyUp, null);
			}

			if ((released & KcpKeyFilters.SoftKeys) != 0x00)
			{
				if (!this.IsKeyUp(KcpKeys.KeyF1)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF1, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF2)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF2, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF3)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF3, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF4)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF4, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF5)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF5, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF6)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF6, true), this.SoftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyF7)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyF7, true), this.SoftKeyUp, null);
			}

			if ((released & KcpKeyFilters.LeftKeys) != 0x00)
			{
				if (!this.IsKeyUp(KcpKeys.Three_mkB))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkB,  true), this.LeftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_mkA0)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkA0, true), this.LeftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_mkA1)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkA1, true), this.LeftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_mkA2)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkA2, true), this.LeftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_mkA3)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkA3, true), this.LeftKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_mkA4)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_mkA4, true), this.LeftKeyUp, null);
			}

			if ((released & KcpKeyFilters.RightKeys) != 0x00)
			{
				// 3 Achsen - FastKeys
				if (!this.IsKeyUp(KcpKeys.Three_63d_Xp)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Xp, true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_63d_Xn)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Xn, true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_63d_Yp)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Yp, true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_63d_Yn)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Yn, true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_63d_Zp)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Zp, true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Three_63d_Zn)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Three_63d_Zn, true), this.RightKeyUp, null);
				// 6 Achsen - RobotenKeys
				if (!this.IsKeyUp(KcpKeys.Six_63d_Xp))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Xp,  true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Six_63d_Xn))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Xn,  true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Six_63d_Yp))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Yp,  true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Six_63d_Yn))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Yn,  true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Six_63d_Zp))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Zp,  true), this.RightKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.Six_63d_Zn))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Six_63d_Zn,  true), this.RightKeyUp, null);
			}

			if ((released & KcpKeyFilters.SixDMouseKey) != 0x00)
			{
				// 6D-Mouse - An-Taste
				if (!this.IsKeyUp(KcpKeys.KeyMouse6dOnOff)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMouse6dOnOff, true), this.SixDMouseKeyUp, null);
			}

			if ((released & KcpKeyFilters.StartKeys) != 0x00)
			{
				// Run Taste - Start
				if (!this.IsKeyUp(KcpKeys.KeyReady)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyReady, true), this.StartStopKeyUp, null);
				if (!this.IsKeyUp(KcpKeys.KeyMove))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyMove,  true), this.StartStopKeyUp, null);
			}

			if ((released & KcpKeyFilters.StopKey) != 0x00)
			{
				// Stop Taste
				if (!this.IsKeyUp(KcpKeys.KeyStop)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeyStop, true), this.StartStopKeyUp, null);
			}

			if ((released & KcpKeyFilters.SafetyKey) != 0x00)
			{
				// The safety key is released through SaftyKeyUp like the other groups; its
				// synthetic event is never swallowed anyway because it comes from no keystroke.
				if (!this.IsKeyUp(KcpKeys.KeySafety)) this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.KeySafety, true), this.SaftyKeyUp,      null);
			}

			if ((released & KcpKeyFilters.WindowKeys) != 0x00)
			{
				if (!this.IsKeyUp(KcpKeys.Key1))      this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Key1,      true), this.WindowKeyUp,    null);
				if (!this.IsKeyUp(KcpKeys.Key2D_3D))  this.RaiseKeyEvent(new KcpKeyEventArgs(KcpKeys.Key2D_3D,  true), this.SymWindowKeyUp, null);
			}
		}

		/// <summary>
		/// Walks the modules of the current process and returns the base address of the one whose
		/// name equals this assembly's module name.
		/// </summary>
		private IntPtr GetBaseAddress()
		{
			// Aktueller Prozess
			Process curProcess = Process.GetCurrentProcess();

			// alle Module des Prozesses durchsuchen
			foreach (ProcessModule pm in curProcess.Modules)
			{
				// stimmt der Namen? --> Base Addresse zurückliefern
				if (pm.ModuleName == this.GetType().Module.Name)
					return pm.BaseAddress;
			}

			// No module matched; SetWindowsHookEx then receives a null module handle.
			return IntPtr.Zero;
		}

		/// <summary>
		/// Calls the up or down handler matching ea.IsUp and marks the args handled before the
		/// call, so a handler can clear Handled to hand the key on to KcpKey. Returns Handled,
		/// which decides whether the keystroke is swallowed.
		/// </summary>
		private bool RaiseKeyEvent(KcpKeyEventArgs ea, KcpKeyEventHandler hUp, KcpKeyEventHandler hDown)
		{
			if (ea.IsUp)
			{
				if (hUp != null)
				{
					ea.Handled = true;
					hUp(this, ea);
				}
			}
			else
			{
				if (hDown != null)
				{
					ea.Handled = true;
					hDown(this, ea);
				}
			}

			// Reached with Handled false when the specific handler is missing or cleared it; if
			// KcpKey has handlers it takes the key.
			if (!ea.Handled && this.KcpKey != null)
			{
				ea.Handled = true;
				this.KcpKey(this, ea);
			}

			// False when neither a specific nor a KcpKey handler is attached, so unhandled pendant
			// keys pass through.
			return ea.Handled;
		}
		#endregion

		#region Events
		/// <summary>
		/// Flags so groups can be combined; KeyFilter tests each group with a bitwise AND against
		/// these values.
		/// </summary>
		[Flags]
		public enum KcpKeyFilters : int
		{
			None			= 0x0000,

			MenuKeys		= 0x0001,
			SoftKeys		= 0x0002,
			RightKeys		= 0x0004,
			LeftKeys		= 0x0008,
			WindowKeys		= 0x0010,
			StartKeys		= 0x0020,
			StopKey			= 0x0040,
			SafetyKey		= 0x0080,
			SixDMouseKey	= 0x0100,

			/// <summary>
			/// Combination of the four command-key groups, 0x1 | 0x2 | 0x4 | 0x8 = 0x0F.
			/// </summary>
			CommandKeys		= MenuKeys | SoftKeys | RightKeys | LeftKeys,

			/// <summary>
			/// Equals the OR of all nine single-group flags, 0x001 through 0x100.
			/// </summary>
			All				= 0x01ff,
		}

		/// <summary>
		/// Signature for every key event raised by the filter; sender is the filter instance.
		/// </summary>
		public delegate void KcpKeyEventHandler(object sender, KcpKeyEventArgs ea);

		/// <summary>
		/// Wraps the low-level keyboard data of one keystroke and derives a group-relative Index
		/// and a plus/minus direction from the key code; Handled is read and written by
		/// RaiseKeyEvent and the handlers.
		/// </summary>
		public class KcpKeyEventArgs
		{
			private bool					plusKey;
			private bool					handled;
			/// <summary>
			/// Stays -1 for keys that SetIndexAndPlusKey does not number, such as Key1 through
			/// Key9, start, stop and safety.
			/// </summary>
			private int						index = -1;
			private SafeNativeMethods.KBDLLHOOKSTRUCT	kbData;

			internal KcpKeyEventArgs(SafeNativeMethods.KBDLLHOOKSTRUCT kbData)
			{
				this.kbData = kbData;
				this.SetIndexAndPlusKey();
			}

			/// <summary>
			/// Builds the synthetic key-up used by ReleaseKeys; the flags are always LLKHF_UP, so
			/// IsUp is true whatever isUp says.
			/// </summary>
			internal KcpKeyEventArgs(KcpKeys key, bool isUp)
			{
				this.kbData = new SafeNativeMethods.KBDLLHOOKSTRUCT();
				this.kbData.flags = SafeNativeMethods.KBDLLHOOKSTRUCT.LLKHF_UP;
				this.kbData.vkCode = (int)key;
				this.SetIndexAndPlusKey();
			}

			/// <summary>
			/// Numbers keys from 1 within their group by their offset from the group's first key
			/// code. For the axis keys, two consecutive codes share an index and the even offset is
			/// the plus key.
			/// </summary>
			private void SetIndexAndPlusKey()
			{
				switch (this.KeyCode)
				{
					case KcpKeys.KeyMenu1:
					case KcpKeys.KeyMenu2:
					case KcpKeys.KeyMenu3:
					case KcpKeys.KeyMenu4:
					case KcpKeys.KeyMenu5:
					case KcpKeys.KeyMenu6:
					case KcpKeys.KeyMenu7:
					case KcpKeys.KeyMenu8:
						// KeyMenu1 gives 1; a code two above KeyMenu1 gives 3.
						this.SetIndex(this.KeyCode - KcpKeys.KeyMenu1 + 1);
						break;

					case KcpKeys.KeyF1:
					case KcpKeys.KeyF2:
					case KcpKeys.KeyF3:
					case KcpKeys.KeyF4:
					case KcpKeys.KeyF5:
					case KcpKeys.KeyF6:
					case KcpKeys.KeyF7:
						this.SetIndex(this.KeyCode - KcpKeys.KeyF1 + 1);
						break;

					case KcpKeys.Three_63d_Xp:
					case KcpKeys.Three_63d_Xn:
					case KcpKeys.Three_63d_Yp:
					case KcpKeys.Three_63d_Yn:
					case KcpKeys.Three_63d_Zp:
					case KcpKeys.Three_63d_Zn:
					case KcpKeys.Six_63d_Xp:
					case KcpKeys.Six_63d_Xn:
					case KcpKeys.Six_63d_Yp:
					case KcpKeys.Six_63d_Yn:
					case KcpKeys.Six_63d_Zp:
					case KcpKeys.Six_63d_Zn:
						// Example: a code three above Three_63d_Xp gives val 3, index (3 >> 1) + 1
						// = 2, and IsPlusKey false because 3 is odd; offset 0 gives index 1 and
						// plus.
						int val = this.KeyCode - KcpKeys.Three_63d_Xp;
						this.SetIndex((val >> 1) + 1);
						this.SetPlusKey((val & 0x01) == 0);
						break;

					case KcpKeys.Three_mkB:
					case KcpKeys.Three_mkA0:
					case KcpKeys.Three_mkA1:
					case KcpKeys.Three_mkA2:
					case KcpKeys.Three_mkA3:
					case KcpKeys.Three_mkA4:
						this.SetIndex(this.KeyCode - KcpKeys.Three_mkB + 1);
						break;

					// These keys keep the default index -1 and IsPlusKey false.
					case KcpKeys.Key1:
					case KcpKeys.Key2:
					case KcpKeys.Key3:
					case KcpKeys.Key4:
					case KcpKeys.Key5:
					case KcpKeys.Key6:
					case KcpKeys.Key7:
					case KcpKeys.Key8:
					case KcpKeys.Key9:
					case KcpKeys.Key2D_3D:
					case KcpKeys.KeyMove:
					case KcpKeys.KeyReady:
					case KcpKeys.KeyStop:
					case KcpKeys.KeyMouse6dOnOff:
					case KcpKeys.KeySafety:
						break;
				}
			}

			public bool Handled
			{
				get { return this.handled; }
				set { this.handled = value; }
			}

			public int Index
			{
				get { return this.index; }
			}

			internal void SetIndex(int value)
			{
				index = value;
			}

			public bool IsPlusKey
			{
				get { return this.plusKey; }
			}

			internal void SetPlusKey(bool value)
			{
				this.plusKey = value;
			}

			public int VKeyCode
			{
				get { return this.kbData.vkCode; }
			}

			public KcpKeys KeyCode
			{
				get { return (KcpKeys) this.kbData.vkCode; }
			}

			/// <summary>
			/// True only when the virtual-key code is a defined KcpKeys value; FilterKey uses it to
			/// choose between the pendant-key switch and the task-switch check.
			/// </summary>
			public bool IsKCPKey
			{
				get { return Enum.IsDefined(typeof(KcpKeys), this.kbData.vkCode); }
			}

			internal bool IsExtended
			{
				get { return (this.kbData.flags & SafeNativeMethods.KBDLLHOOKSTRUCT.LLKHF_EXTENDED) != 0; }
			}

			internal bool IsInjected
			{
				get { return (this.kbData.flags & SafeNativeMethods.KBDLLHOOKSTRUCT.LLKHF_INJECTED) != 0; }
			}

			/// <summary>
			/// Read from the LLKHF_ALTDOWN flag of the hook data rather than from the current key
			/// state.
			/// </summary>
			public bool IsAltDown
			{
				get { return (this.kbData.flags & SafeNativeMethods.KBDLLHOOKSTRUCT.LLKHF_ALTDOWN) != 0; }
			}

			/// <summary>
			/// Decides between the up and down handlers in RaiseKeyEvent and the value stored in
			/// keyState.
			/// </summary>
			public bool IsUp
			{
				get { return (this.kbData.flags & SafeNativeMethods.KBDLLHOOKSTRUCT.LLKHF_UP) != 0; }
			}
		}
		#endregion

		#region Idle Event
		/// <summary>
		/// Time of the last OnIdle check that found activity, so it lags real input by up to one
		/// detection slice plus the wait for an idle message.
		/// </summary>
		public DateTime LastUserActivity
		{
			get { return this.lastUserActivity; }
		}

		/// <summary>
		/// Samples and clears the activity flag at most once per slice. Example with a 200 ms
		/// slice: an idle at 150 ms after the last check does nothing; one at 250 ms reads the
		/// flag, clears it and moves lastDetectionCheck to now.
		/// </summary>
		private void OnIdle(object sender, EventArgs ea)
		{
			DateTime now = DateTime.Now;
			TimeSpan span = now - this.lastDetectionCheck;

			// With no idle messages nothing is checked, so activity is only reported while the
			// subscribing thread's message loop keeps going idle.
			if (span >= this.userActivityDetectionSlice)
			{
				bool isActive = false;

				// Reading and clearing under the lock means input that arrives during the check is
				// kept for the next slice, not lost.
				lock (this.lockActivityDetection)
				{
					isActive = this.activityDetected;

					this.activityDetected = false;
				}

				if (isActive)
				{
					this.lastUserActivity = now;

					if (this.UserActivityDetected != null)
					{
						this.UserActivityDetected(this, EventArgs.Empty);
					}
				}
				// Updated whether or not activity was found, so the next check waits a full slice.
				this.lastDetectionCheck = now;
			}
		}

		/// <summary>
		/// Minimum time between two activity checks in OnIdle; zero makes every idle message check.
		/// </summary>
		public TimeSpan UserActivityDetectionSlice
		{
			get { return this.userActivityDetectionSlice; }
			set { this.userActivityDetectionSlice = value; }
		}

		public event EventHandler UserActivityDetected;
		#endregion

		/// <summary>
		/// Initialised to construction time, so LastUserActivity has a value before any input is
		/// seen.
		/// </summary>
		DateTime lastUserActivity = DateTime.Now;
		TimeSpan userActivityDetectionSlice = new TimeSpan(0, 0, 0, 0, 200);
		DateTime lastDetectionCheck = DateTime.Now;

		/// <summary>
		/// Guards keyFilter and keyState between the hook thread and the KeyFilter setter.
		/// </summary>
		object lockKeyHandling = new object();
		object lockActivityDetection = new object();

		/// <summary>
		/// Checked by both hook procedures on the hook thread; once set, all input passes through
		/// unfiltered.
		/// </summary>
		protected bool disposed;
	}
}
