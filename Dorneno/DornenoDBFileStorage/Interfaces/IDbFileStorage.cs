namespace Dorneno.DornenoDBFileStorage.Interfaces
{
	/// <summary>The result of checking a file of the database file storage in or out.</summary>
	public enum CheckInOutStatus
	{
		None = 0,
		CheckedIn = 1,
		CheckedOut = 2,
		NotFound = 3,
		NoRights = 4,
		Failed = 5,
		AlreadyCheckedOut = 6
	}

	/// <summary>A stored object of the database file storage.</summary>
	public interface IDbFileStorageFileStorage
	{
		/// <summary>The key of the object in the storage.</summary>
		object PrimaryKey { get; }
	}

	/// <summary>The bytes of a file representation.</summary>
	public interface IDbFileStorageDBinary
	{
		bool BlobExists { get; }
		void ReadFromDisk(string sPath);
	}

	/// <summary>One form of a file version (the file itself, a PDF of it, ...).</summary>
	public interface IDbFileStorageFileRepresentation
	{
		IDbFileStorageDBinary DBinary { get; }
	}

	/// <summary>A version of a stored file.</summary>
	public interface IDbFileStorageFileVersion
	{
		IDbFileStorageFileRepresentation DefaultFileRepresentation { get; }
	}

	/// <summary>A file in the database file storage, with its versions.</summary>
	public interface IDbFileStorageDFile
	{
		IDbFileStorageFileVersion CurrentFileVersion { get; }
		CheckInOutStatus CheckIn();
		CheckInOutStatus CheckOut();
		void WriteDefaultToDisk(string sPath);
	}
}
