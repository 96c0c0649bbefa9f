using System.Collections.Generic;
using Dorneno.DornenoDoc;

// Stand-in of the contact history web service (KCS): there is no such service here, so it
// returns no history.
namespace Dorneno.KCS.Client
{
	/// <summary>The contact history service (KCS).</summary>
	public interface IKcsService
	{
		string Url { get; }

		/// <summary>
		/// The notes of the contact history of an entity: its value in the field that identifies
		/// it, the mark of the system and the entity type.
		/// </summary>
		List<KcsNote> GetContactHistory(string sValue, string sMark, string sEntityType);
	}

	/// <summary>A note of the contact history service.</summary>
	public class KcsNote : Note
	{
	}

	/// <summary>
	/// The client of the contact history service at a URL. Stand-in: no service is reached and
	/// the history is empty.
	/// </summary>
	public class KcsService : IKcsService
	{
		public KcsService(string sUrl)
		{
			Url = sUrl;
		}

		public string Url { get; private set; }

		public List<KcsNote> GetContactHistory(string sValue, string sMark, string sEntityType)
		{
			return new List<KcsNote>();
		}
	}
}
