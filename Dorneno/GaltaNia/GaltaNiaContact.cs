using Dorneno.DornenoApp;

namespace Dorneno.GaltaNia
{
	/// <summary>A contact item (CONTACT), e.g. a contact book when contacts have several books.</summary>
	public class GaltaNiaContact : GaltaNia, IGaltaNiaContact
	{
		public GaltaNiaContact(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaContact() { }
	}
}
