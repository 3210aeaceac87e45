// Stand-in for the outside ZipStorer library, which no package registry here serves. It has only
// the members that src/ZafehouseDiary.cs calls and hands the work to the framework's ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
	public class ZipStorer : IDisposable
	{
		public enum Compression { Deflate }

		public class ZipFileEntry
		{
			public string FilenameInZip;
			internal ZipArchiveEntry Entry;
		}

		private ZipArchive Archive;

		private ZipStorer(Stream stream, ZipArchiveMode mode) {
			Archive = new ZipArchive(stream, mode);
		}

		/// <summary>
		/// The program only reads what it opens, so the archive is opened for reading.
		/// </summary>
		public static ZipStorer Open(string path, FileAccess access) {
			FileStream fs = new FileStream(path, FileMode.Open, access);
			try {
				return new ZipStorer(fs, ZipArchiveMode.Read);
			} catch {
				fs.Dispose();
				throw;
			}
		}

		/// <summary>
		/// ZipArchive keeps no archive comment, so the comment is not written.
		/// </summary>
		public static ZipStorer Create(string path, string comment) {
			return new ZipStorer(new FileStream(path, FileMode.Create), ZipArchiveMode.Create);
		}

		public List<ZipFileEntry> ReadCentralDir() {
			List<ZipFileEntry> dir = new List<ZipFileEntry>();
			foreach (ZipArchiveEntry entry in Archive.Entries)
				dir.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
			return dir;
		}

		public void ExtractFile(ZipFileEntry entry, Stream destination) {
			using (Stream s = entry.Entry.Open())
				s.CopyTo(destination);
		}

		/// <summary>
		/// ZipArchive keeps no comment for an entry, so the comment is not written.
		/// </summary>
		public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment) {
			ZipArchiveEntry entry = Archive.CreateEntry(filenameInZip, CompressionLevel.Optimal);
			entry.LastWriteTime = modTime;
			using (Stream s = entry.Open())
				source.CopyTo(s);
		}

		public void Dispose() {
			Archive.Dispose();
		}
	}
}
