using System;
using System.Collections.Generic;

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

	/// <summary>The result of changing a scan page in the database file storage.</summary>
	public enum ScanPageStatus
	{
		Ok = 0,
		Error = 1,
		ScanNotFoundInArchive = 2
	}

	/// <summary>
	/// The settings of the database file storage (where and how files are stored), made by
	/// App.Config.InitFileStorageConfig.
	/// </summary>
	public interface IDbFileStorageConfig
	{
	}

	/// <summary>A stored object of the database file storage.</summary>
	public interface IDbFileStorageFileStorage
	{
		/// <summary>The key of the object in the storage.</summary>
		object PrimaryKey { get; }
		/// <summary>True when the object is stored.</summary>
		bool Exists { get; }
	}

	/// <summary>The bytes of a file representation.</summary>
	public interface IDbFileStorageDBinary
	{
		bool BlobExists { get; }
		bool Exists { get; }
		/// <summary>The size in bytes; -1 when nothing is stored.</summary>
		long FileSize { get; }
		/// <summary>The hash of the bytes.</summary>
		string Hash { get; }
		bool ReadFromDisk(string sPath);
		bool WriteToDisk(string sPath);
		void CopyTo(IDbFileStorageDBinary target);
	}

	/// <summary>One form of a file version (the file itself, a PDF of it, ...).</summary>
	public interface IDbFileStorageFileRepresentation
	{
		IDbFileStorageDBinary DBinary { get; }
		bool Exists { get; }
		string Extension { get; }
		DateTime CreationDate { get; }
	}

	/// <summary>A version of a stored file.</summary>
	public interface IDbFileStorageFileVersion
	{
		IDbFileStorageFileRepresentation DefaultFileRepresentation { get; }
		IList<IDbFileStorageFileRepresentation> FileRepresentations { get; }
		long Major { get; }
		long Minor { get; }
		/// <summary>The version as it is shown: "major.minor".</summary>
		string VersionNumber { get; }
		string VersionCreator { get; }
		DateTime LastModified { get; }
	}

	/// <summary>A file in the database file storage, with its versions.</summary>
	public interface IDbFileStorageDFile
	{
		IDbFileStorageFileVersion CurrentFileVersion { get; }
		IDbFileStorageFileVersion CheckedOutFileVersion { get; }
		IList<IDbFileStorageFileVersion> FileVersions { get; }
		bool Exists { get; }
		bool IsCheckedOut { get; }
		CheckInOutStatus CheckIn();
		CheckInOutStatus CheckOut();
		IDbFileStorageFileVersion CreateAndAddFileVersion();
		bool CreateBlankFile(string sTemplateFile);
		bool ReadFromDiskToDefault(string sPath);
		bool WriteDefaultToDisk(string sPath);
		bool DeleteEntity();
	}

	/// <summary>A page of a stored scan.</summary>
	public interface IDbFileStorageScanPage
	{
		IDbFileStorageDBinary DBinary { get; }
		int PageNumber { get; }
	}

	/// <summary>A scan in the database file storage: its pages and the PDF made of them.</summary>
	public interface IDbFileStorageScan
	{
		IList<IDbFileStorageScanPage> ScanPages { get; }
		/// <summary>The PDF of the pages; null when none was stored.</summary>
		IDbFileStorageFileRepresentation PDF { get; }
		bool Exists { get; }
		IDbFileStorageScanPage CreateAndAddScanPage(string sScanItemKey, string sExtension);
		IDbFileStorageScanPage GetScanPageByItemKey(string sScanItemKey);
		ScanPageStatus ChangePageNumber(string sScanItemKey, int iOldPageNumber, int iNewPageNumber);
		void ReadPDFFromDisk(string sPath, DateTime dtCreated);
		bool WritePDFToDisk(string sPath);
		bool DeleteEntity();
	}
}
