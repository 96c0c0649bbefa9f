namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Stand-in of the licence of the database. Verifying a licence is not part of this code, so
	/// no licence option is ever enabled: the code paths behind an option stay closed.
	/// </summary>
	public class ConfigLicense
	{
		/// <summary>Options a licence can enable. Names that mean the same option have the same value.</summary>
		public enum LicenseOption
		{
			Protos,
			SigningService,
			UseProtos = Protos
		}

		public ConfigLicense(App app)
		{
		}

		/// <summary>Always false: no licence can be verified here.</summary>
		public bool LicenseOptionIsEnabled(LicenseOption option)
		{
			return false;
		}
	}
}
