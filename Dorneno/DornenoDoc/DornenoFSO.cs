namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The file system functions of System.IO.DornenoFso under the name the DornenoDoc code uses.
	/// </summary>
	public abstract class DornenoFSO : System.IO.DornenoFso
	{
	}
}
