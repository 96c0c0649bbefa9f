namespace Dorneno.KCS.Client
{
	/// <summary>The contact history service (KCS).</summary>
	public interface IKcsService
	{
	}

	/// <summary>A note of the contact history service.</summary>
	public class KcsNote
	{
	}
}
