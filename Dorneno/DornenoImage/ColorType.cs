namespace Dorneno.DornenoImage
{
	/// <summary>
	/// The kind of a page image, which also picks how a page is written. Names that mean the same
	/// share a value: Invalid and Undefined (no known kind; also the failure of a save),
	/// BlackAndWhite and BlackWhiteG4 (1 bit, CCITT G4).
	/// </summary>
	public enum ColorType
	{
		Undefined = 0,
		Invalid = 0,
		BlackAndWhite = 1,
		BlackWhiteG4 = 1,
		/// <summary>Colour or grey, JPEG compressed.</summary>
		Color = 2,
		/// <summary>Colour or grey, lossless (LZW).</summary>
		FullColor = 3,
		PDF = 4,
		/// <summary>A signed scan: rotated and saved with its own compression.</summary>
		Signed_Scanned = 5
	}
}
