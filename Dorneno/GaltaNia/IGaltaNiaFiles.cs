using System.Data;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>The members of an item that the blob (file) items call on other items.</summary>
	public partial interface IGaltaNia
	{
		string CheckedOutBy { get; }

		App.CheckInOutStatus MayCheckInOutItem();
		GaltaNia.ItemVisibleState GetItemVisible();
		bool SetItemVisible(bool bVisible);
		void UpdateItemFromContentControl(XmlDocument xdItemData);
	}

	/// <summary>The members of a blob that other blobs call (OGaltaNiaBlob).</summary>
	public partial interface IGaltaNiaBlob
	{
		bool IsSymbolicBlob { get; }
		IGaltaNiaBlob TargetBlob { get; }
		SeparateSignedBlob SignedBlobStoredSeparately { get; }

		DataSet GetFileVersionDataSet(out DataRelation drVersionToRepresentations);
		string[] StoreScan(string sTIF, string sParentItemType);
	}

	/// <summary>The members of a template that a blob made from it calls (GaltaNiaTemplate).</summary>
	public partial interface IGaltaNiaTemplate
	{
		bool IsExternalTemplate();
		IDornenoFileGenerator CreateExternalFileGenerator();
	}
}
