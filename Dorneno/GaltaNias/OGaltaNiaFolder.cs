/*
 * Adds case-folder behaviour on top of the generic item: deleting a case together with its
 * exclusive decisions and folder tabs, and extending Commit with follow-up work. Commit first
 * updates workflow dates and the retention date on the data row, then saves through the base
 * class. After saving, it pushes folder fields into linked documents, cascades the processed state
 * to linked documents and closes matching waiting points. The case type is resolved lazily from
 * the ZTC case-type info and is shared by the retention, workflow and sub-case copy logic. Other
 * members cover form-field setup, check-out alerts and a cached lookup of the root exclusive
 * document book.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Linq;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.KCS;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// Folder item that also acts as a case: most case logic depends on CaseType resolving, and
	/// returns or does nothing when it is null.
	/// </summary>
	public class OGaltaNiaFolder : OGaltaNia, IGaltaNiaFolder
	{
		/// <summary>
		/// Where the retention date (RECEIVED_DATE) comes from, decoded from a case type result in
		/// SetCaseRetentionSource; the numeric values match the numbers that string may hold.
		/// </summary>
		private enum RetentionSource
		{
			NotSet = 0,
			Processed = 1,
			StartDateDecision = 2,
			ExpiryDateDecision = 3,
			Property = 4,
			OtherDate = 5
		}

		private const string RETENTIONSOURCEFIELD = "RECEIVED_DATE";

		private CaseType m_ctCaseType;

		/// <summary>
		/// Pipe-delimited, upper-cased list of field keys that have a formula for this folder's
		/// book, built once by GetFormulaFields and cleared by Reset.
		/// </summary>
		private string m_sFormulaFields = string.Empty;

		public CaseType CaseType
		{
			get
			{
				try
				{
					// Only a found case type is cached; when the info lookup returns null, the
					// lookup runs again on the next read.
					if (m_ctCaseType == null)
					{
						ZtcInfo zTCCaseTypeInfo = ZtcCommon.GetZtcCaseTypeInfo(this);
						if (zTCCaseTypeInfo != null)
						{
							m_ctCaseType = zTCCaseTypeInfo.CaseType;
						}
					}
					return m_ctCaseType;
				}
				catch (Exception exception)
				{
					Trace.Write(exception);
				}
				return null;
			}
		}

		public string CaseResultRemarks
		{
			get;
			set;
		}

		public OGaltaNiaFolder()
		{
		}

		public OGaltaNiaFolder(string sItemKey)
			: this(sItemKey, null)
		{
		}

		public OGaltaNiaFolder(string sItemKey, App app)
			: base(sItemKey, app)
		{
		}

		public override void DeleteItem()
		{
			// Uses the current time, formatted for the database, as the single deletion timestamp
			// shared by the folder and its exclusive decisions.
			string timeStamp = base.Application.DataConn.DateToSql(DateTime.Now, true);
			DeleteItem(timeStamp);
		}

		[Obsolete("DeleteItem with a string parameter is obsolete, use the overload with a DateTime parameter instead")]
		public override void DeleteItem(string sTimeStamp)
		{
			try
			{
				if (Exists)
				{
					string sExclusiveDecisions = string.Empty;
					string[] sDecisionsToDelete = null;
					// Only decisions linked to no other folder are collected, as a comma-separated
					// list of quoted keys.
					sExclusiveDecisions = ExclusiveChildren("CDECISION", "FOLDERCDECISION");
					if (sExclusiveDecisions.Length > 0)
					{
						// One decision object is reused for every key: only ItemKey changes per
						// deletion.
						IGaltaNiaDecision myDecision = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("CDECISION") as IGaltaNiaDecision;
						myDecision.Application = base.Application;
						sDecisionsToDelete = sExclusiveDecisions.Split(',');
						for (int i = 0; i < sDecisionsToDelete.Length; i++)
						{
							if (sDecisionsToDelete[i].Length > 0)
							{
								// Strips the quotes around each key, so a list such as 'K1','K2'
								// yields K1 and K2.
								sDecisionsToDelete[i] = sDecisionsToDelete[i].Replace("'", "");
								myDecision.ItemKey = sDecisionsToDelete[i];
								myDecision.DeleteItem(sTimeStamp);
							}
						}
					}
					// Children go first (decisions, then tabs) and the folder row itself last; the
					// Protos task is queued only after the folder is deleted.
					DeleteFolderTabs();
					base.DeleteItem(sTimeStamp);
					if (base.Application.Config.License.LicenseOptionIsEnabled(ConfigLicense.LicenseOption.Protos))
					{
						InsertProtosTask("DELETEFOLDER", base.ItemKey, "");
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		/// <summary>
		/// Deletes every tab linked under this folder through BTABS with a single reused item;
		/// returns true only when at least one tab key was found and the loop finished without an
		/// exception.
		/// </summary>
		private bool DeleteFolderTabs()
		{
			bool bDeleted = false;
			try
			{
				string[] sTabKeys = GetRelItemKeys("TABS", "BTABS", true);
				if (sTabKeys != null && sTabKeys.Length != 0)
				{
					Dorneno.GaltaNia.GaltaNia myItem = Dorneno.GaltaNia.GaltaNia.GetItemFromType("TABS");
					myItem.Application = base.Application;
					foreach (string sKey in sTabKeys)
					{
						myItem.ItemKey = sKey;
						myItem.DeleteItem();
					}
					bDeleted = true;
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return bDeleted;
		}

		public override void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel, string sItemTypeToLink)
		{
			try
			{
				base.LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, bPrimaryRel, sItemTypeToLink);
				// After the base link, if the user has a folder tab recorded as selected for this
				// folder, the newly linked item is also placed in that tab.
				string sIdentifier = base.Application.User.GetAppStatus(base.ItemKey, 0, "SELECTEDFOLDERTAB");
				GaltaNiaFolderTab myFolderTab = new GaltaNiaFolderTab("", base.Application);
				if (myFolderTab != null && sIdentifier.Length > 0)
				{
					myFolderTab.LinkFolderTab(sIdentifier, sItemKeyToLink, base.ItemKey);
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		public override void Commit()
		{
			string sOldMark = string.Empty;
			bool bProcessed = false;
			try
			{
				// Sequence and processed values are read up front, so the comparisons made after
				// base.Commit use the row's original values.
				string sOldSequence = DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["IT_SEQUENCE", DataRowVersion.Original]);
				string sNewSequence = DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["IT_SEQUENCE"]);
				if (base.Application.Config.HandleLinkedDocuments)
				{
					bool bOldProcessed = DornenoGlobal.ConvertNullToBool(base.ItemDataRow["PROCESSED", DataRowVersion.Original]);
					bool bNewProcessed = DornenoGlobal.ConvertNullToBool(base.ItemDataRow["PROCESSED"]);
					// Only a change from not processed to processed triggers the linked-document
					// cascade; a folder already processed on load does not.
					bProcessed = (bNewProcessed && !bOldProcessed);
				}
				// In a hierarchical book whose case type has a document that starts a decision
				// process, an empty SALUTATION is filled with the code of the single
				// organisational unit, but only when exactly one unit exists.
				if (base.Container.IsHierarchicalBook && base.Container.MetaDataItem != null && DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["SALUTATION"]).Length == 0)
				{
					ZtcInfo ztcInfo = ZtcCommon.GetZtcCaseTypeInfo(base.Container.MetaDataItem);
					if (ztcInfo != null && ztcInfo.CaseType.CaseTypeDocuments.CaseTypeDocument != null && ztcInfo.CaseType.CaseTypeDocuments.CaseTypeDocument.Where((CaseTypeDocument ct) => ct.CaseTypeDocumentData.InitiatesDecisionMakingProcess).Count() > 0)
					{
						DataTable dtOrgUnit = base.Application.Item.GetOrganizationalUnitTable(false);
						if (dtOrgUnit != null && dtOrgUnit.Rows.Count == 1)
						{
							DataRowView OrgUnitRow = base.Application.Item.GetDefaultOrganizationalUnit();
							if (OrgUnitRow != null)
							{
								base.ItemDataRow["SALUTATION"] = DornenoGlobal.ConvertNullAndTrim(OrgUnitRow["OU_CODE"]);
							}
						}
					}
				}
				// The old MARK is captured before saving so UpdateLinkedDocumentMacros can tell
				// which documents still carry the folder's previous mark.
				sOldMark = DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["MARK", DataRowVersion.Original]);
				// A POSTPONE entry in the display context skips the workflow date update.
				if (base.DisplayContext["POSTPONE"] == null)
				{
					UpdateWorkflowDates();
				}
				// Workflow dates and the retention date are written into the row before
				// base.Commit, so they are saved in the same commit.
				SetCaseRetentionSource();
				base.Commit();
				UpdateLinkedDocumentMacros(sOldMark);
				if (bProcessed)
				{
					SetItemAsProcessed();
				}
				HandleWaitingPointOnStatusMatch();
				// A changed sequence (compared case-insensitively) is passed to the lock manager
				// with both old and new values.
				if (string.Compare(sOldSequence, sNewSequence, true) != 0)
				{
					base.Application.Lock.UpdateCharFilterLockValue(ParentItem, ItemType, sOldSequence, sNewSequence, base.Application.User.UserName, ItemKey, DornenoGlobal.ConvertNullToInt64(sOldSequence));
				}
				if (base.Application.Config.License.LicenseOptionIsEnabled(ConfigLicense.LicenseOption.Protos))
				{
					InsertProtosTask("NEWFOLDER", base.ItemKey, "");
					string sNewProcessed = base.ItemDataRow["PROCESSED", DataRowVersion.Current].ToString().TrimEnd().ToUpper();
					// HANDLEFOLDER is queued only when PROCESSED changed to a non-empty value that
					// occurs within the text 1JY, such as 1, J or Y.
					if (base.ItemDataRow["PROCESSED", DataRowVersion.Original].ToString().TrimEnd().ToUpper() != sNewProcessed && sNewProcessed.Length > 0 && "1JY".IndexOf(sNewProcessed) > -1)
					{
						InsertProtosTask("HANDLEFOLDER", base.ItemKey, "");
					}
				}
			}
			catch (Exception exception)
			{
				// As in the base Commit: the caller reads the error in LastError.
				m_sLastError = exception.Message;
				Trace.WriteLine(exception);
			}
		}

		/// <summary>
		/// Sets RECEIVED_DATE from the retention source of the case type result that matches the
		/// folder's result field; returns false when there is no case type, the folder is not
		/// processed, no result matches, or an exception occurs.
		/// </summary>
		public bool SetCaseRetentionSource()
		{
			try
			{
				DateTime oldDate = DornenoGlobal.ConvertNullToDate(base.ItemDataRow["RECEIVED_DATE"]);
				if (CaseType != null && IsProcessed)
				{
					string sField = "DFUNCTION";
					// FunctionDFunction may replace the field name, so the result value is read
					// from whatever field it leaves in sField.
					FunctionDFunction(ref sField);
					string sResultFunctionValue = DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow[sField]);
					string sCaseTypeVersionId = CaseType.VersionId;
					CaseTypeResult retVal = GetCaseTypeResult(sResultFunctionValue);
					if (retVal == null)
					{
						return false;
					}
					RetentionSource retSource = RetentionSource.Processed;
					string sRetSource = retVal.RetentionSource;
					// A source longer than 32 characters is treated as a property id; numeric text
					// is cast straight to the enum, so an empty value stays Processed, 3 becomes
					// ExpiryDateDecision and 0 becomes NotSet.
					if (!string.IsNullOrEmpty(sRetSource) && sRetSource.Length > 32)
					{
						retSource = RetentionSource.Property;
					}
					int iRetSource;
					if (int.TryParse(sRetSource, out iRetSource))
					{
						retSource = (RetentionSource)iRetSource;
					}
					string sPropertyVersionId = string.Empty;
					if (retSource == RetentionSource.Property)
					{
						sPropertyVersionId = GetPropertyVersionId(sRetSource, sPropertyVersionId);
					}
					// NotSet leaves RECEIVED_DATE untouched, but the method still returns true.
					if (retSource != 0)
					{
						SetRetentionSource(retSource, sRetSource, sCaseTypeVersionId, sPropertyVersionId);
					}
				}
				else
				{
					return false;
				}
				return true;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return false;
		}

		/// <summary>
		/// Finds the result whose Description equals the given value, ignoring case; the first
		/// match wins and a miss is traced and returns null.
		/// </summary>
		private CaseTypeResult GetCaseTypeResult(string sResultId)
		{
			CaseTypeResult[] crCaseTypeResults = CaseType.CaseTypeResults.Results;
			CaseTypeResult retVal = null;
			foreach (CaseTypeResult crCaseTypeResult in crCaseTypeResults)
			{
				if (string.Compare(crCaseTypeResult.Description, sResultId, true) == 0)
				{
					retVal = crCaseTypeResult;
					break;
				}
			}
			if (retVal == null)
			{
				Trace.WriteLine(string.Format("No result found for case {0}", ItemKey));
			}
			return retVal;
		}

		/// <summary>
		/// Returns the VersionId of the case type property whose PropertyId matches the source,
		/// ignoring case; otherwise returns the passed-in default unchanged.
		/// </summary>
		private string GetPropertyVersionId(string sRetentionSource, string sPropertyVersionId)
		{
			try
			{
				if (sRetentionSource.Length > 0)
				{
					CaseTypeProperty[] ctpProperties = CaseType.CaseTypeProperties.Properties;
					if (ctpProperties == null)
					{
						return sPropertyVersionId;
					}
					CaseTypeProperty propertyToSet = null;
					foreach (CaseTypeProperty ctProperty in ctpProperties)
					{
						if (string.Compare(ctProperty.PropertyId, sRetentionSource, true) == 0)
						{
							propertyToSet = ctProperty;
							break;
						}
					}
					if (propertyToSet != null)
					{
						sPropertyVersionId = propertyToSet.VersionId;
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return sPropertyVersionId;
		}

		private void SetRetentionSource(RetentionSource rsRetentionSource, string sRetentionSource, string sCaseTypeVersionId, string sPropertyVersionId)
		{
			try
			{
				// DATE5 acts as the opening date and falls back to today when empty; it is the
				// value used for Processed and for an unmapped Property.
				DateTime openingDate = DornenoGlobal.ConvertNullToDate(base.ItemDataRow["DATE5"]);
				if (openingDate == DateTime.MinValue)
				{
					openingDate = DateTime.Today;
				}
				// A number with no matching case (for example 9) changes nothing and only writes
				// the trace line.
				switch (rsRetentionSource)
				{
				case RetentionSource.ExpiryDateDecision:
				{
					// The decision cases keep the old RECEIVED_DATE when no linked decision has
					// the date set.
					if (GetDecisionDate("DATE3", out DateTime expiryDate))
					{
						base.ItemDataRow["RECEIVED_DATE"] = expiryDate;
					}
					break;
				}
				case RetentionSource.StartDateDecision:
				{
					if (GetDecisionDate("DATE2", out DateTime startDate))
					{
						base.ItemDataRow["RECEIVED_DATE"] = startDate;
					}
					break;
				}
				case RetentionSource.OtherDate:
					base.ItemDataRow["RECEIVED_DATE"] = DBNull.Value;
					break;
				case RetentionSource.Processed:
					base.ItemDataRow["RECEIVED_DATE"] = openingDate;
					break;
				case RetentionSource.Property:
				{
					// The property is mapped to one of this folder's own fields, and that field's
					// value is copied as is, DBNull included.
					string sRetSourceField = base.Application.Item.GetD5MappedRetentionSourceField(sCaseTypeVersionId, sRetentionSource, sPropertyVersionId);
					if (!string.IsNullOrEmpty(sRetSourceField))
					{
						base.ItemDataRow["RECEIVED_DATE"] = base.ItemDataRow[sRetSourceField];
					}
					else
					{
						base.ItemDataRow["RECEIVED_DATE"] = openingDate;
					}
					break;
				}
				}
				Trace.WriteLine(string.Format("Case [{0}] RetentionSource ({1}) set to {2}", ItemKey, rsRetentionSource.ToString(), DornenoGlobal.ConvertNullToDate(base.ItemDataRow["RECEIVED_DATE"]).ToString()));
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		/// <summary>
		/// Returns the latest non-empty value of the field across all linked decisions: with
		/// decisions holding day 5, empty and day 9, it returns day 9 and true; with none set,
		/// MinValue and false.
		/// </summary>
		private bool GetDecisionDate(string sField, out DateTime dtValue)
		{
			dtValue = DateTime.MinValue;
			try
			{
				bool boolSetValue = false;
				string[] relItemKeys = GetRelItemKeys("CDECISION", "FOLDERCDECISION", true);
				foreach (string sKey in relItemKeys)
				{
					IGaltaNiaDecision di = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, base.Application, "CDECISION") as IGaltaNiaDecision;
					DateTime decisionDatum = DornenoGlobal.ConvertNullToDate(di.ItemDataRow[sField]);
					if (decisionDatum != DateTime.MinValue && (dtValue == DateTime.MinValue || decisionDatum > dtValue))
					{
						dtValue = decisionDatum;
						boolSetValue = true;
					}
				}
				return boolSetValue;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return false;
		}

		private XmlNode GetCaseTypeXml()
		{
			try
			{
				string sParentBookKey = base.Application.Item.GetParentContFromKey(ItemKey, "FOLDER");
				if (Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sParentBookKey, base.Application, "CONTAINER") is IGaltaNiaContainer container)
				{
					string caseTypeInfoXml = container.MetaDataItem.XmlData;
					if (!string.IsNullOrEmpty(caseTypeInfoXml))
					{
						XmlDocument caseTypeInfoXmlDocument = new XmlDocument();
						caseTypeInfoXmlDocument.LoadXml(caseTypeInfoXml);
						XmlNode caseTypeNode = caseTypeInfoXmlDocument.SelectSingleNode("/xmldata/CaseType");
						if (caseTypeNode != null)
						{
							return caseTypeNode;
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return null;
		}

		private void UpdateWorkflowDates()
		{
			try
			{
				DateTime oldDocumentDate = DornenoGlobal.ConvertNullToDate(base.ItemDataRow["DOCUMENT_DATE", DataRowVersion.Original]);
				DateTime newDocumentDate = DornenoGlobal.ConvertNullToDate(base.ItemDataRow["DOCUMENT_DATE", DataRowVersion.Current]);
				// Reworks workflow dates when the document date day is unchanged or the original
				// document date was set, and only for a case with a case type.
				if ((DateTime.Compare(oldDocumentDate.Date, newDocumentDate.Date) == 0 || DateTime.Compare(oldDocumentDate, DateTime.MinValue) != 0) && CaseType != null)
				{
					string sWorkflowKey = base.Application.WorkFlow.GetWorkflowFromItem(ItemKey);
					if (!string.IsNullOrEmpty(sWorkflowKey) && Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sWorkflowKey, base.Application, "WORKFLOWINSTANCE") is IGaltaNiaWFInstance workFlowInstance)
					{
						// The main workflow instance is moved only when both DATE1 and DATE2 are
						// already set: DATE1 takes the new document date and the due date is
						// recalculated, followed by the planned service and legal end dates.
						if (DornenoGlobal.ConvertNullToDate(workFlowInstance.ItemDataRow["DATE1"]) != DateTime.MinValue && DornenoGlobal.ConvertNullToDate(workFlowInstance.ItemDataRow["DATE2"]) != DateTime.MinValue)
						{
							workFlowInstance.ItemDataRow["DATE1"] = newDocumentDate;
							workFlowInstance.CalculateDueDate();
							bool bExtendedService = DornenoGlobal.ConvertNullToBool(base.ItemDataRow["BOL5"]);
							CalculatePlannedServiceEndDate(bExtendedService);
							CalculatePlannedLegalEndDate(bExtendedService);
						}
						// The difference is old minus new: a document date moved three days later
						// gives -3 days.
						TimeSpan dateDiff = oldDocumentDate.Date.Subtract(newDocumentDate.Date);
						DataTable dtLinkedWorkflowInstances = base.Application.WorkFlow.GetActiveWorkflowLinkInstances(ItemKey);
						if (dtLinkedWorkflowInstances != null && dtLinkedWorkflowInstances.Rows.Count != 0)
						{
							for (int i = 0; i < dtLinkedWorkflowInstances.Rows.Count; i++)
							{
								IGaltaNiaWFLinkInstance wfLink = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(dtLinkedWorkflowInstances.Rows[i][0]), base.Application, "WORKFLOWLINKINSTANCE") as IGaltaNiaWFLinkInstance;
								// Keeps each link from updating the main item's macros while its
								// dates are changed here.
								wfLink.SkipMainItemMacroUpdate = true;
								if (DateTime.Compare(DornenoGlobal.ConvertNullToDate(wfLink.ItemDataRow["DATE3"]), DateTime.MinValue) != 0)
								{
									// Only links with DATE3 set are shifted: the floored delay
									// plus the day difference, so a delay of 5 with a -3 day shift
									// becomes 2.
									int iNewDelay = (int)Math.Floor(DornenoGlobal.ConvertNullToDouble(wfLink.ItemDataRow[base.Application.Config.WorkflowDelayField])) + (int)dateDiff.TotalDays;
									wfLink.ItemDataRow[base.Application.Config.WorkflowDelayField] = iNewDelay;
									wfLink.CalculateDueDate();
								}
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		private void HandleWaitingPointOnStatusMatch()
		{
			try
			{
				string sCurrentStatus = DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["TITLE"]);
				// Runs only for an unprocessed folder with a non-empty TITLE status, outside a
				// computer action path, in a shared-case-type container, and when a workflow
				// exists.
				if (!IsProcessed && sCurrentStatus.Length > 0 && string.IsNullOrEmpty(base.Application.WorkFlow.ComputerActionPath) && base.Container.ZTCSharedCaseType && HasWorkflow())
				{
					// Picks undeleted workflow link instances that point to this folder through
					// URL, have NUM1 = 4 and are not processed (J or Y).
					string sSql = "SELECT ITEM_KEY FROM ITEM WHERE URL = " + base.Application.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY = 'WORKFLOWLINKINSTANCE' AND (NUM1 = 4 AND PROCESSED <> 'Y' AND PROCESSED <> 'J') AND ITEM_DELETED IS NULL";
					sSql = base.Application.DataConn.AddIndexHint(sSql, Index.IDX_ITEMURL);
					DataSet dsResult = new DataSet("ITEM");
					base.Application.DataConn.SqlQuery(sSql, dsResult, "ITEM");
					if (dsResult.Tables != null && dsResult.Tables.Count > 0 && dsResult.Tables[0].Rows.Count > 0)
					{
						foreach (DataRow drItem in dsResult.Tables[0].Rows)
						{
							// Only wait-point links whose wait is completed are marked with a
							// fixed MARK text and committed; other link types are skipped.
							if (Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]), base.Application, "WORKFLOWLINKINSTANCE") is IGaltaNiaWaitPointLinkInstance waitingPoint && waitingPoint.WaitCompleted())
							{
								waitingPoint.ItemDataRow["MARK"] = "Afgehandeld";
								waitingPoint.Commit();
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		/// <summary>
		/// Copies the folder's macro fields into linked FOLDERDOC1 documents that still follow the
		/// folder; needs the FolderLinkDoc setting and a MARK column on the folder row.
		/// </summary>
		private void UpdateLinkedDocumentMacros(string sOldMark)
		{
			if (!base.Application.Config.FolderLinkDoc || base.ItemDataRow == null || !base.ItemDataRow.Table.Columns.Contains("MARK"))
			{
				return;
			}
			bool bUpdateItem = false;
			string[] arrRelItemKeys = GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
			if (arrRelItemKeys == null)
			{
				return;
			}
			foreach (string sDocKey in arrRelItemKeys)
			{
				bool bIsMarkChanged = false;
				try
				{
					bUpdateItem = false;
					IGaltaNiaDocument myDoc = (IGaltaNiaDocument)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sDocKey, base.Application, "DOCUMENT");
					if (myDoc == null)
					{
						continue;
					}
					string sSourceField = myDoc.FormFields.FolderMarkField;
					if (string.IsNullOrEmpty(sSourceField))
					{
						continue;
					}
					DornenoField oField = myDoc.FormFields.FindField(sSourceField);
					if (oField == null && !myDoc.IsExclusiveDocumentItem)
					{
						continue;
					}
					string sCurrentMark = DornenoGlobal.ConvertNullAndTrim(myDoc.ItemDataRow[sSourceField]);
					// True when the document's mark field equals the folder's old mark up to the
					// field's used length, meaning the document still carries the folder's
					// previous mark.
					bIsMarkChanged = (sOldMark.Length > 0 && oField != null && DornenoGlobal.CompareUptoLength(sOldMark, sCurrentMark, oField.UsedLen, false) == 0);
					// Failing that, a document with an empty mark or an exclusive document is
					// still updated when it is linked to exactly one folder.
					if (!bIsMarkChanged && (sCurrentMark.Length == 0 || myDoc.IsExclusiveDocumentItem))
					{
						int documents = base.Application.Item.CountParents(myDoc.ItemKey, "FOLDER", "FOLDERDOC1");
						if (documents == 1)
						{
							bIsMarkChanged = true;
						}
					}
					if (!bIsMarkChanged)
					{
						continue;
					}
					// Gets the paired target and source field lists for copying from a FOLDER into
					// this document.
					new DornenoMacro(base.Application).GetFieldNames(out var sTargetFields, out var sSourceFields, myDoc, "FOLDER", false, false);
					bUpdateItem = CheckItemContainsMathMacro(myDoc);
					// TAB is always removed from the copy list; commas are added around the list
					// so only whole names match.
					if (("," + sTargetFields + ",").IndexOf(",TAB,") >= 0)
					{
						DornenoGlobal.RemoveStringFromPairedList(ref sTargetFields, ref sSourceFields, "TAB", ',');
					}
					if (("," + sTargetFields + ",").IndexOf(",COMPANY,") >= 0)
					{
						bool bHasCompanyChanged = false;
						oField = myDoc.FormFields.FindField("COMPANY");
						if (oField == null)
						{
							bHasCompanyChanged = true;
						}
						else
						{
							bHasCompanyChanged = DornenoGlobal.CompareUptoLength(base.ItemDataRow["COMPANY"], myDoc.ItemDataRow["COMPANY"], oField.UsedLen, false) != 0;
						}
						// COMPANY is not copied when the document's value differs from the
						// folder's (or the document has no COMPANY field), so a document's own
						// company is kept.
						if (bHasCompanyChanged)
						{
							DornenoGlobal.RemoveStringFromPairedList(ref sTargetFields, ref sSourceFields, "COMPANY", ',');
						}
					}
					// The document is committed when fields were copied or it has a math macro,
					// with linked math macro updates and automatic workflow switched off for that
					// commit.
					if ((sTargetFields.Length > 0 && base.Application.Item.CopyItemFields(this, myDoc, sTargetFields, sSourceFields)) || bUpdateItem)
					{
						myDoc.DisableUpdateLinkedMathMacros = true;
						myDoc.DisplayContext["DisableAutomaticWorkflow"] = true;
						myDoc.Commit();
					}
				}
				catch (Exception excpt)
				{
					// A failing document is traced and the loop moves on to the next one.
					Trace.Write(excpt);
				}
			}
		}

		/// <summary>
		/// True as soon as any form field of the item has a math macro.
		/// </summary>
		private bool CheckItemContainsMathMacro(IGaltaNia diItem)
		{
			foreach (DornenoField field in diItem.FormFields)
			{
				if (field.HasMathMacro)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns non-deleted BLOB items whose parent is a document linked under this folder,
		/// excluding blobs with BOL1 = 1; on failure the returned data set is empty.
		/// </summary>
		public DataSet GetIndirectBlobItems()
		{
			DataSet retVal = new DataSet();
			try
			{
				string sQuery = "SELECT A.ITEM_KEY, A.IT_SEQUENCE, A.SUBJECT1, A.SUBJECT2, A.TEXT1, A.BOL9, A.TEXT8 FROM ITEM A, ITEM B, ITEMREL C WHERE C.PARENT_KEY=" + base.Application.DataConn.SqlEncode(ItemKey);
				sQuery = sQuery + " AND C.CHILD_TYPE='DOCUMENT' AND B.ITEM_KEY = C.CHILD_KEY AND A.IT_PARENT_KEY = B.ITEM_KEY AND A.ITEMTYPE_KEY = 'BLOB' AND A.BOL1 <> 1 AND A.ITEM_DELETED IS NULL AND B.ITEM_DELETED IS NULL AND C.ITEMREL_DELETED IS NULL";
				sQuery = base.Application.DataConn.AddIndexHint(sQuery, Index.IDX_ITEMTYPEKEY, "A");
				sQuery = base.Application.DataConn.AddIndexHint(sQuery, Index.FK_ITEMREL_PARENT, "C");
				base.Application.DataConn.SqlQuery(sQuery, retVal, "ITEM");
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return retVal;
		}

		public override void SetItemAsProcessed()
		{
			base.SetItemAsProcessed();
			HandleLinkedDocuments();
		}

		/// <summary>
		/// Marks linked documents processed only when no workflow or activity is attached and no
		/// other unprocessed folder still holds them: of unprocessed A, B and C, with A in a
		/// workflow and B also linked to another open folder, only C is processed.
		/// </summary>
		private void HandleLinkedDocuments()
		{
			string sSqlQuery = string.Empty;
			string sLinkedDocItemKeys = string.Empty;
			string[] arrRelDocumentKeys = null;
			DataSet dsLinkedDocs = null;
			ArrayList alUnProcessedDocuments = null;
			try
			{
				if (string.Compare(ItemType, "FOLDER") != 0 || !base.Application.Config.HandleLinkedDocuments)
				{
					return;
				}
				// Only documents that are not yet processed (J, Y or 1) or have no processed value
				// are considered.
				arrRelDocumentKeys = GetRelItemKeys("DOCUMENT", "FOLDERDOC1", bIsParent: true, "I.PROCESSED NOT IN ('J','Y','1') OR I.PROCESSED IS NULL");
				if (arrRelDocumentKeys == null)
				{
					return;
				}
				alUnProcessedDocuments = new ArrayList();
				// Depending on UseWorkflow, looks for DOCUMENTWF links to workflow instances or
				// DOCUMENTACT links to activities.
				sSqlQuery = "SELECT DISTINCT PARENT_KEY AS ITEM_KEY FROM ITEMREL WHERE ITEMREL.PARENT_TYPE = 'DOCUMENT' AND ITEMREL.CHILD_TYPE = '" + (base.Application.Config.UseWorkflow ? "WORKFLOWINSTANCE" : "ACTIVITY") + "'";
				sSqlQuery = sSqlQuery + " AND ITEMREL.RELTYPE_KEY = 'DOCUMENT" + (base.Application.Config.UseWorkflow ? "WF" : "ACT") + "' AND ITEMREL.ITEMREL_DELETED IS NULL ";
				if (arrRelDocumentKeys.Length == 1)
				{
					sSqlQuery = sSqlQuery + " AND ITEMREL.PARENT_KEY = " + base.Application.DataConn.SqlEncode(arrRelDocumentKeys[0]);
				}
				else
				{
					sLinkedDocItemKeys = string.Join(",", arrRelDocumentKeys.Select((string sKey) => base.Application.DataConn.SqlEncode(sKey)));
					sSqlQuery = sSqlQuery + " AND ITEMREL.PARENT_KEY IN (" + sLinkedDocItemKeys + ")";
				}
				dsLinkedDocs = new DataSet("KeysDs");
				base.Application.DataConn.SqlQuery(sSqlQuery, dsLinkedDocs, "DOCUMENTS", Index.FK_ITEMREL_PARENT);
				if (dsLinkedDocs.Tables.Count > 0 && dsLinkedDocs.Tables["DOCUMENTS"].Rows.Count > 0)
				{
					// A primary key on ITEM_KEY makes Rows.Contains a key lookup.
					dsLinkedDocs.Tables["DOCUMENTS"].Constraints.Add("PK_ITEM_KEY", dsLinkedDocs.Tables["DOCUMENTS"].Columns["ITEM_KEY"], true);
				}
				foreach (string sFolderDocKey in arrRelDocumentKeys)
				{
					if (dsLinkedDocs.Tables.Count > 0 && dsLinkedDocs.Tables["DOCUMENTS"].Rows.Count > 0)
					{
						if (!dsLinkedDocs.Tables["DOCUMENTS"].Rows.Contains(sFolderDocKey))
						{
							alUnProcessedDocuments.Add(sFolderDocKey);
						}
					}
					else
					{
						alUnProcessedDocuments.Add(sFolderDocKey);
					}
				}
				if (alUnProcessedDocuments.Count <= 0)
				{
					return;
				}
				// Finds which of the remaining documents are also linked to another folder that is
				// undeleted and unprocessed; those are left alone.
				sSqlQuery = "SELECT DISTINCT ITEMREL.CHILD_KEY AS ITEM_KEY FROM ITEM, ITEMREL WHERE ITEM.ITEM_KEY = ITEMREL.PARENT_KEY AND ITEM.ITEM_DELETED IS NULL AND ITEMREL.ITEMREL_DELETED IS NULL ";
				sSqlQuery = sSqlQuery + " AND ITEMREL.CHILD_TYPE = 'DOCUMENT' AND ITEMREL.PARENT_TYPE = 'FOLDER' AND ITEMREL.RELTYPE_KEY = 'FOLDERDOC1' AND ITEMREL.PARENT_KEY <> " + base.Application.DataConn.SqlEncode(ItemKey);
				sSqlQuery += " AND (ITEM.PROCESSED NOT IN ('J','Y','1') OR ITEM.PROCESSED IS NULL) ";
				if (alUnProcessedDocuments.Count == 1)
				{
					sSqlQuery = sSqlQuery + " AND ITEMREL.CHILD_KEY = " + base.Application.DataConn.SqlEncode(alUnProcessedDocuments[0]);
				}
				else
				{
					sLinkedDocItemKeys = string.Join(",", ((string[])alUnProcessedDocuments.ToArray(typeof(string))).Select((string sKey) => base.Application.DataConn.SqlEncode(sKey)));
					sSqlQuery = sSqlQuery + " AND ITEMREL.CHILD_KEY IN (" + sLinkedDocItemKeys + ")";
				}
				dsLinkedDocs = new DataSet("KeysDs");
				base.Application.DataConn.SqlQuery(sSqlQuery, dsLinkedDocs, "DOCUMENTS", Index.IDX_ITEMREL_REPARENTTYPE);
				if (dsLinkedDocs.Tables.Count > 0 && dsLinkedDocs.Tables["DOCUMENTS"].Rows.Count > 0)
				{
					dsLinkedDocs.Tables["DOCUMENTS"].Constraints.Add("PK_ITEM_KEY", dsLinkedDocs.Tables["DOCUMENTS"].Columns["ITEM_KEY"], true);
					foreach (string sFolderDocKey in arrRelDocumentKeys)
					{
						if (dsLinkedDocs.Tables["DOCUMENTS"].Rows.Contains(sFolderDocKey))
						{
							alUnProcessedDocuments.Remove(sFolderDocKey);
						}
					}
				}
				// One document object with linked math macro updates disabled is reused for every
				// key that remains.
				IGaltaNia diDocument = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
				diDocument.Application = base.Application;
				diDocument.DisableUpdateLinkedMathMacros = true;
				foreach (string sDocumentKey in (string[])alUnProcessedDocuments.ToArray(typeof(string)))
				{
					diDocument.ItemKey = sDocumentKey;
					diDocument.SetItemAsProcessed();
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}

		public override bool DestroyItem()
		{
			// Workflow instances and activities under the folder are destroyed before the folder
			// itself.
			DestroyChildItemsOfType("WORKFLOWINSTANCE");
			DestroyChildItemsOfType("ACTIVITY");
			return base.DestroyItem();
		}

		public override void SetFormFieldProperties(DataRow drField, string sFieldName)
		{
			base.SetFormFieldProperties(drField, sFieldName);
			App.FieldType oFieldType = App.ItemFieldType(sFieldName);
			// A formula is attached only to editable text or long-text fields listed in
			// GetFormulaFields, when the field row has a FORMULA column and the user may edit.
			if ((oFieldType == App.FieldType.Text || oFieldType == App.FieldType.LongText) && GetFormulaFields().IndexOf(sFieldName) >= 0 && drField.Table.Columns.Contains("FORMULA") && !DornenoGlobal.ConvertNullToBool(drField["READONLY"]) && Rights.MayEdit)
			{
				DataSet dsFormula = new DataSet();
				string sQuery = "SELECT FORMULA1, FORMULA2, SEPARATOR_VALUE FROM BOOK_FIELD_FORMULA WHERE BOOK_KEY=" + base.Application.DataConn.SqlEncode(ParentItem) + " AND FIELD_KEY=" + base.Application.DataConn.SqlEncode(sFieldName) + " AND FORMULA1 IS NOT NULL";
				base.Application.DataConn.SqlQuery(sQuery, dsFormula, "FORMULA");
				if (dsFormula != null && dsFormula.Tables.Count > 0 && dsFormula.Tables[0].Rows.Count > 0)
				{
					string sFormula1 = DornenoGlobal.ConvertNullAndTrim(dsFormula.Tables[0].Rows[0]["FORMULA1"]);
					string sFormula2 = DornenoGlobal.ConvertNullAndTrim(dsFormula.Tables[0].Rows[0]["FORMULA2"]);
					string sSeparator = DornenoGlobal.ConvertNullAndTrim(dsFormula.Tables[0].Rows[0]["SEPARATOR_VALUE"]);
					if (sFormula1.Length > 0)
					{
						// Stored as FORMULA1|SEPARATOR|FORMULA2; with an empty second formula and
						// separator it becomes F1||.
						drField["FORMULA"] = sFormula1 + "|" + sSeparator + "|" + sFormula2;
					}
				}
			}
			// The rest applies only to the SALUTATION field.
			if (sFieldName == null || !(sFieldName == "SALUTATION"))
			{
				return;
			}
			ZtcInfo ztcInfo = ZtcCommon.GetZtcCaseTypeInfo(base.Container.MetaDataItem);
			if (ztcInfo != null && ztcInfo.CaseType.CaseTypeDocuments.CaseTypeDocument != null && ztcInfo.CaseType.CaseTypeDocuments.CaseTypeDocument.Where((CaseTypeDocument ct) => ct.CaseTypeDocumentData.InitiatesDecisionMakingProcess).Count() > 0)
			{
				DataTable dtOrgUnit = base.Application.Item.GetOrganizationalUnitTable(false);
				// SALUTATION is shown only when there is more than one organisational unit to
				// choose from, and becomes read-only when the case type fixes an organisational
				// unit.
				if (dtOrgUnit != null && dtOrgUnit.Rows.Count > 1)
				{
					drField["SHOW_IN_FORM"] = "1";
				}
				else
				{
					drField["SHOW_IN_FORM"] = "0";
				}
				if (!string.IsNullOrEmpty(ztcInfo.CaseType.OrganizationalUnitId))
				{
					drField["READONLY"] = "1";
				}
			}
		}

		private string GetFormulaFields()
		{
			try
			{
				// The leading pipe makes the string non-empty after the first build, so the query
				// runs once until Reset clears it; an exception returns a lone pipe.
				if (m_sFormulaFields.Length == 0)
				{
					m_sFormulaFields += "|";
					DataSet dsFormula = new DataSet();
					string sQuery = "SELECT FIELD_KEY FROM BOOK_FIELD_FORMULA WHERE BOOK_KEY=" + base.Application.DataConn.SqlEncode(ParentItem) + " AND FORMULA1 IS NOT NULL";
					base.Application.DataConn.SqlQuery(sQuery, dsFormula, "FORMULA");
					if (dsFormula != null && dsFormula.Tables.Count > 0 && dsFormula.Tables[0].Rows.Count > 0)
					{
						for (int i = 0; i < dsFormula.Tables[0].Rows.Count; i++)
						{
							m_sFormulaFields = m_sFormulaFields + DornenoGlobal.ConvertNullAndTrim(dsFormula.Tables[0].Rows[i][0]).ToUpper() + "|";
						}
					}
				}
				return m_sFormulaFields;
			}
			catch (Exception exception)
			{
				Trace.Write(exception);
			}
			return "|";
		}

		public override void Reset()
		{
			base.Reset();
			// Clears the formula field cache so the next lookup rebuilds it for the reset item.
			m_sFormulaFields = string.Empty;
		}

		public override string DornenoString(string sLanguage, string sStringType)
		{
			// Always the folder's SUBJECT1, whatever language or string type is asked for.
			return DornenoGlobal.ConvertNullAndTrim(base.ItemDataRow["SUBJECT1"]);
		}

		public override string GetCheckOutAlert()
		{
			StringBuilder sbAlert = new StringBuilder();
			try
			{
				ArrayList arrDocs = GetRelatedDocumentItems();
				if (arrDocs != null && arrDocs.Count > 0)
				{
					StringBuilder sbDocInfo = new StringBuilder();
					StringBuilder sbFileInfo = new StringBuilder();
					string sCheckedOutBy = string.Empty;
					// Documents checked out by another user are listed by container title,
					// sequence and user name; for the rest, the document's own file alert is
					// gathered.
					foreach (Dorneno.GaltaNia.GaltaNia.RelatedDocument relDoc in arrDocs)
					{
						IGaltaNiaDocument doc = relDoc.DocumentItem;
						sCheckedOutBy = doc.CheckedOutBy;
						if (sCheckedOutBy.Length > 0 && string.Compare(sCheckedOutBy, base.Application.User.UserName, true) != 0)
						{
							sbDocInfo.Append(base.Application.LoadString("DOC_CHECKOUT_LIST", base.Application.User.Language));
							sbDocInfo.Replace("%1", doc.Container.Title);
							sbDocInfo.Replace("%2", DornenoGlobal.ConvertNullAndTrim(doc.ItemDataRow["IT_SEQUENCE"]));
							sbDocInfo.Replace("%3", base.Application.Item.GetFullNameFromUserName(sCheckedOutBy));
							sbDocInfo.Append(Environment.NewLine);
						}
						else
						{
							sbFileInfo.Append(doc.GetCheckOutAlert(bSubItemCall: true));
						}
					}
					if (sbDocInfo.Length > 0)
					{
						sbAlert.Append(base.Application.LoadString("RESTRICT_DOC_CHECKOUT", base.Application.User.Language));
						sbAlert.Append(Environment.NewLine);
						sbAlert.Append(sbDocInfo);
						sbAlert.Append(Environment.NewLine);
					}
					if (sbFileInfo.Length > 0)
					{
						// The document list comes first, then the file alerts, each under its own
						// localised heading; no problems gives an empty string.
						sbAlert.Append(base.Application.LoadString("RESTRICT_FILE_CHECKOUT", base.Application.User.Language) + Environment.NewLine + sbFileInfo.ToString());
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return sbAlert.ToString();
		}

		public void SendNotificationForLinkedItem(IGaltaNia di)
		{
			// Does nothing when notifications are disabled or no item is given.
			if (!base.Application.Config.EnableNotifications || di == null)
			{
				return;
			}
			try
			{
				base.Application.Item.SendNotificationForLinkedItem(ItemKey, di.ItemKey);
			}
			catch (Exception oEcxpt)
			{
				Trace.Write(oEcxpt);
			}
		}

		public string GetRootExclusiveDocumentBookKey()
		{
			try
			{
				// The key is per parent book; a missing root book is cached as "-", so empty
				// results are not looked up again while the entry lives.
				string sCacheKey = "ExclDocRootBook" + ParentItem;
				string sBookKey = base.Application.Cache.ExpiringCache[sCacheKey] as string;
				if (string.IsNullOrEmpty(sBookKey))
				{
					if (Container != null && Container.RootExclusiveDocumentBook != null)
					{
						sBookKey = Container.RootExclusiveDocumentBook.ItemKey;
					}
					else
					{
						sBookKey = string.Empty;
					}
					if (string.IsNullOrEmpty(sBookKey))
					{
						base.Application.Cache.ExpiringCache[sCacheKey] = "-";
					}
					else
					{
						base.Application.Cache.ExpiringCache[sCacheKey] = sBookKey;
					}
				}
				else if (string.Compare(sBookKey, "-") == 0)
				{
					sBookKey = string.Empty;
				}
				return sBookKey;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
			return string.Empty;
		}

		public void CopyFieldsFromMainCase(IGaltaNiaFolder diSubCaseItem)
		{
			try
			{
				IGaltaNiaFolder diMainCaseItem = this;
				if (diMainCaseItem == null || diSubCaseItem == null)
				{
					return;
				}
				// The sub-case's case type decides which properties are copied.
				CaseType caseType = diSubCaseItem.CaseType;
				if (caseType != null && caseType.CaseTypeProperties != null && caseType.CaseTypeProperties.Properties != null)
				{
					CaseTypeProperty[] arrProperties = caseType.CaseTypeProperties.Properties;
					foreach (CaseTypeProperty ctPro in arrProperties)
					{
						if (!ctPro.CopyFromMainCase)
						{
							continue;
						}
						string sPropertyName = DornenoGlobal.ConvertNullAndTrim(ctPro.Name);
						// Properties are matched by name on both forms; a value is copied only
						// when both forms have the field, and is converted to the sub-case field's
						// type.
						DornenoField subProperty = diSubCaseItem.FormFields[sPropertyName, false];
						DornenoField mainProperty = diMainCaseItem.FormFields[sPropertyName, false];
						if (subProperty != null && mainProperty != null)
						{
							string subPropertyField = subProperty.Field;
							string mainPropertyField = mainProperty.Field;
							object mainCaseValue = diMainCaseItem.ItemDataRow[mainPropertyField];
							diSubCaseItem.ItemDataRow[subPropertyField] = DornenoGlobal.Parse(subPropertyField, mainCaseValue);
						}
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception);
			}
		}
	}
}
