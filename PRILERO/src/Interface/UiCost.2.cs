namespace PRILERO.Interface;

/// <summary>Timing hooks around interface work; this build records nothing.</summary>
internal static class UiCost
{
	/// <summary>
	/// Returns 0 and Stop does nothing, so callers can time work without any cost here.
	/// </summary>
	internal static long Start() => 0L;
	internal static void Stop(string what, long started) { }
	internal static void Frame() { }
}
