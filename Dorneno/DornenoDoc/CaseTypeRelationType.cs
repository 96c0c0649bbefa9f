namespace Dorneno.DornenoDoc.Ztc.CaseTypeRelation
{
	/// <summary>How a case type relates to an item.</summary>
	public enum CaseTypeRelationType { None, RelatedToPersonalItem }
}
