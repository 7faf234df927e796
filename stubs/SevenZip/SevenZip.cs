// Stand-in for SevenZipSharp (namespace SevenZip), which no registry serves.
// It holds only the members 006's XmlReport calls and hands each on to the served
// SharpSevenZip package, the same library under other type names; 7z.dll does the work.
using SharpSevenZip;

namespace SevenZip
{
	/// <summary>
	/// Each enum here has only the one member that XmlReport uses, unlike SevenZipSharp, whose
	/// enums list many formats, levels, methods and modes. Each value is SharpSevenZip's, so the
	/// casts below carry it across unchanged.
	/// </summary>
	public enum OutArchiveFormat { SevenZip = SharpSevenZip.OutArchiveFormat.SevenZip }
	public enum CompressionLevel { Ultra = SharpSevenZip.CompressionLevel.Ultra }
	public enum CompressionMethod { Lzma = SharpSevenZip.CompressionMethod.Lzma }
	public enum CompressionMode { Create = SharpSevenZip.CompressionMode.Create }

	public abstract class SevenZipBase
	{
		public static void SetLibraryPath(string libraryPath) => SharpSevenZipBase.SetLibraryPath(libraryPath);
	}

	public class SevenZipCompressor : SevenZipBase
	{
		readonly SharpSevenZipCompressor compressor = new SharpSevenZipCompressor();

		/// <summary>
		/// These properties can only be set here, while SevenZipSharp's can also be read.
		/// </summary>
		public OutArchiveFormat ArchiveFormat { set => compressor.ArchiveFormat = (SharpSevenZip.OutArchiveFormat)value; }
		public CompressionLevel CompressionLevel { set => compressor.CompressionLevel = (SharpSevenZip.CompressionLevel)value; }
		public CompressionMethod CompressionMethod { set => compressor.CompressionMethod = (SharpSevenZip.CompressionMethod)value; }
		public CompressionMode CompressionMode { set => compressor.CompressionMode = (SharpSevenZip.CompressionMode)value; }
		public bool DirectoryStructure { set => compressor.DirectoryStructure = value; }
		public bool FastCompression { set => compressor.FastCompression = value; }

		public void CompressDirectory(string directory, string archiveName, string password, string searchPattern, bool recursion)
			=> compressor.CompressDirectory(directory, archiveName, password, searchPattern, recursion);
	}

	public sealed class SevenZipExtractor : SevenZipBase, System.IDisposable
	{
		readonly SharpSevenZipExtractor extractor;

		public SevenZipExtractor(string archiveFullName) => extractor = new SharpSevenZipExtractor(archiveFullName);

		public System.Collections.ObjectModel.ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData => extractor.ArchiveFileData;

		public void ExtractArchive(string directory) => extractor.ExtractArchive(directory);

		public void Dispose() => extractor.Dispose();
	}
}
