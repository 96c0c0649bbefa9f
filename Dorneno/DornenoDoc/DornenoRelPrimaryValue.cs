namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The values of the PRIMARY flag of a relation (ITEMREL), as the relation info holds it.
	/// </summary>
	public static class DornenoRelPrimaryValue
	{
		/// <summary>The relation is the item's primary one of its kind.</summary>
		public const int Primary = 1;
	}
}
