using System;
using System.Collections.Generic;

namespace Dorneno.DornenoDoc.Orm.Model
{
	/// <summary>
	/// A row of a table as the ORM holds it: the value of each column by column name (upper
	/// case); the typed properties of an entity read and write the same values.
	/// </summary>
	public abstract class Entity
	{
		private readonly Dictionary<string, object> m_dicValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The value of a column; null when it has none.</summary>
		public object this[string sColumn]
		{
			get
			{
				object oValue;
				return m_dicValues.TryGetValue(sColumn, out oValue) ? oValue : null;
			}
			set { m_dicValues[sColumn.ToUpper()] = value is DBNull ? null : value; }
		}

		/// <summary>The columns that have a value (null included).</summary>
		public IEnumerable<string> Columns
		{
			get { return m_dicValues.Keys; }
		}

		/// <summary>Set by IDbSession.Item.SetMutable: only such an entity may be written back.</summary>
		public bool IsMutable { get; set; }

		protected string GetString(string sColumn)
		{
			object oValue = this[sColumn];
			return oValue == null ? null : Convert.ToString(oValue).TrimEnd();
		}

		protected int GetInt(string sColumn)
		{
			object oValue = this[sColumn];
			return oValue == null ? 0 : Convert.ToInt32(oValue);
		}

		protected DateTime? GetDate(string sColumn)
		{
			object oValue = this[sColumn];
			return oValue == null ? (DateTime?)null : Convert.ToDateTime(oValue);
		}
	}

	/// <summary>The ORM entity of an ITEM row.</summary>
	public class Item : Entity
	{
		public string ItemKey
		{
			get { return GetString("ITEM_KEY"); }
			set { this["ITEM_KEY"] = value; }
		}

		public string ItemTypeKey
		{
			get { return GetString("ITEMTYPE_KEY"); }
			set { this["ITEMTYPE_KEY"] = value; }
		}

		public string ItemTimestamp
		{
			get { return GetString("ITEM_TIMESTAMP"); }
			set { this["ITEM_TIMESTAMP"] = value; }
		}

		/// <summary>IT_SEQUENCE.</summary>
		public int Sequence
		{
			get { return GetInt("IT_SEQUENCE"); }
			set { this["IT_SEQUENCE"] = value; }
		}

		public string ParentKey
		{
			get { return GetString("IT_PARENT_KEY"); }
			set { this["IT_PARENT_KEY"] = value; }
		}

		public string ItemCreatedBy
		{
			get { return GetString("ITEM_CREATED_BY"); }
			set { this["ITEM_CREATED_BY"] = value; }
		}

		public DateTime? ItemDeleted
		{
			get { return GetDate("ITEM_DELETED"); }
			set { this["ITEM_DELETED"] = value; }
		}
	}

	/// <summary>The ORM entity of an ITEMREL row.</summary>
	public class ItemRel : Entity
	{
		public string ParentKey
		{
			get { return GetString("PARENT_KEY"); }
			set { this["PARENT_KEY"] = value; }
		}

		public string ChildKey
		{
			get { return GetString("CHILD_KEY"); }
			set { this["CHILD_KEY"] = value; }
		}

		public string ParentType
		{
			get { return GetString("PARENT_TYPE"); }
			set { this["PARENT_TYPE"] = value; }
		}

		public int Sequence
		{
			get { return GetInt("SEQUENCE"); }
			set { this["SEQUENCE"] = value; }
		}

		public DateTime? ItemRelDeleted
		{
			get { return GetDate("ITEMREL_DELETED"); }
			set { this["ITEMREL_DELETED"] = value; }
		}
	}
}
