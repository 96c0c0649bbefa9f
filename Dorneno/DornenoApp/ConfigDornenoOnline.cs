namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Whether this program runs as the online (hosted) server, from the ONLINESERVER and
	/// JOINWEBSITE settings.
	/// </summary>
	public static class ConfigDornenoOnline
	{
		public static bool IsDornenoOnlineServer
		{
			get { return Config.Get("ONLINESERVER") == "1"; }
		}

		/// <summary>The program is the hosted (software as a service) form: the online server.</summary>
		public static bool DornenoAppIsSaaS(App app)
		{
			return IsDornenoOnlineServer;
		}

		public static bool IsJoinWebsite(App app)
		{
			return IsDornenoOnlineServer && Config.Get("JOINWEBSITE") == "1";
		}
	}
}
