using System.Collections.Generic;
using Dorneno.DornenoDoc.Ztc.CaseTypeRelation;

namespace Dorneno.DornenoDoc.Ztc
{
	/// <summary>
	/// A case type of the case type catalogue (ZTC): its version, the handlers outside the
	/// program that work on its cases, and how it relates to other case types.
	/// </summary>
	public class CaseType
	{
		public string VersionId { get; set; } = string.Empty;

		/// <summary>The organisational unit the case type fixes for its cases; empty when none.</summary>
		public string OrganizationalUnitId { get; set; } = string.Empty;

		/// <summary>The properties of its cases.</summary>
		public CaseTypeProperties CaseTypeProperties { get; } = new CaseTypeProperties();

		/// <summary>The results a case can end with.</summary>
		public CaseTypeResults CaseTypeResults { get; } = new CaseTypeResults();

		/// <summary>The documents of its cases.</summary>
		public CaseTypeDocuments CaseTypeDocuments { get; } = new CaseTypeDocuments();

		public List<string> ExternalHandlers { get; } = new List<string>();

		/// <summary>The relation to other case types, by their version id.</summary>
		public Dictionary<string, CaseTypeRelationType> RelatedCaseTypes { get; } = new Dictionary<string, CaseTypeRelationType>();

		public bool HasExternalHandlers()
		{
			return ExternalHandlers.Count > 0;
		}

		/// <summary>
		/// How the case type sVersionId relates to this one; None when it doesn't. The second
		/// argument (whether a relation given the other way round counts) changes nothing here:
		/// a case type knows only its own relations.
		/// </summary>
		public CaseTypeRelationType GetCaseTypeRelationType(string sVersionId, bool bBothDirections)
		{
			CaseTypeRelationType ctrType;
			if (sVersionId != null && RelatedCaseTypes.TryGetValue(sVersionId, out ctrType))
				return ctrType;
			return CaseTypeRelationType.None;
		}
	}
}
