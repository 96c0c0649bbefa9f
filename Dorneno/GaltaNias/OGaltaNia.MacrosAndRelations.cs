using System;
using System.Data;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.XPath;
using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using System.Data.Common;
using Dorneno.GaltaNia;
using System.Data.SqlClient;

#region Type Aliases

using ItemRelIncludeRecords = Dorneno.GaltaNia.GaltaNia.ItemRelIncludeRecords;
using RelTypeInfo = Dorneno.GaltaNia.GaltaNia.RelTypeInfo;

#endregion

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNia : IGaltaNia
	{
		/// <summary>
		/// Returns the RelTypeInfo for the specified parent key and child type.
		/// </summary>
		public RelTypeInfo GetRelTypeInfo(string sParentKey, string sChildType)
		{
			RelTypeInfo stParentInfo = new RelTypeInfo();

			try
			{
				stParentInfo.ParentKey = sParentKey;
				// ChildType is upper-cased before the switch, so the case labels match whatever
				// casing the caller passes. ParentKey keeps its casing, so the key comparisons
				// below are case-sensitive.
				stParentInfo.ChildType = sChildType.ToUpper();
				stParentInfo.ParentType = string.Empty;
				stParentInfo.RelTypeKey = string.Empty;

				switch (stParentInfo.ChildType)
				{
					case "DOCUMENT":
					case "ADDRESS":
					case "FOLDER":
					case "TABLECON":
					case "DESTRUCTIONLIST":
						if (0 == string.Compare(m_App.Item.GetItemType(sParentKey), "CONTAINER"))
						{
							stParentInfo.ParentType = "CONTAINER";
							// The prefix checks apply only once the parent is a container. For
							// example, a FOLDER child of "AB_WKFOLDER_..." gets "CHECKOUTFOLDER"
							// instead of the default "BFOLDER".
							if (sParentKey.StartsWith("AB_WKDOCUMENT_"))
								stParentInfo.RelTypeKey = "CHECKOUTDOCUMENT";
							else if (sParentKey.StartsWith("AB_WKFOLDER_"))
								stParentInfo.RelTypeKey = "CHECKOUTFOLDER";
							else if (sParentKey.StartsWith("AB_NOTIF_")) //special case for exceptionlists
								stParentInfo.RelTypeKey = "BNOTIFICATION";
							else
								stParentInfo.RelTypeKey = "B" + stParentInfo.ChildType;
							stParentInfo.PrimaryRel = DornenoRelPrimaryValue.Primary;
						}
						break;
					case "WORKFLOWREPORT":
						if (0 == string.Compare(stParentInfo.ParentKey, "RPTWORKFLOW"))
						{
							stParentInfo.ParentType = "CONTAINER";
							stParentInfo.RelTypeKey = "WFREPORTCONTAINER";
						}
						break;
					case "CONTACT":
						string sParentType = m_App.Item.GetItemType(stParentInfo.ParentKey);
						if (0 == string.Compare(stParentInfo.ParentKey, "CONFILEUNDEF") || 
							(m_App.Config.AllowMultiConBook && 0 == string.Compare(sParentType, "CONTAINER")))
						{
							//relation between address and container
							stParentInfo.ParentType = "CONTAINER";
							stParentInfo.RelTypeKey = "B" + stParentInfo.ChildType;
						}
						else if ("|FOLDER|DOCUMENT|".IndexOf(sParentType) != -1) //temp backup for address of doc or folder
						{
							//we must use an item with sequencecode 0, so don't show a relation
							stParentInfo.ParentType = string.Empty;
							// ParentKey is cleared as well as ParentType, so the caller gets no
							// parent to relate to. RelTypeKey stays empty and sends the record
							// into the database lookup below.
							stParentInfo.ParentKey = string.Empty;
						}
						else
						{
							//relation between address and document or folder
							stParentInfo.ParentType = "ADDRESS";
							stParentInfo.RelTypeKey = "ADRCON1";
						}
						break;
					case "BLOB":
						if (0 == string.Compare(stParentInfo.ParentKey, "DOCUMENTTEMPLATE") || 0 == string.Compare(stParentInfo.ParentKey, "HTMLMAILTEMPLATEMENU"))
						{
							stParentInfo.ParentType = "CONTAINER";
							stParentInfo.RelTypeKey = "B" + stParentInfo.ChildType;
						}
						else if (0 == string.Compare(m_App.Item.GetItemType(sParentKey), "LBCATALOG"))
						{
							stParentInfo.ParentType = "LBCATALOG";
							stParentInfo.RelTypeKey = "LBCATALOGBLOB";
						}
						else if (0 == string.Compare(m_App.Item.GetItemType(sParentKey), "DESTRUCTIONLIST"))
						{
							stParentInfo.ParentType = "DESTRUCTIONLIST";
							stParentInfo.RelTypeKey = "DESTRUCTIONLISTTIFF";
						}
						else if (0 == string.Compare(m_App.Item.GetItemType(sParentKey), "DOCUMENT"))
						{
							//for item type documents ALWAYS use default rel type and parent type
							stParentInfo.ParentType = "DOCUMENT";
							stParentInfo.RelTypeKey = "DOCUMENTTIFF";
						}
						else if (m_App.Item.RootItemTypes.IndexOf("|" + m_App.Item.GetItemType(sParentKey) + "|") >= 0)
						{
							stParentInfo.ParentType = string.Empty;
							stParentInfo.RelTypeKey = string.Empty;
						}
						// Primary is set for every BLOB, including a root item type parent whose
						// keys are left empty. Those empty keys later trigger the database lookup.
						stParentInfo.PrimaryRel = DornenoRelPrimaryValue.Primary;
						break;
					case "TABS":
						stParentInfo.ParentType = Application.Item.GetItemType(stParentInfo.ParentKey);

						if (0 == string.Compare(stParentInfo.ParentType, "STDTABS"))
							stParentInfo.RelTypeKey = "STDTABSTAB";
						else if (0 == string.Compare(stParentInfo.ParentType, "FOLDER"))
							stParentInfo.RelTypeKey = "B" + stParentInfo.ChildType;
						break;
					case "SCAN":
						stParentInfo.ParentType = "BLOB";
						stParentInfo.RelTypeKey = "BLOBSCAN";
						stParentInfo.PrimaryRel = DornenoRelPrimaryValue.Primary;
						break;
					case "ADDRESSTYPE":
						if (0 == string.Compare(stParentInfo.ParentKey, "ADDRESSTYPEMENU"))
						{
							stParentInfo.ParentType = "CONTAINER";
							stParentInfo.RelTypeKey = "CONTAINERADDRESSTYPE";
						}
						break;
					case "USRINFO":
						if (0 == string.Compare(stParentInfo.ParentKey, "USERMENU"))
						{
							stParentInfo.ParentType = "CONTAINER";
							stParentInfo.RelTypeKey = "USRINFO";
							stParentInfo.PrimaryRel = DornenoRelPrimaryValue.Primary;
						}
						break;
					case "CONTAINER":
						stParentInfo.ParentType = Application.Item.GetItemType(stParentInfo.ParentKey);
						if (string.Compare(stParentInfo.ParentType, "CONTAINER", ignoreCase: true) == 0)
							stParentInfo.RelTypeKey = "FILEOFFILE";
						break;
					case "ACTIVITY":
						stParentInfo.ParentType = Application.Item.GetItemType(stParentInfo.ParentKey);
						if (0 == string.Compare(stParentInfo.ParentType, "CONTAINER"))
							stParentInfo.RelTypeKey = "B" + stParentInfo.ChildType;
						else if (0 == string.Compare(stParentInfo.ParentType, "USRINFO"))
							stParentInfo.RelTypeKey = "USERACT";
						else
							stParentInfo.RelTypeKey = stParentInfo.ParentType + "ACT";
						break;
					case "WORKFLOWINSTANCE":
						stParentInfo.ParentType = Application.Item.GetItemType(sParentKey);
						switch (stParentInfo.ParentType)
						{
							case "WORKFLOW": stParentInfo.RelTypeKey = "WFORIGINAL"; break;
							case "CONTAINER": stParentInfo.RelTypeKey = "WFINACTIVEPENDINGITEM"; break;
							default:
								stParentInfo.RelTypeKey = stParentInfo.ParentType + "WF";
								break;
						}
						break;
					case "WORKFLOWLINKINSTANCE":
						if (sParentKey.Length > 6)
						{
							switch (sParentKey.Substring(0, 6))
							{
								case "AB_ACT": stParentInfo.RelTypeKey = "WFPENDINGITEM"; break;
								case "AB_INA": stParentInfo.RelTypeKey = "WFINACTIVEPENDINGITEM"; break;
								case "AB_HAN": stParentInfo.RelTypeKey = "WFHANDLEDITEM"; break;
								case "AB_FOR": stParentInfo.RelTypeKey = "WFFORWARDEDITEM"; break;
								case "AB_ASS": stParentInfo.RelTypeKey = "WFASSIGNUSERITEM"; break;
							}
						}
						// Breaks only when no prefix matched, leaving ParentType empty so the
						// fallback lookup resolves it. Keys of six characters or fewer never match
						// and take this path.
						if (stParentInfo.RelTypeKey != null && stParentInfo.RelTypeKey.Length <= 0)
							break;
						stParentInfo.ParentType = "CONTAINER";
						break;
					case "ADMINDATA":
						stParentInfo.ParentType = "ADMINITEM";
						stParentInfo.RelTypeKey = "ADMINMETADATA";
						stParentInfo.PrimaryRel = DornenoRelPrimaryValue.Primary;
						break;
					case "DECISIONCHAPTER":
						stParentInfo.ChildType = "DECISIONCHAPTER";
						stParentInfo.ParentType = "DOCUMENT";
						stParentInfo.RelTypeKey = "DOCUMENTCHAPTER";
						break;
					case "APPROVALROUTE":
						stParentInfo.ChildType = "APPROVALROUTE";
						stParentInfo.ParentType = "APPROVAL";
						stParentInfo.RelTypeKey = "APPROVALCONTAINER";
						break;
				}

				//Check for special parentkeys
				if (stParentInfo.ParentKey.StartsWith("_"))
				{
					switch (stParentInfo.ParentKey)
					{
						case "_DOCPROFILES":
						case "_FOLPROFILES":
						case "_ADRPROFILES":
						case "_DSPPROFILES":
						case "_DEFPROFILES":
						case "_USERPROFILES":
						case "_ACTPROFILES":
						case "_WFPROFILES":
						case "_CATALOGPROFILES":
							stParentInfo.ParentType = "CONTAINER";
							break;
					}
				}

				//fix for changed RulesReport 'WF'YYYY deadline reports
				if (0 == string.Compare(stParentInfo.ParentKey, "DORNENOMANUALWORKFLOW"))
				{
					stParentInfo.ParentType = "WORKFLOW";
					stParentInfo.RelTypeKey = "WFORIGINAL";
				}

				//If parenttype is still unknown, we will look it up in the database (relatively slow...)
				//The parentkey itself must always be given !
				if (0 == stParentInfo.ParentType.Length || 0 == stParentInfo.RelTypeKey.Length)
				{
					//special case for resultsets : documents are children of resultset container
					if (0 == string.Compare(stParentInfo.ParentKey, "DOCUMENTTEMPLATE") || 0 == string.Compare(stParentInfo.ParentKey, "RPTEXCEL"))
					{
						stParentInfo.ParentType = "CONTAINER";
						stParentInfo.RelTypeKey = "FILEOFFILE";
						// Returns at once, skipping the RELTYPE lookup below, because for these
						// two keys the relation is fixed rather than read from the database.
						return stParentInfo;
					}
					//first get the parenttype
					if (0 == stParentInfo.ParentType.Length)
						stParentInfo.ParentType = Application.Item.GetItemType(stParentInfo.ParentKey);
					//and now the reltype ...
                    string sSql = $"SELECT RELTYPE_KEY FROM RELTYPE WHERE PARENT_TYPE = {Application.DataConn.SqlEncode(stParentInfo.ParentType)} AND CHILD_TYPE = {Application.DataConn.SqlEncode(stParentInfo.ChildType)}";
					stParentInfo.RelTypeKey = Application.DataConn.SqlFirstString(sSql);
				}
			}
			catch (Exception err)
			{
				// Errors are traced and swallowed, so callers get a partly filled RelTypeInfo
				// instead of an exception.
				System.Diagnostics.Trace.WriteLine(err);
			}

			return stParentInfo;
		}

		/// <summary>
		/// Returns our parent type info
		/// </summary>
		public RelTypeInfo GetParentRelTypeInfo(string sParentType)
		{
			//Get the our relation info, parent and child info is reversed here !
			RelTypeInfo stRelTypeInfo = new RelTypeInfo();

			try
			{
				sParentType = sParentType.ToUpper();

				stRelTypeInfo.ChildKey = ItemKey;
				stRelTypeInfo.ChildType = ItemType;
				stRelTypeInfo.ParentType = sParentType;
				stRelTypeInfo.RelTypeKey = m_App.Item.GetRelType(sParentType, ItemType);
			}
			catch (Exception err)
			{
				System.Diagnostics.Trace.WriteLine(err);
			}

			return stRelTypeInfo;
		}
		/// <summary>
		/// An audit key and the SQL are built only when auditing is enabled for this audit type.
		/// Nothing here executes the statement.
		/// </summary>
		private void AuditRecord(string sXmlItemData, string sTableName, App.AuditType enAuditType)
		{
			if (Application.Config.AuditEnabled(enAuditType))
			{
				string sInsertAudit = Dorneno.DornenoDoc.DornenoGlobal.DornenoGetUID();
				string sAuditType = enAuditType.ToString();

				string sSql = "INSERT INTO DORNENO_AUDIT(AUDIT_KEY, USER_KEY, TABLE_NAME,KEY_REF,AUDIT_DATE,AUDIT_TYPE)" +
					" VALUES (" +
					Application.DataConn.SqlEncode(sInsertAudit) + ", " +
                    Application.EncodeAuditUserKey(Application.User.UserName) + ", " +
					Application.DataConn.SqlEncode(sTableName) + ", " +
					Application.DataConn.SqlEncode(ItemKey) + ", " +
					Application.DataConn.DateToSql(DateTime.Now, true) + ", " +
					Application.DataConn.SqlEncode(sAuditType) + ")";
			}
		}

		/// <summary>
		/// returns wether or not the last operation disabled MathMacros
		/// </summary>
		public bool DisableMathMacros
		{
			set { m_bDisableMathMacros = value; }
			get { return m_bDisableMathMacros; }
		}

		/// <summary>
		/// returns wether or not the last operation disabled UpdateLinkedMathMacros
		/// </summary>
		public bool DisableUpdateLinkedMathMacros
		{
			set { m_bDisableUpdateLinkedMathMacros = value; }
			get { return m_bDisableUpdateLinkedMathMacros; }
		}

		/// <summary>
		/// recalculates MathMacros without committing 
		/// </summary>
		private bool RecalcMathMacros()
		{
			bool bRecalcDone = false;
			bool bIsZaak = false;
			try
			{
				if ((!m_bDisableMathMacros) && (FormFields != null))
				{
					DornenoMacro oMacro = null;
					if (this is IGaltaNiaFolder)
					{
						if (m_App.Config.UseZtcFieldIndex)
							bIsZaak = DornenoGlobal.ConvertNullToBool(ItemDataRow["IT_ZTC"]);
						else
							bIsZaak = ((IGaltaNiaFolder)this).CaseType != null;
					}

					foreach (DornenoField oField in FormFields)
					{
						// The pipe delimiters make this an exact field-name match, so a field such
						// as "DATE10" does not count as a date field.
						bool bIsDateField = "|DATE1|DATE2|".IndexOf("|" + oField.Field + "|") >= 0;
						// Case date fields are recalculated even without a math macro, because for
						// a case they carry the computed due dates.
						if ((oField.HasMathMacro) || (bIsZaak && bIsDateField))
						{
							try
							{
								if (oMacro == null)
									oMacro = new DornenoMacro(m_App);

								IGaltaNiaFolder oFolder = this as IGaltaNiaFolder;
								if (bIsDateField && oFolder != null && oFolder.CaseType != null)
								{
									// `continue` skips only this field. The other fields in the
									// loop are still evaluated.
									if (ShouldNotRecalcDueDate(oField))
										continue;

									string sOldCalDate1 = String.Empty;
									string sOldCalDate2 = String.Empty;

									if (String.Compare(oField.Field, "DATE2", true) == 0)
									{
										// Original is the value before the current edit. An empty
										// original means the date was never set, which forces the
										// first calculation.
										sOldCalDate2 = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE2", DataRowVersion.Original]);
									}
									if (String.Compare(oField.Field, "DATE1", true) == 0)
									{
										sOldCalDate1 = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["DATE1", DataRowVersion.Original]);
									}
									bool bDocDateChanged = false;
									DateTime dNewDocDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DOCUMENT_DATE", DataRowVersion.Current]);
									DateTime dOldDocDate = DornenoGlobal.ConvertNullToDate(ItemDataRow["DOCUMENT_DATE", DataRowVersion.Original]);
									if (dNewDocDate != dOldDocDate)
									{
										bDocDateChanged = true;
									}
									// Set shorter legal deadline if BOL5 is set to true when it was false
									bool bOldShorterDeadline = DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL5", DataRowVersion.Original]);
									bool bNewShorterDeadline = DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL5"]);
									// This counts only a change from false to true. Turning BOL5
									// off does not by itself trigger a recalculation.
									bool bLitigationChanged = ((bOldShorterDeadline != bNewShorterDeadline) && bNewShorterDeadline);

									bool bMovingItem = DornenoGlobal.ConvertNullToBool(DisplayContext["MOVEITEM"]);

									// For example, if DOCUMENT_DATE was edited, DATE2 is
									// recalculated even when it already held a value.
									if (sOldCalDate2.Length == 0 || bLitigationChanged || bDocDateChanged || bMovingItem)
									{
										if (String.Compare(oField.Field, "DATE2", true) == 0)
											bRecalcDone = CalculatePlannedLegalEndDate(bNewShorterDeadline);
									}
									if (sOldCalDate1.Length == 0 || bDocDateChanged || bMovingItem || bLitigationChanged)
									{
										if (String.Compare(oField.Field, "DATE1", true) == 0)
											bRecalcDone = CalculatePlannedServiceEndDate(bNewShorterDeadline);
									}
								}
								else
								{
									//Update the WF linked item macro
									if (oMacro.EvalMathMacro(oField, this))
										bRecalcDone = true;
								}
							}
							catch (Exception oErr) { Trace.WriteLine(oErr); }
						}
					}

					// The memo field sits outside the FormFields enumeration, so its macro is
					// evaluated separately.
					if ((FormFields.MemoField != null) && FormFields.MemoField.HasMathMacro)
					{
						if (oMacro == null)
							oMacro = new DornenoMacro(m_App);
						//recalculate memomacro
						if (oMacro.EvalMathMacro(FormFields.MemoField, this))
							bRecalcDone = true;
					}
				}
			}
			catch (Exception oErr) { Trace.Write(oErr); }
			return bRecalcDone;
		}
		/// <summary>
		///  Because otherwise it calculates the date of the current event of the container if called from behandelfase.cs.
		///  Because otherwise it calculates the date of the current event again if called from manual workflow. 
		/// </summary>
		private bool ShouldNotRecalcDueDate(DornenoField oField)
		{
			IGaltaNiaFolder folder = this as IGaltaNiaFolder;
			if (folder != null && folder.CaseType != null)
			{
				// When adding a new document or activity, num1 and num2 are zero
				if(String.Compare(oField.Field, "DATE1", true) == 0 &&
					this.Container != null &&
					this.Container.MetaDataItem != null)
				{
					Int32 calcType = DornenoGlobal.ConvertNullToInt32(Container.MetaDataItem.ItemDataRow["NUM1"]);
					Int32 dueDateWF = DornenoGlobal.ConvertNullToInt32(Container.MetaDataItem.ItemDataRow["NUM2"]);

					if (calcType == 0 && dueDateWF == 0)
						return true;
				}

				// Without external handlers the dates are always recalculated. The checks below
				// apply only when handlers exist.
				if (!folder.CaseType.HasExternalHandlers())
					return false;

				// An existing DATE2 is kept when the container metadata supplies NUM1. DATE1
				// follows the same rule with NUM2.
				if (String.Compare(oField.Field, "DATE2", true) == 0 && ItemDataRow["DATE2"] != DBNull.Value)
				{
					if (Container != null &&
						Container.MetaDataItem != null &&
						Container.MetaDataItem.ItemDataRow != null &&
						Container.MetaDataItem.ItemDataRow["NUM1"] != DBNull.Value)
					{
						return true;
					}
				}
				else if (String.Compare(oField.Field, "DATE1", true) == 0 && ItemDataRow["DATE1"] != DBNull.Value)
				{
					if (Container != null &&
						Container.MetaDataItem != null &&
						Container.MetaDataItem.ItemDataRow != null &&
						Container.MetaDataItem.ItemDataRow["NUM2"] != DBNull.Value)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		///updates all linked item MathMacros, recalculates and commits self
		/// </summary>
		public bool RecalcAndCommitMathMacros()
		{
			return RecalcAndCommitMathMacros(false);
		}
		public bool RecalcAndCommitMathMacros(bool bCommitAllChanges)
		{
			ArrayList oFields, oValues;
			return RecalcAndCommitMathMacros(bCommitAllChanges, out oFields, out oValues);
		}
		public bool RecalcAndCommitMathMacros(bool bCommitAllChanges, out ArrayList oFields, out ArrayList oValues)
		{
			oFields = null;
			oValues = null;

			try
			{
				// When bCommitAllChanges is set, the commit is attempted even if no macro changed
				// anything. A commit still happens only when ChangedItemFields reports a change.
				if (RecalcMathMacros() || bCommitAllChanges)
				{
					if (ChangedItemFields(ItemDataRow, out oFields, out oValues, false))
					{
						Commit();
						return true;
					}
				}
			}
			catch (Exception oErr) { Trace.Write(oErr); }
			// False covers no change, no commit and a swallowed exception alike.
			return false;
		}
		private void UpdateLinkedWFMacros()
		{
			try
			{
				if (!DisableUpdateLinkedMathMacros)
				{
					// no need to update linked WF items if there are no WF's linked to this item
					if (m_iHasWorkflow == 0)
						return;

					string[] sWFIntanceKeys = null;
					sWFIntanceKeys = GetRelItemKeys("WORKFLOWINSTANCE", ItemType + "WF", true);
					// DisableUpdateLinkedMathMacros is checked again after the lookup.
					if (null != sWFIntanceKeys && !DisableUpdateLinkedMathMacros)
					{
						m_iHasWorkflow = 1;
						// Use temporary item for each WF instance and recalc it with path from WF to this item (main item)
						bool bDoNotifications = Application.Config.EnableNotifications;
						// One instance object is reused for each key, which is reassigned on every
						// pass instead of building a new item.
						GaltaNiaWFInstance oWFInstance = new GaltaNiaWFInstance(ItemKey, ItemType, m_App);

						foreach (string sWFInstanceKey in sWFIntanceKeys)
						{
							oWFInstance.ItemKey = sWFInstanceKey;
							oWFInstance.MainItem = this;

							oWFInstance.UpdateMacroForWFLinkInstances(bDoNotifications);
						}
					}
					else
						m_iHasWorkflow = 0;
				}
			}
			catch (Exception oErr)
			{
				System.Diagnostics.Trace.WriteLine(oErr);
			}
		}

		/// <summary>
		/// Returns true if item has children of specifiec type
		/// </summary>
		public bool HasChildren(string sChildType, string sRelType)
		{
			// Only this overload checks Exists. The other overloads query by ItemKey directly.
			if (!Exists)
				return false;
			return Application.Item.HasChildren(ItemKey, sChildType, sRelType);
		}
		public bool HasChildren(string sChildType)
		{
			return Application.Item.HasChildren(ItemKey, sChildType);
		}
		/// <summary>
		/// Returns true if item has parents of specifiec type
		/// </summary>
		public bool HasParents(string sParentType)
		{
			return Application.Item.HasParents(ItemKey, sParentType);
		}
		public bool HasParents(string sParentType, string sRelType)
		{
			return Application.Item.HasParents(ItemKey, sParentType, sRelType);
		}
		/// <summary>
		/// Returns number of available children of type sChildtype in relation sRelType
		/// </summary>
		public virtual int CountChildren(string sChildType, string sRelType)
		{
			// Determine the filter for the children
			string sCurrentCharFilter = string.Empty;
			int iResult = 0;
			if (IncludeCharFilter)
				sCurrentCharFilter = Application.Item.GetCurrentCharFilter(this, sChildType, 0);

			if (!m_App.Config.AllowMultiConBook && string.Compare(sChildType, "CONTACT", true) == 0
				&& string.Compare(ItemKey, "CONFILEUNDEF", true) == 0)
			{
				// With a single contact book, the undefined contact file is counted with the
				// item's own filter instead of the character filter.
				sCurrentCharFilter = SequenceToItSequence(Filter.GetFilterSQL());
			}
			// "ALL" means no filter, so it is sent as empty. Besides filtering nothing, this
			// allows the AB_ACTIVE addition and the lock-reset path below.
			if (0 == string.Compare(sCurrentCharFilter, "ALL"))
				sCurrentCharFilter = string.Empty;
			if (DornenoGlobal.ConvertNullAndTrim(DisplayContext["RelatedBookKeyToFilter"]).Length > 0)
			{
				if (string.Compare(ItemKey, "USERMENU", true) == 0 && !m_App.Config.SetBookHandlersFromUserRights)
				{
					// For the user menu, the cached unfiltered count is used first. Only a zero
					// count loads the USRINFO children, keys only, and counts their rows.
					iResult = UnfilteredRecordCount;
					if (iResult == 0)
					{
						KeysOnly = true;
						SetItemFromParent("USRINFO");
						if (ItemDataSet != null && ItemDataSet.Tables.Count > 0)
							iResult = ItemDataSet.Tables[0].Rows.Count;
						KeysOnly = false;
					}
				}
			}
			else
			{
				string sRel = sRelType;
				if (string.Compare(sChildType, "WORKFLOWINSTANCE", true) == 0 &&
					DornenoGlobal.ConvertNullToBool(DisplayContext["CountArchivedWorkflow"]))
				{
					// The archived workflow reltype is appended after a pipe, so both relation
					// types are counted together.
					sRel = sRelType + "|" + ItemType + "ARCHIVEWF";
				}
				iResult = Application.Item.CountChildren(ItemKey, sChildType, sRel, sCurrentCharFilter);
				if (ItemKey.Contains("AB_ACTIVE") && string.IsNullOrEmpty(sCurrentCharFilter))
					iResult += Application.Item.CountChildren(ItemKey.Replace("ACTIVE", "ASSIGN"), sChildType, sRel, sCurrentCharFilter);
				if (sRel.Length == 0 && iResult < DornenoGlobal.ConvertNullToInt32(DisplayContext["MinCount"]))
				{
					//Do reset
					iResult = Application.Lock.ResetLockData(ItemKey, sChildType + (sCurrentCharFilter.Length > 0 ? "-" + sCurrentCharFilter : string.Empty), false, sCurrentCharFilter.Length > 0);
				}
			}
			return iResult;
		}
		/// <summary>
		/// Returns number of available children of type sChildtype
		/// </summary>
		public virtual int CountChildren(string sChildType)
		{
			return CountChildren(sChildType, "");
		}

		/// <summary>
		/// Returns primary related item sKeys separated by |
		/// </summary>
		public string PrimaryRelatedItems()
		{
			return PrimaryRelatedItems(string.Empty);
		}

		/// <summary>
		/// Returns the filtered list of parent item keys
		/// </summary>
		public string[] FilterRelItemKeys(string[] aRelItemKeys, string sItemFilter)
		{
			if (aRelItemKeys != null && aRelItemKeys.Length > 0)
			{
				// sItemFilter is appended as raw SQL, and each key is tested with one query per
				// key.
				string sSql = "SELECT ITEM_KEY FROM ITEM WHERE ITEM_KEY=%KEY% AND " + sItemFilter;
				int i, j = aRelItemKeys.Length;

				for (i = 0; i < aRelItemKeys.Length; i++)
				{
					if (m_App.DataConn.SqlFirstString(sSql.Replace("%KEY%", m_App.DataConn.SqlEncode(aRelItemKeys[i]))).Length == 0)
					{
						// The caller's array is changed in place. Rejected entries become empty
						// strings, and j counts the survivors.
						aRelItemKeys[i] = string.Empty;
						j--;
					}
				}
				// The result array holds exactly the surviving keys, in their original order. If
				// every key is rejected, it is an empty array, not null.
				string[] aResult = new string[j];
				j = -1;
				for (i = 0; i < aRelItemKeys.Length; i++)
				{
					if (aRelItemKeys[i].Length > 0)
					{
						j++;
						aResult[j] = aRelItemKeys[i];
					}
				}
				return aResult;
			}
			else
				return null;
		}

		/// <summary>
		/// Returns array of itemkeys set that directly relate to this item based on child/parent type and 
		/// and reltype
		/// </summary>
		public string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent)
		{
			return GetRelItemKeys(sRelItemType, sRelType, bIsParent, (GetRelItemKeysParameters)null);
		}
		/// <summary>
		/// To find items that are 'linked to' sOtherItemType (child- or parenttype if bIsParent)
		/// on which you added sRelType (reltype_key) or if sRelType is empty all items that have sOtherItemType as child- or parenttype (if bIsParent)
		/// </summary>
		public string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent, string sItemFilterCondition)
		{
			GetRelItemKeysParameters oParameters = new GetRelItemKeysParameters();
			oParameters.ItemFilterCondition = sItemFilterCondition;
			return GetRelItemKeys(sRelItemType, sRelType, bIsParent, oParameters);
		}

		/// <summary>
		/// Sometimes there is no rel_type for the relation with other_item_type on which you added a rel 
		/// ... but then we probably want all the max X records of other_item_type linked to otheritemtype
		/// Because RetrieveRelatedItems stops searching after the first record is found, we have to set it to ignore rel_type if empty !
		/// </summary>
		public string[] GetRelItemKeys(string sRelItemType, bool bIsParent, ItemRelIncludeRecords irInclude)
		{
			GetRelItemKeysParameters oParameters = new GetRelItemKeysParameters();
			oParameters.IncludeRecords = irInclude;
			// The reltype is passed as empty so that every relation to sRelItemType is included,
			// limited by irInclude.
			return GetRelItemKeys(sRelItemType, string.Empty, bIsParent, oParameters);
		}
	}
}
