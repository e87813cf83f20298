/*
 * Data elements of an archive that read themselves from, or write themselves to, binary streams.
 * FileExtension and FPKeyWords parse their headers in the constructor that takes a reader, leaving
 * the reader just past what they consumed so the next element can follow. FPComment reads and
 * writes a typed, length-prefixed value that can be viewed as text, image, icon or raw bytes.
 * FPKeyWords keeps its reader to fetch its data later from Offset. CreateSetting only carries the
 * options for building an archive.
 */
using System.Drawing;
using System.IO;
using System.Text;

namespace System.Fire.FilePack.FilePackElements
{
#region Extensions
    /// <summary>
    /// Dateiendungen werden in dieser Klasse verpackt.
    /// </summary>
    public class FileExtension
    {
        private byte _Len = 0;
        private string _Extensions = "";

        public FileExtension(string New_Extensions)
        {
            // Len is the character count of the given string.
            this._Extensions = New_Extensions;
            this._Len = (byte)New_Extensions.Length;
        }

        public FileExtension(BinaryReader Reader)
        {
            // The stored length byte has 70 subtracted, so 73 gives 3 bytes to read. Stored values
            // below 70 wrap in the byte cast, so 69 gives 255.
            byte Len = (byte)(Reader.ReadByte() - 70);
            this._Len = Len;
            byte[] bExt = new byte[Len];
            Encoding Enc = Encoding.UTF8;

            for (int c = 0; c < Len; c++)
                bExt[c] = Reader.ReadByte();

            // The extension bytes are decoded as UTF-8.
            this._Extensions = Enc.GetString(bExt);
        }

        public byte Len { get { return this._Len; } set { this._Len = value; } }

        public string Extensions { get { return this._Extensions; } set { this._Extensions = value; } }
    }
#endregion



#region FPComment
    public class FPComment
    {
        /// <summary>
        /// The payload; Write records its length in the size field.
        /// </summary>
        byte[] _value;
        FPCommentType _type;
        /// <summary>
        /// Only the file-bound comment types listed in Read and Write carry this ID in the stream.
        /// </summary>
        UInt16 _fileID;

        public FPComment()
        {
        }

        public FPComment(BinaryReader S)
        {
            this.Read(S);
        }

        /// <summary>
        /// Layout: a type byte, a UInt16 size, a UInt16 file ID for file-bound types, then size
        /// payload bytes. The UInt16 values go through BitConverter and so use the machine's byte
        /// order.
        /// </summary>
        public void Read(BinaryReader S)
        {
            _type = (FPCommentType)S.ReadByte();
            UInt16 size = BitConverter.ToUInt16(S.ReadBytes(2), 0);
            if (_type == FPCommentType.FileByteArray || _type == FPCommentType.FileComment || _type == FPCommentType.FileTag ||
                _type == FPCommentType.ShortFileComment || _type == FPCommentType.FileIcon || _type == FPCommentType.FileImage)
                _fileID = BitConverter.ToUInt16(S.ReadBytes(2), 0);

            _value = new byte[size];

            // For FileDataLink, or a size of 0, no payload is read, and the value stays an
            // all-zero array of that size.
            if (_type!= FPCommentType.FileDataLink && size > 0) _value = S.ReadBytes(size);
        }

        public void Write(BinaryWriter S)
        {
            S.BaseStream.WriteByte((byte)_type);
            // The cast keeps only the low 16 bits, so a 65536-byte value is written with size 0.
            // Values must stay within UInt16.MaxValue bytes to read back.
            UInt16 size = (UInt16)_value.Length;
            byte[] tSize = BitConverter.GetBytes(size);
            S.BaseStream.WriteByte(tSize[0]);
            S.BaseStream.WriteByte(tSize[1]);


            if (_type == FPCommentType.FileByteArray || _type == FPCommentType.FileComment || _type == FPCommentType.FileTag ||
                _type == FPCommentType.ShortFileComment || _type == FPCommentType.FileIcon || _type == FPCommentType.FileImage)
            {
                byte[] tFileID = BitConverter.GetBytes(_fileID);
                S.BaseStream.WriteByte(tFileID[0]);
                S.BaseStream.WriteByte(tFileID[1]);
            }

            // The payload is written for every type.
            S.Write(_value);
        }

        public FPCommentType Type { get { return _type; } set { _type = value; } }

        public String Caption
        {
            // Reads and writes the payload as UTF-8 text.
            get { UTF8Encoding Enc = new UTF8Encoding(); return Enc.GetString(_value); }
            set { UTF8Encoding Enc = new UTF8Encoding(); _value = Enc.GetBytes(value); }
        }

        public UInt16 FileID { get { return _fileID; } set { _fileID = value; } }

        public Bitmap Picture
        {
            // Copies into a new Bitmap so the result stays valid after the converted image is
            // disposed.
            get { using (Image image = (Image)new ImageConverter().ConvertFrom(_value)) return new Bitmap(image); }
            set { this._value = (byte[])new ImageConverter().ConvertTo(value, typeof(byte[])); }
        }

        public Icon Icon
        {
            get { return (Icon)new IconConverter().ConvertFrom(_value); }
            // The icon payload goes through IconConverter in both directions.
            set { _value = (byte[])new IconConverter().ConvertTo(value, typeof(byte[])); }
        }

        public byte[] Bytes { get { return _value; } set { _value = value; } }
    }
#endregion













#region BuildSettings
    /// <summary>
    /// Einstellungen zum Erstellen von Archiven.
    /// </summary>
    public struct CreateSetting
    {
        /// <summary>
        /// A default-constructed CreateSetting has every flag false and Password null.
        /// </summary>
        private bool _UsePassword;
        private bool _Crypt;
        private bool _TextGZip;
        private bool _DataGZip;
        private bool _Extantions;
        private bool _LockExport;
        private String _Password;

        public CreateSetting(bool New_UsePassword, bool New_Crypt, bool New_TextGZip, bool New_DataGZip, bool New_Extantions, bool New_LockExport, String New_Password)
        {
            this._UsePassword = New_UsePassword;
            this._Crypt = New_Crypt;
            this._TextGZip = New_TextGZip;
            this._DataGZip = New_DataGZip;
            this._Extantions = New_Extantions;
            this._LockExport = New_LockExport;
            this._Password = New_Password;
        }

        /// <summary>
        /// Password setup: password and encryption on, no compression, extensions kept, export not
        /// locked.
        /// </summary>
        public CreateSetting(String New_Password)
        {
            this._UsePassword = true; this._Crypt = true; this._TextGZip = false; this._DataGZip = false; this._Extantions = true; this._LockExport = false;
            this._Password = New_Password;
        }

        /// <summary>
        /// No password, with Password set to empty; only encryption is chosen by the caller.
        /// </summary>
        public CreateSetting(bool New_Crypt)
        {
            this._UsePassword = false; this._Crypt = New_Crypt; this._TextGZip = false; this._DataGZip = false; this._Extantions = true; this._LockExport = false;
            this._Password = "";
        }

        public bool UsePassword { get { return _UsePassword; } set { _UsePassword = value; } }
        public bool Crypt { get { return _Crypt; } set { _Crypt = value; } }
        public bool TextGZip { get { return _TextGZip; } set { _TextGZip = value; } }
        public bool DataGZip { get { return _DataGZip; } set { _DataGZip = value; } }
        public bool Extantions { get { return _Extantions; } set { _Extantions = value; } }
        public bool LockExport { get { return _LockExport; } set { _LockExport = value; } }
        public String Password { get { return _Password; } set { _Password = value; } }
    }
#endregion




#region KeyWords
    public class FPKeyWords
    {
        private BinaryReader _Stream;

        private string _Keyword;
        private Int64 _Offset;
        private Int32 _Length;
        private DataType _Type;
        private byte _fileExt;

        /// <summary>
        /// Header layout: key length byte, Int64 data length, type byte, extension byte, then the
        /// UTF-8 key. The reader ends just after the key. Offset stays 0 until the caller sets it,
        /// so it must be set before reading data.
        /// </summary>
        public FPKeyWords(BinaryReader s)
        {
            this._Stream = s;
            byte Keylen = s.ReadByte();
            // The Int64 length is cast to Int32, so values above Int32.MaxValue wrap.
            _Length = (Int32)s.ReadInt64();
            _Type = (DataType)s.ReadByte();
            _fileExt = s.ReadByte();

            Encoding Enc = Encoding.UTF8;
            byte[] buffer = s.ReadBytes(Keylen);
            _Keyword = Enc.GetString(buffer);

            System.Diagnostics.Debug.WriteLine(
                 "Keyword: " + _Keyword + "; Keyword len: " + Keylen.ToString() + "; DataLen: " + _Length.ToString() + "; Type: " + _Type.ToString()
                    + "; fileExt: " + _fileExt.ToString());
        }

        public override string ToString()
        {
            return _Keyword;
        }

        public String Keyword { get { return _Keyword; } }
        public Int64 Offset { get { return _Offset; } set { _Offset = value; } }
        public byte FileExtension { get { return _fileExt; } }
        public DataType Type { get { return _Type; } }
        public Int64 Length { get { return _Length; } }

        /// <summary>
        /// Each getter seeks first, so earlier reads on the shared reader do not matter, but the
        /// reader's position has moved afterwards.
        /// </summary>
        public byte[] getBytes()
        {
            _Stream.BaseStream.Seek(_Offset, System.IO.SeekOrigin.Begin);
            return _Stream.ReadBytes(_Length);

        }

        public byte[] getBytes(int StartIndex)
        {
            _Stream.BaseStream.Seek(_Offset + StartIndex, System.IO.SeekOrigin.Begin);
            return _Stream.ReadBytes(_Length - StartIndex);
        }

        /// <summary>
        /// Clamps to the end of the data, so Length 100, StartIndex 90 and Length 20 read 10 bytes.
        /// </summary>
        public byte[] getBytes(int StartIndex, int Length)
        {
            _Stream.BaseStream.Seek(_Offset + StartIndex, System.IO.SeekOrigin.Begin);
            int len = Length;
            if (_Length < StartIndex + Length) len = _Length - StartIndex;
            return _Stream.ReadBytes(len);
        }

        /// <summary>
        /// Returns the bytes as Base64, not as decoded text. Bytes the read leaves unfilled stay
        /// zero.
        /// </summary>
        public String getString()
        {
            _Stream.BaseStream.Seek(_Offset, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[_Length];
            _Stream.Read(buffer, 0, _Length);
            return Convert.ToBase64String(buffer, Base64FormattingOptions.None);
        }

        /// <summary>
        /// Reads from StartIndex to the end of the data and returns it Base64-encoded.
        /// </summary>
        public String getString(int StartIndex)
        {
            _Stream.BaseStream.Seek(_Offset + StartIndex, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[_Length - StartIndex];
            _Stream.Read(buffer, 0, _Length - StartIndex);
            return Convert.ToBase64String(buffer, Base64FormattingOptions.None);
        }

        /// <summary>
        /// Clamps like getBytes(int, int) before Base64 encoding.
        /// </summary>
        public String getString(int StartIndex, int Length)
        {
            int len = Length;
            if (_Length < StartIndex + Length) len = _Length - StartIndex;

            byte[] buffer = new byte[len];
            _Stream.BaseStream.Seek(_Offset + StartIndex, System.IO.SeekOrigin.Begin);
            _Stream.Read(buffer, 0, len);
            return Convert.ToBase64String(buffer, Base64FormattingOptions.None);
        }
    }
#endregion    
}
