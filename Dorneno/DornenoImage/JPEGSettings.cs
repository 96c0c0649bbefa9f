using Dorneno.Configuration;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Whether colour pages are stored JPEG compressed (setting UseJPEGCompression, off by
	/// default: colour pages are stored lossless).
	/// </summary>
	public class JPEGSettings
	{
		private static JPEGSettings m_Settings;

		public bool UseJPEGCompression { get; set; }

		/// <summary>The settings of this program, read once from its config file.</summary>
		public static JPEGSettings GetSettings()
		{
			if (m_Settings == null)
				m_Settings = new JPEGSettings { UseJPEGCompression = AppSettings.Read()["UseJPEGCompression"] == "1" };
			return m_Settings;
		}
	}
}
