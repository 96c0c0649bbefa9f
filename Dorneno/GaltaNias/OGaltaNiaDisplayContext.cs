using System.Collections;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The values the display of an item passes along with it, by name. A name that is not there
	/// reads as null.
	/// </summary>
	public class OGaltaNiaDisplayContext : Hashtable, IGaltaNiaDisplayContext
	{
		/// <summary>Takes over every value of dcSource, replacing values of the same name.</summary>
		public void CopyFrom(IGaltaNiaDisplayContext dcSource)
		{
			if (dcSource == null || ReferenceEquals(dcSource, this))
				return;
			foreach (DictionaryEntry entry in dcSource)
				this[entry.Key] = entry.Value;
		}
	}
}
