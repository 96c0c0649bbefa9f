using System;
using System.Globalization;
using System.Xml;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The licence of the database: the memo of the global variable LICENSE, in the form
	/// &lt;License expires="yyyy-MM-dd"&gt;&lt;Option name="Protos"/&gt;...&lt;/License&gt;. An option is
	/// enabled only when the licence names it and has not expired; without a licence no option is.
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

		private readonly App m_App;
		private XmlDocument m_xmlLicense;

		public ConfigLicense(App app)
		{
			m_App = app;
		}

		public bool LicenseOptionIsEnabled(LicenseOption option)
		{
			XmlElement xeLicense = LicenseData.DocumentElement;
			if (xeLicense == null)
				return false;
			string sExpires = xeLicense.GetAttribute("expires");
			DateTime dtExpires;
			if (sExpires.Length > 0 && (!DateTime.TryParseExact(sExpires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtExpires) || dtExpires < DateTime.Today))
				return false;
			// Protos and UseProtos are one option: its name is fixed here, not left to ToString().
			string sName = option == LicenseOption.Protos ? "Protos" : option.ToString();
			foreach (XmlElement xeOption in xeLicense.GetElementsByTagName("Option"))
			{
				if (string.Compare(xeOption.GetAttribute("name"), sName, true) == 0)
					return true;
			}
			return false;
		}

		/// <summary>The licence as read at the first question; empty when there is none or it is no XML.</summary>
		private XmlDocument LicenseData
		{
			get
			{
				if (m_xmlLicense == null)
				{
					XmlDocument xmlLicense = new XmlDocument();
					try
					{
						string sLicense = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT SESSION_MEMO FROM GLOBAL_VAR WHERE SESSION_VARIABLE = {0}", "LICENSE"));
						if (sLicense.Length > 0)
							xmlLicense.LoadXml(sLicense);
					}
					catch (XmlException ex)
					{
						System.Diagnostics.Trace.WriteLine(ex);
						xmlLicense = new XmlDocument();
					}
					m_xmlLicense = xmlLicense;
				}
				return m_xmlLicense;
			}
		}
	}
}
