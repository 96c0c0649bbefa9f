namespace Dorneno.GaltaNia
{
	/// <summary>An item: the public members of OGaltaNia that callers use through the interface.</summary>
	public interface IGaltaNia
	{
	}

	/// <summary>A container item: a book or a folder.</summary>
	public interface IGaltaNiaContainer : IGaltaNia
	{
	}

	public interface IGaltaNiaDocument : IGaltaNia
	{
	}

	public interface IGaltaNiaBlob : IGaltaNia
	{
	}

	public interface IGaltaNiaFolder : IGaltaNiaContainer
	{
	}

	public interface IGaltaNiaTable : IGaltaNia
	{
	}

	public interface IGaltaNiaScan : IGaltaNia
	{
	}

	public interface IGaltaNiaUser : IGaltaNia
	{
	}

	public interface IGaltaNiaContact : IGaltaNia
	{
	}

	public interface IGaltaNiaRole : IGaltaNia
	{
	}

	public interface IGaltaNiaActivity : IGaltaNia
	{
	}

	public interface IGaltaNiaWorkFlow : IGaltaNia
	{
	}

	public interface IGaltaNiaWFInstance : IGaltaNia
	{
	}

	public interface IGaltaNiaWFLinkInstance : IGaltaNia
	{
	}

	public interface IGaltaNiaActionLinkInstance : IGaltaNiaWFLinkInstance
	{
	}

	public interface IGaltaNiaCaseRelation : IGaltaNia
	{
	}

	/// <summary>The extension row of an item relation (ITEMREL_EXT).</summary>
	public interface IGaltaNiaRelExtension : IGaltaNia
	{
	}

	/// <summary>The values the display of an item passes along with it.</summary>
	public interface IGaltaNiaDisplayContext
	{
	}

	/// <summary>The XML and print form of an item (a plug-in).</summary>
	public interface IGaltaNiaXml
	{
	}
}
