/*
 * Declares the interfaces through which callers use items without knowing their class: IGaltaNia
 * for every item, and one interface per kind of item (book, document, file, folder, table,
 * workflow and its steps, relation extension) that adds that kind's members. IGaltaNia,
 * IGaltaNiaBlob and IGaltaNiaTemplate are partial and get more members in IGaltaNiaFiles.cs. The
 * workflow code uses these members in a fixed order: NewItem gives an item its key and row,
 * CopyFieldsFromSource fills it, and only then LinkItemByKey relates it to other items, which
 * GetRelItemKeys later lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.DornenoDoc.Ztc.CaseTypeRelation;

namespace Dorneno.GaltaNia
{
	/// <summary>An item: the public members of OGaltaNia that callers use through the interface.</summary>
	public partial interface IGaltaNia
	{
		App Application { get; set; }
		/// <summary>
		/// Empty on an item made without a key until NewItem succeeds;
		/// GaltaNiaWFInstance.MainItemKey only queries relations once this is non-empty.
		/// </summary>
		string ItemKey { get; set; }
		/// <summary>
		/// Settable after loading: OGaltaNiaRecentContainer overwrites it on each recent item with
		/// the CHILD_TYPE of its RECENTITEM relation.
		/// </summary>
		string ItemType { get; set; }
		/// <summary>
		/// For a main item this is read as its book: GaltaNiaWFInstance.MainItemBookKey returns it.
		/// </summary>
		string ParentItem { get; }
		string ItemProfileKey { get; }
		string ItemParentProfileKey { get; }
		string OrganizationalUnitId { get; }
		/// <summary>
		/// AddInstanceToItem returns null unless both the workflow and the main item exist, and a
		/// chapter only gets the manual workflow when this is true.
		/// </summary>
		bool Exists { get; }
		bool IsMainItemType { get; }
		bool CanBeSigned { get; }
		/// <summary>
		/// Can be null; GaltaNiaXml.CreateItemPrintXML then returns an empty string. Writers such
		/// as CalculateDueDate change the row and then call Commit to store it.
		/// </summary>
		DataRow ItemDataRow { get; }
		string Memo { get; set; }
		string XmlData { get; }
		BindingList<Note> ItemNotes { get; }
		DornenoRights Rights { get; }
		DornenoProfile ListFields { get; }
		/// <summary>
		/// The print XML lists these fields in profile order, skipping any without a column in the
		/// row; with a null or empty profile it lists every column that has a non-blank value
		/// instead.
		/// </summary>
		DornenoProfile FormFields { get; }
		IGaltaNiaContainer Container { get; }
		/// <summary>
		/// UpdateMacroForWFLinkInstances stores the main item key here under "MainItemKey" before
		/// it recalculates a step.
		/// </summary>
		IGaltaNiaDisplayContext DisplayContext { get; }
		bool DisableMathMacros { get; set; }
		bool DisableUpdateLinkedMathMacros { get; set; }
		/// <summary>
		/// Together with Exists it tells a deleted item apart: GaltaNiaWorkFlow.IsWorkflowDeleted
		/// is true when this is true and Exists is false.
		/// </summary>
		bool ExistsOrDeleted { get; }
		string ItemType2 { get; }
		string Timestamp { get; }
		string RelType { get; }
		DornenoFilter Filter { get; }
		string OrderBy { get; set; }
		string FieldList { get; set; }
		bool KeysOnly { get; set; }
		int TableLevel { get; set; }
		DataSet ItemDataSet { get; set; }

		/// <summary>
		/// False when no item was made; AddInstanceToItem then returns null for the instance and
		/// skips the step for a step copy. OGaltaNiaUser overrides it to generate a key and add the
		/// DORNENO_USER row with that key.
		/// </summary>
		bool NewItem(string sParentKey, string sItemType);
		bool NewItem(string sParentKey, string sItemType, string sItemKey);
		void UndeleteItem();
		void SetItemFromParent(string sChildType);
		void SetItemFromParent(string sChildType, string sRelType);
		void SetItemFromParent(string sChildType, int iStartRecord, int iMaxRecords);
		void SetItemFromRel(string sRelItemType, string sItemRelType, bool bRelItemIsChild, int iStartRecord, int iMaxRecords);
		void Commit();
		void DeleteItem();
		void DeleteItem(DateTime dtDateOfDeletion);
		void DeleteItem(string sSqlEncodedDateTime);
		bool DestroyItem();
		bool IsArchived { get; }
		bool Archive(bool bArchive);
		void SetItemAsProcessed();
		void UpdateRelType(string sLinkedItemKey, string sNewRelType, bool bWasParent);
		void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, bool bPrimaryRel);
		/// <summary>
		/// Can return null, so each shown caller checks for null before looping. With bIsParent
		/// true it lists items this item is parent of: a workflow instance links its step copies
		/// with LinkItemByKey(..., "WFINSTANCELINK", false, ...) and reads them back with
		/// GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true).
		/// </summary>
		string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent);
		CanArchiveStatusCode CanArchive();
		bool ChangedItemFields(DataRow drItemData, out ArrayList oFields, out ArrayList oValues, bool bUpdatedataRow = false);
		bool RecalcAndCommitMathMacros();
		void AddOrUpdateExternalSearchIndex();
		/// <summary>
		/// Called right after NewItem, to fill a new instance from its workflow and each step copy
		/// from its workflow step.
		/// </summary>
		void CopyFieldsFromSource(IGaltaNia Source);
		void CopyFieldsFromSource(IGaltaNia Source, string sFieldsNotToCopy);
		bool CopyRelatedItem(IGaltaNia diSource, string sRelatedItemtype);
		void CopyLinkFields(string sRelItemKey);
		/// <summary>
		/// With bLinkAsParent false the linked item becomes the child: the main item links its
		/// instance with relation type main item type + "WF", which is the relation MainItemKey
		/// finds again from the child side. All shown calls pass -1 for lSequence.
		/// </summary>
		void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel, string sItemTypeToLink);
		void UnlinkItemByKey(string sItemKeyToUnlink, string sRelType, bool bWasParent);
		string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent, string sItemFilterCondition);
		/// <summary>
		/// oParameters carries filter, order, role and what each key carries with it;
		/// GetRelItemKeysParameters.Clone gives a copy that may be changed without touching the
		/// caller's.
		/// </summary>
		string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent, GetRelItemKeysParameters oParameters);
		GaltaNia.RelTypeInfo GetRelTypeInfo(string sParentKey, string sChildType);
		ArrayList GetRelatedDocumentItems();
		DataSet GetRoleDataSet();
		string SqlFieldList(DornenoProfile.ProfileType ptProfileType, string sTablePrefix, string sItemType);
	}

	/// <summary>A container item: a book.</summary>
	public interface IGaltaNiaContainer : IGaltaNia
	{
		App.BookProperty BookProperties { get; set; }
		string Title { get; }
		bool IsHierarchicalBook { get; }
		bool IsDecisionBook { get; }
		string HierarchicalRootBookKey { get; }
		string HierarchicalSubBookSelected { get; }
		bool IsExclusiveDocumentBook { get; }
		IGaltaNiaContainer RootExclusiveDocumentBook { get; }
		List<string> ExclusiveDocumentBooks { get; }
		bool IsPlaceHolderBook { get; }
		bool DecisionMakingDocumentBook { get; }
		bool ZTCSharedCaseType { get; }
		string DefaultFolderBook { get; }
		string DefaultAddressBook { get; }
		string DefaultContactBook { get; }
		IGaltaNia MetaDataBook { get; }
		IGaltaNia MetaDataItem { get; }
		string StringList { get; }

		bool CheckBookProperty(App.BookProperty bpProperty);
		bool AreHandledItemsReadOnly();
		string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent);
		string GetParnerCustomerKey(string sKeys);
		bool PrepareChildItemForLink(ref string sKeyToLink);
		bool PrepareRelChildItemForLink(ref string sKeyToLink, string sNodeParentKey);
		void SetRelatedItems(string sTableKey);
	}

	/// <summary>A document item.</summary>
	public interface IGaltaNiaDocument : IGaltaNia
	{
		string ContainerItemKey { get; }
		bool IsExclusiveDocumentItem { get; }
		bool IsProcessed { get; }
		string CheckedOutBy { get; }

		string GetCheckOutAlert(bool bSubItemCall);

		DataSet GetBlobItems();
		DataSet GetBlobItems(string sCondition);
		bool Archive(bool bArchive);
		bool MoveItem(string sNewParentKey, string sParentType, string sChildType, ref bool bRenumber);
	}

	/// <summary>A file item (OGaltaNiaBlob).</summary>
	public partial interface IGaltaNiaBlob : IGaltaNia
	{
		IDbFileStorageDFile DatabaseBlob { get; }
		string Extension { get; }
		bool FileExists { get; }
		string FileName { get; }
		bool HasSignedPDF { get; }
		bool IsScan { get; }
		string LocalPath { get; }
		string LockedBy { get; }

		bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath);
		bool NewItem(string sDocumentItemKey, string sItemType, string sItemKey, string sFilePath, string sTargetName);
		string GetFileName();
		string GetFileVersionName(long lVersionNo);
		string GetFileVersionName(string sDirectory, string sFileName);
	}

	/// <summary>A folder (case) item (OGaltaNiaFolder).</summary>
	public interface IGaltaNiaFolder : IGaltaNia
	{
		CaseType CaseType { get; }

		DataSet GetIndirectBlobItems();
		string GetCheckOutAlert();
		App.CheckInOutStatus MayCheckInOutItem();
		bool SetItemRelExtension(string sItemKeyToLink, string sItemTypeToLink, string sRelTypeKey, bool bLinkAsParent);
		void SendNotificationForLinkedItem(IGaltaNia di);
		void CopyFieldsFromMainCase(IGaltaNiaFolder diSubCaseItem);
	}

	/// <summary>A table item, whose children are the table values (OGaltaNiaTable).</summary>
	public interface IGaltaNiaTable : IGaltaNia
	{
		string FindTableValueKey(string sPreviousTableValueKey, int iCurrentLevel, string sCurrentValue);
		string GetFirstTableValue(string sTableKey, string sChildType, string sPreviousTableValueKey, int iCurrentLevel);
	}

	/// <summary>A selection: a container of items selected by a user (OGaltaNiaSelection).</summary>
	public interface IGaltaNiaSelection : IGaltaNia
	{
	}

	public interface IGaltaNiaScan : IGaltaNia
	{
		IDbFileStorageScanPage DatabaseScanPage { get; }

		bool ExtractTiff(string sTargetFile);
	}

	public interface IGaltaNiaUser : IGaltaNia
	{
	}

	public interface IGaltaNiaContact : IGaltaNia
	{
	}

	/// <summary>An address item.</summary>
	public interface IGaltaNiaAddress : IGaltaNia
	{
	}

	/// <summary>A document template: a file item of the table DOCUMENTTEMPLATE.</summary>
	public partial interface IGaltaNiaTemplate : IGaltaNia
	{
		string TemplateName { get; }
	}

	/// <summary>A role, linked to the relations it is given on.</summary>
	public interface IGaltaNiaRole : IGaltaNia
	{
		void LinkRole(IGaltaNia diLinkedItem);
	}

	public interface IGaltaNiaActivity : IGaltaNia
	{
	}

	/// <summary>A workflow definition.</summary>
	public interface IGaltaNiaWorkFlow : IGaltaNia
	{
	}

	/// <summary>A workflow instance: a workflow running for a main item.</summary>
	public interface IGaltaNiaWFInstance : IGaltaNia
	{
		/// <summary>
		/// DATE2 becomes DATE1 plus NUM1 days plus the active postponement days of the main item,
		/// then the item is committed: with NUM1 10 and 3 postponed days the due date is 13 days
		/// after the start. Without a start DATE2 is cleared.
		/// </summary>
		void CalculateDueDate();
	}

	/// <summary>A step (link) of a workflow instance.</summary>
	public interface IGaltaNiaWFLinkInstance : IGaltaNia
	{
		/// <summary>
		/// UpdateMacroForWFLinkInstances sets this to the instance's main item before recalculating
		/// the step's math macros.
		/// </summary>
		IGaltaNia MainItem { get; set; }
		LinkType LinkInstanceType { get; }
		bool SkipMainItemMacroUpdate { get; set; }

		void CalculateDueDate();
	}

	public interface IGaltaNiaActionLinkInstance : IGaltaNiaWFLinkInstance
	{
	}

	public interface IGaltaNiaDecisionLinkInstance : IGaltaNiaWFLinkInstance
	{
	}

	/// <summary>The relation between two cases of related case types.</summary>
	public interface IGaltaNiaCaseRelation : IGaltaNia
	{
		string GetCaseRelationByRelationType(CaseTypeRelationType ctrRelationType);
		void LinkCaseRelation(IGaltaNiaFolder diFolder);
	}

	/// <summary>The extension item of an item relation (ITEMREL.ITEMREL_EXTENSION_KEY).</summary>
	public interface IGaltaNiaRelExtension : IGaltaNia
	{
		string AddressItemKey { get; }

		bool SetItemRelExtension(string sParentKey, string sParentType, string sChildKey, string sChildType, string sRelTypeKey);
		bool CreateItemRelExtension(string sItemRelKey);
		bool CreateFromSource(string sItemRelKey, IGaltaNiaRelExtension diSource);
		bool DeleteItemRelExtension();
		bool CanLink();
	}

	/// <summary>The values the display of an item passes along with it, by name.</summary>
	public interface IGaltaNiaDisplayContext : IDictionary
	{
		/// <summary>
		/// Copies the named values of another display context into this one.
		/// </summary>
		void CopyFrom(IGaltaNiaDisplayContext dcSource);
	}

	/// <summary>The XML and print form of an item (a plug-in).</summary>
	public interface IGaltaNiaXml
	{
		/// <summary>
		/// An ITEM element with one FIELD (NAME, LABEL, value) per field; CreateItemPrintXSL turns
		/// each FIELD into a table row of label and value.
		/// </summary>
		string CreateItemPrintXML();
		string CreateItemPrintXSL();
	}
}
