/*
 * Holds plain value types that describe a stored file. FileInfoX works out a MIME type and an
 * upper-cased extension from a file name. FileDetails copies name, extension and MIME from a
 * FileInfoX and size, upload date, chunk count, deleted flag and media type from a ContainerFile,
 * all once in its constructor. FileDetails has getters only, so later changes to either source do
 * not reach it.
 */
namespace System.Fire.Container {
    public struct FileDetails {
        private string _name;
        private long _size;
        private DateTime _uploadDate;
        private int _numChunks;
        private bool bDeleted;
        private Mime.eMediaType _mediaType;
        private string _mime;
        private string _ext;

        /// <summary>
        /// Text fields come from fi and the storage fields from cf, so a FileInfoX whose setters
        /// were used carries those overridden values into the snapshot.
        /// </summary>
        public FileDetails (ContainerFile cf, FileInfoX fi) {
            this._name = fi.Name;
            this._ext = fi.Extention;
            this._mime = fi.Mime;
            this._size = cf.Size;
            this._uploadDate = cf.UploadDate;
            this._numChunks = cf.NumChunks;
            this.bDeleted = cf.Deleted;
            this._mediaType = cf.MediaType;
        }

        public string Name {
            get {
                return this._name;
            }
        }

        public long Size {
            get {
                return this._size;
            }
        }

        public DateTime UploadDate {
            get {
                return this._uploadDate;
            }
        }

        public int NumChunks {
            get {
                return this._numChunks;
            }
        }

        public bool Deleted {
            get {
                return this.bDeleted;
            }
        }

        public Mime.eMediaType MediaType {
            get {
                return this._mediaType;
            }
        }

        public string Mime {
            get {
                return this._mime;
            }
        }

        public string Extention {
            get {
                return this._ext;
            }
        }

    }

    public struct FileInfoX {

        private string _name;
        private string _mime;
        private string _extention;

        /// <summary>
        /// FileName is dereferenced for the extension, so it must not be null; the MIME type is
        /// looked up from the whole name, not from the extension computed below.
        /// </summary>
        public FileInfoX (string FileName) {
            this._name = FileName;
            this._mime = System.Fire.Mime.getMimeType(FileName);
            this._extention = "";

            // An extension is taken only when the last dot is not the first character:
            // "report.tar.gz" gives "GZ", ".profile" and "README" give "", and "file." gives ""
            // because the substring starts at the end.
            if (FileName.Contains(".") && FileName.LastIndexOf(".") > 0 && FileName.LastIndexOf(".") < FileName.Length) {
                this._extention = FileName.Substring(FileName.LastIndexOf(".") + 1).ToUpper();
            }
        }

        /// <summary>
        /// The setters change each value on its own, so Name, Mime and Extention can stop matching
        /// each other.
        /// </summary>
        public string Name {
            get {
                return this._name;
            }
            set {
                this._name = value;
            }
        }

        public string Mime {
            get {
                return this._mime;
            }
            set {
                this._mime = value;
            }
        }

        public string Extention {
            get {
                return this._extention;
            }
            set {
                this._extention = value;
            }
        }
    }
}
