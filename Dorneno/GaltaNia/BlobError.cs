namespace Dorneno.GaltaNia
{
	/// <summary>Why a file was not stored in a blob (OGaltaNiaBlob.Error).</summary>
	public enum BlobError
	{
		NoError = 0,
		FileTypeNotAllowedError = 1,
		INVALID_FILE_EXTENSION = FileTypeNotAllowedError,
		EmptyFileSelectedError = 2,
		EMPTY_FILE = EmptyFileSelectedError,
		NoFileExtensionError = 3,
		NO_FILE_EXTENSION = NoFileExtensionError
	}

	/// <summary>
	/// The role of a blob whose signed PDF is kept as a blob of its own (stored as a number in
	/// the blob's BOL7 field).
	/// </summary>
	public enum SeparateSignedBlob
	{
		Undefined = -1,
		/// <summary>The blob has no separate signed or unsigned partner.</summary>
		NoSeparateBlobs = 0,
		/// <summary>The blob is the unsigned original.</summary>
		UnsignedBlob = 1,
		/// <summary>The blob is the signed PDF.</summary>
		SignedBlob = 2,
		/// <summary>The signed PDF is stored inside the original blob's container.</summary>
		StoredInsideContainer = 3
	}
}
