using System.Collections.Concurrent;
using System.Linq;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Values that the item functions found, by a key that names the question
	/// ("GetParentContFromKey|key|type"); a value added again replaces the old one.
	/// </summary>
	public class ItemDataCache
	{
		private readonly ConcurrentDictionary<string, object> m_dicData = new ConcurrentDictionary<string, object>();

		public int Count
		{
			get { return m_dicData.Count; }
		}

		public void Add(string sKey, object oValue)
		{
			m_dicData[sKey] = oValue;
		}

		public bool TryGet(string sKey, out object oValue)
		{
			return m_dicData.TryGetValue(sKey, out oValue);
		}

		/// <summary>Forgets every value whose key holds sKeyPart (an item key).</summary>
		public void RemoveByKeyPart(string sKeyPart)
		{
			object oValue;
			foreach (string sKey in m_dicData.Keys.Where(k => k.IndexOf(sKeyPart) >= 0).ToArray())
				m_dicData.TryRemove(sKey, out oValue);
		}
	}

	/// <summary>
	/// The MEMO of items with the ITEM_TIMESTAMP it was read at: a memo is taken from the cache
	/// only while the caller knows the same timestamp.
	/// </summary>
	public class ItemMemoCache
	{
		private readonly ConcurrentDictionary<string, string[]> m_dicMemo = new ConcurrentDictionary<string, string[]>();

		public int Count
		{
			get { return m_dicMemo.Count; }
		}

		public bool TryGet(string sItemKey, string sTimestamp, out string sMemo)
		{
			string[] asEntry;
			sMemo = null;
			if (string.IsNullOrEmpty(sTimestamp) || !m_dicMemo.TryGetValue(sItemKey, out asEntry) || asEntry[0] != sTimestamp)
				return false;
			sMemo = asEntry[1];
			return true;
		}

		public void Add(string sItemKey, string sTimestamp, string sMemo)
		{
			if (!string.IsNullOrEmpty(sTimestamp))
				m_dicMemo[sItemKey] = new[] { sTimestamp, sMemo };
		}

		public void RemoveByKey(string sItemKey)
		{
			string[] asEntry;
			m_dicMemo.TryRemove(sItemKey, out asEntry);
		}
	}
}
