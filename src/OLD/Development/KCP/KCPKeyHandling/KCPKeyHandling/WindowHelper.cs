using System;
using System.Diagnostics;

namespace BelneVel.KCPKeyHandling
{
	/// <summary>
	/// Hilfsfunktionen rund um die Fenster anderer Prozesse.
	/// </summary>
	internal sealed class WindowHelper
	{
		#region Konstruktion / Destruktion
		private WindowHelper()
		{
		}
		#endregion

		#region Properties
		/// <summary>
		/// true, solange ein Prozess "SharedPendantClient" läuft (er holt sich dann die Tastatur).
		/// </summary>
		public static bool IsASharedPendantClientActive
		{
			// Matches by process name only, so any executable named SharedPendantClient counts.
			get { return Process.GetProcessesByName("SharedPendantClient").Length > 0; }
		}
		#endregion
	}
}
