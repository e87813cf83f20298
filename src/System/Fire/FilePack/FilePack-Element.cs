/*
 * Gives read access to an opened pack archive and collects comments to be written with it. A
 * constructor or Load hands the path or FileStream to Create, which parses the header into
 * KeyWords, Extensions, _settings, _date and the comments. Every getter then finds an entry by
 * index, name or keyword object and passes it to unpack, which undoes scrambling and compression.
 * The resulting bytes are then turned into text, an image, a stream or an assembly. The reader,
 * its FileStream and the password are held until Dispose or Close, so the getters only work
 * between a successful open and that release.
 */
#define DEBUG

using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;

namespace System.Fire.FilePack
{
    public partial class FilePack : IDisposable
    {
        //--------------------
        // Settings for File
        //--------------------
        /// <summary>
        /// The version of the archive (only read!)
        /// </summary>
        public FilePackElements.eVersion SignatureVersion = FilePackElements.eVersion.Version_1_0;

        //! DO NOT CHANGE IT !
        private UInt16 keyCount=0;
        /// <summary>
        /// Path of the open archive. Close and failed opens reset it to empty, and the no-argument
        /// exportToDirectory overloads do nothing while it is empty.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// One keyword record per stored entry, in archive order; the position in this array is the
        /// ID the Int32 getters take. It is null until an open succeeds and again after Close, so
        /// index-based calls throw outside that window.
        /// </summary>
        private FilePackElements.FPKeyWords[] KeyWords = null;
        /// <summary>
        /// Set by Create once the signature matches, and cleared by Close and Dispose; Create uses
        /// it to close an earlier archive before opening another.
        /// </summary>
        private bool bOpened = false;
        /// <summary>
        /// Reader over _streamBase used for all header parsing; closing it also closes the
        /// FileStream beneath it.
        /// </summary>
        private BinaryReader _stream=null;
        private System.IO.FileStream _streamBase = null;
        /// <summary>
        /// When true, Cons prints progress lines; the constructors set it only after Create has
        /// finished.
        /// </summary>
        private bool bConsole = false;
        /// <summary>
        /// Header flag byte. Each flag is tested by OR-ing it in and comparing with the original
        /// value, which is equal only when that flag bit was already set.
        /// </summary>
        private System.Fire.FilePack.FilePackElements.eSet _settings;
        /// <summary>
        /// Password given at open time. checkPW1 compares it with the header check bytes, and
        /// unpack uses it as the key for Decode; Close resets it to empty.
        /// </summary>
        private string _Password = "";
        /// <summary>
        /// Extension table, filled only when the Extantions flag is set; each keyword's
        /// FileExtension byte indexes into it.
        /// </summary>
        private FilePackElements.FileExtension[] Extensions=null;
        /// <summary>
        /// Creation time decoded from the header, always with DateTimeKind.Utc.
        /// </summary>
        private DateTime _date;
        /// <summary>
        /// A single byte, so the header can announce at most 255 comments; addComment raises it and
        /// Save writes it into the new header.
        /// </summary>
        private Byte _commentCount = 0;
        /// <summary>
        /// Comments read after the entry data or added with addComment; Save writes the first
        /// _commentCount of them after the data.
        /// </summary>
        private FilePackElements.FPComment[] _comments=null;
        /// <summary>
        /// Upper bound on the number of files getFileList collects while walking a folder tree.
        /// </summary>
        public const UInt16 FileLimit = 32767;
        public const Byte MaxCommentCount = 100;

        //
        // Consts
        //
        private const int BaseYear = 1950;

        /// <summary>
        /// Type of a text comment
        /// </summary>
        public enum TextCommentType : byte
        {
            /// <summary>
            /// addComment casts these values straight to FilePackElements.FPCommentType, so each
            /// number here is what ends up as the stored comment type.
            /// </summary>
            TextComment = 1,
            ShortTextComment = 7,
            Homepage = 2,
            Email = 4,
            Company = 5,
            Address = 8,
        }


        //--------------------
        // Constructors
        //-------------------- 
        public FilePack(string FilePath)
        {
            // Create does the actual opening and throws for a missing file, a file shorter than 17
            // bytes, a wrong signature, an unsupported version or a password whose check bytes do
            // not match.
            Debug.WriteLine("Create Filepack(\"" + FilePath + "\")");
            this.Create(FilePath, "");
        }
        public FilePack(string FilePath, string Password)
        {
            // Only a mask of the password reaches debug output, never the password itself.
            Debug.WriteLine("Create Filepack(\"" + FilePath + "\", \"***\")");
            this.Create(FilePath, Password); 
        }
        public FilePack(string FilePath,bool UseConsole)
        {
            Debug.WriteLine("Create Filepack(\"" + FilePath + "\", " + (UseConsole ? "True" : "False") + ")");
            this.Create(FilePath, "");
            // Assigned after Create returns, so the 'Open archive' line printed inside Create is
            // not shown for this constructor.
            this.bConsole = UseConsole;
        }
        public FilePack(string FilePath,string Password, bool UseConsole)
        {
            Debug.WriteLine("Create Filepack(\"" + FilePath + "\", \"***\", " + (UseConsole ? "True" : "False") + ")");
            this.Create(FilePath, Password);
            this.bConsole = UseConsole;
        }
        /// <summary>
        /// The instance takes the stream over: Create closes it on a failed open, and Close or
        /// Dispose closes it later. Reading starts at the stream's current position, so the stream
        /// has to sit at the start of the archive.
        /// </summary>
        public FilePack(FileStream FS)
        {
            this.Create(FS, "");
        }
        public FilePack(FileStream FS, string Password)
        {
            this.Create(FS, Password);
        }
        public FilePack(FileStream FS, bool UseConsole)
        {
            this.Create(FS, "");
            this.bConsole = UseConsole;
        }
        public FilePack(FileStream FS, string Password, bool UseConsole)
        {
            this.Create(FS, Password);
            this.bConsole = UseConsole;
        }

        /// <summary>
        /// Finalizer path: Dispose(false) skips the managed block but still runs Close.
        /// </summary>
        ~FilePack()
        {
            // Abgesicherter Destructor
            Dispose(false);
        }

        private bool disposed = false;

        /// <summary>
        /// Public release path; it suppresses finalization so the finalizer does not repeat the
        /// cleanup.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            bOpened = false;
        }

        public virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls after a disposing pass do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup managed objects....
                    if (_stream != null) _stream.Close();
                    // The FileStream is closed and disposed explicitly even though closing the
                    // reader already closes it; a second Close on a FileStream has no further
                    // effect.
                    if (_streamBase != null) _streamBase.Close();
                    if (_streamBase != null) _streamBase.Dispose();
                    _stream = null;
                    _streamBase = null;
                    // Only the disposing path marks the instance as disposed; a finalizer pass
                    // leaves the flag false.
                    disposed = true;
                }
                // Close runs on both paths and resets the counts, keywords, extensions and
                // password.
                this.Close();
                this._filePath = "";
            }
        }

        /// <summary>
        /// Instance form, gated by the bConsole field.
        /// </summary>
        public void Cons(String str)
        {
            if(bConsole) Console.WriteLine(str);
        }

        /// <summary>
        /// Static form for the static pack builders, which have no instance whose bConsole they
        /// could read.
        /// </summary>
        public static void Cons(String str, bool bConsole)
        {
            if (bConsole) Console.WriteLine(str);
        }

        /// <summary>
        /// Returns the Data as a string
        /// </summary>
        /// <param name="Name">Name of the FIle</param>
        public string this[string Name]
        {
            // Looks the entry up by exact, case-sensitive name and decodes it as UTF-8; returns
            // null when no entry has that name.
            get { return this.getText(Name); }
        }

        /// <summary>
        /// Returns the Data as a string
        /// </summary>
        /// <param name="Keyword">Keyword of the FIle</param>
        public string this[FilePackElements.FPKeyWords Keyword]
        {
            // Returns null for a null keyword; otherwise unpacks the entry and decodes it as
            // UTF-8.
            get { return this.getText(Keyword); }
        }

        /// <summary>
        /// Returns the Keyword
        /// </summary>
        public FilePackElements.FPKeyWords[] Keyword()
        {
            // Hands out the instance's own array, so changes to its elements are seen by every
            // later getter; it is null when nothing is open.
            return KeyWords;
        }

        /// <summary>
        /// Returns the Keyword on this Position
        /// </summary>
        /// <param name="Index">the position in the archive</param>
		public FilePackElements.FPKeyWords Keyword(Int16 Index)
        {
            // Throws IndexOutOfRangeException outside 0 to Length - 1, and NullReferenceException
            // when no archive is open.
            return KeyWords[Index];
        }

        /// <summary>
        /// Returns the Keyword on this Position
        /// </summary>
        /// <param name="Index">A integer value position in the archive</param>
        public FilePackElements.FPKeyWords Keyword(Int32 Index)
        {
            return KeyWords[Index];
        }

		/// <summary>
		/// Returns the Keyword from a filename
		/// </summary>
		/// <param name="Name">the filename (without path)</param>
		public FilePackElements.FPKeyWords Keyword(string Name)
		{
			// Returns the first entry whose name matches exactly, or null.
			return this.getKeywordByName(Name);
		}

		/// <summary>
		/// Returns the (stored) archive length
		/// </summary>
		public UInt16 Length
		{
			// Entry count read from the header; 0 after Close.
			get { return this.keyCount; }
		}

        /// <summary>
        /// Returns the creation date of an archive.
        /// </summary>
        public DateTime CreateDate
        {
            // Decoded from the five header date bytes as a UTC DateTime.
            get { return this._date; }
        }

        /// <summary>
        /// Returns the settings of an archive.
        /// </summary>
        public FilePackElements.eSet Settings
        {
            // Raw flag byte as read from the header; test single flags with the OR-and-compare
            // pattern used throughout.
            get { return _settings; }
        }

        /// <summary>
        /// Get the stored extension on index.
        /// </summary>
        /// <param name="ID">Index of the extension</param>
        public FilePackElements.FileExtension Extension(byte ID)
        {
            // Flag test with made-up bits: settings 0101 and flag 0100 OR to 0101, which is equal,
            // so the table is used. A flag of 0010 would give 0111, which is unequal, and an
            // extension with an empty name comes back instead, so exports then write files without
            // a suffix.
            byte extT = (byte)(this._settings | FilePackElements.eSet.Extantions);
            if (extT == (byte)this._settings)
                return Extensions[ID];
            else
                return new FilePackElements.FileExtension("");
        }

        /// <summary>
        /// Create a FilePack instance on file
        /// </summary>
        /// <param name="FilePath">the FilePack archive</param>
        public void Load(String FilePath)
        {
            // Works like the constructors: any open archive is closed first, then the new one is
            // parsed.
            this.Create(FilePath, "");
        }

        /// <summary>
        /// Create a FilePack instance on file
        /// </summary>
        /// <param name="FilePath">the FilePack archive</param>
        public void Load(String FilePath, string Password)
        {
            this.Create(FilePath, Password);
        }

        /// <summary>
        /// Create a FilePack instance on file
        /// </summary>
        /// <param name="Stream">the FilePack archive</param>
        public void Load(FileStream Stream)
        {
            // From here on the instance owns the FileStream and closes it on failure or Close.
            this.Create(Stream, "");
        }

        /// <summary>
        /// Create a FilePack instance on file
        /// </summary>
        /// <param name="Stream">the FilePack archive</param>
        public void Load(FileStream Stream, string Password)
        {
            this.Create(Stream, Password);
        }
        

    //-------------------------------------
        /*
         * 
         *        Output
         *        
         */
    //-------------------------------------

        /// <summary>
        /// Returns an Image
        /// </summary>
        /// <param name="ID"> A integer value index in the archive</param>
        public System.Drawing.Image getImage(Int32 ID)
        {
            // ID indexes KeyWords directly, so an out-of-range ID throws instead of returning
            // null; only a null slot gives null.
            FilePackElements.FPKeyWords KeyWord = this.KeyWords[ID];
            if (KeyWord != null)
            {
                byte[] b = unpack(KeyWord);
                // ImageConverter turns the unpacked bytes into an Image; bytes in a format it does
                // not know make the conversion throw.
                return (Image)(new ImageConverter().ConvertFrom(b));
            }
            else
                return null;
        }

        /// <summary>
        /// Return an Language desendent Image
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public System.Drawing.Image getImage(FilePackElements.FPKeyWords fpk)
        {
            if (fpk != null)
            {
                // Any entry type is accepted here, unlike in the name overload.
                byte[] b = unpack(fpk);
                return (Image)(new ImageConverter().ConvertFrom(b));
            }
            else
                return null;
        }


        /// <summary>
        /// Return an Language desendent Image
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
		public System.Drawing.Image getImage(string Name)
		{
			// Name and type must both match, so a non-image entry with that name is ignored and
			// null comes back.
			FilePackElements.FPKeyWords KeyWord = getKeywordByName(Name, FilePackElements.DataType.dtImage);
			if (KeyWord != null)
			{
				byte[] b = unpack(KeyWord);
				return (Image)(new ImageConverter().ConvertFrom(b));
			}
			else
				return null;
		}

        /// <summary>
        /// Returns a String in ring UTF8
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public string getText(Int32 ID)
        {
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                // unpack returns the plain content: descrambled when Crypt is set, and
                // decompressed when the entry type falls under a gzip flag.
                byte[] b = unpack(KWrd);
                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                // UTF-8 decoding turns invalid byte sequences into replacement characters instead
                // of failing.
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an UTF8 Language desendent String
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public string getText(FilePackElements.FPKeyWords fpk)
        {
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Language desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
        public string getText(string Name)
        {
            // An unknown name yields null rather than an exception.
            FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Returns a String
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public string getText(Int32 ID, System.Text.Encoding enc)
        {
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                // The caller's encoding is applied to the unpacked bytes as they are.
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Language desendent String
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public string getText(FilePackElements.FPKeyWords fpk, System.Text.Encoding enc)
        {
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Language desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
        public string getText(string Name,System.Text.Encoding enc)
        {
            FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Returns a String in ASCII
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public string getData(Int32 ID)
        {
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                // ASCII decoding turns every byte above 127 into '?', so this overload suits only
                // 7-bit content.
                byte[] b = unpack(KWrd);
                System.Text.Encoding enc = System.Text.Encoding.ASCII; 
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an ASCII Language desendent String
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public string getData(FilePackElements.FPKeyWords fpk)
        {
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                System.Text.Encoding enc = System.Text.Encoding.ASCII; 
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Language desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
        public string getData(string Name)
        {
            FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                System.Text.Encoding enc = System.Text.Encoding.ASCII; 
                return enc.GetString(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Returns a Bytearray
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public byte[] getByteArray(Int32 ID)
        {
            // Raw content with no text decoding applied.
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                return b;
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Bytearray desendent String
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public byte[] getByteArray(FilePackElements.FPKeyWords fpk)
        {
            // exportToDirectory writes each file through this overload, so exported files hold
            // exactly these unpacked bytes.
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                return b;
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Bytearray desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
        public byte[] getByteArray(string Name)
        {
            FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                return b;
            }
            else
                return null;

        }

        /// <summary>
        /// Returns a Stream
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public System.IO.Stream getStream(Int32 ID)
        {
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                // The MemoryStream wraps the unpacked array and starts at position 0; the caller
                // owns it and disposes it.
                return new MemoryStream(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Stream desendent String
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public System.IO.Stream getStream(FilePackElements.FPKeyWords fpk)
        {
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                return new MemoryStream(b);
            }
            else
                return null;
        }

        /// <summary>
        /// Return an Stream desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
		public System.IO.Stream getStream(string Name)
		{
			FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
			if (KWrd != null)
			{
				byte[] b = unpack(KWrd);
				return new MemoryStream(b);
			}
			else
				return null;
		}

        /// <summary>
        /// Returns an Assembly
        /// </summary>
        /// <param name="ID">A integer value index in the archive</param>
        public System.Reflection.Assembly getAssembly(Int32 ID)
        {
            FilePackElements.FPKeyWords KWrd = this.KeyWords[ID];
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                // Assembly.Load(byte[]) loads the unpacked image into the running process; an
                // entry that is not an assembly makes it throw BadImageFormatException.
                return System.Reflection.Assembly.Load(b);
            }
            else
                return null;

        }

        /// <summary>
        /// Return an Assembly desendent String.
        /// </summary>
        /// <param name="fpk">Provide a Keyword instance</param>
        public System.Reflection.Assembly getAssembly(FilePackElements.FPKeyWords fpk)
        {
            if (fpk != null)
            {
                byte[] b = unpack(fpk);
                return System.Reflection.Assembly.Load(b);
            }
            else
                return null;
        }

        /// <summary>
        /// Return an Assembly desendent String
        /// </summary>
        /// <param name="Name">Provide the Filename</param>
        public System.Reflection.Assembly getAssembly(string Name)
        {
            FilePackElements.FPKeyWords KWrd = getKeywordByName(Name);
            if (KWrd != null)
            {
                byte[] b = unpack(KWrd);
                return System.Reflection.Assembly.Load(b);
            }
            else
                return null;

        }

    //-------------------------------------
    /*
     * 
     *        Input
     *      Adding Comments
     *          of Text
     *           Image
     *            Icon
     */
    //-------------------------------------

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="Text">Can be a normal text</param>
        /// <param name="Type">Describes the content of the file</param>
        public FilePackElements.FPComment addComment(String Text, FilePack.TextCommentType Type)
        {
            // The array grows by one element on every call, and _commentCount advances only after
            // the new element is filled, so the count never covers an empty slot.
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            _comments[this._commentCount].Type = (FilePackElements.FPCommentType)Type;
            _comments[this._commentCount].Caption = Text;
            // New comments land after any read from the archive, and Save writes them in that
            // order.
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="FileID">Define a file in the archive who described</param>
        /// <param name="Text">Can be a normal text</param>
        public FilePackElements.FPComment addComment(UInt16 FileID, String Text)
        {
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            // FileComment ties the text to an entry through FileID; the ID is stored as given and
            // is not checked against Length.
            _comments[this._commentCount].Type = FilePackElements.FPCommentType.FileComment;
            _comments[this._commentCount].Caption = Text;
            _comments[this._commentCount].FileID = FileID;
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="Img">Puts it in a file as image</param>
        public FilePackElements.FPComment addComment(Bitmap Img)
        {
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            // An image comment keeps the Bitmap object itself; it is serialised only when Save
            // writes the comment.
            _comments[this._commentCount].Type = FilePackElements.FPCommentType.Image;
            _comments[this._commentCount].Picture = Img;
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="FileID">Define a file in the archive who described</param>
        /// <param name="Img">Puts it in a file as image</param>
        public FilePackElements.FPComment addComment(UInt16 FileID, Bitmap Img)
        {
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            // A file image comment combines an entry's FileID with the picture.
            _comments[this._commentCount].Type = FilePackElements.FPCommentType.FileImage;
            _comments[this._commentCount].Picture = Img;
            _comments[this._commentCount].FileID = FileID;
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="Ico">Puts it in a file as icon</param>
        public FilePackElements.FPComment addComment(Icon Ico)
        {
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            _comments[this._commentCount].Type = FilePackElements.FPCommentType.Icon;
            // An icon comment holds the Icon object in the same way.
            _comments[this._commentCount].Icon = Ico;
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Add a new comment to the Filepack
        /// </summary>
        /// <param name="FileID">Define a file in the archive who described</param>
        /// <param name="Ico">Puts it in a file as icon</param>
        public FilePackElements.FPComment addComment(UInt16 FileID, Icon Ico)
        {
            Array.Resize(ref _comments, this._commentCount + 1);
            _comments[this._commentCount] = new FilePackElements.FPComment();
            // A file icon comment combines an entry's FileID with the Icon.
            _comments[this._commentCount].Type = FilePackElements.FPCommentType.FileIcon;
            _comments[this._commentCount].Icon = Ico;
            _comments[this._commentCount].FileID = FileID;
            this._commentCount++;
            return _comments[this._commentCount - 1];
        }

        /// <summary>
        /// Check if the archive contains a File 
        /// </summary>
        /// <param name="Keyword">The keyword to chek</param>
        public bool Exsists(string Keyword)
        {
            // Exact, case-sensitive comparison over the first keyCount entries; returns false when
            // nothing is open, because keyCount is 0 then.
            for (int i = 0; i < this.keyCount; i++)
            {
                if (KeyWords[i].Keyword == Keyword) return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the archive contains all given Files 
        /// </summary>
        /// <param name="Keywords">The keywords to chek</param>
        public bool Exsists(string[] Keywords)
        {
            // Every name must be present. An empty array returns true, and the scan stops at the
            // first missing name.
            for (int j = 0; j < Keywords.Length; j++)
            {
                bool found = false;
                for (int i = 0; i < this.keyCount; i++)
                {
                    if(KeyWords[i].Keyword == Keywords[j])
                    {
                        found=true;
                        break;
                    }
                }
                // A single missing name is enough to return false.
                if (found == false) return false;
            }
            return true;
        }
    }
}
