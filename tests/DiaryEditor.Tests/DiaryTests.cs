/*
 * Tests ZafehouseDiary directly on archives made by Archives. They cover loading the entry tree
 * with its photos, saving edits and deletions while keeping photos and Blood, and the HTML and
 * text renderings. They also check that wrong files throw and leave no entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Xunit;

namespace DiaryEditor.Tests
{
	public class DiaryTests
	{
		static ZafehouseDiary Load(string path) {
			ZafehouseDiary diary = new ZafehouseDiary();
			diary.LoadDiary(path);
			return diary;
		}

		static ZafehouseDiary.LocationDiaryEntry Kitchen(ZafehouseDiary diary) {
			// GetAllDiaryEntries lists entries depth first: index 0 is Day 1, index 1 is 08:00 and
			// index 2 is Kitchen.
			return (ZafehouseDiary.LocationDiaryEntry)diary.GetAllDiaryEntries()[2];
		}

		[Fact]
		public void OpenBuildsTheTreeWithItsPhotos() {
			ZafehouseDiary diary = Load(Archives.MakeDiary());
			// The composite entry's ToString is null. missing.png stays an entry although no such
			// file is in the archive.
			Assert.Equal(new[] { "Day 1", "08:00", "Kitchen", "We found tins of food.", "kitchen.png", null, "missing.png", "Day 2", "20:00", "Cellar", "The door held." },
				diary.GetAllDiaryEntries().Select(de => de.ToString()));
			ZafehouseDiary.DiaryEntryList kitchen = Kitchen(diary).DiaryEntries;
			Assert.IsType<ZafehouseDiary.TextDiaryEntry>(kitchen[0]);
			// 3 is the width of the 3 by 2 PNG that Archives draws.
			Assert.Equal(3, ((ZafehouseDiary.PhotoDiaryEntry)kitchen[1]).Photo.Width);
			Assert.Equal(new[] { "a.png", "b.png" }, ((ZafehouseDiary.PhotoDiaryEntry)kitchen[2]).Photos.Keys);
			Assert.Null(((ZafehouseDiary.PhotoDiaryEntry)kitchen[3]).Photo);
		}

		[Fact]
		public void SaveWritesTheEditsAndKeepsPhotosAndBlood() {
			string path = Archives.MakeDiary();
			ZafehouseDiary diary = Load(path);
			((ZafehouseDiary.TextDiaryEntry)Kitchen(diary).DiaryEntries[0]).Text = "Edited.";
			// Entry 1 at the top level is Day 2, so one day remains after saving.
			diary.DiaryEntries[1].Delete();
			diary.SaveDiary();

			ZafehouseDiary saved = Load(path);
			Assert.Single(saved.DiaryEntries);
			ZafehouseDiary.DiaryEntryList kitchen = Kitchen(saved).DiaryEntries;
			// All four Kitchen children survive the round trip, including the one whose photo is
			// missing.
			Assert.Equal(4, kitchen.Count);
			Assert.Equal("Edited.", ((ZafehouseDiary.TextDiaryEntry)kitchen[0]).Text);
			Assert.Equal(3, ((ZafehouseDiary.PhotoDiaryEntry)kitchen[1]).Photo.Width);
			ZafehouseDiary.PhotoDiaryEntry composite = (ZafehouseDiary.PhotoDiaryEntry)kitchen[2];
			Assert.Equal(new[] { "a.png", "b.png" }, composite.Photos.Keys);
			// A height of 2 shows that the composite's images were written back as images.
			Assert.All(composite.Photos.Values, image => Assert.Equal(2, image.Height));
			Assert.Equal("missing.png", kitchen[3].ToString());
			using (ZipArchive zip = ZipFile.OpenRead(path)) {
				XmlDocument xml = new XmlDocument();
				xml.Load(zip.GetEntry("diary.xml").Open());
				// Blood is held by no entry, yet it is kept in the saved XML.
				Assert.Equal("3", xml.SelectSingleNode("/diary/Blood").InnerText);
			}

			// A diary without Blood saves whole too.
			path = Archives.Make(Archives.DiaryXML.Replace("<Blood>3</Blood>", ""), "kitchen.png");
			Load(path).SaveDiary();
			Assert.Equal(2, Load(path).DiaryEntries.Count);
		}

		[Fact]
		public void HTMLShowsEachDay() {
			string html = Load(Archives.MakeDiary()).GetDiaryAsHTML();
			foreach (string value in new[] { "Day 1", "08:00", "Kitchen", "We found tins of food.", "kitchen.png", "Day 2", "20:00", "Cellar", "The door held." })
				Assert.Contains(value, html);
		}

		[Fact]
		public void TextGivesOneIndentedLineAnEntry() {
			// Each level of depth indents two spaces, and the composite entry prints as its joined
			// names.
			string[] lines = {
				"Day 1", "  08:00", "    Kitchen", "      We found tins of food.", "      kitchen.png", "      a.png, b.png", "      missing.png",
				"Day 2", "  20:00", "    Cellar", "      The door held."
			};
			Assert.Equal(string.Join(Environment.NewLine, lines) + Environment.NewLine, Load(Archives.MakeDiary()).GetDiaryAsText());
		}

		[Fact]
		public void TheWrongFileLoadsNothing() {
			// An archive without diary.xml loads without throwing and gives no entries.
			Assert.Empty(Load(Archives.Make(null, "kitchen.png")).DiaryEntries);
			string textFile = Path.GetTempFileName();
			File.WriteAllText(textFile, "no zip");
			// An image that can't be read fails the load, so no diary is shown without its photos.
			foreach (string path in new[] { textFile, Archives.MakeWithBrokenImage() }) {
				ZafehouseDiary diary = new ZafehouseDiary();
				// A non-zip file and an unreadable image both throw InvalidDataException and leave
				// no entries.
				Assert.Throws<InvalidDataException>(() => diary.LoadDiary(path));
				Assert.Empty(diary.DiaryEntries);
			}
		}
	}
}
