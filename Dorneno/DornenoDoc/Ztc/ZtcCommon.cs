// Stand-in for the case-type catalogue (ZTC): the catalogue service can't be had here, so the
// case type of a book is read from the XML data of the book's metadata item (BOOKDATA), where
// the catalogue's case type is kept: <xmldata><CaseType VersionId=".." OrganizationalUnitId="..">
// with <Property PropertyId VersionId Name CopyFromMainCase/>, <Result Description RetentionSource/>
// and <Document InitiatesDecisionMakingProcess/> children.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc.Ztc
{
	/// <summary>What the case-type catalogue tells about an item: its case type.</summary>
	public class ZtcInfo
	{
		public CaseType CaseType { get; set; }
	}

	/// <summary>A property of the cases of a case type.</summary>
	public class CaseTypeProperty
	{
		public string PropertyId { get; set; } = string.Empty;
		public string VersionId { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		/// <summary>A sub case takes the value of the main case.</summary>
		public bool CopyFromMainCase { get; set; }
	}

	/// <summary>A result a case can end with, and what its retention period starts from.</summary>
	public class CaseTypeResult
	{
		public string Description { get; set; } = string.Empty;
		/// <summary>A number (1 processed, 2 start or 3 expiry of a decision, 5 another date), or the id of a property.</summary>
		public string RetentionSource { get; set; } = string.Empty;
	}

	public class CaseTypeDocumentData
	{
		public bool InitiatesDecisionMakingProcess { get; set; }
	}

	/// <summary>A document of the cases of a case type.</summary>
	public class CaseTypeDocument
	{
		public CaseTypeDocumentData CaseTypeDocumentData { get; } = new CaseTypeDocumentData();
	}

	public class CaseTypeProperties
	{
		public CaseTypeProperty[] Properties { get; set; }
	}

	public class CaseTypeResults
	{
		public CaseTypeResult[] Results { get; set; } = new CaseTypeResult[0];
	}

	public class CaseTypeDocuments
	{
		public CaseTypeDocument[] CaseTypeDocument { get; set; }
	}

	/// <summary>Look-ups in the case-type catalogue.</summary>
	public static class ZtcCommon
	{
		/// <summary>
		/// The case type of an item: of a case (folder), that of its book; of a book's metadata
		/// item, its own. Null when there is none.
		/// </summary>
		public static ZtcInfo GetZtcCaseTypeInfo(IGaltaNia item)
		{
			try
			{
				IGaltaNia diMetaData = item;
				if (item is IGaltaNiaFolder)
					diMetaData = item.Container == null ? null : item.Container.MetaDataItem;
				if (diMetaData == null || diMetaData.XmlData.Length == 0)
					return null;
				XmlDocument xd = new XmlDocument();
				xd.LoadXml(diMetaData.XmlData);
				XmlElement xeCaseType = xd.SelectSingleNode("/xmldata/CaseType") as XmlElement;
				return xeCaseType == null ? null : new ZtcInfo { CaseType = ReadCaseType(xeCaseType) };
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return null;
		}

		private static CaseType ReadCaseType(XmlElement xeCaseType)
		{
			CaseType ct = new CaseType { VersionId = xeCaseType.GetAttribute("VersionId"), OrganizationalUnitId = xeCaseType.GetAttribute("OrganizationalUnitId") };
			List<CaseTypeProperty> lstProperties = new List<CaseTypeProperty>();
			foreach (XmlElement xe in xeCaseType.SelectNodes("Property"))
				lstProperties.Add(new CaseTypeProperty { PropertyId = xe.GetAttribute("PropertyId"), VersionId = xe.GetAttribute("VersionId"), Name = xe.GetAttribute("Name"),
					CopyFromMainCase = DornenoGlobal.ConvertNullToBool(xe.GetAttribute("CopyFromMainCase")) });
			ct.CaseTypeProperties.Properties = lstProperties.ToArray();
			List<CaseTypeResult> lstResults = new List<CaseTypeResult>();
			foreach (XmlElement xe in xeCaseType.SelectNodes("Result"))
				lstResults.Add(new CaseTypeResult { Description = xe.GetAttribute("Description"), RetentionSource = xe.GetAttribute("RetentionSource") });
			ct.CaseTypeResults.Results = lstResults.ToArray();
			List<CaseTypeDocument> lstDocuments = new List<CaseTypeDocument>();
			foreach (XmlElement xe in xeCaseType.SelectNodes("Document"))
			{
				CaseTypeDocument ctd = new CaseTypeDocument();
				ctd.CaseTypeDocumentData.InitiatesDecisionMakingProcess = DornenoGlobal.ConvertNullToBool(xe.GetAttribute("InitiatesDecisionMakingProcess"));
				lstDocuments.Add(ctd);
			}
			ct.CaseTypeDocuments.CaseTypeDocument = lstDocuments.ToArray();
			return ct;
		}
	}
}
