using System;
using System.Data;
using System.Text;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.DornenoDoc.Ztc.CaseTypeRelation;
using Dorneno.KCS.Client;


namespace Dorneno.GaltaNias
{
	/// <summary>
	/// GaltaNia vertegenwoordigt een voorgrond document record incl. alle gegevens in child records	///	 
	/// </summary>
	public partial class OGaltaNia : IGaltaNia
	{
		public enum AuditType : int
		{
			Add = 0,
			Delete = 1,
			Modify = 2
		}

		#region Private variables and methods
		/// <summary>
		/// Class for sorting related documents by booksequence on book name (used in GetRelatedDocuments)
		/// </summary>
		private class DornenoSortByBooknameSequence : IComparer
		{
			/// <summary>
			/// Orders by book name, then by sequence. Any exception, such as from a cast, makes the
			/// pair compare as equal.
			/// </summary>
			int IComparer.Compare(object x, object y) // implements iComparer
			{
				Dorneno.GaltaNia.GaltaNia.RelatedDocument oX, oY;

				oX = (Dorneno.GaltaNia.GaltaNia.RelatedDocument)x;
				oY = (Dorneno.GaltaNia.GaltaNia.RelatedDocument)y;

				int iResult = 0;
				try
				{
					iResult = string.Compare(oX.BookName, oY.BookName);
					if (iResult == 0)
						iResult = string.Compare(oX.Sequence, oY.Sequence);
				}
				catch { }
				return iResult;
			}
		}
		#endregion

		#region Public variables and methods
		private enum ContactTypeToCopy
		{
			None = 0,
			CopyDirectContacts = 1,
			CopyIndirectContacts = 2,
			CopyAllContacts = 3
		}

		/// <summary>
		/// Haalt een table string uit de item xml
		/// Als de string niet gevonden wordt, wordt de appstring opgehaald
		/// </summary>
		/// <param name="sStringID"></param>
		public string LoadString(string sStringID, string sLanguage) {
			try
			{

				sLanguage = sLanguage.ToUpper();
				// Get the string list for this item
				string xml = StringList;
				if (xml != null && xml.Length > 0)
				{
					try
					{
						XmlDocument xXml = new XmlDocument();
						xXml.LoadXml(xml);
						// sStringID and sLanguage are placed straight into the XPath. An ID
						// containing a quote makes the expression invalid, and that surfaces as an
						// exception caught below.
						XmlNode xXmlNode = xXml.DocumentElement.SelectSingleNode("string[@ID='" + sStringID + "']/@" + sLanguage);
						// An attribute missing for the requested language falls back to EN, and
						// the gap is traced. The trace line is written only when the EN text
						// exists.
						if (xXmlNode == null && String.Compare(sLanguage,"EN",true) != 0) { // fall back to EN
							xXmlNode = xXml.DocumentElement.SelectSingleNode("string[@ID='" + sStringID + "']/@EN");
							if (xXmlNode != null) {
								System.Diagnostics.Trace.WriteLine(ItemKey + ".LoadString(" + sStringID + "," + sLanguage + ") - missing translation");
							}
						}
						if (xXmlNode != null)
							return(xXmlNode.Value);	// found string
					}
					catch (XmlException ex)
					{
						System.Diagnostics.Trace.Write(ex);
					}
				}

				// still here, so fall back to the normal app strings
				return(Application.LoadString(sStringID));
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}
			return(String.Empty);
		}

		public string StringList {
			get { 
				// Check cache first
				string sKey = STRINGLISTCACHEPREFIX + ItemKey;
				string sStringList = (string)Application.Cache.InMemoryCache[sKey];
				// An empty string is cached as well as a real list. A miss is therefore looked up
				// once, and later reads return the cached empty value until the setter clears the
				// key.
				if (sStringList == null) {
					sStringList = Application.Item.GetMemoDataFromXml(ItemKey, Item.MemoNode.StringList, Timestamp);
					if (sStringList.Length == 0) {
						IGaltaNiaContainer oCont = null;
						// Non-container items inherit the string list of their parent container. A
						// hierarchical container inherits from its root book instead.
						if (String.Compare(ItemType, "CONTAINER",true) != 0) {
							// Get container
							string sContKey = Application.Item.GetParentContFromKey(ItemKey,ItemType);
							if (sContKey.Length > 0) {
								oCont = (IGaltaNiaContainer)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sContKey,Application,"CONTAINER");
							}
						}
						else if (this is IGaltaNiaContainer && ((IGaltaNiaContainer)this).CheckBookProperty(DornenoApp.App.BookProperty.Hierarchical)) {
							oCont = (IGaltaNiaContainer)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(((IGaltaNiaContainer)this).HierarchicalRootBookKey,Application,"CONTAINER");
						}
						// Get stringlist from container
						if (oCont != null && String.Compare(oCont.ItemKey,ItemKey) != 0) {
							sStringList = oCont.StringList;
						}
					}
					Application.Cache.InMemoryCache[sKey] = sStringList;
				}
				return(sStringList);
			}
			set {
				Application.Item.SetMemoDataInXml(ItemKey, Item.MemoNode.StringList, value);
				string sKey = STRINGLISTCACHEPREFIX + ItemKey;
				// Removing the cached entry makes the next read fetch the stored list again
				// instead of returning the old text.
				if (Application.Cache.InMemoryCache.Contains(sKey)) {
					Application.Cache.InMemoryCache.Remove(sKey);
				}
			}
		}

		/// <summary>
		/// Checks if there are documents or versions in the dossier that are checked out
		/// This method returns an empty string when there are no restrictions or a string containing a restriction
		/// in language that is defined in the <user> element in the userstate.
		/// </summary>
		/// <returns></returns>
		public virtual string GetCheckOutAlert() {
			string sRestrictions = GetCheckOutAlert(true);
			return (sRestrictions);
		}

		public string GetCheckOutAlert(bool bOnlyList) {
			string sRestrictions = string.Empty;
			string sCoupledUserName;
			try
			{
			
				string [] sBlobKeys = GetRelItemKeys("BLOB", GetRelTypeInfo(ItemKey, "BLOB").RelTypeKey, true);
				if (sBlobKeys.Length > 0)
				{
					IGaltaNiaBlob oBlob = null;
					StringBuilder sString = new StringBuilder();
					foreach(string sBlobKey in sBlobKeys)
					{
						if (sBlobKey.Length > 0)
						{
							oBlob = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sBlobKey, Application, "BLOB") as IGaltaNiaBlob;
							// The user name comparison ignores case, so the current user's own
							// checkouts never appear in the list.
							sCoupledUserName = oBlob.LockedBy;
							if (sCoupledUserName.Length > 0 &&
								string.Compare(sCoupledUserName, Application.User.UserName, true) != 0)
							{
								// Each blob locked by a different user appends one formatted line.
								// Replace runs over the whole builder, so a %1 or %2 left in
								// earlier text would also be replaced.
								sString.Append(Application.LoadString("FILE_CHECKOUT_LIST", Application.User.Language));
								sString.Replace("%1", Path.GetFileName(oBlob.GetFileName()));								
								sString.Replace("%2", Application.Item.GetFullNameFromUserName(sCoupledUserName));
								sString.Append(Environment.NewLine);
							}
						}
					}
					// With bOnlyList false a heading string is placed in front of the list. When
					// nothing is locked the result is empty in both modes.
					if (sString.Length > 0 && !bOnlyList)
						sRestrictions = Application.LoadString("RESTRICT_FILE_CHECKOUT", Application.User.Language) + Environment.NewLine + sString.ToString();
					else
						sRestrictions = sString.ToString();
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
			return(sRestrictions);
		}

		public bool CalculatePlannedLegalEndDate(bool bExtendCase)
		{
			bool bResult = false;
			try
			{
				// A missing DOCUMENT_DATE comes back as DateTime.MinValue, so the calculation then
				// starts from the current time.
				DateTime dtWorkflowStart = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DOCUMENT_DATE"]);
				if (dtWorkflowStart == DateTime.MinValue)
					dtWorkflowStart = DateTime.Now;
  
				// Without container metadata no term is added at all, and the date becomes the
				// start date plus postponements only.
				if (this.Container != null && this.Container.MetaDataBook != null && this.Container.MetaDataBook.ItemDataRow != null) {
					int iLegalTermWeeks = DornenoGlobal.ConvertNullToInt32(this.Container.MetaDataItem.ItemDataRow["NUM1"]);
					dtWorkflowStart = dtWorkflowStart.AddDays(iLegalTermWeeks);

					// The extension from NUM3 is applied when the row's BOL8 flag is set or when
					// the caller asks for it. Either one is enough.
					if (DornenoGlobal.ConvertNullToBool(this.ItemDataRow["BOL8"]) || bExtendCase)
					{
						int iLegalTermExtendedWeeks = DornenoGlobal.ConvertNullToInt32(this.Container.MetaDataItem.ItemDataRow["NUM3"]);
						dtWorkflowStart = dtWorkflowStart.AddDays(iLegalTermExtendedWeeks);
					}
				}
				// Completed postponements are added before the active one, so the stored date
				// covers every finished postponement plus the term of the postponement still
				// running. Rows flagged DONOTUPDATEDUEDATE with anything other than null or '0'
				// are left out of the sum.
				dtWorkflowStart = dtWorkflowStart.AddDays(GetSumOfCompletedPostponements(ItemKey));
            
				//Postponement
				dtWorkflowStart = dtWorkflowStart.AddDays(Application.WorkFlow.GetActivePostponementTerm(ItemKey));

				// DATE2 holds the planned legal end date; it is written into the row only, and
				// persisting it is up to the caller. On any exception the row keeps its old value
				// and the method returns false.
				ItemDataRow["DATE2"] = dtWorkflowStart;

				bResult = true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
			return bResult;
		}

		public bool CalculatePlannedServiceEndDate(bool bExtendCase)
		{
			bool bResult = false;
			try
			{
				DateTime dtWorkflowStart = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["DOCUMENT_DATE"]);
				if (dtWorkflowStart == DateTime.MinValue)
					dtWorkflowStart = DateTime.Now;
  
				if (this.Container != null && this.Container.MetaDataBook != null && this.Container.MetaDataBook.ItemDataRow != null) {
					int iServiceTermWeeks = DornenoGlobal.ConvertNullToInt32(this.Container.MetaDataItem.ItemDataRow["NUM2"]);
					dtWorkflowStart = dtWorkflowStart.AddDays(iServiceTermWeeks);

					if (bExtendCase)
					{
						int iLegalTermExtendedWeeks = DornenoGlobal.ConvertNullToInt32(this.Container.MetaDataItem.ItemDataRow["NUM3"]);
						dtWorkflowStart = dtWorkflowStart.AddDays(iLegalTermExtendedWeeks);
					}
				}
				// The same two postponement terms are added here as in the legal end date, so both
				// deadlines move by the same number of days.
				dtWorkflowStart = dtWorkflowStart.AddDays(GetSumOfCompletedPostponements(ItemKey));

				//Postponement
				dtWorkflowStart = dtWorkflowStart.AddDays(Application.WorkFlow.GetActivePostponementTerm(ItemKey));

				// DATE1 holds the planned service end date. Unlike the legal date, the NUM3
				// extension is applied only when bExtendCase is passed, never from the BOL8 flag
				// on the row.
				ItemDataRow["DATE1"] = dtWorkflowStart;

				bResult = true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
			return bResult;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Determine if multiple relations are found, when so decide which relation should be linked
		/// </summary>
		/// <param name="sSelectedRole"></param>
		/// <param name="sItemRelType"></param>
		/// <returns></returns>
		private string GetUpdatedCaseRelationKey(string sSelectedRole, string sItemRelType)
		{
			// If more than 1 CTR's are found lets see which relation we should use
			string sParts = "|ALL|UNKNOWN|";
			// Only folder-to-folder relations are resolved. For them the role has the form
			// "key|CaseTypeRelationType"; roles found in "|ALL|UNKNOWN|" are returned unchanged.
			if (String.Compare(sItemRelType, "FOLDERFOLD", true) == 0 && sParts.IndexOf(sSelectedRole) == -1)
			{
				string[] sCTRSolutionParts = sSelectedRole.Split(new char[] { '|' });
				if ((sSelectedRole.Length > 0) && (sCTRSolutionParts.Length > 1))
				{
					// Enum.Parse throws on an unknown type name, and that exception is not caught
					// in this method.
					DornenoDoc.Ztc.CaseTypeRelation.CaseTypeRelationType eResultCTRType = (DornenoDoc.Ztc.CaseTypeRelation.CaseTypeRelationType)Enum.Parse(typeof(DornenoDoc.Ztc.CaseTypeRelation.CaseTypeRelationType), sCTRSolutionParts[1], true);
					if ((sSelectedRole.Length > 0) && (eResultCTRType == DornenoDoc.Ztc.CaseTypeRelation.CaseTypeRelationType.RelatedToPersonalItem))
					{
						// A relation to a personal item is replaced by the first STDCRELATIONS
						// item with NUM1 = '3'. Every other type keeps the key part before the
						// '|'.
						string sSQL = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY='STDCRELATIONS' AND ITEM_DELETED IS NULL AND NUM1 ='3'";
						sSelectedRole = Application.DataConn.SqlFirstString(sSQL);
					}
					else
						sSelectedRole = sCTRSolutionParts[0];
				}
			}
			return (sSelectedRole);
		}

		/// <summary>
		/// Retrieves all related document keys corresponding with a folder.
		/// (OnlyFolderDocument)
		/// </summary>
		/// <returns></returns>
		private string[] GetItemRelKeys(string sRelItemType, string sRelType, bool bIsParent)
		{
			DornenoApp.Db.Index eHint;
			string sSql = "SELECT R.ITEMREL_KEY FROM ITEMREL R WHERE";

			if (bIsParent)
			{
				sSql += " R.PARENT_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey);
				sSql += " AND R.CHILD_TYPE = " + this.Application.DataConn.SqlEncode(sRelItemType);
				eHint = Index.ItemRelParentKeyChildType;
			}
			else
			{
				sSql += " R.CHILD_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey);
				sSql += " AND R.PARENT_TYPE = " + this.Application.DataConn.SqlEncode(sRelItemType);
				eHint = Index.ItemRelChildKeyParentType;
			}
			// Deleted relations are excluded. The index hint must match the key and type columns
			// chosen above, parent or child.
			sSql += "  AND R.RELTYPE_KEY = " + this.Application.DataConn.SqlEncode(sRelType);
			
			sSql += " AND R.ITEMREL_DELETED IS NULL";		// exclude movements in other relation status

			DataSet dsResult = new DataSet();
			this.Application.DataConn.SqlQuery(dsResult, "ITEMREL", new SqlCommandParam { Sql = sSql, IndexHint = eHint, TableAlias = "R" });

			List<string> sResult = new List<string>();
			if ((dsResult.Tables.Count > 0) && (dsResult.Tables[0].Rows.Count > 0))
			{
				sResult = new List<string>(dsResult.Tables[0].Rows.Count);
				foreach (DataRow drRow in dsResult.Tables[0].Rows)
				{
					sResult.Add(DornenoGlobal.ConvertNullAndTrim(drRow["ITEMREL_KEY"]));
				}
			}

			return sResult.ToArray();
		}

		private IKcsService KcsService
		{
			get
			{
				// An empty URL disables the service and drops the existing client. A changed URL
				// replaces the client on the next access.
				if (String.IsNullOrEmpty(m_App.Config.KCSContactHistoryUrl))
				{
					kcsService = null;
				}
				else if (kcsService == null ||
					kcsService.Url != m_App.Config.KCSContactHistoryUrl)
				{
					kcsService = new KcsService(m_App.Config.KCSContactHistoryUrl);
				}
				return kcsService;
			}
		}

		private String KcsSystemKey
		{
			get
			{
				// Try to read systemkey from cache.
				String sCacheKey = String.Format("KCSSYSTEMKEY_{0}", m_App.Config.KCSSystemCode);
				String sKcsSystemKey = Application.Cache.InMemoryCache[sCacheKey] as String;

				// If not found, read systemkey from database.
				if (String.IsNullOrEmpty(sKcsSystemKey))
				{
					DataRow drKcsSystem = Application.Item.GetSystemDataRowByCode(m_App.Config.KCSSystemCode);
					if (drKcsSystem != null)
					{
						sKcsSystemKey = DornenoGlobal.ConvertNullAndTrim(drKcsSystem["SYSTEM_KEY"]);
						Application.Cache.InMemoryCache[sCacheKey] = sKcsSystemKey;
					}
				}

				return sKcsSystemKey;
			}
		}

		private List<KcsNote> GetCachedKcsItemNotes()
		{
			List<KcsNote> kcsNotes = null;
			try
			{
				string cacheId = String.Format("KCSNOTES_{0}", this.ItemKey);
				kcsNotes = Application.Cache.ExpiringCache.Get(cacheId) as List<KcsNote>;
				if (kcsNotes == null)
				{
					kcsNotes = GetKcsItemNotes();
					if (kcsNotes != null)
					{
						// Notes are kept for one minute of sliding expiration. A null result is
						// not cached, so a failed lookup is retried on the next call.
						Application.Cache.ExpiringCache.Insert(cacheId,
							kcsNotes, null,
							System.Web.Caching.Cache.NoAbsoluteExpiration,
							new TimeSpan(0, 1, 0));
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}

			return kcsNotes;
		}

		private List<KcsNote> GetKcsItemNotes()
		{
			List<KcsNote> kcsNotes = null;
			try
			{
				if (KcsService != null &&
					"FOLDER|DOCUMENT|ADDRESS".Contains(this.ItemType.ToUpper()))
				{
					// Determine current case type (first part of first case type solution).
					String sCaseType = null;
					// Given "CT1|X", the case type is "CT1". An empty first part leaves it null,
					// and then all entity definitions for the item type are used.
					String[] sCaseTypeSolutions = m_App.Config.GetGlobalVar(String.Format("ENTITYDETAILS_{0}", this.ParentItem)).Split(new char[] { '|' });
					if ((sCaseTypeSolutions.Length > 0) &&
						(!String.IsNullOrEmpty(sCaseTypeSolutions[0])))
					{
						sCaseType = sCaseTypeSolutions[0];
					}

					// The cache key includes the item type, the parent and the case type, because
					// each of them changes which definitions are returned.
					String sCacheKey = String.Format(
						"KCSENTITYDEFINITIONS_{0}_{1}_{2}",
						ItemType,
						ParentItem,
						sCaseType);
					DataRow[] drEntityDefinitions = Application.Cache.ExpiringCache.Get(sCacheKey) as DataRow[];
					if (drEntityDefinitions == null)
					{
						drEntityDefinitions = GetEntityDefinitionRows(KcsSystemKey, sCaseType);
						if (drEntityDefinitions != null)
						{
							Application.Cache.ExpiringCache.Insert(sCacheKey,
								drEntityDefinitions, null,
								System.Web.Caching.Cache.NoAbsoluteExpiration,
								new TimeSpan(0, 10, 0));
						}
					}
					

					if (drEntityDefinitions != null)
					{
						foreach (DataRow drEntityDefinition in drEntityDefinitions)
						{
							// Examine definitions one-by-one until notes are found.
							String sKcsMark = DornenoGlobal.ConvertNullAndTrim(drEntityDefinition["MARK"]);
							// UNIQUE_FIELD names the column of this item whose value identifies
							// the entity. The column must exist in ItemDataRow, otherwise the
							// exception is caught and no notes are returned.
							String sItemValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[DornenoGlobal.ConvertNullAndTrim(drEntityDefinition["UNIQUE_FIELD"])]);
							String sKcsEntityType = DornenoGlobal.ConvertNullAndTrim(drEntityDefinition["ENTITYTYPE_KEY"]);

							if ((!String.IsNullOrEmpty(sItemValue)) &&
								(!String.IsNullOrEmpty(sKcsEntityType)))
							{
								// The first definition that yields a non-null result wins. An
								// empty list still counts as found and stops the loop.
								kcsNotes = KcsService.GetContactHistory(sItemValue, sKcsMark, sKcsEntityType);
								if (kcsNotes != null)
								{
									// Stop after notes are found.
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.Write(ex);
			}
			return kcsNotes;
		}

		private DataRow[] GetEntityDefinitionRows(String sSystemKey, String sEntityType)
		{
			DataRow[] drEntityDefinitionRows = null;
			if (String.IsNullOrEmpty(sEntityType))
			{
				// Get entity definition rows.
				drEntityDefinitionRows = Application.Item.GetEntityDefinitionRows(this, sSystemKey);
				if (drEntityDefinitionRows != null)
				{
					// Translate the item type to KCS entity type.
					List<DataRow> drRelevantEntityDefinitions = new List<DataRow>();
					foreach (DataRow drEntityDefinition in drEntityDefinitionRows)
					{
						// Determine if entity type is relevant.
						if (drEntityDefinition != null)
						{
							String sKcsEntityType = DornenoGlobal.ConvertNullAndTrim(drEntityDefinition["ENTITYTYPE_KEY"]).ToUpper();
							// For folders, CASEDOCUMENT definitions are dropped. For documents
							// only CASEDOCUMENT and DOCUMENT are kept. All other item types keep
							// every definition.
							if (ItemType.ToUpper() == "FOLDER")
							{
								// For foldes do not return DORNENO documents as they are not relevant.
								if (sKcsEntityType != "CASEDOCUMENT")
								{
									drRelevantEntityDefinitions.Add(drEntityDefinition);
								}
							}
							else if (ItemType.ToUpper() == "DOCUMENT")
							{
								// For documents return DORNENO documents or folders.
								if (sKcsEntityType == "CASEDOCUMENT" ||
									sKcsEntityType == "DOCUMENT")
								{
									drRelevantEntityDefinitions.Add(drEntityDefinition);
								}
							}
							else
							{
								// Else return everything.
								drRelevantEntityDefinitions.Add(drEntityDefinition);
							}
						}
					}

					drEntityDefinitionRows = drRelevantEntityDefinitions.ToArray();
				}
			}
			else
			{
				// Retrieve specific entity definition for a given entity type.
				DataRow drEntityDefinitionRow = Application.Item.GetEntityDefinitionRow(this, sSystemKey, sEntityType);
				if (drEntityDefinitionRow != null)
				{
					drEntityDefinitionRows = new DataRow[] { drEntityDefinitionRow };
				}
			}
			return drEntityDefinitionRows;
		}

		private int GetSumOfCompletedPostponements(string sMainItemKey)
		{
			int iNumberOfDays = 0;

			try
			{
				if (sMainItemKey.Length > 0)
				{
					//Sum all active postponement item keys which have no document as relPartner.
					iNumberOfDays = Application.DataConn.SqlFirstNum("SELECT SUM(POSTPONED_DAYS) FROM POSTPONEMENT WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(sMainItemKey) + " AND (DONOTUPDATEDUEDATE IS NULL OR DONOTUPDATEDUEDATE='0')");
				}

			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}

			return iNumberOfDays;
		}

		#endregion

		#region IGaltaNia Members

		public virtual string OrganizationalUnitId
		{
			get { return string.Empty; }
		}

		public bool IndexChildRecords
		{
			get { return this.m_bIndexChildRecords; }
			set { this.m_bIndexChildRecords = value; }
		}

		public void SetProgressCallback(Func<int, int, bool> callback)
		{
			this.m_dProgressCallback = callback;
		}

		protected void WriteProgressToCallback(int iCurrent, int iTotal)
		{
			if (m_dProgressCallback != null)
				m_dProgressCallback(iCurrent, iTotal);
		}

		/// <summary>
		/// 
		///  Check in the dossier for documents linked with another (or the same) dossier, which is a decisionmaking case.
		///  In this check it's not relevant what role the dossier-link has with the document, it can be a management resolution,
		///  or any other type of link role. 
		///  When any link is found with any decisionmakingdossier (that is not in use in the workflow), it will return true.
		/// </summary>
		/// <returns></returns>
		public bool ActiveDecisionMakingDocumentLinked
		{
			get
			{
				bool activeDecisionMakingCaseLinked = false;
				try
				{
					if (Application.Config.DecisionMakingEnabled)
					{
						//Start or re-use cache to prevent multiple initialisations per user request (Server-side)
						//Can be copied in other places to prevent futher loading during user session
						string cacheTag = "ActiveDecisionMakingDocumentLinked" + this.ItemKey + this.Timestamp;
						if (Application.Cache.ExpiringCache[cacheTag] != null)
						{
							return DornenoGlobal.ConvertNullToBool(Application.Cache.ExpiringCache[cacheTag]);
						}

						//Check if link to another decision makin dossier can be found (only relevant for dossiers or cases)
						if (string.Compare(this.ItemType, "FOLDER", true) == 0)
						{
							
							string[] relKeys = GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
							if (relKeys != null && relKeys.Length != 0)
							{
								foreach (string relKey in relKeys)
								{
									IGaltaNiaDocument doc = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(relKey, this.m_App, "DOCUMENT") as IGaltaNiaDocument;                                    
									// Only an unprocessed document in a hierarchical
									// decision-making book counts. The first match is enough.
									if (doc != null && doc.Container.IsHierarchicalBook && doc.Container.DecisionMakingDocumentBook && !doc.IsProcessed)
                                        {
										 	activeDecisionMakingCaseLinked = true;
											break;
									    
									    }
									
								}
							}
							
							// Only folders store a result. For other item types the answer is
							// always false and is never cached.
							Application.Cache.ExpiringCache.Insert(cacheTag, activeDecisionMakingCaseLinked);
						}
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.Write(ex);
				}
				return activeDecisionMakingCaseLinked;
			}
		}

		#endregion

	}		// class GaltaNia
} // namespace
