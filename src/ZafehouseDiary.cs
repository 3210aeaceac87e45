/*
 * Loads a diary from a zip archive into a tree of entries: days hold times, times hold locations,
 * and locations hold text and photo entries. Each entry's constructor attaches itself to the
 * parent list it is given. UpdateDiaryXML rebuilds the XML document from that tree. SaveDiary
 * writes the rebuilt document and the images to a new archive. GetDiaryAsHTML runs the
 * constructor's compiled stylesheet over the current document. The saving, exporting and updating
 * methods read diaryXML, which starts null and is set only by LoadDiary or UpdateDiaryXML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Drawing;

namespace DiaryEditor
{
    public class ZafehouseDiary : IDisposable
	{
        /// <summary>
        /// Static, so every instance shares it; each constructor compiles the resource stylesheet
        /// again and replaces it.
        /// </summary>
        static System.Xml.Xsl.XslCompiledTransform compiledXSL = null;

        /// <summary>
        /// Base for every node of the tree: it owns its child list and records the list that holds
        /// it.
        /// </summary>
        public class DiaryEntry : IDiaryEntry, IDisposable
        {
			private DiaryEntryList Parent;
			public void SetParent(DiaryEntryList parentList) {
				Parent = parentList;
			}
			public DiaryEntryList GetParent() {
				return Parent;
			}
			/// <summary>
			/// The entry is removed only while its recorded parent list still holds it, and Parent
			/// is then cleared, so a second call does nothing. Its own children stay attached to
			/// it.
			/// </summary>
			public void Delete() {
				if (Parent!=null && Parent.Contains(this)) {
					Parent.Remove(this);
					Parent = null;
				}
			}
			/// <summary>
			/// Each child is cast to T. For example, GetDiaryEntries&lt;TimeDiaryEntry&gt; on a day
			/// whose list also holds a location throws InvalidCastException.
			/// </summary>
			public List<T> GetDiaryEntries<T>() {
				List<T> result = new List<T>();
				foreach (IDiaryEntry de in DiaryEntries)
					result.Add((T)de);
				return result;
			}
			
			public DiaryEntryList DiaryEntries = new DiaryEntryList();
			public void Dispose() {
				// Disposes the single Photo and the images held in Photos.
				if (this is PhotoDiaryEntry) {
					PhotoDiaryEntry ped = (PhotoDiaryEntry)this;
					if (ped.Photo!=null) ped.Photo.Dispose();
					foreach (Image image in ped.Photos.Values) image.Dispose();
				}
			}
        }
        /// <summary>
        /// Every member delegates to InternalList. Contains and Remove match by reference, since no
        /// entry type overrides Equals.
        /// </summary>
        public class DiaryEntryList : IList<IDiaryEntry>
        {
        	public int IndexOf(IDiaryEntry item) {
				return InternalList.IndexOf(item);
			}

			public void Insert(int index, IDiaryEntry item) {
				InternalList.Insert(index, item);
			}

			public void RemoveAt(int index) {
				InternalList.RemoveAt(index);
			}

			public IDiaryEntry this[int index] {
				get { return InternalList[index]; }
				set { InternalList[index] = value; }
			}

			public void Add(IDiaryEntry item) {
				InternalList.Add(item);
			}

			public void Clear() {
				InternalList.Clear();
			}

			public bool Contains(IDiaryEntry item) {
				return InternalList.Contains(item);
			}

			public void CopyTo(IDiaryEntry[] array, int arrayIndex) {
				InternalList.CopyTo(array, arrayIndex);
			}

			public int Count {
				get { return InternalList.Count; }
			}

			public bool IsReadOnly {
				get { return false; }
			}

			public bool Remove(IDiaryEntry item) {
				return InternalList.Remove(item);
			}

			public IEnumerator<IDiaryEntry> GetEnumerator() {
				return InternalList.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
				return InternalList.GetEnumerator();
			}
			private List<IDiaryEntry> InternalList = new List<IDiaryEntry>();

		}
		
		/// <summary>
		/// Shared shape of the entries, as the list's element type.
		/// </summary>
		public interface IDiaryEntry {
			void SetParent(DiaryEntryList parentList);
			DiaryEntryList GetParent();
			List<T> GetDiaryEntries<T>();
			void Dispose();
			void Delete();
		}
        /// <summary>
        /// Holds either a single Photo with its file name, or a composite set of images in Photos
        /// with PhotoFileName left null.
        /// </summary>
        public class PhotoDiaryEntry : DiaryEntry
        {
            public Image Photo = null;
            public Dictionary<string, Image> Photos = new Dictionary<string, Image>();
            public string PhotoFileName = "";
            public string PhotoType = "";
            public string PhotoOtherType = "";
            public string AssetTag = "";
            public string Tag = "";
            /// <summary>
            /// parentList must not be null: SetParent accepts null, but the Add at the end would
            /// then throw NullReferenceException.
            /// </summary>
            public PhotoDiaryEntry(DiaryEntryList parentList, Image photo, string fileName, string type, string otherType, string assetTag, string tag) {
                SetParent(parentList);
                Photo = photo;
                PhotoFileName = fileName;
                PhotoType = type;
                PhotoOtherType = otherType;
                AssetTag = assetTag;
                Tag = tag;
                parentList.Add(this);
            }
            /// <summary>
            /// The dictionary is copied, so later changes to the caller's dictionary do not reach
            /// this entry, but the Image objects are shared. The null PhotoFileName marks a
            /// composite, and ToString then returns null.
            /// </summary>
            public PhotoDiaryEntry(DiaryEntryList parentList, Dictionary<string, Image> photoList, string type, string otherType, string assetTag, string tag) {
                SetParent(parentList);
                Photos = new Dictionary<string, Image>(photoList);
                PhotoType = type;
                PhotoOtherType = otherType;
                AssetTag = assetTag;
                Tag = tag;
                PhotoFileName = null;
                parentList.Add(this);
            }
            public override string ToString() {
                return PhotoFileName;
            }

        }
        /// <summary>
        /// Like the other entry types below, it keeps its value as the raw string read from
        /// diary.xml and returns that string from ToString.
        /// </summary>
        public class TextDiaryEntry : DiaryEntry
        {
            public string Text = "";
            public TextDiaryEntry(DiaryEntryList parentList, string text) {
                SetParent(parentList);
                Text = text;
                parentList.Add(this);
            }
            public override string ToString() {
                return Text;
            }
        }

        public class LocationDiaryEntry : DiaryEntry
        {
            public string Location;

            public LocationDiaryEntry(DiaryEntryList parentList, string location) {
                SetParent(parentList);
                Location = location;
                parentList.Add(this);
            }
            public override string ToString() {
                return Location;
            }
        }
        public class TimeDiaryEntry : DiaryEntry
        {
            public string Time;

            public TimeDiaryEntry(DiaryEntryList parentList, string timeDate) {
                SetParent(parentList);
                Time = timeDate;
                parentList.Add(this);
            }
            public override string ToString() {
                return Time;
            }
        }
        public class DayDiaryEntry : DiaryEntry
        {
            public string Date;

            public DayDiaryEntry(DiaryEntryList parentList,string dayDate) {
                SetParent(parentList);
                Date = dayDate;
                parentList.Add(this);
            }
            public override string ToString() {
                return Date;
            }
        }

        /// <summary>
        /// Top-level list. UpdateDiaryXML casts each of its members to DayDiaryEntry, so only days
        /// belong here.
        /// </summary>
        public DiaryEntryList DiaryEntries = new DiaryEntryList();

		/// <summary>
		/// The stylesheet is read from the embedded resource string, encoded as UTF-8 before
		/// parsing.
		/// </summary>
		public ZafehouseDiary() {
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(Properties.Resources.transformXSL))) {
				System.Xml.XmlReader xr = System.Xml.XmlReader.Create(ms);
				compiledXSL = new System.Xml.Xsl.XslCompiledTransform();
				compiledXSL.Load(xr);
			}
		}

        /// <summary>
        /// Depth-first, parent before children. For example, a day D holding a time T that holds a
        /// location L gives [D, T, L]. Adding to outList does not call SetParent, so each entry
        /// keeps its real parent.
        /// </summary>
        private void GetEntries(DiaryEntryList inList, ref DiaryEntryList outList) {
            foreach (DiaryEntry de in inList) {
                outList.Add(de);
                GetEntries(de.DiaryEntries, ref outList);
            }
        }

        /// <summary>
        /// Returns a new flat list; clearing or changing it leaves the tree untouched.
        /// </summary>
        public DiaryEntryList GetAllDiaryEntries() {
            DiaryEntryList deList = new DiaryEntryList();
            GetEntries(DiaryEntries, ref deList);
            return deList;
        }

		/// <summary>
		/// Path set by LoadDiary; SaveDiary writes back to it.
		/// </summary>
		string sourceFileName = "";
        /// <summary>
        /// Last loaded or rebuilt document; GetDiaryAsHTML transforms it as it stands.
        /// </summary>
        XmlDocument diaryXML = null;
        /// <summary>
        /// Appends to DiaryEntries without clearing, so loading twice gives duplicate days. Zip
        /// entries are read in directory order; if the archive, diary.xml or an image can't be
        /// read, it throws InvalidDataException and builds no tree.
        /// </summary>
        public void LoadDiary(string fileName) {
            sourceFileName = fileName;
            // Stays false when the archive has no diary.xml. The method then returns without error
            // and without entries, and diaryXML keeps its previous value.
            bool correct = false;
            Dictionary<string, Image> photos = new Dictionary<string,Image>();

            try {
                using (ZipStorer zs = ZipStorer.Open(fileName, FileAccess.Read)) {
                    List<ZipStorer.ZipFileEntry> dir = zs.ReadCentralDir();

                    foreach (ZipStorer.ZipFileEntry entry in dir)
                    {
                        using (MemoryStream ms = new MemoryStream()) {
                            zs.ExtractFile(entry, ms);
                            ms.Flush();
                            // Rewinds after extraction so that Load and ToArray read the bytes
                            // from the start.
                            ms.Position = 0;
                            if (entry.FilenameInZip == "diary.xml") {
                                diaryXML = new XmlDocument();
                                // With no resolver, external DTDs and entities are not fetched
                                // while parsing.
                                diaryXML.XmlResolver = null;
                                diaryXML.Load(ms);
                                correct = true;
                            } else {
                                // Every entry other than diary.xml is decoded as an image and
                                // keyed by its name in the zip. A duplicate name makes Add throw,
                                // and that fails the load below. The image gets its own copy of
                                // the bytes, as GDI+ reads the stream for as long as the image lives.
                                photos.Add(entry.FilenameInZip, Image.FromStream(new MemoryStream(ms.ToArray())));
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Any failure inside the archive loop surfaces as InvalidDataException, keeping
                // the message and the inner exception.
                throw new InvalidDataException(ex.Message, ex);
            }
            if (correct) {
                // Errors from here on are not wrapped, since they occur after the try. The
                // children of the root, of each day and of each location are cast to XmlElement,
                // so a comment node among them throws InvalidCastException.
                XmlElement root = (XmlElement)diaryXML.SelectSingleNode("/diary");
                foreach (XmlElement day in root.ChildNodes) {
                    // Elements other than day, such as Blood, build no entries; they remain only
                    // in diaryXML.
                    if (day.Name == "day") {
                        DayDiaryEntry dide = new DayDiaryEntry(DiaryEntries, day.Attributes["id"].Value);
                        foreach (XmlElement entry in day.ChildNodes) {
                            // Every child of a day is taken as an entry and must have a time
                            // child, or InnerText throws NullReferenceException.
                            XmlElement timeNode = (XmlElement)entry.SelectSingleNode("time");
                            TimeDiaryEntry tide = new TimeDiaryEntry(dide.DiaryEntries, timeNode.InnerText);
                            foreach (XmlElement location in entry.SelectNodes("location")) {
                                LocationDiaryEntry lide = new LocationDiaryEntry(tide.DiaryEntries, location.Attributes["id"].Value);
                                foreach (XmlElement imageOrText in location.ChildNodes) {
                                    // Image elements without internaltype are skipped. These
                                    // include the composite_N part elements that UpdateDiaryXML
                                    // writes with only a type attribute, so on reload a composite
                                    // is rebuilt from its comma list alone.
                                    if (imageOrText.Name == "image" && imageOrText.HasAttribute("internaltype")) {
                                        string type = imageOrText.Attributes["internaltype"].Value;
                                        string otherType = "";
                                        string assetTag = "";
                                        string tag = "";
                                        if (imageOrText.HasAttribute("type")) otherType = imageOrText.Attributes["type"].Value;
                                        if (imageOrText.HasAttribute("asset_tag")) assetTag = imageOrText.Attributes["asset_tag"].Value;
                                        if (imageOrText.HasAttribute("tag")) tag = imageOrText.Attributes["tag"].Value;
                                        Image image = null;
                                        // "a.png" splits into one name and gives a single-photo
                                        // entry. "a.png,b.png," splits into ["a.png","b.png",""]
                                        // and gives a composite, in which the empty name is
                                        // skipped.
                                        string[] imageFileNames = imageOrText.InnerText.Split(new char[] { ',' });
                                        if (imageFileNames.Length == 1) {
                                            // A name missing from the archive leaves Photo null
                                            // but keeps the file name.
                                            if (photos.ContainsKey(imageOrText.InnerText)) image = photos[imageOrText.InnerText];
                                            // The result is not stored, because the constructor
                                            // already adds the entry to the location's list.
                                            new PhotoDiaryEntry(lide.DiaryEntries, image, imageOrText.InnerText, type, otherType, assetTag, tag);
                                        } else {
                                            Dictionary<string, Image> imageList = new Dictionary<string, Image>();
                                            foreach (string imageFileName in imageFileNames) {
                                                if (imageFileName.Length > 0) {
                                                    // Names missing from the archive are dropped from
                                                    // the composite.
                                                    if (photos.ContainsKey(imageFileName)) imageList.Add(imageFileName, photos[imageFileName]);
                                                }
                                            }
                                            new PhotoDiaryEntry(lide.DiaryEntries, imageList, type, otherType, assetTag, tag);
                                        }
                                    } else if (imageOrText.Name == "text") {
                                        new TextDiaryEntry(lide.DiaryEntries, imageOrText.InnerText);
                                    }
                                }
                            }
                        }
                    }
                }
			}

        }

        public void SaveDiary() {
			// The archive is rebuilt from scratch beside the original, which it replaces only once
			// complete. UpdateDiaryXML has to run before diary.xml is serialized, because it
			// replaces diaryXML and adds the image files first.
			string newFileName = sourceFileName + ".new";
			// The archive is written beside the original as sourceFileName plus ".new".
			using (ZipStorer zs = ZipStorer.Create(newFileName, "")) {
				UpdateDiaryXML(zs);
				
				using (MemoryStream diaryXMLMS = new MemoryStream()) {
					diaryXML.Save(diaryXMLMS);
					diaryXMLMS.Flush();
					diaryXMLMS.Position = 0;
					zs.AddStream(ZipStorer.Compression.Deflate,"diary.xml",diaryXMLMS,DateTime.Now,"");
				}
			}
			// The original is deleted first so that File.Move can take its name.
			if (File.Exists(sourceFileName)) File.Delete(sourceFileName);
			File.Move(newFileName, sourceFileName);
        }
		
		/// <summary>
		/// Reflects the tree only as of the last UpdateDiaryXML or SaveDiary, since this method
		/// does not rebuild the document.
		/// </summary>
		public string GetDiaryAsHTML() {
			using (MemoryStream diaryXMLMS = new MemoryStream()) {
				diaryXML.Save(diaryXMLMS);
				diaryXMLMS.Flush();
				diaryXMLMS.Position = 0;
				
				System.Xml.XmlReader xr = System.Xml.XmlReader.Create(diaryXMLMS);
				StringBuilder html =new StringBuilder();
				using (StringWriter sw = new StringWriter(html)) {
					var argList = new System.Xml.Xsl.XsltArgumentList();
					// The stylesheet receives no parameters.
					compiledXSL.Transform(xr, argList, sw);
				}
				return html.ToString();
			}
		}
		/// <summary>
		/// One line an entry, parent before children, indented two spaces a level.
		/// </summary>
		public string GetDiaryAsText() {
			StringBuilder text = new StringBuilder();
			AppendEntriesAsText(DiaryEntries, "", text);
			return text.ToString();
		}
		/// <summary>
		/// Each recursion level adds two spaces to the indent.
		/// </summary>
		private void AppendEntriesAsText(DiaryEntryList inList, string indent, StringBuilder text) {
			foreach (DiaryEntry de in inList) {
				string line = de.ToString();
				// A composite's ToString is null; its image names stand in its place.
				if (line == null && de is PhotoDiaryEntry) line = string.Join(", ", ((PhotoDiaryEntry)de).Photos.Keys);
				text.Append(indent).Append(line).Append(Environment.NewLine);
				AppendEntriesAsText(de.DiaryEntries, indent + "  ", text);
			}
		}
        /// <summary>
        /// With no zip, this only rebuilds diaryXML from the tree. With a zip, it also writes each
        /// image as PNG data under the name recorded in the XML, whatever that name's extension.
        /// </summary>
        public void UpdateDiaryXML(ZipStorer diaryZip = null) {
			// Blood, where the old document has it, is taken before that is replaced, then
			// re-attached after the days are written.
			XmlElement blood = (XmlElement)diaryXML.SelectSingleNode("/diary/Blood");
			diaryXML = new XmlDocument();
			// XmlDocument.Save writes to a stream in the declared encoding, so the diary.xml that
			// SaveDiary adds is iso-8859-1.
			diaryXML.AppendChild(diaryXML.CreateXmlDeclaration("1.0","iso-8859-1","yes"));
			diaryXML.AppendChild(diaryXML.CreateProcessingInstruction("xml-stylesheet","type=\"text/xsl\" href=\"xml_to_diary_transform.js\""));
			XmlElement root = diaryXML.CreateElement("diary");
			diaryXML.AppendChild(root);
            foreach (DiaryEntry de in DiaryEntries) {
				//Day
                DayDiaryEntry dde = (DayDiaryEntry)de;
				XmlElement day = diaryXML.CreateElement("day");
                XmlAttribute dayIdA = diaryXML.CreateAttribute("id");
                dayIdA.Value = dde.Date;
                day.Attributes.Append(dayIdA);
				
				root.AppendChild(day);
                // Children of a day, and below them of a time, must all be of the requested type,
                // as GetDiaryEntries casts each one.
                foreach (TimeDiaryEntry tde in dde.GetDiaryEntries<TimeDiaryEntry>()) {
					//Time
					XmlElement entry = diaryXML.CreateElement("entry");
                    XmlElement time = diaryXML.CreateElement("time");
                    time.InnerText = tde.Time;
					
					day.AppendChild(entry);
					entry.AppendChild(time);
                    foreach (LocationDiaryEntry lde in tde.GetDiaryEntries<LocationDiaryEntry>()) {
						//Location
                        XmlElement location = diaryXML.CreateElement("location");
                        XmlAttribute idA = diaryXML.CreateAttribute("id");
                        idA.Value = lde.Location;
                        location.Attributes.Append(idA);
                        entry.AppendChild(location);
						
                        // Entries other than text or photo are not written.
                        foreach (DiaryEntry textOrPhoto in lde.DiaryEntries) {
                            if (textOrPhoto is TextDiaryEntry) {
                                XmlElement text = diaryXML.CreateElement("text");
                                text.InnerText = ((TextDiaryEntry)textOrPhoto).Text;
                                location.AppendChild(text);
                            } else if (textOrPhoto is PhotoDiaryEntry) {
                                XmlElement image = diaryXML.CreateElement("image");
                                XmlAttribute imageType = diaryXML.CreateAttribute("type");
                                XmlAttribute imageInternalType = diaryXML.CreateAttribute("internaltype");
                                XmlAttribute imageAssetTag = diaryXML.CreateAttribute("asset_tag");
                                XmlAttribute imageTag = diaryXML.CreateAttribute("tag");
                                PhotoDiaryEntry pde = (PhotoDiaryEntry)textOrPhoto;
                                imageInternalType.Value = pde.PhotoType;
                                // For a composite this is null and is reset at the composite
                                // branch.
                                image.InnerText = pde.PhotoFileName;
                                
                                image.Attributes.Append(imageInternalType);
                                imageType.Value = pde.PhotoOtherType;
                                image.Attributes.Append(imageType);
                                
                                imageTag.Value = pde.Tag;
                                image.Attributes.Append(imageTag);
                                imageAssetTag.Value = pde.AssetTag;
                                image.Attributes.Append(imageAssetTag);
                                
                                // A single photo whose image was missing at load still gets its
                                // image element, but no file is added, so the new archive lacks
                                // that file.
                                if (pde.Photo != null) {
                                    if (diaryZip != null) {
                                        using (MemoryStream ms = new MemoryStream()) {
                                            pde.Photo.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                            ms.Flush();
                                            ms.Position = 0;
                                            diaryZip.AddStream(ZipStorer.Compression.Deflate, image.InnerText, ms, DateTime.Now, "");
                                        }
                                    }
                                } else if (pde.Photos.Count > 0) {
                                    // Example: Photos {a.png, b.png} gives the parent InnerText
                                    // "a.png,b.png," and two image elements typed composite_1 and
                                    // composite_2. These parts come before the parent, which is
                                    // appended only after the loop, and they follow the
                                    // dictionary's enumeration order.
                                    int index = 1;
                                    image.InnerText = "";
                                    foreach (KeyValuePair<string, Image> kvp in pde.Photos) {
                                        image.InnerText = image.InnerText + kvp.Key + ",";
                                        if (diaryZip != null) {
                                            using (MemoryStream ms = new MemoryStream()) {
                                                kvp.Value.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                                ms.Flush();
                                                ms.Position = 0;
                                                // The dictionary key serves as the file name inside
                                                // the zip.
                                                diaryZip.AddStream(ZipStorer.Compression.Deflate, kvp.Key, ms, DateTime.Now, "");
                                            }
                                        }
                                        XmlElement imageComp = diaryXML.CreateElement("image");
                                        imageComp.InnerText = kvp.Key;
                                        XmlAttribute imageTypeComp = diaryXML.CreateAttribute("type");
                                        imageTypeComp.Value = "composite_" + (index++).ToString();
                                        imageComp.Attributes.Append(imageTypeComp);
                                        location.AppendChild(imageComp);
                                        
                                    }
                                }
                                location.AppendChild(image);
                            }
                        }
                    }
                }
            }
            // Blood is deep-copied into the new document and placed after all days.
            if (blood != null) {
                XmlNode importedBlood = diaryXML.ImportNode(blood,true);
                root.AppendChild(importedBlood);
            }
        }

        /// <summary>
        /// Disposes the images of every entry in the tree before clearing the top list. diaryXML is
        /// cleared, so UpdateDiaryXML, SaveDiary and GetDiaryAsHTML need a new LoadDiary
        /// afterwards.
        /// </summary>
        public void Dispose() {
            foreach (DiaryEntry de in GetAllDiaryEntries())
                de.Dispose();
			sourceFileName = null;
			diaryXML = null;
            DiaryEntries.Clear();
        }


    }
}
