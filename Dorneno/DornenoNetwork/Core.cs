namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// Settings shared by the network classes.
	/// </summary>
	public static class Core
	{
		/// <summary>Traces how much of a message the SMTP client has sent.</summary>
		public static bool DebugSocket { get; set; }
	}
}
