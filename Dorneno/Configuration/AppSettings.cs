using System.Collections.Specialized;
using System.Configuration;

namespace Dorneno.Configuration
{
	/// <summary>
	/// The appSettings of the program's config file as a name-value bag whose names ignore case.
	/// Read from the file itself, as DornenoApp.Config does (under Mono, System.Web replaces
	/// ConfigurationManager.AppSettings).
	/// </summary>
	public static class AppSettings
	{
		public static NameValueCollection Read()
		{
			NameValueCollection nvSettings = new NameValueCollection();
			foreach (KeyValueConfigurationElement setting in ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings)
				nvSettings[setting.Key] = setting.Value;
			return nvSettings;
		}
	}
}
