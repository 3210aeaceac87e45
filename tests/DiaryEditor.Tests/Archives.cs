using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiaryEditor.Tests
{
	/// <summary>
	/// Makes diary archives for the tests: a zip with diary.xml and small PNGs drawn here.
	/// </summary>
	static class Archives
	{
		public const string DiaryXML = @"<?xml version=""1.0"" encoding=""iso-8859-1"" standalone=""yes""?>
<diary>
  <day id=""Day 1"">
    <entry>
      <time>08:00</time>
      <location id=""Kitchen"">
        <text>We found tins of food.</text>
        <image internaltype=""photo"" type="""" asset_tag="""" tag="""">kitchen.png</image>
        <image internaltype=""composite"" type="""" asset_tag="""" tag="""">a.png,b.png,</image>
        <image internaltype=""photo"" type="""" asset_tag="""" tag="""">missing.png</image>
      </location>
    </entry>
  </day>
  <day id=""Day 2"">
    <entry>
      <time>20:00</time>
      <location id=""Cellar"">
        <text>The door held.</text>
      </location>
    </entry>
  </day>
  <Blood>3</Blood>
</diary>";

		/// <summary>
		/// A diary archive holding diaryXML, when it is not null, and a 3 by 2 PNG for each name.
		/// </summary>
		public static string Make(string diaryXML, params string[] imageNames) {
			string path = Path.GetTempFileName();
			using (ZipArchive zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create)) {
				if (diaryXML != null) {
					byte[] xml = Encoding.GetEncoding("iso-8859-1").GetBytes(diaryXML);
					using (Stream s = zip.CreateEntry("diary.xml").Open()) s.Write(xml, 0, xml.Length);
				}
				foreach (string name in imageNames) {
					using (Bitmap bitmap = new Bitmap(3, 2))
					using (MemoryStream png = new MemoryStream())
					using (Stream s = zip.CreateEntry(name).Open()) {
						bitmap.SetPixel(0, 0, Color.Red);
						bitmap.Save(png, ImageFormat.Png);
						png.WriteTo(s);
					}
				}
			}
			return path;
		}

		public static string MakeDiary() {
			return Make(DiaryXML, "kitchen.png", "a.png", "b.png");
		}

		/// <summary>
		/// The diary archive with one more file, broken.png, that is no image.
		/// </summary>
		public static string MakeWithBrokenImage() {
			string path = MakeDiary();
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
			using (StreamWriter s = new StreamWriter(zip.CreateEntry("broken.png").Open()))
				s.Write("no png");
			return path;
		}
	}
}
