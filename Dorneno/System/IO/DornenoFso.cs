using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Dorneno;
using Dorneno.DornenoImage;

namespace System.IO
{
	/// <summary>
	/// DornenoFso is our implementation of Microsoft's FileSystemObject (FSO)
	/// </summary>
	public abstract class DornenoFso
	{
		/// <summary>
		/// Connection settings for the remote file server; a null Location means no server is
		/// configured.
		/// </summary>
		public struct DDCServerInfo
		{
			public string UnlockCode;
			public string Location;
			public bool Secure;
		}

		public static bool SplitTiffInTempFolder = false;


		private static string m_sServerName = string.Empty;

		private static string m_sUnlockCode = string.Empty;

		private static DornenoFileSystemOnServer m_Server;
		private static DDCServerInfo m_ServerInfo;

		/// <summary>
		/// Rebuilds the client lazily from the stored info; returns null until Activate has set a
		/// Location, so remote paths need Activate first.
		/// </summary>
		private static DornenoFileSystemOnServer Server
		{
			get
			{
				if( m_ServerInfo.Location != null)
				{
					if (m_Server == null)
					{
						InitFileSystemOnServerObject( m_ServerInfo );
					}
					return m_Server;
				}
				return null;
			}
		}

		/// <summary>
		/// To distinguish local and remote files a special prefix will be used.
		/// </summary>
		private const string SOAPPREFIX = @"SOAP\\";

		/// <summary>
		/// To distinguish bloob files a special prefix will be used.
		/// </summary>
		private const string DBFILEPREFIX = @"BLOB\\";

		/// <summary>
		/// FindFirstFile signals failure with a handle of -1, not zero.
		/// </summary>
		private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		#region DornenoText Dll import
		#region declares
		[DllImport("DornenoText",EntryPoint = "dorneno_rtf_to_text" ,CharSet=CharSet.Ansi)]
		static extern int dorneno_rtf_to_text(string szRtfFile, string szOutputFile);
		#endregion 
		#endregion

		#region kernel32 Dll import
		#region declares
		/// <summary>
		/// The kernel32 profile functions in managed code, so that they work where kernel32 is
		/// missing (Mono): section and key match case-insensitively, the value is trimmed and
		/// unquoted, and the file is ANSI.
		/// </summary>
		static int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath)
		{
			int iEnd;
			ArrayList alLines = ReadIniLines(filePath);
			int iKey = FindIniKey(alLines, section, key, out iEnd);
			string sValue = def;
			if (iKey >= 0)
			{
				string sLine = (string)alLines[iKey];
				sValue = sLine.Substring(sLine.IndexOf('=') + 1).Trim();
				if (sValue.Length > 1 && sValue.StartsWith("\"") && sValue.EndsWith("\""))
					sValue = sValue.Substring(1, sValue.Length - 2);
			}
			if (sValue.Length > size - 1)
				sValue = sValue.Substring(0, size - 1);
			retVal.Length = 0;
			retVal.Append(sValue);
			return sValue.Length;
		}

		static int WritePrivateProfileString(string section, string key, string value, string filePath)
		{
			int iEnd;
			ArrayList alLines = ReadIniLines(filePath);
			int iKey = FindIniKey(alLines, section, key, out iEnd);
			string sLine = key + "=" + value;
			if (iKey >= 0)
				alLines[iKey] = sLine;
			else if (iEnd >= 0)
				alLines.Insert(iEnd, sLine);
			else
			{
				alLines.Add("[" + section + "]");
				alLines.Add(sLine);
			}
			File.WriteAllLines(filePath, (string[])alLines.ToArray(typeof(string)), Encoding.GetEncoding(1252));
			return 1;
		}

		static ArrayList ReadIniLines(string filePath)
		{
			return File.Exists(filePath) ? new ArrayList(File.ReadAllLines(filePath, Encoding.GetEncoding(1252))) : new ArrayList();
		}

		/// <summary>
		/// Returns the line of the key in the section, or -1. iEnd is the line after the last
		/// entry of the section, or -1 when there is no such section.
		/// </summary>
		static int FindIniKey(ArrayList alLines, string section, string key, out int iEnd)
		{
			iEnd = -1;
			bool bInSection = false;
			for (int i = 0; i < alLines.Count; i++)
			{
				string sLine = ((string)alLines[i]).Trim();
				if (sLine.StartsWith("[") && sLine.EndsWith("]"))
				{
					if (bInSection)
						break;
					bInSection = string.Equals(sLine.Substring(1, sLine.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
					if (bInSection)
						iEnd = i + 1;
				}
				else if (bInSection && sLine.Length > 0)
				{
					iEnd = i + 1;
					int iEquals = sLine.IndexOf('=');
					if (iEquals > 0 && string.Equals(sLine.Substring(0, iEquals).Trim(), key, StringComparison.OrdinalIgnoreCase))
						return i;
				}
			}
			return -1;
		}
		#endregion
		#endregion

		#region FileFindFirst Dll import
		/// <summary>
		/// Layout must match the native find structure: 260 is the long-name buffer and 14 the
		/// short-name buffer; Auto charset must agree with the FindFirstFile import.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
			private struct WIN32_FIND_DATA 
		{
			public uint   dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint    nFileSizeHigh;
			public uint    nFileSizeLow;
			public uint    dwReserved0;
			public uint    dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
			public string   cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)]
			public string   cAlternateFileName;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr FindFirstFile (string lpFileName, out WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool FindNextFile (IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll")]
		private static extern bool FindClose(IntPtr hFindFile);

		#endregion

		/// <summary>
		/// TearDown is called on any previous client so that only one client is kept.
		/// </summary>
		private static void InitFileSystemOnServerObject( DDCServerInfo ServerInfo )
		{
			if (m_Server != null)
			{
				m_Server.TearDown();
			}
			m_Server = new DornenoFileSystemOnServer();
			m_Server.SecureWebSite = ServerInfo.Secure;
			m_Server.ServerName = ServerInfo.Location;
			m_Server.UnlockCode = ServerInfo.UnlockCode;
		}

		#region Interface
		/// <summary>
		/// Must be called to init. references to remote DornenoFileSystemOnServer
		/// </summary>
		public static void Activate( DDCServerInfo ServerInfo )
		{
			// Stored first, so that a later lazy rebuild in Server uses the same settings.
			m_ServerInfo = ServerInfo;
			InitFileSystemOnServerObject( m_ServerInfo );
		}

		/// <summary>
		/// Must be called to init. references to remote DornenoFileSystemOnServer
		/// </summary>
		public static void Activate( string sUnlockCode, string sServerName, bool bSecureWebSite )
		{
			DDCServerInfo ServerInfo = new DDCServerInfo();
			ServerInfo.Location = sServerName;
			ServerInfo.UnlockCode = sUnlockCode;
			ServerInfo.Secure = bSecureWebSite;
			Activate( ServerInfo );
		}

		/// <summary>
		/// A path is remote only if it starts with the text SOAP followed by two backslashes; a
		/// null path throws.
		/// </summary>
		public static bool IsRemote(string sPath)
		{
			return sPath.StartsWith(SOAPPREFIX);
		}

		public static bool IsDBFile(string sPath)
		{
			return sPath.StartsWith(DBFILEPREFIX);
		}
		#endregion

		/// <summary>
		/// Converts a logical to a physical path depending on its location, etc.
		/// </summary>
		private static string ConvertPath( string sPath )
		{
			string retVal = sPath;
			// Replace removes every occurrence, not only the leading one; local paths pass through
			// unchanged.
			retVal = retVal.Replace( SOAPPREFIX, "" );

			return retVal;
		}

		/// <summary>
		/// Returns array with all files in directory that match a given searchpattern. The files are returned with their fullpath and filename.
		/// </summary>
		public static string[] GetFiles( string sDirectory )
		{
			return GetFiles( sDirectory, "*.*" );
		}

		/// <summary>
		/// Returns array with all files in directory that match a given searchpattern. The files are returned with their fullpath and filename.
		/// </summary>
		public static string[] GetFiles( string sDirectory, string sSearchPattern )
		{
			string[] retVal;

			if( IsRemote( sDirectory ) )
			{
				// The server returns bare names; they are combined with the prefixed directory so
				// the results can be passed back into this class.
				retVal = Server.Dir( ConvertPath( sDirectory ), sSearchPattern );

			    if( retVal != null )
			    {
				    for (int i = 0; i < retVal.Length; i++)
				    {
					    retVal[ i ] = Path.Combine( sDirectory, retVal[ i ] );
				    }
			    }
			    // Unlike the local branch, this can return null.
			    return retVal;
			} 
			
			// A backslash splits the pattern into a subfolder pattern and a file pattern, e.g.
			// "2*\*.tif" lists *.tif in every subfolder matching 2*; a backslash at index 0 does
			// not split.
			int iLastIndex = sSearchPattern.LastIndexOf('\\');
			if (iLastIndex > 0)
			{
				ArrayList alPaths = new ArrayList();

				//calculate the base path and the pattern anyway
				string sBasePath = sSearchPattern.Substring(0, iLastIndex);
				sSearchPattern = sSearchPattern.Substring(iLastIndex + 1);
				string[] paths = Directory.GetDirectories(sDirectory, sBasePath);
				//loop and add the files to the array
				foreach (string sPath in paths)
				{
					alPaths.AddRange(Directory.GetFiles(Path.Combine(sDirectory,sPath), sSearchPattern));
				}
				return (string[])alPaths.ToArray(typeof(string));
			}
			else
			{
				return Directory.GetFiles(sDirectory, sSearchPattern);
			}
		}

		/// <summary>
		/// Gets a string array, containing the absolute pathname of each direct subdirectory in sDirectory.
		/// </summary>
		public static string[] GetDirectories( string sDirectory )
		{
			return GetDirectories( sDirectory, true );
		}

		/// <summary>
		/// Gets a string array, containing the pathname of each direct subdirectory in sDirectory.
		/// Remote subdirectories are returned by name only if bFullPath == false.
		/// </summary>
		public static string[] GetDirectories( string sDirectory, bool bFullPath )
		{
			try
			{
				if( IsRemote( sDirectory ) )
				{
					string[] retVal = Server.GetSubDir( ConvertPath( sDirectory ) );

					if( retVal != null )
					{
						// Make full path if requested
						for (int i = 0; i < retVal.Length; i++)
						{
							// A leading separator would make Path.Combine drop sDirectory, so it
							// is stripped first.
							if( retVal[i].StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()) )
								retVal[i] = retVal[i].Substring(1);

							if( bFullPath )
							{
								retVal[ i ] = Path.Combine( sDirectory, retVal[ i ] );
							}
						}
					}
					return retVal;
				}
				else
				{
					return Directory.GetDirectories( sDirectory );
				}
			}
			catch
			{
				// Any failure, local or remote, yields null instead of an exception.
				return null;
			}
		}

		public static void CopyFile( string sSourcePath, string sTargetPath )
		{
			CopyFile( sSourcePath, sTargetPath, true );
		}

		public static void CopyFile( string sSourcePath, string sTargetPath, bool bOverWrite )
		{
			// Locations are decided before ConvertPath strips the prefix.
			bool bSourceIsRemote = IsRemote( sSourcePath );
			bool bTargetIsRemote = IsRemote( sTargetPath );
			sSourcePath = ConvertPath( sSourcePath );
			sTargetPath = ConvertPath( sTargetPath );

			if( bSourceIsRemote )
			{
				if( bTargetIsRemote )
				{
					Server.CopyFile( sSourcePath, sTargetPath, bOverWrite );
				}
				else
				{
					Server.GetFile( sSourcePath, sTargetPath );
				}
			}
			else
			{
				if( bTargetIsRemote )
				{
					Server.PutFile( sSourcePath, sTargetPath );
				}
				else
				{
					File.Copy( sSourcePath, sTargetPath, bOverWrite );
				}
			}
		}
		public static void MoveFile( string sSourcePath, string sTargetPath )
		{
			bool bSourceIsRemote = IsRemote( sSourcePath );
			bool bTargetIsRemote = IsRemote( sTargetPath );
			sSourcePath = ConvertPath( sSourcePath );
			sTargetPath = ConvertPath( sTargetPath );
			if( bSourceIsRemote )
			{
				if( bTargetIsRemote )
				{
					Server.MoveFile( sSourcePath, sTargetPath, true );
				}
				else
				{
					// Download first, delete after; if GetFile throws, the source is kept.
					Server.GetFile( sSourcePath, sTargetPath );
					Server.DeleteFile( sSourcePath );
				}
			}
			else
			{
				if( bTargetIsRemote )
				{
					// Upload first, delete after; if PutFile throws, the local file is kept.
					Server.PutFile( sSourcePath, sTargetPath );
					File.Delete( sSourcePath );
				}
				else
				{
					// File.Move fails when the target exists, so the target is deleted first; the
					// two steps are not atomic.
					if( File.Exists( sTargetPath ) )
						File.Delete( sTargetPath );

					File.Move( sSourcePath, sTargetPath );
				}
			}
		}

		public static bool DeleteFile( string sPath )
		{
			bool rv = false;
			if( IsRemote( sPath ) )
			{
				rv = Server.DeleteFile( ConvertPath( sPath ) );
			}
			else
			{
				try
				{
					// Starts true, so a missing file or a wildcard with no matches counts as
					// success.
					rv = true;
					if (sPath.IndexOf("*") >= 0 || sPath.IndexOf("?") >= 0 ) 
					{
						string [] files = Directory.GetFiles( Directory.GetParent( sPath ).FullName, Path.GetFileName( sPath ) );
						foreach( string file in files )
						{
							// Attributes are reset because File.Delete fails on read-only files.
							File.SetAttributes( Path.Combine(Directory.GetParent( sPath ).FullName, Path.GetFileName( file )) , FileAttributes.Normal );
							File.Delete( Path.Combine(Directory.GetParent( sPath ).FullName, Path.GetFileName( file ) ) );
						}
					}
					else if ( File.Exists( sPath ) )
					{
                        File.SetAttributes( sPath , FileAttributes.Normal );
						File.Delete( sPath );
					}
				}
				catch 
				{
					rv = false;
				}
			}
			return rv;
		}

		public static DateTime GetLastWriteTime( string sPath )
		{
			if( IsRemote( sPath ) )
			{
				string sTimeStamp = Server.GetTimeStamp( ConvertPath( sPath ) );
				if (sTimeStamp != null && sTimeStamp.Length > 0)
				{
					// Remote stamps are 14-digit yyyyMMddHHmmss text; a null or empty stamp is
					// reported as DateTime.MinValue.
					return DateTime.ParseExact( sTimeStamp, "yyyyMMddHHmmss", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat );
				}
				else
				{
					return DateTime.MinValue;
				}
			}
			else
			{
				return System.IO.File.GetLastWriteTime( sPath );
			}
		}

		public static DateTime GetLastWriteTimeUtc( string sPath )
		{
			if( IsRemote( sPath ) )
			{
				string sTimeStamp = Server.GetTimeStamp( ConvertPath( sPath ) );
				// A null stamp throws ArgumentNullException and an empty one FormatException.
				return DateTime.ParseExact( sTimeStamp, "yyyyMMddHHmmss", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeLocal );
			}
			else
			{
				return System.IO.File.GetLastWriteTimeUtc( sPath );
			}
		}

		public static string GetServerTempFileName()
		{
			// Adds the prefix back so the name routes to the server in later calls.
			return SOAPPREFIX + Server.GetServerTempFileName();
		}

		public static void SetLastWriteTime( string sPath, DateTime dtTimeStamp )
		{
			if( IsRemote( sPath ) )
			{
				string sTimeStamp = dtTimeStamp.ToString( "yyyyMMddHHmmss" );
				Server.SetTimeStamp( ConvertPath( sPath ), sTimeStamp );
			}
			else
			{
				System.IO.File.SetLastWriteTime( sPath, dtTimeStamp );
			}
		}

		public static bool FileExists( string sPath )
		{
			if( IsRemote( sPath ) )
			{
				sPath = ConvertPath( sPath );
				return Server.FileExists( sPath );
			}
			else
			{
				return File.Exists( sPath );
			}
		}

		public static long FileLength( string sPath )
		{
			if( IsRemote( sPath ) )
			{
				sPath = ConvertPath( sPath );
				return Server.FileSize( sPath );
			}
			else
			{
				return Dorneno.DornenoSec.DornenoSecFile.FileLength( sPath );
			}
		}

		public static bool DirectoryExists( string sDirectory )
		{
			bool rv = false;
			try
			{
				// An empty path returns false; a null path throws inside the try and also returns
				// false.
				if (sDirectory.Length > 0)
				{
					if( IsRemote( sDirectory ) )
					{
						sDirectory = ConvertPath( sDirectory );
						rv = Server.FolderExists( sDirectory );
					}
					else
					{
						rv = Directory.Exists( sDirectory );
					}
				}
			}
			catch( Exception exErr )
			{
				Trace.Write( exErr );
			}
			return rv;
		}

		public static bool CreateDirectory( string sDirectory )
		{
			try
			{
				// An empty path returns false without touching disk or server.
				if (sDirectory.Length > 0)
				{
					if( IsRemote( sDirectory ) )
					{
						sDirectory = ConvertPath( sDirectory );
						Server.CreateFolder( sDirectory );
					}
					else
					{
						Directory.CreateDirectory( sDirectory );
					}
					return true;
				}
			}
			catch( Exception exErr )
			{
				Trace.WriteLine( sDirectory );
				Trace.Write( exErr );
			}
			return false;
		}

		public static bool MoveDirectory( string sSourceDirectory, string sTargetDirectory )
		{
			try
			{
				bool bSourceIsRemote = IsRemote( sSourceDirectory );
				bool bTargetIsRemote = IsRemote( sTargetDirectory );
				sSourceDirectory = ConvertPath( sSourceDirectory );
				sTargetDirectory = ConvertPath( sTargetDirectory );
				if( bSourceIsRemote && bTargetIsRemote )
				{
					Server.MoveDirectory( sSourceDirectory, sTargetDirectory );
				}
				else if( bSourceIsRemote || bTargetIsRemote )
				{
					// A folder does not move between this machine and the server.
					return false;
				}
				else
				{
					Directory.Move( sSourceDirectory, sTargetDirectory );
				}
				return true;
			}
			catch( Exception exErr )
			{
				Trace.Write( exErr );
			}
			return false;
		}

		public static void CreateTextFile( string sFilePath )
		{
			CreateTextFile( sFilePath, true );
		}

		public static void CreateTextFile( string sFilePath, bool bOverwrite )
		{
			try
			{
				if( IsRemote( sFilePath ) )
				{
					// Remote files are not created; the call only traces the path.
					Trace.WriteLine( "CreateTextFile cannot create remote file: " + sFilePath );
				}
				else
				{
					// Create truncates an existing file; CreateNew throws when the file exists,
					// and the catch only traces it.
					using (FileStream fs = File.Open( sFilePath, bOverwrite ? FileMode.Create : FileMode.CreateNew ) )
					{
						fs.Close();
					}
				}
			}
			catch( Exception exErr )
			{
				Trace.Write( exErr );
			}
		}

		public static void DeleteDirectory( string sDirectory )
		{
			if( IsRemote( sDirectory ) )
			{
				sDirectory = ConvertPath( sDirectory );
				Server.DeleteFolder( sDirectory );
			}
			else
			{
				// Recursive, so all contents are removed as well.
				Directory.Delete( sDirectory, true );
			}
		}

		/// <summary>
		/// Checks if a directory is empty.
		/// </summary>
		/// <param name="sDirectory">Directory to check.</param>
		/// <returns>True if the directory is empty.</returns>
		public static bool LocalDirectoryIsEmpty(string sDirectory)
		{
			if (sDirectory != null)
			{
				// Trailing backslashes are trimmed.
				sDirectory = sDirectory.TrimEnd( '\\' );
				if (sDirectory.Length > 0 && Directory.Exists( sDirectory ))
				{
					// Enumeration stops at the first real entry, without listing the whole folder
					// (the find API of kernel32 is missing under Mono).
					try
					{
						foreach (string sEntry in Directory.EnumerateFileSystemEntries( sDirectory ))
							return false;
						return true;
					}
					catch( UnauthorizedAccessException )
					{
					}
				}
			}
			// A null, empty, missing or unreadable directory also returns false, the same result
			// as a non-empty one.
			return false;
		}

		/// <summary>
		/// Not supported; the start position is always returned as -1.
		/// </summary>
		public static void InsertTiff( string sDSCFilePath, string sTiffFile, string sTiffHeader, out int iStartPos )
		{
			iStartPos = -1;
		}

		/// <summary>
		/// Extracts the tiffimage with the given StartPosition and stores it with the new given tiffname
		/// </summary>
		public static bool ExtractTiff( string sDSCFilePath, int iStartPos, string sTargetFile )
		{
			// Any old target is removed so that only a file produced by this call can remain; a
			// partial file is deleted again on failure.
			if( File.Exists( sTargetFile ) )
				File.Delete( sTargetFile );

			// A nonzero result from the extractor means success.
			int rv = DornenoSecTiff.ExtractTiff( sDSCFilePath, iStartPos, sTargetFile );
			if( rv != 0 )
			{
				return true;
			}
			else 
			{
				if( File.Exists( sTargetFile ) )
					File.Delete( sTargetFile );
				return false;
			}
		}

		/// <summary>
		/// Splits one tiff file to multiple tiff files. Pagecount will be appended
		/// as a filename extension.
		/// The given directory will be appended on the filenames.
		/// Returns filenames including the directory path.
		/// </summary>
		public static string[] SplitTiff( string sTiffFile )
		{
			return SplitTiff( sTiffFile, 0, 0 );
		}

		/// <summary>
		/// Splits one tiff file to multiple tiff files. Pagecount will be appended
		/// as a filename extension.
		/// The given directory will be appended on the filenames.
		/// Returns filenames including the directory path.
		/// </summary>
		public static string[] SplitTiff( string sTiffFile, int iConvertBWScan, int iPage )
		{
			string sTargetDir = string.Empty;
			if( IsRemote( sTiffFile ) )
			{
				sTiffFile = ConvertPath( sTiffFile );

				// Target-Dir. is always the same (on server)
				sTargetDir = DornenoFso.GetDirectoryName( sTiffFile );
				string[] rv = null;
				if( iConvertBWScan == 0 )
				    rv = Server.SplitTiff( sTiffFile, sTargetDir, iPage );
				else
					rv = Server.SplitTiffEx( sTiffFile, sTargetDir, iPage, iConvertBWScan );
				return rv;
			}
			else
			{
				if(SplitTiffInTempFolder)
				{
					sTargetDir = System.IO.Path.GetTempPath();
				}
				else
				{
					sTargetDir = DornenoFso.GetDirectoryName( sTiffFile );
				}
				
				string[] rv = null;
				if( iConvertBWScan == 0 )
				    rv = Dorneno.DornenoImage.ImageTransform.SplittTiff( sTiffFile, sTargetDir, iPage );
				else
					rv = Dorneno.DornenoImage.ImageTransform.SplittTiffEx( sTiffFile, sTargetDir, iPage, iConvertBWScan );

				return rv;
			}
		}

		/// <summary>
		/// Removes the tiffimage with the given StartPosition by moving
		/// the NEXTFREESPACE field in the .DSC to this StartPosition. This
		/// way all image-data after this position will not be accessible any more
		/// within the Dorneno-system.
		/// </summary>
		public static bool RemoveTiff( string sDSCFilePath, long lStartPos )
		{
			bool bRetVal = false;

			try
			{
				if( IsRemote( sDSCFilePath ) )
				{
					sDSCFilePath = ConvertPath( sDSCFilePath );
					bRetVal = Server.RemoveTiff( sDSCFilePath, lStartPos );
				}
				else
				{
					bRetVal = DornenoSecTiff.RemoveTiff( sDSCFilePath, lStartPos );
				}
			}
			catch( Exception exErr )
			{
				Trace.WriteLine( exErr );
			}

			return bRetVal;
		}

		public enum TiffImageType
		{
			Normal,
			Color,
			JPEG
		}

		/// <summary>
		/// Check the type of the TIFF header image
		/// </summary>
		public static TiffImageType TiffType( string sDSCFilePath, int iStartPos )
		{
			if( IsRemote( sDSCFilePath ) )
			{
				sDSCFilePath = ConvertPath( sDSCFilePath );
				string sTiffColor = Server.TiffColor( sDSCFilePath, iStartPos );
				// The server answers with a code letter: C is colour, J is JPEG, anything else is
				// Normal; a null reply throws.
				switch( sTiffColor.ToUpper().TrimEnd() )
				{
					case "C":
						return TiffImageType.Color;
					case "J":
						return TiffImageType.JPEG;
					default:
						return TiffImageType.Normal;
				}
			}
			else
			{
				// Local codes: 1 is colour, 2 is JPEG, any other value is Normal.
				long lRetVal = DornenoSecTiff.TiffType( sDSCFilePath, iStartPos );
				switch( lRetVal )
				{
					case 2:
						return TiffImageType.JPEG;
					case 1:
						return TiffImageType.Color;
					default:
						return TiffImageType.Normal;
				}
			}
		}

		public static string[] GetEmailFiles( string sDirectory, string sSearchPattern, DateTime dtSendDate )
		{
			if (IsRemote(sDirectory))
			{
				string[] rv = Server.GetEmailFiles(ConvertPath(sDirectory), sSearchPattern, dtSendDate);
				// add back the server-path
				if (rv != null)
				{
					for (int i = 0; i < rv.Length; i++)
					{
						// The server returns bare names; they are combined with the prefixed
						// directory.
						rv[i] = System.IO.Path.Combine(sDirectory, rv[i]);
					}
				}
				return rv;
			}
			else
			{
				return GetValidEmailFiles(sDirectory, sSearchPattern, dtSendDate);
			}
		}

		/// <summary>
		/// Keeps files whose first key is IXVIDEX unless a GROUPSENDAFTER or RESENDAFTER date is
		/// later than dtSendDate; files with another first key, and files that vanish, are kept
		/// too. After an exception the result is either null or the unfiltered listing.
		/// </summary>
		private static string[] GetValidEmailFiles( string sDirectory, string sSearchPattern, DateTime dtSendDate)
		{
			string[] sEmailFiles = null;
			ArrayList aILFilteredEmailFiles = new ArrayList();
			string sEmailFile = string.Empty;
            bool bIsEmailFile = false;
			bool bValidGroupEmailFile = false;
            
			try
			{
				sEmailFiles = Directory.GetFiles(sDirectory, sSearchPattern);
				for (int iCounter = 0; iCounter < sEmailFiles.Length; iCounter++)
                {
					sEmailFile = Path.Combine(sDirectory, sEmailFiles[iCounter]);
					bIsEmailFile = false;
					bValidGroupEmailFile = true;

					if (File.Exists(sEmailFile))
					{
						// FileShare.ReadWrite lets the file be read while another process holds it
						// open for writing.
						using (FileStream fsEmailFile = new FileStream(sEmailFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							using (StreamReader srEmailFile = new StreamReader(fsEmailFile, System.Text.Encoding.GetEncoding(1252)))
							{
								bool bReadFirstLine = true;
								while (srEmailFile.Peek() != -1) // char value of -1: no more chars to read
								{
									string sCurrentLine = srEmailFile.ReadLine();
									string[] splitKeyValue = sCurrentLine.Split('=');

									if (bReadFirstLine)
									{
										bReadFirstLine = false;
										// Only the first line decides the file type; the key
										// before '=' is compared in upper case.
										if(splitKeyValue[0].ToUpper() == "IXVIDEX")
											bIsEmailFile = true;
									}
                                    
									if (bIsEmailFile)
									{
										switch(splitKeyValue[0].ToUpper())
										{
											case "GROUPSENDAFTER":
												// A key with no '=' has no value part; the throw
												// ends the whole scan in the outer catch.
												DornenoDATE grpSendAfterDate = new DornenoDATE(splitKeyValue[1]);
												// A date after dtSendDate means not yet due; an
												// equal date passes.
												if( grpSendAfterDate.Value > dtSendDate )
												    bValidGroupEmailFile = false;
												break;
											case "RESENDAFTER":
												DornenoDATE resendAfterDate = new DornenoDATE(splitKeyValue[1]);
                                                if (resendAfterDate.Value > dtSendDate)
													bValidGroupEmailFile = false;
												break;
										}
									}

									// Reading stops at a non-email first line or at the first date
									// that rules the file out.
									if( (bIsEmailFile == false) || (bValidGroupEmailFile == false))
										break;
								} // while (srEmailFile.Peek() != -1)
							} // using (StreamReader srEmailFile...
						} // using (FileStream fsEmailFile...
					} // if (File.Exists(sEmailFile))
					if( bValidGroupEmailFile == true)
						aILFilteredEmailFiles.Add(sEmailFile);
                } // for (int iCounter...
				sEmailFiles = (string[]) aILFilteredEmailFiles.ToArray(System.Type.GetType("System.String"));
			} // try
			catch( Exception exErr )
			{
				Trace.Write( exErr );
			}
			return sEmailFiles;
		}

		public static string GetMailFileForUser( string sOutbox, string sSendTo )
		{
			return string.Empty;
		}

		/// <summary>
		/// Converts *.RTF file to a textfile and stores the result with the given filename
		/// </summary>
		public static int ConvertRTFToText( string sRTFFilePath, string sTextFilePath )
		{
			int iRetVal = -1;
			try
			{
				// Native 0 means success; any other result, and an exception, are both reported as
				// -1.
				iRetVal = dorneno_rtf_to_text(sRTFFilePath, sTextFilePath);
				if(iRetVal != 0)
					iRetVal = -1;
			}
			catch (Exception exErr)
			{
				Trace.WriteLine( exErr );
			}
			return iRetVal;
		}

		/// <summary>
		/// Reads all text in the given filepath
		/// </summary>
		public static string ReadAllText(string sFile)
		{
			return ReadAllText(sFile, System.Text.Encoding.GetEncoding(1252));
		}

		/// <summary>
		/// Reads all text in the given filepath with the given encoding
		/// </summary>
		public static string ReadAllText(string sFile, System.Text.Encoding Encoding)
		{
			string rv = string.Empty;
			try
			{
				// A missing file or any error gives an empty string, never null.
				if (FileExists(sFile))
				{
					string sTempFile = null;
					if (DornenoFso.IsRemote(sFile))
					{
						// Remote files are read from a local temp copy, which is deleted
						// afterwards even when reading fails.
						sTempFile = System.IO.Path.GetTempFileName();
						DornenoFso.CopyFile(sFile, sTempFile);
						sFile = sTempFile;
					}
					try
					{
						using ( StreamReader sr = new StreamReader( sFile, Encoding) )
						{
							rv = sr.ReadToEnd();
						}
					}
					catch (Exception exErr)
					{
						Trace.Write(exErr);
					}
					if (sTempFile != null)
                        DeleteFile(sTempFile);
				}
			}
			catch (Exception exErr)
			{
				Trace.Write(exErr);
			}
			return rv;
	}
		/// <summary>
		/// Writes all text to the given filepath
		/// </summary>
		public static bool WriteText(string sFile, string sText)
		{
			return WriteText(sFile, sText, false);
		}
		/// <summary>
		/// Writes all text to the given filepath (append or truncate existing file)
		/// </summary>
		public static bool WriteText(string sFile, string sText, bool bAppend)
		{
			return WriteText(sFile, sText, bAppend, System.Text.Encoding.GetEncoding(1252));
		}

		/// <summary>
		/// Writes all text to the given filepath (append or truncate existing file) with the given encoding
		/// </summary>
		public static bool WriteText(string sFile, string sText, bool bAppend, System.Text.Encoding Encoding)
		{
			try
			{
				// Paths with the DB-file prefix are also written through a temp file and then
				// moved, like remote ones.
				bool bRemote = DornenoFso.IsRemote(sFile) || DornenoFso.IsDBFile(sFile);
                string sTemp;
				if (bRemote)
				{
					sTemp = System.IO.Path.GetTempFileName();
					if (bAppend && FileExists(sFile))
						CopyFile(sFile, sTemp);
				}
				else
				{
					sTemp = sFile;
				}
                                
				try
				{
					using ( StreamWriter sw = new StreamWriter( sTemp, bAppend, Encoding ) )
					{
						sw.Write( sText );
					}
				}
				catch (Exception exErr)
				{
					Trace.Write(exErr);
					return false;
				}
				if (bRemote)
					MoveFile(sTemp, sFile);
                
				return true;
			}
			catch (Exception exErr)
			{
				Trace.Write(exErr);
			}
			return false;
		}

		/// <summary>
		/// Counts the number of files in the given directory
		/// </summary>
		public static int CountFiles( string sDirectory, string sSearchCriteria )
		{
			int nRet = 0;
			try
			{
				if (sDirectory.Length != 0)
				{
					if (sSearchCriteria.Length == 0)
					{
						// no search criteria entered, count all files in the directory tree
						nRet = IsRemote(sDirectory) ? Server.CountFiles(ConvertPath(sDirectory)) : Directory.GetFiles(sDirectory, "*", SearchOption.AllDirectories).Length;
					}
					else
					{
						// get the search criterias
						string [] aSearchCriterias = sSearchCriteria.Split('|');
						string sSearchPattern = string.Empty;
						for(int i=0 ; i<aSearchCriterias.Length ; i++)
						{
							sSearchPattern = aSearchCriterias[i];

							// we need to check if we are searching recursively
							int iLastIndex = sSearchPattern.LastIndexOf('\\');
							// Same subfolder/file pattern split as in GetFiles; a failing
							// criterion is traced while the others still count.
							if (iLastIndex > 0 && !IsRemote(sDirectory))
							{
								try
								{
									//calculate the base path and the pattern anyway
									string sBasePath = sSearchPattern.Substring(0, iLastIndex);
									sSearchPattern = sSearchPattern.Substring(iLastIndex + 1);
									//loop and add the files to the array
									string[] paths = Directory.GetDirectories(sDirectory, sBasePath);
									foreach (string sPath in paths)
									{
										// in  the path data we need the directory, too in order to work properly
										nRet += GetFiles(System.IO.Path.Combine(sDirectory,sPath), sSearchPattern).Length;
									}
								}
								catch(Exception exErr)
								{
									Trace.Write(exErr);
								}
							}
							else
							{
								nRet += GetFiles(sDirectory, sSearchPattern).Length;
							}
						}
					}
				}
			}
			catch (Exception exErr)
			{
				Trace.Write(exErr);
			}
			return nRet;
		}

		/// <summary>
		/// Reads a section & key from an INI-file
		/// </summary>
		public static string ReadIniFile(string sIniPath, string sSection, string sKeyName)
		{
			if( IsRemote( sIniPath ) )
			{
				return Server.ReadIniFile(ConvertPath(sIniPath), sSection, sKeyName);
			}
			else
			{
				// The buffer holds 1023 characters and longer values are cut off; a missing key
				// returns the empty default.
				StringBuilder sbRValue = new StringBuilder( 1023 );
				GetPrivateProfileString( sSection, sKeyName, string.Empty, sbRValue, 1023, sIniPath);
				return sbRValue.ToString();
			}
		}

		/// <summary>
		/// Writes a key in the given section of an INI-file 
		/// </summary>
		public static void WriteIniFile(string sIniPath, string sSection, string sKeyName, string sValue)
		{
			if( IsRemote( sIniPath ) )
			{
				Server.WriteIniFile(ConvertPath(sIniPath), sSection, sKeyName, sValue);
			}
			else
			{
				WritePrivateProfileString(sSection, sKeyName, sValue, sIniPath);
			}
		}

		/// <summary>
		/// Get the directory name of a specified path 
		/// It avoids checking internally supported file name cases
		/// </summary>
		public static string GetDirectoryName(string sPath)
		{
			if( IsRemote( sPath ) || IsDBFile(sPath) )
			{
				// The prefix itself contains separators, so LastIndexOf is never -1 here;
				// "SOAP\\dir\f.tif" gives "SOAP\\dir", and "SOAP\\f.tif" gives "SOAP\".
				return sPath.Substring( 0, sPath.LastIndexOf( System.IO.Path.DirectorySeparatorChar ) );
			}
			else
			{
				// Path.GetDirectoryName throws on an empty string, so null and empty return empty.
				if(string.IsNullOrEmpty(sPath))
					return string.Empty;

				return Path.GetDirectoryName( sPath );
			}
		}
	}
}
