/*
 * Drives the pendant filter end to end by injecting key and mouse input through user32 and
 * checking two things: which KCPFilter events fire, and whether the key still shows up in the
 * system key state. Every test shares the one KCPFilter.Instance. xUnit builds a fresh class
 * object per test and calls Dispose after it; Dispose detaches the handlers that were recorded in
 * cleanup and restores the baseline of no filter with task switching blocked. The static
 * constructor first waits until the hooks respond, and DisposeLastOrderer moves the test that
 * disposes the shared instance to the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BelneVel.KCPKeyHandling;
using BelneVel.KRCModel.Robot.Kcp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using Filters = BelneVel.KCPKeyHandling.KCPFilter.KcpKeyFilters;

namespace BelneVel.KCPKeyHandling.Tests
{
	/// <summary>
	/// Spielt das Pendant über keybd_event/mouse_event (unter Linux: stubs/user32.c) gegen KCPFilter.Instance.
	/// Alle Tests teilen sich die Instanz; Dispose wird zuletzt geprüft.
	/// </summary>
	[TestCaseOrderer("BelneVel.KCPKeyHandling.Tests.DisposeLastOrderer", "KCPKeyHandling.Tests")]
	public class KCPFilterTests : IDisposable
	{
		#region user32.dll
		/// <summary>
		/// Passed as dwFlags to mark a release; a flags value of 0 means a press.
		/// </summary>
		const int KEYEVENTF_KEYUP = 0x2;
		/// <summary>
		/// Relative mouse movement by dx and dy, used to produce mouse activity.
		/// </summary>
		const int MOUSEEVENTF_MOVE = 0x1;

		[DllImport("user32.dll")]
		static extern void keybd_event(byte bVk, byte bScan, int dwFlags, IntPtr dwExtraInfo);

		[DllImport("user32.dll")]
		static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, IntPtr dwExtraInfo);

		[DllImport("user32.dll")]
		static extern short GetAsyncKeyState(int vKey);
		#endregion

		#region Member
		/// <summary>
		/// The shared singleton; settings changed here carry into later tests unless Dispose resets
		/// them.
		/// </summary>
		KCPFilter		filter		= KCPFilter.Instance;
		/// <summary>
		/// Synchronized because the handlers add entries from whatever thread raises the events,
		/// while the test thread reads the list.
		/// </summary>
		ArrayList		seen		= ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Removal delegates collected by Listen and the tests, run in Dispose so no handler from
		/// one test records into the next.
		/// </summary>
		List<Action>	cleanup		= new List<Action>();
		#endregion

		#region Konstruktion / Destruktion
		/// <summary>
		/// Polls up to 100 times, 50 ms apart (about 5 s), pressing the safety key under the
		/// SafetyKey filter until the KcpKey probe fires. If it never fires, the loop just ends and
		/// the tests fail on their own.
		/// </summary>
		static KCPFilterTests()
		{
			// Die Hooks werden erst kurz nach dem ersten Zugriff auf Instance im HookThread gesetzt.
			bool hooked = false;
			KCPFilter.KcpKeyEventHandler probe = delegate { hooked = true; };

			KCPFilter.Instance.KcpKey += probe;
			KCPFilter.Instance.KeyFilter = Filters.SafetyKey;
			for (int i = 0; i < 100 && !hooked; i++)
			{
				Press(KcpKeys.KeySafety);
				Release(KcpKeys.KeySafety);
				Thread.Sleep(50);
			}
			// Detaches the probe and clears the filter so the first test starts with no filter and
			// no handler.
			KCPFilter.Instance.KcpKey -= probe;
			KCPFilter.Instance.KeyFilter = Filters.None;
		}

		public void Dispose()
		{
			// Runs before the reset below, so handlers are gone before the filter changes.
			foreach (Action action in this.cleanup) action();
			this.filter.KeyFilter = Filters.None;
			// Task-switch blocking on is the baseline that TaskSwitchKeys asserts at its start.
			this.filter.DisableTaskSwitching = true;
		}
		#endregion

		#region Hilfsmethoden
		static void Press(KcpKeys key)
		{
			// Scan code 0 and no extra info; the byte cast fits every KcpKeys value, which all
			// stay at or below 0xFF.
			keybd_event((byte) key, 0, 0, IntPtr.Zero);
		}

		static void Release(KcpKeys key)
		{
			keybd_event((byte) key, 0, KEYEVENTF_KEYUP, IntPtr.Zero);
		}

		/// <summary>
		/// Nonzero if either the high bit (down now) or the low bit is set; a key the filter
		/// swallows never reaches this state, so it reads 0.
		/// </summary>
		static bool ReachedSystem(KcpKeys key)
		{
			return GetAsyncKeyState((int) key) != 0;
		}

		// Zeichnet die genannten Events (ohne Namen: alle Tasten-Events) als "Event Index[+]" auf.
		void Listen(params string[] names)
		{
			// Keeps only public events of type KcpKeyEventHandler, optionally narrowed to the
			// given names, and records each one as "Name Index" with "+" for a plus key, e.g.
			// "RightKeyDown 1+".
			foreach (EventInfo ev in typeof(KCPFilter).GetEvents())
			{
				if (ev.EventHandlerType != typeof(KCPFilter.KcpKeyEventHandler) || (names.Length > 0 && !names.Contains(ev.Name))) continue;

				// Since C# 5 the foreach variable is fresh per iteration, so each handler and each
				// removal delegate captures its own ev.
				KCPFilter.KcpKeyEventHandler handler = delegate(object sender, KCPFilter.KcpKeyEventArgs ea)
				{
					this.seen.Add(ev.Name + " " + ea.Index + (ea.IsPlusKey ? "+" : ""));
				};
				ev.AddEventHandler(this.filter, handler);
				this.cleanup.Add(delegate { ev.RemoveEventHandler(this.filter, handler); });
			}
		}

		// Drückt die Taste, prüft, ob sie beim System ankam, und lässt sie wieder los.
		bool Passes(KcpKeys key)
		{
			// The state must be read while the key is held; read after Release it would show the
			// key up even if it had passed.
			Press(key);
			bool reached = ReachedSystem(key);
			Release(key);
			return reached;
		}
		#endregion

		#region Tastengruppen
		/// <summary>
		/// Each key is expected to raise exactly its Down then Up event and to be swallowed. The
		/// index is the offset in its block plus 1, e.g. KeyF7 0x40 - 0x3A + 1 = 7 and Three_mkA4
		/// 0xD2 - 0xCD + 1 = 6; keys without a numbered position report -1.
		/// </summary>
		[Theory]
		[InlineData(Filters.MenuKeys,		KcpKeys.KeyMenu8,			"MenuKey",		"8")]
		[InlineData(Filters.SoftKeys,		KcpKeys.KeyF7,				"SoftKey",		"7")]
		[InlineData(Filters.RightKeys,		KcpKeys.Three_63d_Zn,		"RightKey",		"3")]
		[InlineData(Filters.LeftKeys,		KcpKeys.Three_mkA4,			"LeftKey",		"6")]
		[InlineData(Filters.SixDMouseKey,	KcpKeys.KeyMouse6dOnOff,	"SixDMouseKey",	"-1")]
		[InlineData(Filters.StartKeys,		KcpKeys.KeyMove,			"StartStopKey",	"-1")]
		[InlineData(Filters.StopKey,		KcpKeys.KeyStop,			"StartStopKey",	"-1")]
		[InlineData(Filters.WindowKeys,		KcpKeys.Key1,				"WindowKey",	"-1")]
		[InlineData(Filters.WindowKeys,		KcpKeys.Key2D_3D,			"SymWindowKey",	"-1")]
		public void GroupKey_RaisesItsEvents_AndIsSwallowed(Filters group, KcpKeys key, string eventName, string index)
		{
			this.Listen();
			this.filter.KeyFilter = group;

			Assert.False(this.Passes(key));
			Assert.Equal(new[] { eventName + "Down " + index, eventName + "Up " + index }, this.seen.ToArray());
		}

		/// <summary>
		/// Jog keys form pairs from 0xC1, index = (code - 0xC1) / 2 + 1 with the even offset as
		/// plus key: Xp 0xC1 gives 1+, Xn 0xC2 gives 1, Six_63d_Zn 0xCC gives 11 / 2 + 1 = 6.
		/// </summary>
		[Theory]
		[InlineData(KcpKeys.Three_63d_Xp, "RightKeyDown 1+")]
		[InlineData(KcpKeys.Three_63d_Xn, "RightKeyDown 1")]
		[InlineData(KcpKeys.Six_63d_Zn,   "RightKeyDown 6")]
		public void JogKey_PlusKeyIsTheFirstOfEachPair(KcpKeys key, string expected)
		{
			this.Listen("RightKeyDown");
			this.filter.KeyFilter = Filters.RightKeys;

			// Only the event matters here, so the pass result is ignored.
			this.Passes(key);
			Assert.Equal(new[] { expected }, this.seen.ToArray());
		}

		/// <summary>
		/// KeyMenu1 is outside the active groups, and KeyCursorUp belongs to no group even under
		/// All; both must pass silently.
		/// </summary>
		[Theory]
		[InlineData(Filters.All & ~Filters.MenuKeys, KcpKeys.KeyMenu1)]
		[InlineData(Filters.All, KcpKeys.KeyCursorUp)]
		public void KeyOfNoFilteredGroup_PassesWithoutEvent(Filters group, KcpKeys key)
		{
			this.Listen();
			this.filter.KeyFilter = group;

			Assert.True(this.Passes(key));
			Assert.Empty(this.seen);
		}

		[Fact]
		public void GroupWithoutHandler_GoesToKcpKey_OrPasses()
		{
			// With the group filtered but no listener at all, the key is still expected to pass.
			this.filter.KeyFilter = Filters.MenuKeys;
			Assert.True(this.Passes(KcpKeys.KeyMenu2));

			this.Listen("KcpKey");
			// Once KcpKey has a listener, the key is swallowed and KcpKey fires for both down and
			// up with index 0x89 - 0x88 + 1 = 2.
			Assert.False(this.Passes(KcpKeys.KeyMenu2));
			Assert.Equal(new[] { "KcpKey 2", "KcpKey 2" }, this.seen.ToArray());
		}

		/// <summary>
		/// The event names are compared exactly as written, "SaftyKey" included.
		/// </summary>
		[Fact]
		public void SafetyKey_RaisesEvent_AndStillReachesSystem()
		{
			this.Listen();
			this.filter.KeyFilter = Filters.SafetyKey;

			Assert.True(this.Passes(KcpKeys.KeySafety));
			Assert.Equal(new[] { "SaftyKeyDown -1", "SaftyKeyUp -1" }, this.seen.ToArray());
		}

		/// <summary>
		/// With KeyMenu5 and KeyF1 held, dropping MenuKeys must raise MenuKeyUp 5 for the dropped
		/// group only; F1 stays in a filtered group, so no SoftKeyUp appears yet.
		/// </summary>
		[Fact]
		public void NarrowingKeyFilter_ReleasesHeldKeysOfDroppedGroup()
		{
			this.Listen("MenuKeyUp", "SoftKeyUp");
			this.filter.KeyFilter = Filters.MenuKeys | Filters.SoftKeys;
			Press(KcpKeys.KeyMenu5);
			Press(KcpKeys.KeyF1);

			this.filter.KeyFilter = Filters.SoftKeys;
			Assert.Equal(new[] { "MenuKeyUp 5" }, this.seen.ToArray());

			// Releases both keys so no key stays down in the system state for later tests.
			Release(KcpKeys.KeyMenu5);
			Release(KcpKeys.KeyF1);
		}
		#endregion

		#region Task-Switch, SharedPendantClient, Fehler
		[Theory]
		[InlineData(0x11, 0x1B)]	// Ctrl + Esc
		[InlineData(0x12, 0x09)]	// Alt + Tab
		[InlineData(0x12, 0x1B)]	// Alt + Esc
		public void TaskSwitchKeys_SwallowedOnlyWhileDisabled(int modifierCode, int keyCode)
		{
			// These codes have no KcpKeys member; the cast only carries them to Press, which casts
			// them to byte.
			KcpKeys modifier = (KcpKeys) modifierCode, key = (KcpKeys) keyCode;

			Assert.True(this.filter.DisableTaskSwitching);
			// Without a held modifier, the key alone must pass even while blocking is on.
			Assert.True(this.Passes(key));

			Press(modifier);
			Assert.False(this.Passes(key));
			// Dispose turns blocking back on for the next test.
			this.filter.DisableTaskSwitching = false;
			Assert.True(this.Passes(key));
			Release(modifier);
		}

		/// <summary>
		/// A process is found by file name, so a copy of /bin/sleep named SharedPendantClient
		/// stands in for the client for 30 s. It is polled for up to 100 × 20 ms until visible, and
		/// while it runs keys must pass without events even under All.
		/// </summary>
		[Fact]
		public void SharedPendantClientRunning_KeysPassWithoutEvent()
		{
			this.Listen();
			this.filter.KeyFilter = Filters.All;

			string clientPath = Path.Combine(Path.GetTempPath(), "SharedPendantClient");
			File.Copy("/bin/sleep", clientPath, true);

			using (Process client = Process.Start(clientPath, "30"))
			{
				try
				{
					for (int i = 0; i < 100 && Process.GetProcessesByName("SharedPendantClient").Length == 0; i++) Thread.Sleep(20);

					Assert.True(this.Passes(KcpKeys.KeyMenu1));
					Assert.Empty(this.seen);
				}
				finally
				{
					// Kill, wait and delete run even when an assert fails, so no process or file
					// is left behind.
					client.Kill();
					client.WaitForExit();
					File.Delete(clientPath);
				}
			}
			// Once the process is gone, the same key is expected to be swallowed again.
			Assert.False(this.Passes(KcpKeys.KeyMenu1));
		}

		[Fact]
		public void ThrowingHandler_KeyPasses()
		{
			// An exception inside a handler must not swallow the key; the cleanup is registered
			// before the filter is set.
			KCPFilter.KcpKeyEventHandler thrower = delegate { throw new InvalidOperationException(); };
			this.filter.MenuKeyDown += thrower;
			this.cleanup.Add(delegate { this.filter.MenuKeyDown -= thrower; });
			this.filter.KeyFilter = Filters.MenuKeys;

			Assert.True(this.Passes(KcpKeys.KeyMenu3));
		}
		#endregion

		#region Tastenstatus und Benutzeraktivität
		[Fact]
		public void KeyState_FollowsPassingKey()
		{
			// Pressing a key flips its toggle state, and releasing it does not, so both later
			// checks compare against this starting value.
			bool toggled = this.filter.IsKeyToggled(KcpKeys.Key5);

			Press(KcpKeys.Key5);
			Assert.True(this.filter.IsKeyPressdState(KcpKeys.Key5));
			Assert.True(this.filter.IsAsyncKeyPressdState(KcpKeys.Key5));
			Assert.NotEqual(toggled, this.filter.IsKeyToggled(KcpKeys.Key5));

			Release(KcpKeys.Key5);
			Assert.False(this.filter.IsKeyPressdState(KcpKeys.Key5));
			Assert.False(this.filter.IsAsyncKeyPressdState(KcpKeys.Key5));
			Assert.NotEqual(toggled, this.filter.IsKeyToggled(KcpKeys.Key5));
		}

		[Fact]
		public void KeyOrMouseMove_ReportsActivityOncePerSlice()
		{
			int raised = 0;
			EventHandler handler = delegate { Interlocked.Increment(ref raised); };
			// The 500 ms pause lets any earlier activity's 100 ms slice expire before the handler
			// is attached.
			this.filter.UserActivityDetectionSlice = TimeSpan.FromMilliseconds(100);
			Thread.Sleep(500);
			this.filter.UserActivityDetected += handler;
			this.cleanup.Add(delegate { this.filter.UserActivityDetected -= handler; });

			DateTime before = DateTime.Now;
			// Down and up fall in one slice, so exactly one raise is expected; the extra 500 ms
			// wait catches a second, unwanted one.
			this.Passes(KcpKeys.Key5);
			for (int i = 0; i < 100 && raised == 0; i++) Thread.Sleep(20);
			Thread.Sleep(500);
			Assert.Equal(1, raised);
			Assert.True(this.filter.LastUserActivity >= before);

			// Comes more than 500 ms later, so it falls in a new slice and must raise a second
			// time.
			mouse_event(MOUSEEVENTF_MOVE, 5, 5, 0, IntPtr.Zero);
			for (int i = 0; i < 100 && raised == 1; i++) Thread.Sleep(20);
			Assert.Equal(2, raised);
		}
		#endregion

		#region Dispose (zuletzt)
		[Fact]
		public void Dispose_LetsKeysPassAgain()
		{
			this.Listen();
			this.filter.KeyFilter = Filters.All;
			// Disposes the shared instance, so no other test may run after this one.
			this.filter.Dispose();

			Assert.True(this.Passes(KcpKeys.KeyMenu1));
			Assert.Empty(this.seen);
		}
		#endregion
	}

	public class DisposeLastOrderer : ITestCaseOrderer
	{
		/// <summary>
		/// Sorts on a bool, false before true; LINQ OrderBy is stable, so every other test keeps
		/// its order and only Dispose_LetsKeysPassAgain moves to the end.
		/// </summary>
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name == "Dispose_LetsKeysPassAgain");
		}
	}
}
