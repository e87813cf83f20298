using System.IO;
using System.Fire.Serialize.Property;

namespace System.Fire.Serialize.Objects
{
    /// <summary>
    /// Wraps one file by name, full path and size; the content is held in a memory stream that is
    /// filled from disk on first access or taken from a deserialized stream.
    /// </summary>
    public class FileAttachment
    {
        private string _name;
        private string _fullName;
        private long _size;
        private MemoryStream _stream;
        private FileInfo _fi;

        /// <summary>
        /// The finalizer only releases the in-memory copy; the file on disk is never touched here.
        /// </summary>
        ~FileAttachment()
        {
            if (_stream != null)
            {
                _stream.Flush();
                _stream.Close();
                _stream = null;
            }
        }

        /// <summary>
        /// erstellt einen Dateianhang aus dem gegebenem Pfad
        /// </summary>
        /// <param name="FilePath">der Dateipfad</param>
        public FileAttachment(string FilePath)
        {
            // Length is read at construction, so a path that does not exist throws here rather
            // than on first read.
            _fi = new FileInfo(FilePath);
            _name = _fi.Name;
            _fullName = _fi.FullName;
            _size = _fi.Length;
        }

        /// <summary>
        /// erstellt einen Dateianhang aus der gegebenen Datei
        /// </summary>
        /// <param name="FI">die Datei</param>
        public FileAttachment(FileInfo FI)
        {
            _fi = FI;
            _name = FI.Name;
            _fullName = FI.FullName;
            _size = FI.Length;
        }

        /// <summary>
        /// der Dateiname
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// der vollständige Dateipfad
        /// </summary>
        public string FullName
        {
            get { return _fullName; }
            set
            {
                // Setting the path rereads name, full name and size, but a stream that was already
                // loaded keeps the old content.
                _fi = new FileInfo(value);
                _name = _fi.Name;
                _fullName = _fi.FullName;
                _size = _fi.Length;
            }
        }

        /// <summary>
        /// die Dateigröße
        /// </summary>
        public long Size
        {
            get { return _size; }
        }

        /// <summary>
        /// die Datei
        /// </summary>
        public FileInfo File
        {
            get { return _fi; }
            set
            {
                // Same refresh as the path setter; a null value throws on the first field access.
                _fi = value;
                _name = _fi.Name;
                _fullName = _fi.FullName;
                _size = _fi.Length;
            }
        }

        /// <summary>
        /// der Dateiinhalt, wird beim ersten Zugriff aus der Datei gelesen
        /// </summary>
        public MemoryStream Data
        {
            get
            {
                // The file is read only while the stream is empty, so an empty file is reread on
                // every access.
                if (_stream == null)
                    _stream = new MemoryStream();
                if (_stream.Length == 0)
                {
                    if (System.IO.File.Exists(_fi.FullName))
                    {
                        FileStream f = new FileStream(_fi.FullName, FileMode.Open, FileAccess.Read);
                        // Copies in 10000-byte blocks until the memory stream is as long as the
                        // file; the loop depends on the file not shrinking while it is read.
                        while (_stream.Length < f.Length)
                        {
                            byte[] buffer = new byte[10000];
                            int read = f.Read(buffer, 0, 10000);
                            _stream.Write(buffer, 0, read);
                        }
                        f.Close();
                    }
                }
                return _stream;
            }
            // A stream set here is used as is and skips the disk read as long as it is not empty.
            set { _stream = value; }
        }

        public bool Export(FileInfo Path)
        {
            return Export(Path.FullName, true);
        }

        public bool Export(FileInfo Path, bool bMayDelete)
        {
            return Export(Path.FullName, bMayDelete);
        }

        public bool Export(DirectoryInfo Path)
        {
            string target = Path.FullName;
            // Appends a separator so the file name is placed inside the folder, e.g. C:\out
            // becomes C:\out\report.txt.
            if (!target.EndsWith("\\") && !target.EndsWith("/"))
                target += "\\";
            target += Name;
            return Export(target, true);
        }

        public bool Export(DirectoryInfo Path, bool bMayDelete)
        {
            string target = Path.FullName;
            if (!target.EndsWith("\\") && !target.EndsWith("/"))
                target += "\\";
            target += Name;
            return Export(target, bMayDelete);
        }

        public bool Export(string Path)
        {
            return Export(Path, true);
        }

        /// <summary>
        /// schreibt den Inhalt an den gegebenen Speicherort
        /// </summary>
        /// <param name="Path">der Speicherort</param>
        /// <param name="bMayDelete">eine vorhandene Datei darf überschrieben werden</param>
        /// <returns>war erfolgreich</returns>
        public bool Export(string Path, bool bMayDelete)
        {
            // A path ending in a separator is taken as a folder and gets the attachment name
            // appended.
            if (Path.EndsWith("\\") || Path.EndsWith("/"))
                Path += Name;
            // With bMayDelete false an existing target is left in place and the call returns
            // false; true is returned only after a full write.
            if (System.IO.File.Exists(Path))
            {
                if (bMayDelete)
                    System.IO.File.Delete(Path);
                else
                    return false;
            }
            FileStream fs = new FileStream(Path, FileMode.Create);
            // Reading Data first makes sure the content is loaded; the caller's stream position is
            // restored afterwards.
            long position = Data.Position;
            _stream.Position = 0;
            while (_stream.Position < _stream.Length)
            {
                byte[] buffer = new byte[1000];
                int read = _stream.Read(buffer, 0, 1000);
                fs.Write(buffer, 0, read);
            }
            fs.Close();
            _stream.Position = position;
            return true;
        }

        /// <summary>
        /// Writes name, full name and size, then the content; the content comes from memory if
        /// loaded, else straight from the file as a length prefix followed by raw bytes.
        /// </summary>
        public void ToDataStream(Stream str, ArraySize size, StringEncoding encode)
        {
            Serializer.SerializeObject(str, _name, size, encode);
            Serializer.SerializeObject(str, _fullName, size, encode);
            Serializer.SerializeObject(str, _size, size, encode);
            // If there is no loaded content and the file does not exist, an empty content is
            // written, so FromDataStream always finds one.
            if (_stream != null && _stream.Length > 0)
            {
                Serializer.SerializeObject(str, _stream, size, encode);
            }
            else if (_fi != null && System.IO.File.Exists(_fi.FullName))
            {
                FileStream fs = new FileStream(_fi.FullName, FileMode.Open, FileAccess.Read);
                // The length is written as uint, so a file of 4 GiB or more gets a truncated
                // prefix.
                Serializer.SerializeObject(str, (uint)fs.Length, size, encode);
                while (fs.Position < fs.Length)
                {
                    byte[] buffer = new byte[1000];
                    int read = fs.Read(buffer, 0, 1000);
                    str.Write(buffer, 0, read);
                }
                fs.Close();
            }
            else
                Serializer.SerializeObject(str, (uint)0, size, encode);
        }

        /// <summary>
        /// An attachment without a file; the Serializer writes one for a null field, with an empty
        /// name and path, and FromDataStream reads that back as null.
        /// </summary>
        private FileAttachment()
        {
            _name = "";
            _fullName = "";
        }

        /// <summary>
        /// Reads fields in the order ToDataStream writes them; changing one side needs the same
        /// change on the other. The Serializer calls it to read a FileAttachment back.
        /// </summary>
        public static FileAttachment FromDataStream(Stream str, ArraySize size, StringEncoding encode)
        {
            FileAttachment a = new FileAttachment();
            // Only the file name part is kept, so a stored path cannot change the name used by
            // Export.
            a._name = Path.GetFileName(Serializer.DeserializeObject<string>(str, size, encode));
            a._fullName = Serializer.DeserializeObject<string>(str, size, encode);
            a._size = Serializer.DeserializeObject<long>(str, size, encode);
            // The FileInfo points at the stored path, which need not exist on this machine; the
            // content comes from the stream.
            a._fi = a._fullName.Length == 0 ? null : new FileInfo(a._fullName);
            a._stream = Serializer.DeserializeObject<MemoryStream>(str, size, encode);
            return a._fi == null ? null : a;
        }
    }
}
