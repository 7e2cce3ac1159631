/*
 * Gives the pendant keys their virtual-key codes. The tests inject them as bytes, so every value
 * must stay at or below 0xFF.
 */
namespace BelneVel.KRCModel.Robot.Kcp
{
	/// <summary>
	/// Virtual-Key-Codes der Tasten des KCP (Teach-Pendant).
	/// Jede Tastengruppe ist ein lückenloser Block, da KCPFilter den Index per Subtraktion bildet.
	/// </summary>
	public enum KcpKeys : int
	{
		#region Softkeys (F1-F7)
		/// <summary>
		/// F1 0x3A through F7 0x40 give SoftKey indexes 1 to 7.
		/// </summary>
		KeyF1				= 0x3A,
		KeyF2				= 0x3B,
		KeyF3				= 0x3C,
		KeyF4				= 0x3D,
		KeyF5				= 0x3E,
		KeyF6				= 0x3F,
		KeyF7				= 0x40,
		#endregion

		#region Menütasten
		KeyMenu1			= 0x88,
		KeyMenu2			= 0x89,
		KeyMenu3			= 0x8A,
		KeyMenu4			= 0x8B,
		KeyMenu5			= 0x8C,
		KeyMenu6			= 0x8D,
		KeyMenu7			= 0x8E,
		KeyMenu8			= 0x8F,
		#endregion

		#region Fenster-, Sicherheits- und Start-Tasten
		/// <summary>
		/// A mixed block in which the tests expect index -1: Key2D_3D raises SymWindowKey, Key1
		/// raises WindowKey, and KeyMove raises StartStopKey.
		/// </summary>
		Key2D_3D			= 0x92,
		KeySafety			= 0x93,
		KeyMouse6dOnOff		= 0x94,
		KeyReady			= 0x95,
		KeyMove				= 0x96,
		Key1				= 0x97,
		Key2				= 0x98,
		Key3				= 0x99,
		Key4				= 0x9A,
		Key5				= 0x9B,
		Key6				= 0x9C,
		Key7				= 0x9D,
		Key8				= 0x9E,
		Key9				= 0x9F,
		#endregion

		#region Verfahrtasten (3 Achsen, 6 Achsen)
		/// <summary>
		/// Ordered as plus and minus pairs, so each pair shares one jog index.
		/// </summary>
		Three_63d_Xp		= 0xC1,
		Three_63d_Xn		= 0xC2,
		Three_63d_Yp		= 0xC3,
		Three_63d_Yn		= 0xC4,
		Three_63d_Zp		= 0xC5,
		Three_63d_Zn		= 0xC6,
		Six_63d_Xp			= 0xC7,
		Six_63d_Xn			= 0xC8,
		Six_63d_Yp			= 0xC9,
		Six_63d_Yn			= 0xCA,
		Six_63d_Zp			= 0xCB,
		Six_63d_Zn			= 0xCC,
		#endregion

		#region mk-Tasten und Reserve
		/// <summary>
		/// Three_mkB at offset 0 makes Three_mkA4 LeftKey 6.
		/// </summary>
		Three_mkB			= 0xCD,
		Three_mkA0			= 0xCE,
		Three_mkA1			= 0xCF,
		Three_mkA2			= 0xD0,
		Three_mkA3			= 0xD1,
		Three_mkA4			= 0xD2,
		KeySpare_1			= 0xD3,
		KeySpare_2			= 0xD4,
		KeySpare_3			= 0xD5,
		KeySpare_4			= 0xD6,
		KeySpare_5			= 0xD7,
		KeySpare_6			= 0xD8,
		KeySpare_7			= 0xD9,
		KeySpare_8			= 0xDA,
		#endregion

		#region Stop- und Cursortasten (nicht gemappt)
		/// <summary>
		/// KeyStop is the StopKey group in the tests; KeyCursorUp belongs to no group and passes
		/// even under All.
		/// </summary>
		KeyStop				= 0xE9,
		KeyCursorUp			= 0xEA,
		KeyCursorDown		= 0xEB,
		KeyCursorLeft		= 0xEC,
		KeyCursorRight		= 0xED,
		KeyTH				= 0xEE,
		KeyDel				= 0xEF,
		KeySign				= 0xF0,
		KeyMF1				= 0xF1,
		KeyMF2				= 0xF2,
		KeyInlineForm		= 0xF3,
		#endregion
	}
}
