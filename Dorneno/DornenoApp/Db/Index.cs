namespace Dorneno.DornenoApp.Db
{
	/// <summary>
	/// Index hints: the name of a value is the name of the index in the database. Each name has
	/// its own value, because the hint is the name (ToString) and NONE means no hint.
	/// </summary>
	public enum Index
	{
		NONE, None, NoIndex, NO_INDEX, I_NONE, Unknown,
		Audit, CN_ItemType, CONNECT_MSG_MESSAGE_USER, ChildParent, DORNENO_GROUP_IDX4, FK_ITEMREL_PARENT, Fast,
		IDX_ITEM01, IDX_ITEM28, IDX_ITEM30, IDX_ITEMREL3, IDX_ITEMREL46, IDX_ITEMREL47, IDX_ITEMREL_REPARENTTYPE,
		IDX_ITEMTYPEKEY, IDX_ITEMURL, IDX_Item_ParentKey, ITEM, ITEMPROFILE_ITEMTYPEKEY, ITEMREL_CHILD_KEY,
		ITEMREL_ChildKey, ITEMREL_Child_RelType_Parent, ITEMREL_DIM_NR, ITEMREL_INI00461, ITEMREL_NK1, ITEMREL_PARENT,
		ITEMREL_PARENT_KEY, ITEMREL_ParentKey, ITEMREL_Parent_RelType_Child, ITEMTYPE, ITEM_DIM_NR, ITEM_IDX1,
		ITEM_IDXCACHE, ITEM_IDXUPPER_DESCRIPTION, ITEM_IDX_GENERAL_TC, ITEM_ITTYPEKEY_ITSTATUS, ITEM_PRIMARYKEY,
		IT_ArchiveFolders, IX_ITEM_30, IX_I_CHILD_KEY_PARENT_KEY_RELTYPE_KEY, I_ITEMREL_CC, I_ITEMREL_PC, I_ITEM_MARK,
		I_ITRELC, I_ITRELP, I_PARENTKEY, Idx_Unique, ItemKey, ItemParentKey, ItemRel, ItemRelAiAuIdIdx, ItemRelChild,
		ItemRelChildKey, ItemRelChildKeyParentType, ItemRelParent, ItemRelParentKey, ItemRelParentKeyChildType,
		ItemRelUk27, ItemRelUk46, ItemRelUk47, ItemUk30, KK_IDX, LinkedItemsByChild, LinkedItemsByParent,
		PARENT_ITEM, ParentChild, QueryCheckOnly, QueryWithFetchAll, RELITEMS_ITEMTYPEIDX, RELTYPE_KEYCHILD, RL_Parent,
		RelTypeChildType, Standard, TABLECON_IT_PARENT_ITTYPEKEY, UniqueBlobItemAttempts, WEBDAVLOCK_NK1,
		XIE12ITEMSTRING, XIE30ITEM, XIE36ITEM, XIE47ITEMREL, XPK46ITEMREL
	}

	public enum IndexType
	{
		NORMAL,
		UNIQUE
	}

	/// <summary>
	/// The table and fields of the indexes that the program needs (DefaultDb.VerifyIndexes).
	/// </summary>
	public static class IndexProperties
	{
		public static bool Get(Index index, out string sTableName, out string sFields, out IndexType indexType)
		{
			indexType = IndexType.NORMAL;
			switch (index)
			{
				case Index.ITEM_IDX1:
					sTableName = "ITEM";
					sFields = "IT_PARENT_KEY,ITEMTYPE_KEY";
					return true;
				case Index.ITEM_IDXUPPER_DESCRIPTION:
					sTableName = "ITEM";
					sFields = "ITEMTYPE_KEY,TEXT1";
					return true;
				default:
					sTableName = null;
					sFields = null;
					return false;
			}
		}
	}
}
