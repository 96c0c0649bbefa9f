using System.Collections.Specialized;
using System.Text.RegularExpressions;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// The settings of a barcode watcher, a name-value bag as FaxConfig: the folders (INPUT,
	/// OUTPUT, WORK: the documents are written to WORK and go to OUTPUT when their batch is
	/// complete), SUBDIRS, and how barcodes are read (QRCODES, DESPECKLE, PDFREADING) and which
	/// count (BARCODEPATTERN, a regular expression the whole code must match; IGNORENONITEMBARCODES:
	/// only barcodes of items). Flags are "1" or "0".
	/// </summary>
	public class BarcodeConfig
	{
		private NameValueCollection m_nvProperties = new NameValueCollection();

		/// <summary>A config from "NAME=value;NAME=value".</summary>
		public static BarcodeConfig Parse(string sSettings)
		{
			return new BarcodeConfig { m_nvProperties = ParseSettings(sSettings) };
		}

		/// <summary>"NAME=value;NAME=value" as a name-value bag.</summary>
		internal static NameValueCollection ParseSettings(string sSettings)
		{
			NameValueCollection nvSettings = new NameValueCollection();
			foreach (string sSetting in sSettings.Split(';'))
			{
				int i = sSetting.IndexOf('=');
				if (i > 0)
					nvSettings[sSetting.Substring(0, i).Trim()] = sSetting.Substring(i + 1).Trim();
			}
			return nvSettings;
		}

		public string InputPath
		{
			get { return GetWatcherVar("INPUT", string.Empty); }
		}

		public string OutputPath
		{
			get { return GetWatcherVar("OUTPUT", string.Empty); }
		}

		/// <summary>The work folder; the output folder when none is set.</summary>
		public string WorkPath
		{
			get { return GetWatcherVar("WORK", OutputPath); }
		}

		public bool IncludeSubDirectories
		{
			get { return GetWatcherVar("SUBDIRS", "0") == "1"; }
		}

		public bool ScanForQrCodes
		{
			get { return GetWatcherVar("QRCODES", "0") == "1"; }
		}

		public bool ImageDespeckle
		{
			get { return GetWatcherVar("DESPECKLE", "0") == "1"; }
		}

		/// <summary>How PDF pages are read for barcodes (PDFREADING: AllImages or FirstImage); null: not set.</summary>
		public BarcodeImaging.PdfReadingType? PdfRenderType
		{
			get
			{
				BarcodeImaging.PdfReadingType type;
				return System.Enum.TryParse(GetWatcherVar("PDFREADING", string.Empty), true, out type) ? type : (BarcodeImaging.PdfReadingType?)null;
			}
		}

		public bool IgnoreNonItemBarcodes
		{
			get { return GetWatcherVar("IGNORENONITEMBARCODES", "0") == "1"; }
		}

		/// <summary>The code matches BARCODEPATTERN; any code does when none is set.</summary>
		public bool IsValidBarcode(string sBarcode)
		{
			string sPattern = GetWatcherVar("BARCODEPATTERN", string.Empty);
			return sPattern.Length == 0 || Regex.IsMatch(sBarcode, "^(?:" + sPattern + ")$");
		}

		private string GetWatcherVar(string sVariable, string sDefault)
		{
			string sValue = m_nvProperties[sVariable];
			return sValue ?? sDefault;
		}
	}
}
