using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// A scan page item (type SCAN), a child of the blob it is a page of. On disk the page is a
	/// TIFF image in the blob's scan container (.DSC, under Config.ScanRoot): SUBJECT2 names the
	/// container, NUM1 is the start of the page in it, NUM2 its size.
	/// </summary>
	public class OGaltaNiaScan : OGaltaNia, IGaltaNiaScan
	{
		public OGaltaNiaScan(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaScan() { }

		/// <summary>The page in the database file storage (of the scan of the parent blob).</summary>
		public IDbFileStorageScanPage DatabaseScanPage
		{
			get
			{
				OGaltaNiaBlob blob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(ParentItem, Application, "BLOB") as OGaltaNiaBlob;
				return (blob == null || blob.DatabaseScan == null) ? null : blob.DatabaseScan.GetScanPageByItemKey(ItemKey);
			}
		}

		/// <summary>Writes the page image (TIFF) to sTargetFile; false when it can't be read.</summary>
		public bool ExtractTiff(string sTargetFile)
		{
			string sDscFile = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]);
			if (sDscFile.Length == 0)
				return false;
			sDscFile = DornenoGlobal.AssemblePath(Application.Config.ScanRoot, sDscFile);
			return File.Exists(sDscFile) && DornenoFso.ExtractTiff(sDscFile, DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]), sTargetFile);
		}
	}
}
