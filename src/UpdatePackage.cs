/*
 * Reads and writes an update package, which is a folder holding an UpdateInfo.xml manifest and the
 * files it lists. The manifest gives the target, the version and each file name with its MD5
 * checksum. LoadFromDisk parses the manifest, can read each listed file into memory and checks its
 * hash with GetFileChecksum. It records every problem in LoadError and clears LoadedCorrectly
 * instead of throwing. SaveToDisk empties the folder, writes a manifest from the current fields
 * and, when every file is loaded, writes the file contents beside it. Listed names pass through
 * IsInsideFolder before a file is touched, so a name cannot resolve outside the package folder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace LanteZo
{
    [Serializable()]
    public class UpdatePackage
    {
        /// <summary>
        /// This is the manifest name expected inside the package folder. LoadFromDisk also strips
        /// it when a caller passes the manifest's full path.
        /// </summary>
        private const string fileName = "UpdateInfo.xml";
        public static string FileName { get { return fileName; } }

        #region Fields
        private int version;
        private UpdateTarget target;
        private List<UpdatedFile> files = new List<UpdatedFile>();
        /// <summary>
        /// Each failing parse, read, hash or path check during loading sets this to false, but
        /// loading carries on so LoadError can collect several messages.
        /// </summary>
        private bool loadedCorrectly = false;
        private string loadError;
        #endregion

        #region Properties
        public int Version { get { return version; } set { version = value; } }
        public UpdateTarget Target { get { return target; } set { target = value; } }
        /// <summary>
        /// Exposes the list itself. LoadFromDisk appends to it without clearing it, so calling it
        /// twice duplicates entries.
        /// </summary>
        public List<UpdatedFile> Files { get { return files; } }
        public bool LoadedCorrectly { get { return loadedCorrectly; } set { loadedCorrectly = value; } }
        public string LoadError { get { return loadError; } set { loadError = value; } }
        #endregion

        #region Methods
        /// <summary>
        /// Accepts either the package folder or the path to its manifest. When _loadFiles is true,
        /// file contents are read and their hashes are checked.
        /// </summary>
        public void LoadFromDisk(string _path, bool _loadFiles)
        {
            // Удаляем слэш, если он есть в конце пути
            if (_path.EndsWith("\\"))
                _path = _path.Substring(0, _path.Length - 1);
            if (_path.EndsWith(FileName))
                _path = _path.Substring(0, _path.Length - FileName.Length);

            // The flag and the error text are reset so a repeated call starts clean, but Files is
            // not cleared.
            loadedCorrectly = true;
            loadError = "";

            // Считываем файл XML
            XmlDocument doc = new XmlDocument();
            // A missing or malformed manifest is recorded rather than thrown, and all parsing
            // below is skipped.
            try
            {
                doc.Load(_path + "\\" + FileName);
                Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: xml file loaded.");
            }
            catch (Exception e)
            {
                loadedCorrectly = false;
                Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: cannot load xml file: " + e.Message);
                loadError = "Не удалось загрузить файл: " + e.Message;
            }

            if (loadedCorrectly)
            {
                // Scans the children of the document's first node, which is the UpdatePackage root
                // in what SaveToDisk writes because it adds no XML declaration. Names are matched
                // exactly, unknown elements are ignored and the order does not matter.
                for (int i = 0; i < doc.FirstChild.ChildNodes.Count; i++)
                {
                    if (doc.FirstChild.ChildNodes[i].Name == "UpdateTarget")
                    {
                        try
                        {
                            // The name match ignores case, so "server" yields UpdateTarget.Server.
                            // Enum.Parse also accepts a numeric string.
                            target = (UpdateTarget)Enum.Parse(typeof(UpdateTarget), doc.FirstChild.ChildNodes[i].InnerText, true);
                        }
                        catch
                        {
                            loadedCorrectly = false;
                            loadError += "Не удалось считать получателя обновления! (" 
                                + doc.FirstChild.ChildNodes[i].InnerText + ")" + Environment.NewLine;
                            Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: could not parse UpdateTarget");
                        }
                    }
                    else if (doc.FirstChild.ChildNodes[i].Name == "Version")
                    {
                        try
                        {
                            // The value must be a plain integer such as "12"; on failure, version
                            // keeps its previous value.
                            version = Int32.Parse(doc.FirstChild.ChildNodes[i].InnerText);
                        }
                        catch
                        {
                            loadedCorrectly = false;
                            loadError += "Не удалось считать версию обновления! ("
                                + doc.FirstChild.ChildNodes[i].InnerText + ")" + Environment.NewLine;
                            Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: could not parse version");
                        }
                    }
                    else if (doc.FirstChild.ChildNodes[i].Name == "Files")
                    {
                        Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: all values parsed, getting files...");

                        for (int j = 0; j < doc.FirstChild.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            // Each File element holds the relative name as its text and the
                            // expected MD5 in its Checksum attribute.
                            if (doc.FirstChild.ChildNodes[i].ChildNodes[j].Name == "File")
                            {
                                UpdatedFile updFile = new UpdatedFile();
                                updFile.Checksum = doc.FirstChild.ChildNodes[i].ChildNodes[j].Attributes["Checksum"].Value;
                                updFile.Name = doc.FirstChild.ChildNodes[i].ChildNodes[j].InnerText;

                                Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: processing file " + updFile.Name + "...");

                                string filePath = _path + "\\" + updFile.Name;
                                // Names such as ..\x.dll that resolve outside the folder are
                                // rejected before any file access.
                                if (!IsInsideFolder(_path, filePath))
                                {
                                    loadedCorrectly = false;
                                    loadError += "Файл " + updFile.Name + " находится вне папки обновления." + Environment.NewLine;
                                    Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: file is outside the package folder: " + updFile.Name);
                                }
                                else if (File.Exists(filePath) && _loadFiles)
                                {
                                    // Reads the whole file into Content using one buffer sized to
                                    // the file's length.
                                    try
                                    {
                                        FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                                        updFile.Content = new byte[fs.Length];
                                        fs.Read(updFile.Content, 0, (int)fs.Length);
                                        fs.Close();

                                        Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: file loaded: " + updFile.Name);
                                    }
                                    catch (Exception e)
                                    {
                                        loadedCorrectly = false;
                                        loadError += "Не прочитался файл " + updFile.Name + " - " + e.ToString() + Environment.NewLine;
                                        Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: could not read file " + updFile.Name + ": " + e.ToString());
                                    }

                                    // The hash is recomputed by reopening the file on disk. It is
                                    // compared as an exact, case-sensitive string, so stored
                                    // checksums must use GetFileChecksum's format.
                                    if (GetFileChecksum(filePath) != updFile.Checksum)
                                    {
                                        loadedCorrectly = false;
                                        loadError += "Не совпали хеши у " + updFile.Name + ": должно быть " + updFile.Checksum;
                                    }
                                }
                                else
                                {
                                    // This branch runs when the file is absent or _loadFiles is
                                    // false. It only appends a note and leaves LoadedCorrectly
                                    // unchanged.
                                    loadError += "Файла " + updFile.Name + " не существует.";
                                    Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: file does not exist: " + updFile.Name);
                                }

                                // Every File element is added, even one that failed a check, so
                                // Files mirrors the manifest.
                                files.Add(updFile);
                            }
                        }
                    }
                }

                // This message is logged whenever the manifest was read, whatever value
                // LoadedCorrectly ended with.
                Debug.GetInstance().AddMessage("UpdatePackage.LoadFromDisk: all completed succesfully.");
            }
        }
        /// <summary>
        /// Rebuilds the package folder from the current fields. Every file directly in the folder
        /// is deleted first; subfolders are left alone.
        /// </summary>
        public void SaveToDisk(string _path)
        {
            if (_path.EndsWith("\\"))
                _path = _path.Substring(0, _path.Length - 1);

            // Создаём папку, если её удалили после неудачной загрузки
            Directory.CreateDirectory(_path);

            // Удаляем все файлы в папке
            string[] files = Directory.GetFiles(_path);
            for (int i = 0; i < files.Length; i++)
            {
                File.Delete(files[i]);
            }

            // Создаём xml
            XmlDocument doc = new XmlDocument();
            // The root must be appended before AddXmlElement and the Files node are used, because
            // both attach to doc.FirstChild.
            XmlElement root = doc.CreateElement("UpdatePackage");
            doc.AppendChild(root);

            // Добавляем элементы в xml
            AddXmlElement("UpdateTarget", target.ToString(), doc);
            AddXmlElement("Version", version.ToString(), doc);

            // Content files are written only if every entry reports Loaded; otherwise only the
            // manifest is saved.
            bool allLoaded = true;
            XmlElement filesNode = doc.CreateElement("Files");
            for (int i = 0; i < this.files.Count; i++)
            {
                XmlElement el = doc.CreateElement("File");
                el.InnerText = this.files[i].Name;
                XmlAttribute attr = doc.CreateAttribute("Checksum");
                attr.Value = this.files[i].Checksum;
                el.Attributes.Append(attr);
                filesNode.AppendChild(el);

                if (!this.files[i].Loaded)
                    allLoaded = false;
            }

            doc.FirstChild.AppendChild(filesNode);

            // The manifest is saved before any content, so it exists even if a later file write
            // throws.
            doc.Save(_path + "\\" + fileName);

            if (allLoaded)
            {
                // Если все файлы загружены, то сохраняем их
                for (int i = 0; i < this.files.Count; i++)
                {
                    string filePath = _path + "\\" + this.files[i].Name;
                    // The check runs per file while writing, so files listed before an offending
                    // name are already on disk when the ArgumentException is thrown.
                    if (!IsInsideFolder(_path, filePath))
                        throw new ArgumentException("File " + this.files[i].Name + " is outside the package folder.");
                    // FileMode.Create overwrites any existing file of that name.
                    FileStream fs = new FileStream(filePath, FileMode.Create);
                    fs.Write(this.files[i].Content, 0, this.files[i].Content.Length);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Returns the MD5 of the file's contents as uppercase hex with each byte written without
        /// zero padding, so bytes 0x0A and 0xFF give "AFF". Throws if the file cannot be opened.
        /// </summary>
        public string GetFileChecksum(string _path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = System.IO.File.OpenRead(_path))
                {
                    var hash = md5.ComputeHash(stream);

                    string ret = "";

                    for (int i = 0; i < hash.Length; i++)
                        ret += hash[i].ToString("X");

                    return ret;
                }
            }
        }
        #endregion

        #region Service methods
        private static bool IsInsideFolder(string _folder, string _filePath)
        {
            try
            {
                string root = Path.GetFullPath(_folder + "\\");
                string full = Path.GetFullPath(_filePath);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a text element under the document's first node, so the root must already be
        /// appended.
        /// </summary>
        void AddXmlElement(string _name, string _content, XmlDocument _doc)
        {
            XmlElement el = _doc.CreateElement(_name);
            el.InnerText = _content;
            _doc.FirstChild.AppendChild(el);
        }
        #endregion
    }
}
