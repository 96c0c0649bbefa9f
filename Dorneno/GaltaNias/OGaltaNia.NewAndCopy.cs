using System;
using System.Data;
using System.Diagnostics;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.DornenoDoc.PerformanceCounters;
using Dorneno.GaltaNia;
using Item = Dorneno.DornenoDoc.Orm.Model.Item;

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNia : IGaltaNia
	{
		#region Public Methods

		#region New Item related methods

		/// <summary>
		/// Should only be called from inherited classes.
		/// If you want to create a new item use your inherited class (i.e. GaltaNiaDocument) and the inherited
		/// classes's NewItem method.
		/// </summary>
		/// <param name="sParentKey">Target parent key. If the item type is a primary book item type, and the parentkey
		/// is BASKET, a hierarchical global key is selected as the parentkey</param>
		/// <param name="sItemType">Target item type</param>
		/// <param name="sItemKey">Unique item key</param>
		/// <param name="bCalledFromInheritedClass">Should always be true.</param>
		/// <param name="bCheckPrimaryKey">When true primary key is checked first. When a deleted item
		/// with the same primary key is found, the item is deleted. If the parent key = PERSONALBOOKS
		/// and the item type is PERSONALBOOK, the item is automatially reinstated.</param>
		/// <param name="bCopyFrom">when True, GETDEFAULT is not called!! copying is done in the first call to AUTOCOPY</param>
		/// <returns></returns>
		protected bool NewItem(string sParentKey,
			string sItemType,
			string sItemKey,
			bool bCalledFromInheritedClass,
			bool bCheckPrimaryKey,
			bool bCopyFrom)
		{
			long lSeq;
			string sInsert = string.Empty;
			string sRelInsert = string.Empty;
			Dorneno.GaltaNia.GaltaNia.RelTypeInfo rtiRelation;
			string sFieldList = "";
			string sValues = string.Empty;
			bool storeScanContext = ((this is IGaltaNiaScan) && DornenoGlobal.ConvertNullToBool(DisplayContext["StoreScan"]));
			bool bInsertDone = false;

			try
			{
				if (sItemKey == null || sItemKey.Length == 0)
				{
					throw new Exception("sItemKey must be a non-empty string");
				}

				if (bCheckPrimaryKey && m_App.Item.ItemExistsOrDeleted(sItemKey))
				{
					// An existing or deleted key under PERSONALBOOKS is undeleted and creation
					// continues. Under any other parent the same key ends creation with false.
					if (string.Compare(sParentKey, "PERSONALBOOKS", true) == 0)
					{
						//Dit is bedoeld voor reinstate van persoonlijke map
						ItemKey = sItemKey;
						UndeleteItem(false);
					}
					else
					{
						Trace.WriteLine("Primary key violation (NewItem will return false): " + sItemKey);
						return false;
					}
				}

				if (!bCalledFromInheritedClass && sItemType != null && sItemType == "USRINFO")
				{
					throw new Exception("GaltaNia.NewItem may not be called for type USRINFO, use GaltaNiaUser.NewItem instead.");
				}

				//bepaling rol data (table, TCTYPE_KEY, IRELTYPE_KEY, table parent, table child)

				rtiRelation = GetRelTypeInfo(sParentKey, sItemType);
				rtiRelation.ChildKey = sItemKey;
				rtiRelation.PrimaryRel = 1;

				//Check if we're dealing with new style global number item, di hierarchical book
				string sItemSequenceRoot = sParentKey;
				string sItemSequenceItemType = sItemType;
				IGaltaNiaContainer container = m_diParent;
				if ((m_App.MainItemTypes.IndexOf("|"+sItemType.ToUpper()+"|") >= 0))
				{
					if (container == null)
					{
						container = new GaltaNiaContainer(sParentKey, Application);
					}
				
					if (container.IsHierarchicalBook)
					{
						sItemSequenceRoot = container.HierarchicalRootBookKey;
						// For a hierarchical book a sequence is still drawn under the real parent
						// with the real item type, but its value is discarded. The number stored
						// on the item comes from the GLOBALNUM sequence of the root book below, so
						// numbering runs across the whole hierarchy.
						Application.Lock.GetNewSequence(sParentKey, sItemSequenceItemType, string.Empty, Application.User.UserName, sItemKey);
						sItemSequenceItemType = "GLOBALNUM";
					}
				}

				lSeq = Application.Lock.GetNewSequence(sItemSequenceRoot, sItemSequenceItemType, string.Empty, Application.User.UserName, sItemKey);

				// A zero or negative sequence stops creation for every type except
				// WORKFLOWLINKINSTANCE, which is created even without a usable number.
				if (lSeq <= 0 && string.Compare(sItemSequenceItemType, "WORKFLOWLINKINSTANCE", true) != 0)
				{
					Trace.WriteLine(string.Format("Skip item creation for {0}, item type {1}. No proper sequence number generated.", sParentKey, sItemSequenceItemType) , "ERROR");
					return false;
				}

				if (string.Compare(Application.AppId, "COMPUTERACTION", true) == 0)
				{
					sValues = "COMPUTERACTION";
				}
				else
				{
					sValues = m_App.User.UserName;
				}

				sParentKey = sParentKey.TrimEnd();
				string sItemTimestamp = DornenoGlobal.TimestampString();
				
				bool newDataModel = m_App.Config.FeatureEnabled(Feature.DataModelConvert039);
				// Create the ITEMREL with the SQL command
				string ITEMREL_KEY = DornenoGlobal.DornenoGetUID();
				if (sParentKey.Length > 0)
				{
					sRelInsert = "INSERT INTO ITEMREL(ITEMREL_KEY, PARENT_KEY, CHILD_KEY, PARENT_TYPE, CHILD_TYPE, PRIMARY_REL, RELTYPE_KEY, SEQUENCE) VALUES ('" + ITEMREL_KEY + "'," + m_App.DataConn.SqlEncode(sParentKey) +
						"," + m_App.DataConn.SqlEncode(rtiRelation.ChildKey) +
						"," + m_App.DataConn.SqlEncode(rtiRelation.ParentType) +
						"," + m_App.DataConn.SqlEncode(rtiRelation.ChildType) + ", '" + rtiRelation.PrimaryRel +
						"'," + m_App.DataConn.SqlEncode(rtiRelation.RelTypeKey) + ", " + lSeq + ")";
				}

				if (newDataModel)
				{
					Item item = new Item();
					item.ItemKey            = sItemKey;
					item.ItemTypeKey        = sItemType;
					item.ItemTimestamp      = sItemTimestamp;
					item.Sequence           = DornenoGlobal.ConvertNullToInt32(lSeq);
					item.ParentKey          = sParentKey;
					item.ItemCreatedBy      = sValues;
					m_App.DataConn.Orm.Item.Add(item);
				}
				else
				{
					sInsert = "INSERT INTO ITEM(ITEM_KEY, ITEMTYPE_KEY, ITEM_TIMESTAMP, IT_SEQUENCE, IT_PARENT_KEY, ITEM_CREATED_BY) VALUES (" +
						m_App.DataConn.SqlEncode(sItemKey) + "," +
						m_App.DataConn.SqlEncode(sItemType) + ",'" +
						sItemTimestamp + "'," +
						lSeq.ToString() + "," +
						m_App.DataConn.SqlEncode(sParentKey) + "," +
						m_App.DataConn.SqlEncode(sValues) + ")";
					bInsertDone = (m_App.DataConn.SqlExec(sInsert)>0);
				}

				// Under the new data model the row is handed to the ORM and no affected-row count
				// is available, so it counts as inserted. Under the old model only a positive
				// SqlExec result counts.
				if (newDataModel ||bInsertDone) 
				{
					if (m_App.IsAdminApp && string.Compare(m_App.AppId, "CONTINUOUSBACKGROUNDSERVICE_BARCODE", true) != 0)
					{
						m_App.Audit.Data.AddAuditData("ITEMTYPE_KEY|PARENT_KEY", sItemType + "|" + sParentKey, "NEWITEM", sItemKey);
					}
					else if (ShouldAudit)
					{
						m_App.AuditRecord("ITEM", sItemKey, App.AuditType.New, string.Empty, Index.None, string.Empty);
						if (string.Compare(sItemType, "BLOB", true) == 0)
						{
							m_App.AuditRecord("ITEMREL", ITEMREL_KEY, App.AuditType.New, string.Empty, Index.UniqueBlobItemAttempts, m_App.Audit.AuditLinkUnlinkItemAttempts(sItemKey, sItemType, "Link"));
						}
					}
					m_iExistsOrDeleted = 1;
					m_iExists = 1;

					bInsertDone = true;
				}
				// The ITEMREL row goes in after the ITEM row and only when a parent key was given.
				// Its result is not checked, so an item can exist without its primary relation.
				if (sRelInsert.Length > 0)
				{
					m_App.DataConn.SqlExec(sRelInsert);
				}

				// Read options from displaycontext
				bool bAnswerWindow = DornenoGlobal.ConvertNullToBool(DisplayContext["ANSWERWINDOW"]);
				string sJoinNowAnswerWindowItemInputs = string.Empty;
				if (bAnswerWindow)
				{
					sJoinNowAnswerWindowItemInputs = DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedRoleItemInput"]);
				}
				string sExtId = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ProvidedExtId"]);
				bool doNotIndex = DornenoGlobal.ConvertNullToBool(DisplayContext["DONOTINDEX"]);

				// NewItemDone, now store values in member variables
				ItemKey = sItemKey;

				// This builds the cached data row in memory. ItemDataRow is read and written
				// further down, for example for IT_EXTID, so this step must come before those
				// writes.
				if (bInsertDone)
				{
					m_iExistsOrDeleted = 1;
					m_iExists = 1;
					m_diParent = container;
					FetchNewItemDataRow(sItemKey,sItemType, sItemTimestamp, lSeq, sParentKey, sValues);
				}

				if (!doNotIndex)
				{
					AddOrUpdateExternalSearchIndex();
				}

				#region copy present form external identifier
				if (m_App.Config.ExternalIdColumnExists)
				{
					if (sExtId.Length > 0)
					{
						ItemDataRow["IT_EXTID"] = sExtId;
					}
					else if (m_App.Config.DefaultExternalIdentifierPrefix.Length > 0 && ((m_App.MainItemTypes + "|BLOB|").IndexOf("|" + sItemType +"|") >= 0))
					{
						ItemDataRow["IT_EXTID"] = m_App.Config.DefaultExternalIdentifierPrefix + Guid.NewGuid().ToString("D");
					}
				}
				#endregion copy present form external identifier

				// The option values read from DisplayContext before the row was built are written
				// back here. Later steps then see the same ANSWERWINDOW and role-input values as
				// before creation.
				DisplayContext["ANSWERWINDOW"] = bAnswerWindow;

				// Restore the SelectedRoleItemInput if we made one for JoinNow
				if (!string.IsNullOrEmpty(sJoinNowAnswerWindowItemInputs))
				{
					DisplayContext["SelectedRoleItemInput"] = sJoinNowAnswerWindowItemInputs;
				}

				m_sParentItem = sParentKey;

				if(!storeScanContext)
				{
					SetDefaultUserRights();
				}
				m_sFieldsNotTobeCopied = string.Empty;

				// When creating workflow settings ensure macros are disabled.
				if (string.Compare(sItemType, "DEFAULTWORKFLOWSETTING")==0)
				{
					DisableMathMacros = true;
				}

				if (!WorkflowInternalItemType(sItemType) && !storeScanContext)
				{
					// Fields filled by the defaults are recorded in m_sFieldsNotTobeCopied.
					// CopyFieldsFromSource then skips them, so a later copy cannot overwrite a
					// default.
					UpdateDefaultFields(ref sFieldList, "", bCopyFrom);
					//The UpdateDefaultFields may already have assigned a value to other fields, so let's save that.
					m_sFieldsNotTobeCopied = sFieldList;
				}

				// The return value depends on Exists, not on bInsertDone. An item that was
				// undeleted instead of inserted can still report success.
				if (Exists)
				{
					m_App.ItemEvent("NEW", this);

					if (string.Compare(ChildType, "BOOK", true) == 0)
					{
						CacheReset();
					}
					m_App.Performance.IncrementPerformanceCounter(DornenoPerformanceCounterType.DocumentsCreated);

					return true;
				}
				else
				{
					return false;
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
				return false;
			}
		}

		private void FetchNewItemDataRow(string sItemKey, string sItemType, string sTimestamp, long lSeq, string sParentKey, string sItemCreatedBy)
		{
			try
			{
				DataTable dt = m_App.Item.ItemDataTable;

				m_dsItem = dt.DataSet;
				m_drItem = dt.NewRow();

				m_drItem["ITEM_KEY"] = sItemKey;
				m_drItem["ITEMTYPE_KEY"] = sItemType;
				m_drItem["ITEM_TIMESTAMP"] = sTimestamp;
				m_drItem["IT_SEQUENCE"] = lSeq;
				m_drItem["IT_PARENT_KEY"] = sParentKey;
				m_drItem["ITEM_CREATED_BY"] = sItemCreatedBy;

				dt.Rows.Add(m_drItem);
				// AcceptChanges marks the new row as unchanged, so these values, which are already
				// stored, are not treated as pending edits on the next commit.
				m_drItem.AcceptChanges();

				m_sParentItem = sParentKey;
				m_sItemType = sItemType;
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
		}

		private void SetDefaultUserRights()
		{
			bool bFlag = false;
			try
			{
				//20070216: Record the default right for the user(not for groups) in the document only if the item is a template.
				//If the user is not part of the users group explicitly, he should not see this template on the log on page 
				if (string.Compare(ParentItem, "DOCUMENTTEMPLATE", true) == 0)
				{
					if (m_App.User.UserName.Length > 0)
					{

						// Outside the admin application the user always gets rights on a new
						// template. Inside it, the user gets them only when the configuration
						// allows it. A user with an empty name never gets them.
						bFlag = m_App.IsAdminApp == false || (m_App.IsAdminApp && m_App.Config.CanSetRightOnNewTemplate);
					}
					if (bFlag)
					{
						new DornenoRights(m_App).SetUserItemRights(m_App.User.UserName, this.ItemKey, 15);
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
		}

		#endregion

		#region Copy and/or Move Galtania related methods

		public bool NewItemFrom(string sSourceItemkey, string sParentKey, string sItemType)
		{
			bool bResult = false;
			IGaltaNia diSource = null;

			try
			{
				if (sSourceItemkey != null && sSourceItemkey.Length > 0)
				{
					diSource = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sSourceItemkey, Application, null);

					bool bCopyFromSource = false;
					// OWNINITIATIVE makes NewItem run the defaults (bCopyFrom false). Otherwise
					// defaults are left to the copy.
					bool bOwnInitiative = DornenoGlobal.ConvertNullToBool(DisplayContext["OWNINITIATIVE"]);
					if (bOwnInitiative)
					{
						bCopyFromSource = false;
					}
					else
					{
						bCopyFromSource = true;
					}
					// The result of NewItem is ignored here; the Exists check below decides
					// whether anything is copied.
					NewItem(sParentKey, sItemType, DornenoGlobal.DornenoGetUID(), false, false, bCopyFromSource);
					Trace.WriteLine(string.Format("New copy item {0}", ItemKey));

					if (diSource.Exists && Exists)
					{
						Trace.WriteLine("Source and target exist");
						ReferenceCopyItems enuRefCopyItem = new ReferenceCopyItems();

						DornenoReferenceCopyItem itmRefCopyItem = null;

						//Get copy settings for item type.
						if (string.Compare(diSource.ItemType, ItemType, true) != 0)
						{
							CopyLinkFields(diSource.ItemKey);
						}
						else
						{
							switch (diSource.ItemType.ToUpper())
							{
								case "DOCUMENT":
									enuRefCopyItem = ReferenceCopyItems.Document;
									break;
								case "FOLDER":
									enuRefCopyItem = ReferenceCopyItems.Folder;
									break;
								case "ADDRESS":
									enuRefCopyItem = ReferenceCopyItems.Address;
									break;
								case "CONTACT":
									enuRefCopyItem = ReferenceCopyItems.Contact;
									break;
								case "LBCATALOG":
									enuRefCopyItem = ReferenceCopyItems.LBCatalog;
									break;
								case "ACTIVITY":
									//clear unneeded fiels:
									ItemDataRow["TEXT7"] = DBNull.Value;
									ItemDataRow["DATE1"] = DBNull.Value;
									ItemDataRow["DATE2"] = DBNull.Value;
									ItemDataRow["DATE3"] = DBNull.Value;
									ItemDataRow["DATE4"] = DBNull.Value;
									ItemDataRow["TEXT8"] = DBNull.Value;
									break;
								default:
									break;
							}
							// A source with profile EMAILDOC uses the mail message copy settings,
							// whatever its item type.
							if (string.Compare(diSource.ItemProfileKey, "EMAILDOC") == 0)
							{
								enuRefCopyItem = ReferenceCopyItems.MailMessage;
							}
							if (enuRefCopyItem != ReferenceCopyItems.Null)
							{
								itmRefCopyItem = Application.Config.ReferenceCopy[enuRefCopyItem];
							}
							else if (Application.Item.IsCustomItemType(diSource.ItemType))
							{
								itmRefCopyItem = Application.Config.ReferenceCopy.GetReferenceCopyItem(diSource.ItemType);
							}

							// When the settings forbid folder copying, the folder field is added
							// to the exclusion list before the field copy.
							if (itmRefCopyItem != null && !itmRefCopyItem.CanCopyFolders)
							{
								m_sFieldsNotTobeCopied += FolderTableField() + "|";
							}

							CopyFieldsFromSource(diSource);


							if (itmRefCopyItem != null && itmRefCopyItem.CanCopyNotes)
							{
								Memo = diSource.Memo;
								StoreNotesInMemo(diSource.ItemNotes);
							}

						}

						if (itmRefCopyItem != null) //not for user, will copy from database context
						{

							CopyContactType = ContactTypeToCopy.None;
							// When addresses are copied, every contact is copied in this pass.
							// Otherwise only direct contacts are copied, and indirect ones stay
							// excluded unless the address step below picks them up.
							if (itmRefCopyItem.CanCopy("CONTACT"))  //no copy of this type without links
							{
								if (itmRefCopyItem.CanCopyAddresses)
								{
									// Copy all contact regardles if from direct or indirect relations, used by copyitem (when not using RefCopy)
									CopyContactType = ContactTypeToCopy.CopyAllContacts;
								}
								else
								{
									CopyContactType = ContactTypeToCopy.CopyDirectContacts;
								}

								CopyRelatedItem(diSource, "CONTACT");
							}

							if (itmRefCopyItem.CanCopyAddresses)
							{
								CopyRelatedItem(diSource, "ADDRESS");

								// Copy linked contact as well
								// Only copy indirect linked contacts when current item is the indirect document/folder.
								// If current item is address or a contact itself, then we are copying the address or contact of a document or folder.

								if (string.Compare(ItemType, "CONTACT") != 0 &&
									string.Compare(ItemType, "ADDRESS") != 0 &&
									CopyContactType != ContactTypeToCopy.CopyAllContacts)
								{
									CopyContactType = ContactTypeToCopy.CopyIndirectContacts;
									CopyRelatedItem(diSource, "CONTACT");
								}
							}
							// Folders listed in RefCopySkipItemTypes are never copied. A folder
							// source with a workflow instance in the skip list also skips the
							// subfolder copy.
							if (itmRefCopyItem.CanCopyFolders && RefCopySkipItemTypes.IndexOf("|FOLDER|") < 0)
							{
								// We don't want to copy a couple to a document in a folder, so make sure current item isn't a document
								// tmu 22909 We do want to link a folder to a document, but not copy the folder couple -> so skip subfolder copy for this situation
								if (string.Compare(diSource.ItemType, "FOLDER", true) != 0 || RefCopySkipItemTypes.IndexOf("|WORKFLOWINSTANCE|") < 0)
								{
									bResult = CopyRelatedItem(diSource, "FOLDER");

									// Tabs only belong to a document (tmu 24119)
									if (bResult && string.Compare(ItemType, "DOCUMENT", true) == 0)
									{
										bResult = CopyRelatedItem(diSource, "TABS");
									}
								}
							}

							// Copy all other root item type.
							foreach (string sItem in Application.Item.RootItemTypes.Split('|'))
							{
								if (Application.Item.IsCustomItemType(sItem))
								{
									if (itmRefCopyItem.CanCopy(sItem))
									{
										bResult = CopyRelatedItem(diSource, sItem);
									}
								}
							}

							// The activity step copies workflow instances when workflow is in use
							// and plain activities otherwise.
							string sWorkflowItemType = Application.Config.UseWorkflow ? "WORKFLOWINSTANCE" : "ACTIVITY";

							if (itmRefCopyItem.CanCopyDocuments)
							{
								bResult = CopyRelatedItem(diSource, "DOCUMENT");
							}


							//Copy the activity only when the document/folder does not have a workflowinstance. When workflow instance exits, the active is tied to workflow instance, no need to copy.
							if (RefCopySkipItemTypes.IndexOf("|" + sWorkflowItemType + "|") == -1 && itmRefCopyItem.CanCopyActivities)
							{
								bResult = CopyRelatedItem(diSource, sWorkflowItemType);
							}

							if (RefCopySkipItemTypes.IndexOf("|BLOB|") == -1)
							{
								if (itmRefCopyItem.CanCopyAttachments)
								{
									if (Application.FileMainItemTypes.IndexOf("|" + diSource.ItemType +"|") >= 0)
									{
										bResult = CopyRelatedItem(diSource, "BLOB");
									}
								}
							}

							if (itmRefCopyItem.CanCopyCatchwords)
							{
								bResult = CopyRelatedItem(diSource, "CATCHWORD");
							}

							if (itmRefCopyItem.CanCopyMailingCodes)
							{
								bResult = CopyRelatedItem(diSource, "TABLECON");
							}

							if (itmRefCopyItem.CanCopyLBCatalog)
							{
								bResult = CopyRelatedItem(diSource, "LBCATALOG");
							}

							if (itmRefCopyItem.CanCopyOriginalDocuments)
							{
								if (!DornenoApp.Config.IsJoinNow)
								{
									if (string.Compare(diSource.ItemType, "DOCUMENT") == 0 && string.Compare(ItemType, "DOCUMENT") == 0)
									{
										LinkItemByKey(sSourceItemkey, "DOCCOPY", true);
									}
									else if (string.Compare(diSource.ItemType, "FOLDER", true) == 0 && string.Compare(ItemType, "FOLDER", true) == 0)
									{
										LinkItemByKey(sSourceItemkey, "FOLDERFOLD", true);
									}
								}
							}
						}
					}

					// Commit runs and true is returned whenever both items were reached, even if
					// some related-item copies returned false.
					Commit();
					bResult = true;

				}
			}
			catch (Exception e)
			{
				Trace.Write(e);
			}
			return bResult;
		}

		public void CopyFieldsFromSource(IGaltaNia Source)
		{
			CopyFieldsFromSource(Source, string.Empty);
		}
		/// <summary>
		/// Copies field from the source item to the current item.
		/// </summary>
		/// <param name="Source">Aanroepende item.</param>
		/// <param name="sFieldsNotToCopy">_
		/// A string providing the DB fieldnames never to be copied between the two items. </param>
		/// See also: GaltaNiaSearchDef.DisplayDetails( )
		public void CopyFieldsFromSource(IGaltaNia Source, string sFieldsNotToCopy)
		{
			CopyFieldsFromSource(Source,sFieldsNotToCopy, false);
		}

		public void CopyFieldsFromSource(IGaltaNia Source, string sFieldsNotToCopy, bool bSkipCommit)
		{
			try
			{
				// Wraps the list in pipes so each name can be matched as "|NAME|". For example
				// "SUBJECT1|SUBJECT2" becomes "|SUBJECT1|SUBJECT2|", and an empty list becomes
				// "|".
				if (!sFieldsNotToCopy.StartsWith("|"))
				{
					sFieldsNotToCopy = "|" + sFieldsNotToCopy;
				}
				if (!sFieldsNotToCopy.EndsWith("|"))
				{
					sFieldsNotToCopy += "|";
				}
				if (m_sFieldsNotTobeCopied.Length > 0)
				{
					//add the local sFieldsNotToCopy
					sFieldsNotToCopy += m_sFieldsNotTobeCopied;
					// Catch the forgotten pipe for the last member
					if (!sFieldsNotToCopy.EndsWith("|"))
					{
						sFieldsNotToCopy += "|";
					}
				}

				//When items are copied the SEQUENCE and the PROCESSED field of an item should never be copied, this resulted in missing images in the viewer for instance,
				//since there is a unique index build on this Sequence column.
				sFieldsNotToCopy = sFieldsNotToCopy + "SEQUENCE|PROCESSED|" + "BARCODE|";

				string sFieldNotToBeSkipped = "|PROCESSED|";
				if (DornenoApp.Config.IsJoinNow)
				{
					// With JoinNow, PROCESSED is removed from the list again, so it is copied like
					// any other field.
					sFieldsNotToCopy = sFieldsNotToCopy.Replace(sFieldNotToBeSkipped, "|");
				}

				// Column names are upper-cased before matching, so the list must be upper-cased
				// too for the match to work.
				sFieldsNotToCopy = sFieldsNotToCopy.ToUpper();

				//Copy user fields
				foreach (DataColumn dc in Source.ItemDataRow.Table.Columns)
				{
					string sColumnName = dc.ColumnName.ToUpper();

					// Every column starting with IT is skipped, except ITEM_APPLIES_TO. Key, type,
					// sequence and parent columns therefore keep the values of the new item.
					if (sColumnName.StartsWith("IT") && string.Compare("ITEM_APPLIES_TO", sColumnName) != 0)
					{
						continue;
					}

					// Only copy into fields that are still empty
					string val = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sColumnName]);
					// Only empty target fields are filled, so values set by defaults or by the
					// caller before the copy are kept.
					if (sFieldsNotToCopy.IndexOf("|" + sColumnName + "|") < 0 &&
						val.Length == 0)
					{
						ItemDataRow[sColumnName] = Source.ItemDataRow[sColumnName];
						string valAfterCopy = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sColumnName]);
						if (!string.IsNullOrEmpty(valAfterCopy))
						{
							Trace.WriteLine($@"Field {sColumnName} copied with value {valAfterCopy}");
						}
					}
				}
				// Pass bSkipCommit to batch the copy with further changes before a single commit.
				if (!bSkipCommit)
				{
					Commit();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="diSource">galtania</param>
		/// <param name="sRelatedItemtype">itemtype</param>
		/// <returns>true/false</returns>
		public bool CopyRelatedItem(IGaltaNia diSource, string sRelatedItemtype)
		{
			return CopyRelatedItem(diSource, sRelatedItemtype, string.Empty);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="diSource">source item</param>
		/// <param name="sRelatedItemtype">the item type</param>
		/// <param name="sRelatedItemKeysToCopy">to be copied related items from the source item.
		/// this is a string surrounded by | characters for example: "|1234567890123445|6543216543210|16544654654|"</param>
		/// <returns>result</returns>
		public bool CopyRelatedItem(IGaltaNia diSource, string sRelatedItemtype, string sRelatedItemKeysToCopy)
		{
			bool bResult = false;
			bool bRelated = false;
			string sRelTypeKey = string.Empty;
			string sSQL = string.Empty;
			DataSet dstLinkedItems = null;
			string sColName = "CHILD_KEY";

			try
			{
				bool isCatchwordItem = (string.Compare(sRelatedItemtype, "CATCHWORD", true) == 0);



				if (isCatchwordItem)
				{
					sSQL = "SELECT R.* FROM ITEMREL R, CATCHWORD I WHERE R.PARENT_KEY = " + Application.DataConn.SqlEncode(diSource.ItemKey) +
						" AND R.PARENT_TYPE = " + Application.DataConn.SqlEncode(diSource.ItemType) +
						" AND R.CHILD_TYPE = " + Application.DataConn.SqlEncode(sRelatedItemtype) +
						" AND I.ITEM_KEY = R.CHILD_KEY AND R.ITEMREL_DELETED IS NULL AND I.CTW_DELETED IS NULL";
				}
				else
				{
					sSQL = "SELECT R.* FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY = " + Application.DataConn.SqlEncode(diSource.ItemKey) +
						" AND R.PARENT_TYPE = " + Application.DataConn.SqlEncode(diSource.ItemType) +
						" AND R.CHILD_TYPE = " + Application.DataConn.SqlEncode(sRelatedItemtype) +
						" AND I.ITEM_KEY = R.CHILD_KEY AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
					sSQL += m_App.Item.ItemAppliesToCond(sRelatedItemtype);
				}

				// Workflow instances are limited to the relation type made of the source type plus
				// "WF", for example DOCUMENTWF for a document.
				if (string.Compare(sRelatedItemtype, "WORKFLOWINSTANCE") == 0)
				{
					sSQL += " AND RELTYPE_KEY = " + m_App.DataConn.SqlEncode(diSource.ItemType + "WF");
				}

				if (!isCatchwordItem)
				{
					sSQL += " ORDER BY IT_SEQUENCE";
				}
				dstLinkedItems = new DataSet();
				Application.DataConn.SqlQuery(sSQL, dstLinkedItems, "LINKEDITEMS", Index.LinkedItemsByParent);

				// tmu:30142 - if no child item was found, it is possible the child item link is not created under the correct (source) child item.
				if (dstLinkedItems != null && dstLinkedItems.Tables.Count > 0 && dstLinkedItems.Tables[0].Rows.Count == 0)
				{
					sSQL = "SELECT * FROM ITEMREL WHERE CHILD_KEY = " + Application.DataConn.SqlEncode(diSource.ItemKey) +
									" AND CHILD_TYPE = " + Application.DataConn.SqlEncode(diSource.ItemType) +
									" AND PARENT_TYPE = " + Application.DataConn.SqlEncode(sRelatedItemtype) +
									" AND ITEMREL_DELETED IS NULL";

					if (string.Compare(sRelatedItemtype, "WORKFLOWINSTANCE") == 0)
					{
						sSQL += " AND RELTYPE_KEY = " + m_App.DataConn.SqlEncode(diSource.ItemType + "WF");
					}

					if (string.Compare(sRelatedItemtype, "CONTACT") == 0 && CopyContactType != ContactTypeToCopy.CopyAllContacts)
					{
						sRelTypeKey = GetRelTypeForContact(diSource.ItemType, sRelatedItemtype);
						if (sRelTypeKey.Length > 0)
						{
							sSQL += " AND RELTYPE_KEY = " + m_App.DataConn.SqlEncode(sRelTypeKey);
						}

					}
				
					// The first result table is removed so the second query can reuse the name
					// LINKEDITEMS.
					dstLinkedItems.Tables.Remove("LINKEDITEMS");
					Application.DataConn.SqlQuery(sSQL, dstLinkedItems, "LINKEDITEMS", Index.LinkedItemsByChild);

					bRelated = true;
					sColName = "PARENT_KEY";
				}

				if (dstLinkedItems != null && dstLinkedItems.Tables.Count > 0 && dstLinkedItems.Tables[0].Rows.Count > 0)
				{
					string sFileName = string.Empty;
					IGaltaNia diSourceItem = null;
					IGaltaNia diDestinationItem = null;
					string sLinkItem = string.Empty;

					// A single destination object is reused for every row. Each NewItem call on it
					// creates another item under the current one.
					if (("|" + ItemTypes.Blob + "|" + ItemTypes.Scan + "|").IndexOf("|" + sRelatedItemtype + "|") >= 0)
					{
						diDestinationItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(ItemTypes.Blob);
						diDestinationItem.Application = Application;
					}

					if (string.Compare(ItemTypes.Activity, sRelatedItemtype) == 0)
					{
						diSourceItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(ItemTypes.Activity);
						diSourceItem.Application = Application;

						diDestinationItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(ItemTypes.Activity);
						diDestinationItem.Application = Application;
					}

					int iAddresslink = -1;
					DataSet dstJoinNowAxistingRoleAddressLink = null;
					if (string.Compare(sRelatedItemtype, ItemTypes.Address, true) == 0)
					{
						dstJoinNowAxistingRoleAddressLink = diSource.GetRoleDataSet();
					}

					foreach (DataRow drItemRel in dstLinkedItems.Tables[0].Rows)
					{
						sLinkItem = DornenoGlobal.ConvertNullAndTrim(drItemRel[sColName]);
						sRelTypeKey = DornenoGlobal.ConvertNullAndTrim(drItemRel["RELTYPE_KEY"]);

						switch (sRelatedItemtype.ToUpper())
						{
							case "BLOB":
								// An empty filter or "ALL" copies every blob. Any other value is a
								// pipe-delimited key list, for example "K1|K2" becomes "|K1|K2|".
								if (sRelatedItemKeysToCopy != "ALL")
								{
									DornenoDoc.DornenoGlobal.AddPipeIfMissing(ref sRelatedItemKeysToCopy);
								}
								if ((sRelatedItemKeysToCopy.IndexOf("|" + sLinkItem + "|") < 0) &&
									sRelatedItemKeysToCopy.Length != 0 &&
									string.Compare(sRelatedItemKeysToCopy, "ALL", true) != 0)
								{
									continue;
								}

								diSourceItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sLinkItem, Application, ItemTypes.Blob);
								// Get the blob item of the source
								IGaltaNiaBlob srcBlob = (IGaltaNiaBlob) diSourceItem;  
								if (!srcBlob.Exists)
								{
									continue;
								}
								// Should we copy the scans as well? If this is a scan blob, then its copied in this case
								// even when the copy scan attribute isn't checked in sys config, which I think is fair.
								if (srcBlob.IsScan)
								{
									// A scan blob is copied as a new blob, and its scans are
									// copied beneath it.
									diDestinationItem.NewItem(ItemKey, ItemTypes.Blob);
									diDestinationItem.CopyFieldsFromSource(srcBlob);
									diDestinationItem.CopyRelatedItem(srcBlob, ItemTypes.Scan);
								} 
								else
								{
									sFileName = srcBlob.LocalPath;
									if (DornenoFSO.FileExists(sFileName))
									{
										((IGaltaNiaBlob) diDestinationItem).NewItem(ItemKey,ItemTypes.Blob, DornenoGlobal.DornenoGetUID(), sFileName);
										// Subjects are not taken over from the source blob.
										diDestinationItem.CopyFieldsFromSource(srcBlob, "|SUBJECT1|SUBJECT2|");
									}
									else
									{
										continue;
									}
								}
								diDestinationItem.Memo = srcBlob.Memo;
								continue;
							case "SCAN":
								// Extra care is needed when copying a scan, since scans can be stored in the IMAGE table. Some extra
								// methods are needed.  diSourceItem = IGaltaNia;  needs also to be set. Also som special care is needed
								// when blobs are attached under the scan (ie in case of conversions) in this child item.
								// First get material as usual
								diSourceItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sLinkItem, Application, ItemTypes.Scan);
								if (diSourceItem == null || !diSourceItem.Exists)
								{
									continue;
								}
								// Create a new scan
								diDestinationItem.NewItem(ItemKey, ItemTypes.Scan);
								// Copy the properties
								diDestinationItem.CopyFieldsFromSource(diSourceItem);
								diDestinationItem.Memo = diSourceItem.Memo;
								continue;
							case "ACTIVITY":
								// diSourceItem is only prepared above when the related type is
								// ACTIVITY.
								if (diSourceItem == null)
								{
									continue;
								}
								diSourceItem.ItemKey = sLinkItem;
								diDestinationItem.NewItem(ItemKey, ItemTypes.Activity);
								// URL and TEXT9 are set for the new activity and then excluded, so
								// the source values cannot replace them.
								diDestinationItem.ItemDataRow["URL"] = ItemKey;
								diDestinationItem.ItemDataRow["TEXT9"] = GetActItemReference();
								diDestinationItem.CopyFieldsFromSource(diSourceItem, "|URL|TEXT9|");
								continue;
							case "WORKFLOWINSTANCE":
								LinkAndSimulateWorkflow(sLinkItem);
								continue;
							default:
								break;
						}

						// Relation types marked for duplication are created in both directions by
						// CopyEquivalentRelation and skip all checks below.
						if (sRelTypeKey.Length > 0 && DornenoGlobal.ItemRelShouldBeDuplicated(sRelTypeKey))
						{
							CopyEquivalentRelation(sRelTypeKey, sLinkItem, sRelatedItemtype);
						}
						else
						{
							// && binds tighter than ||, so the existence check follows the
							// direction the row was found in.
							if (bRelated && Application.Item.ItemRelExists(sLinkItem, ItemKey) || !bRelated && Application.Item.ItemRelExists(ItemKey, sLinkItem))
							{
								continue;
							}

							// DOCCOPY relations of the source are never carried over to the copy.
							if (string.Compare(sRelTypeKey, "DOCCOPY", true) == 0) //HACK TMU 23646: docs in folders navigeren hierdoor verkeerd
							{
								continue;
							}

							// can not link a document in another folder when this document is exclusive
							bool bCheckRelatedItemOK = true;
							string sRelKey = string.Empty;
							string sID = string.Empty;
							string sExtID = string.Empty;
							if (string.Compare(sRelTypeKey, "FOLDERDOC1", true) == 0 && string.Compare(sRelatedItemtype, ItemTypes.Document, true) == 0)
							{
								// get the document that the folder is linked to
								IGaltaNiaDocument objRelatedDocument = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sLinkItem, Application, ItemTypes.Document) as IGaltaNiaDocument;
								if (objRelatedDocument != null && objRelatedDocument.IsExclusiveDocumentItem)
								{
									// exclusive document -> cant add folder
									// do not link the document
									bCheckRelatedItemOK = false;
								}
							}

							// An empty selection list means no item is linked here. A null list
							// means there is no selection and the other checks apply.
							if (RefCopySelectedRoleLinkedItems != null && RefCopySelectedRoleLinkedItems.Count == 0)
							{
								// copy mode with no role links selected on the frontend -> do not lonk any items except those which the user can not see on the form anyway
								bCheckRelatedItemOK = false;
							}

							if (RefCopySelectedRoleLinkedItems != null && RefCopySelectedRoleLinkedItems.Count > 0 && Application.Item.IsValidItemTypeForRole(sRelatedItemtype))
							{
								bCheckRelatedItemOK = Application.Item.GetRoleAndItemrelExtKey(RefCopySelectedRoleLinkedItems, sLinkItem, sRelatedItemtype,out sID,out sExtID);
								
								// iAddresslink set to 1 marks the first address that may be
								// linked. Its link fields are copied once it has been linked.
								if(bCheckRelatedItemOK && iAddresslink ==-1 && string.Compare(sRelatedItemtype, ItemTypes.Address, true) == 0)
								{
									iAddresslink = 1;
								}
							}
							else if (bCheckRelatedItemOK && 
									 string.Compare(sRelatedItemtype, ItemTypes.Address, true) == 0 && 
									 (dstJoinNowAxistingRoleAddressLink != null && dstJoinNowAxistingRoleAddressLink.Tables.Contains(ItemTypes.Address) && dstJoinNowAxistingRoleAddressLink.Tables[ItemTypes.Address].Rows.Count > 0))
							{
								foreach (DataRow dr in dstJoinNowAxistingRoleAddressLink.Tables[ItemTypes.Address].Rows)
								{
									if (string.Compare(sLinkItem, DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), true) == 0)
									{
										sID = DornenoGlobal.ConvertNullAndTrim(dr["ROLE_KEY"]);
										sExtID = DornenoGlobal.ConvertNullAndTrim(dr["ITEMREL_EXTENSION_KEY"]);
										break;
									}
								}
							}

							if (bCheckRelatedItemOK)
							{
								RelExtension.ItemKey = sExtID;
								bCheckRelatedItemOK = RelExtension.CanLink();
							}

							if (!bCheckRelatedItemOK)
							{
								// An address that fails CanLink clears the pending mark, so its
								// link fields are not copied.
								if (iAddresslink ==1)
									iAddresslink = -1;
							}

							// can not link a document in another folder when this document is exclusive
							if (bCheckRelatedItemOK)
							{
								LinkItemByKey(sLinkItem, sRelTypeKey, bRelated, -1, false, sRelatedItemtype, ref sRelKey, sExtID, sID);
							}

							if (iAddresslink == 1)
							{
								// iAddresslink set to 0 keeps later addresses from copying link
								// fields again.
								CopyLinkFields(sLinkItem, false, true);
								iAddresslink = 0;
							}
						}
					}
				}
				bResult = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
			return bResult;
		}

		private void CopyEquivalentRelation(string sRelTypeKey, string sLinkKey, string sRelItemType)
		{
			try
			{
				if (sLinkKey.Length > 0 && sRelItemType.Length > 0)
				{
					// Each direction is created only when that exact relation is missing, so
					// repeated copies do not add duplicates.
					if (!Application.Item.ItemRelExists(sLinkKey, ItemKey, sRelItemType, ItemType, sRelTypeKey))
					{
						LinkItemByKey(sLinkKey, sRelTypeKey, true, -1, false, sRelItemType);
					}

					if (!Application.Item.ItemRelExists(ItemKey, sLinkKey, ItemType, sRelItemType, sRelTypeKey))
					{
						LinkItemByKey(sLinkKey, sRelTypeKey, false, -1, false, sRelItemType);
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
		}

		#endregion
		#endregion
	}
}
