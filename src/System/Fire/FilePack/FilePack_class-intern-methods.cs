/*
 * Reads and writes the pack format, in this order: a 10-byte signature, a version byte, settings
 * flags, a comment count, a 5-byte date, optional password check bytes, a UInt16 entry count,
 * entry records, an optional extension table, the entries' bytes back to back and finally the
 * comments. Create checks and parses that header into the shared fields, createVersion1 turns
 * entry lengths into absolute offsets, and unpack later reverses the per-entry scrambling and
 * gzip. createFromDirectory1 and Save build the same layout from a folder tree, staging each
 * processed file in a temp file because every size must be written before any data. Static helpers
 * convert the date bits and test the signature.
 */
#define DEBUG

using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;

namespace System.Fire.FilePack
{
    public partial class FilePack : IDisposable
    {
        // 10 Bytes
        public static Byte[] Signature = new Byte[] { 70, 105, 108, 101, 80, 97, 99, 107, 66, 80 };

        /// <summary>
        /// Opens an archive by path: reads the 10-byte signature and the version byte, then lets
        /// that version's parser fill the fields. On every failure the file is released before the
        /// exception leaves.
        /// </summary>
        private void Create(string FilePath, string Password)
        {
            Debug.WriteLine("Create called: " + FilePath + (Password!="" ? ":***" : ""));

            // Reusing an instance closes the earlier archive first, so its stream is released and
            // its keywords do not mix with the new ones.
            if (bOpened) Close();

            if (File.Exists(FilePath))
            {
                this.Cons("Open archive. Using password: " + (Password == "" ? "No" : "Yes"));
                // Opened read-only; nothing is written to the archive through this stream.
                _streamBase = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                _stream = new BinaryReader(_streamBase, System.Text.Encoding.ASCII);
                _filePath = FilePath;
                _Password = Password;
                // 17 bytes is the smallest header: 10 signature bytes, one byte each for version,
                // settings and comment count, and 5 date bytes.
                if (_streamBase.Length < 17)
                {
                    long fileLength = _streamBase.Length;
                    _filePath = "";
                    _Password = "";

                    _stream.Close();
                    _streamBase.Close();
                    _streamBase.Dispose();
                    throw new Exception.Exception_Filesize(FilePath, fileLength);
                }
                // The first 10 bytes must equal Signature byte for byte.
                byte[] b = _stream.ReadBytes(10);
                if (checkSignature(b))
                {
                    // The version byte is cast without a range check; unknown values reach the
                    // default branch.
                    SignatureVersion = (FilePackElements.eVersion)_stream.ReadByte();
                    // Set before parsing, so a later Close after a failed parse still treats the
                    // archive as open and releases it.
                    bOpened = true;
                    Debug.WriteLine("File Signature: " + SignatureVersion.ToString());
                    switch (SignatureVersion)
                    {
                        case FilePackElements.eVersion.Version_1_0:
                            // Parses the rest of a version 1.0 header from the current reader
                            // position.
                            createVersion1();
                            break;
                        default:
                            // Clears the path and password and releases the file before reporting
                            // the unsupported version together with its byte.
                            long fileLength = _streamBase.Length;
                            _filePath = "";
                            _Password = "";

                            _stream.Close();
                            _streamBase.Close();
                            _streamBase.Dispose();
                            throw new Exception.Exception_UnsportVersion(FilePath, fileLength, (Byte)SignatureVersion);
                    }
                }
                else
                {
                    long fileLength = _streamBase.Length;
                    // BinaryReader.Close also closes the FileStream it wraps, so the file is
                    // released here too.
                    _stream.Close();
                    throw new Exception.Exception_Signature(_filePath, fileLength);
                }
            }
            else
                throw new FileNotFoundException("Datei konnte nicht gefunden werden" + Environment.NewLine + FilePath, FilePath);
        }

        /// <summary>
        /// Runs the same sequence as the path overload on a caller's FileStream, without the
        /// existence check; the stream's Name serves as the path in messages and for
        /// exportToDirectory.
        /// </summary>
        private void Create(FileStream Stream, string Password)
        {
            if (bOpened) Close();

            this.Cons("Open archive. Using password: " + (Password == "" ? "No" : "Yes"));
            _streamBase = Stream;
            _stream = new BinaryReader(_streamBase, System.Text.Encoding.ASCII);
            _filePath = Stream.Name;
            _Password = Password;
            // Length counts the whole stream, not only what lies after the current position.
            if (_streamBase.Length < 17)
            {
                long fileLength = _streamBase.Length;
                _filePath = "";
                _Password = "";

                _stream.Close();
                _streamBase.Close();
                _streamBase.Dispose();
                throw new Exception.Exception_Filesize(Stream.Name, fileLength);
            }
            byte[] b = _stream.ReadBytes(10);
            if (checkSignature(b))
            {
                SignatureVersion = (FilePackElements.eVersion)_stream.ReadByte();
                bOpened = true;
                switch (SignatureVersion)
                {
                    case FilePackElements.eVersion.Version_1_0:
                        createVersion1();
                        break;
                    default:
                        long fileLength = _streamBase.Length;
                        _filePath = "";
                        _Password = "";

                        _stream.Close();
                        _streamBase.Close();
                        _streamBase.Dispose();
                        throw new Exception.Exception_UnsportVersion(Stream.Name, fileLength, (Byte)SignatureVersion);
                }
            }
            else
            {
                long fileLength = _streamBase.Length;
                _stream.Close();
                throw new Exception.Exception_Signature(_filePath, fileLength);
            }
        }

        /// <summary>
        /// Reads, in order: settings, comment count, 5 date bytes, password check bytes when
        /// flagged, the UInt16 entry count, one keyword record per entry, the extension table when
        /// flagged, and finally the comments that sit after all entry data. This is the order
        /// createFromDirectory1 and Save write.
        /// </summary>
        private void createVersion1()
        {
            _settings = (FilePackElements.eSet)_stream.ReadByte();
            _commentCount = _stream.ReadByte();
            // bitsToDate throws ArgumentOutOfRangeException when the decoded month, day or time is
            // out of range, which aborts the open.
            _date = bitsToDate(_stream.ReadBytes(5));
            Debug.WriteLine("Header Info 1 -  Settings: " + _settings.ToString() + "; commentCount: " + _commentCount.ToString() + "; date: " + _date.ToLongDateString());
            // checkPW1 either returns true or throws. It consumes the three check bytes only when
            // UsePassword is set, which keeps the reader aligned on the entry count.
            if (checkPW1())
            {
                // Little-endian UInt16, as BinaryWriter.Write(UInt16) produces it; it sizes
                // KeyWords.
                keyCount = _stream.ReadUInt16();
                KeyWords = new FilePackElements.FPKeyWords[keyCount];
                Debug.WriteLine("Header Info 2 - keyCount: " + keyCount.ToString());
                for (Int32 i = 0; i < keyCount; i++)
                {
                    // Each FPKeyWords reads its own record from the shared reader, so the records
                    // have to be consumed strictly in order.
                    KeyWords[i] = new FilePackElements.FPKeyWords(this._stream);
                }

                bool useExt = ((_settings | FilePackElements.eSet.Extantions) == _settings);
                byte extCount = 0;
                if (useExt)
                {
                    // One count byte, then one record per extension; the extension indexes in the
                    // keywords refer to positions in this table.
                    extCount = _stream.ReadByte();
                    Extensions = new FilePackElements.FileExtension[extCount];
                    for (byte i = 0; i < extCount; i++)
                        Extensions[i] = new FilePackElements.FileExtension(_stream);
                }
                Debug.WriteLine("Header Info 3 - useExt: " + (useExt ? "True" : "False") + "; extCount: " + extCount.ToString());

                // Entry data begins right after the last header record, and the entries are stored
                // back to back in keyword order. Example: if the reader stands at 120 and the
                // lengths are 50 and 30, the offsets become 120 and 170, and the comments start at
                // 200.
                Int64 offset = _streamBase.Position;
                for (Int32 i = 0; i < keyCount; i++)
                {
                    KeyWords[i].Offset = offset;
                    offset += KeyWords[i].Length;
                }

                this.Cons("Data Count: " + keyCount.ToString());
                if (_commentCount > 0)
                {
                    // Comments follow the entries' data.
                    _streamBase.Position = offset;
                    // Comments are read only when the header counted some; otherwise _comments
                    // keeps what it held before.
                    _comments = new FilePackElements.FPComment[_commentCount];
                    for (Int32 i = 0; i < _commentCount; i++)
                        _comments[i] = new FilePackElements.FPComment(_stream);
                }
            }
        }

        /// <summary>
        /// Close All Streams
        /// </summary>
        public void Close()
        {
            // Close Streams
            if (_stream != null) _stream.Close();
            // Every release is guarded by a null check, so Close can run more than once and before
            // anything was opened. Settings, date and comments are not reset here; the next open
            // overwrites settings, date and comment count.
            if (_streamBase != null) _streamBase.Close();
            if (_streamBase != null) _streamBase.Dispose();
            _stream = null;
            _streamBase = null;
            // With keyCount at 0, name lookups and Exsists return not-found instead of touching
            // the cleared array.
            keyCount = 0;
            _filePath = "";
            bOpened = false; 
            _Password = "";
            
            // Clear KeyWords
            if (KeyWords != null)
            {
                // The slots are nulled before the array is dropped, which also affects anyone
                // still holding the array returned by Keyword().
                for (Int32 i = 0; i < KeyWords.Length; i++)
                    KeyWords[i] = null;
            }
            KeyWords = null;

            // Reset Extensions holder
            if (Extensions != null)
            {
                if (Extensions.Length > 0)
                {
                    for (Int32 i = 0; i < Extensions.Length; i++)
                        Extensions[i] = null;

                }
                Extensions = null;
            }
            // Printed only when the console flag is set.
            this.Cons("Archive closed");
        }

        /// <summary>
        /// Compares three check bytes from the header with values derived from the UTF-8 bytes of
        /// _Password; a mismatch or an empty password throws Exception_PassCheckSum with step 1, 2
        /// or 3. Worked example for "ab" (97, 98): the running sum is 97, then 195, and the last
        /// byte modulo 11 is 10. So byte 1 = 195 + 25 = 220, byte 2 = (220 + 2 % 5 + 97) % 256 =
        /// 63, and byte 3 = 8 + 14 + 108 + 30 = 160.
        /// </summary>
        private bool checkPW1()
        {
            // Archives without the UsePassword flag skip the check entirely, and their header
            // holds no check bytes.
            if ((_settings | FilePackElements.eSet.UsePassword) == _settings)
            {
                long TotalSum = 0; int SpecialSum = 0;

                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                Byte[] pwByteArray = enc.GetBytes(_Password);
                for (int i = 0; i <= pwByteArray.Length - 1; i++)
                {
                    TotalSum = (TotalSum + pwByteArray[i]) % 200;
                    // SpecialSum is assigned, not added to, so after the loop it holds only the
                    // last byte's remainder modulo 11.
                    SpecialSum = pwByteArray[i] % 11;
                }
                // Always three bytes, matching the three that writePW1 writes.
                Byte CheckByte1 = _stream.ReadByte();
                Byte CheckByte2 = _stream.ReadByte();
                byte CheckByte3 = _stream.ReadByte();

                TotalSum = TotalSum % 200 + 25;

                // The length test also keeps the later pwByteArray[0] and last-byte lookups from
                // running on an empty array.
                if (TotalSum != CheckByte1 || pwByteArray.Length == 0)
                    throw new Exception.Exception_PassCheckSum(_filePath, _streamBase.Length, (Byte)SignatureVersion, CheckByte1, TotalSum, 1);
                // This builds on the already adjusted first sum, so it can reach 224 + 4 + 199 =
                // 427.
                TotalSum = TotalSum + pwByteArray.Length % 5 + pwByteArray[0] % 200;
                // The second sum can pass 255; its check byte holds it modulo 256.
                if (TotalSum % 256 != CheckByte2)
                    throw new Exception.Exception_PassCheckSum(_filePath, _streamBase.Length, (Byte)SignatureVersion, CheckByte2, TotalSum, 2);

                // The three remainders of the same value plus 30 range from 30 up to at most 49 +
                // 46 + 126 + 30 = 251, so the result always fits the check byte.
                SpecialSum = (SpecialSum + pwByteArray[pwByteArray.Length - 1]) % 50 +
                    (SpecialSum + pwByteArray[pwByteArray.Length - 1]) % 47 +
                    (SpecialSum + pwByteArray[pwByteArray.Length - 1]) % 127 + 30;

                if (SpecialSum != CheckByte3)
                    throw new Exception.Exception_PassCheckSum(_filePath, _streamBase.Length, (Byte)SignatureVersion, CheckByte3, SpecialSum, 3);
            }

            // Reached only when every check passed or the archive has no password flag.
            return true;
        }

        /// <summary>
        /// Writes the three check bytes that checkPW1 expects, using the same arithmetic on the
        /// UTF-8 password bytes. It needs a non-empty password, since the arithmetic indexes the
        /// first and last byte; both callers test for that before calling.
        /// </summary>
        private static void writePW1(ref BinaryWriter S, string PW)
        {
            long TotalSum = 0;
            int SpecialSum = 0;
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            Byte[] pwByteArray = enc.GetBytes(PW);
            for (int i = 0; i <= pwByteArray.Length-1; i++)
            {
                TotalSum = (TotalSum + pwByteArray[i]) % 200;
                SpecialSum = pwByteArray[i] % 11;
            }

            TotalSum = TotalSum % 200 + 25;

            // The first check byte lies between 25 and 224, so Convert.ToByte cannot overflow.
            S.Write(Convert.ToByte(TotalSum));

	        TotalSum = TotalSum + pwByteArray.Length%5 + pwByteArray[0]%200;

            // Reduced modulo 256 because the sum can exceed a byte; checkPW1 applies the same
            // reduction.
            S.Write(Convert.ToByte(TotalSum % 256));

	        SpecialSum = (SpecialSum + pwByteArray[pwByteArray.Length - 1])%50 +
		        (SpecialSum + pwByteArray[pwByteArray.Length - 1])%47 +
		        (SpecialSum + pwByteArray[pwByteArray.Length - 1])%127 + 30;
		
	        // At most 251, by the same bound as in checkPW1, so it fits a byte.
	        S.Write(Convert.ToByte(SpecialSum));
        }

        /// <summary>
        /// The bytes a password adds: those it stands for when it is Base64, else its UTF-8 bytes.
        /// </summary>
        private static byte[] passwordBytes(string Password)
        {
            // A string such as "abcd" is valid Base64 and contributes its 3 decoded bytes. "ab" is
            // not valid Base64 (its length is not a multiple of 4), so its 2 UTF-8 bytes are used.
            // The password check bytes always use the UTF-8 form instead.
            try { return Convert.FromBase64String(Password); }
            catch (FormatException) { return Encoding.UTF8.GetBytes(Password); }
        }

        /// <summary>
        /// Scrambles b in place and returns the same array. Each byte is shifted by its index and
        /// the buffer length and, with a password, also by the key byte at i modulo the key length
        /// and by the key length. Decode reverses this only when it gets the same length and the
        /// same password.
        /// </summary>
        private static Byte[] Encode(Byte[] b, string Password = "")
        {
            if (Password == "")
            {
                for (int i = 0; i < b.Length; i++)
                {
                    // Example without a password for {10, 20, 30}: length 3 gives {13, 24, 35};
                    // the modulo wraps values past 255.
                    Byte bx = (Byte)((b[i] + i + b.Length) % 256);
                    b[i] = bx;
                }
                return b;
            }
            else
            {
                byte[] bxArr = passwordBytes(Password);
                int j = bxArr.Length;
                for (int i = 0; i < b.Length; i++)
                {
                    // Example with password "ab" (key 97, 98, j = 2) for {10, 20, 30}: 10+0+3+97+2
                    // = 112, 20+1+3+98+2 = 124, 30+2+3+97+2 = 134.
                    int bx = (b[i] + i + b.Length + bxArr[i % j] + j) % 256;
                    b[i] = (byte)bx;
                }
                return b;
            }
        }

        /// <summary>
        /// Inverse of Encode, also in place. Because the shift depends on b.Length, it must get
        /// exactly the bytes Encode produced, before any decompression.
        /// </summary>
        private Byte[] Decode(Byte[] b, string Password = "")
        {
            if (Password == "")
            {
                for (int i = 0; i < b.Length; i++)
                {
                    // Adding 512 keeps the dividend non-negative: the two subtracted parts are
                    // each at most 255, so the worst case is 0 - 255 - 255 + 512 = 2. Example: 13
                    // - 0 - 3 + 512 = 522, and 522 % 256 = 10.
                    Byte bx = (Byte)((b[i] - (i % 256) - (b.Length % 256) + 512) % 256);
                    b[i] = bx;
                }
            }
            else
            {
                byte[] bxArr = passwordBytes(Password);
                int j =bxArr.Length;
                for (int i = 0; i < b.Length; i++)
                {
                    // The 2048 offset lifts the value above zero before the modulo. Example from
                    // Encode: 112 - 0 - 3 - 97 - 2 + 2048 = 2058, and 2058 % 256 = 10, the
                    // original byte.
                    int bx = (b[i] - (i % 256) - (b.Length % 256) - bxArr[i % j] - j +2048) % 256;
                    b[i] = (byte)bx;
                }
            }
            return b;
        }

        /// <summary>
        /// An entry is compressed by its type: data types under Data_GZip, text under Text_GZip.
        /// </summary>
        private static bool isGZip(FilePackElements.eSet Settings, FilePackElements.DataType type)
        {
            // True for binary, byte array, video, unsupported-image and image entries when
            // Data_GZip is set, and for string entries when Text_GZip is set. Audio, source code,
            // configuration and executable entries are never compressed. The writers and unpack
            // call this with the same flags and type, so both sides agree.
            return (((Settings | FilePackElements.eSet.Data_GZip) == Settings) && (type == FilePackElements.DataType.dtBinaryData | type == FilePackElements.DataType.dtByteArray | type == FilePackElements.DataType.dtVideo | type == FilePackElements.DataType.dtUnsuportImage | type == FilePackElements.DataType.dtImage)) | (((Settings | FilePackElements.eSet.Text_GZip) == Settings) && type == FilePackElements.DataType.dtString);
        }

        /// <summary>
        /// Returns an entry's content: the stored bytes are decrypted, then decompressed, the
        /// reverse of the order they were written in.
        /// </summary>
        private byte[] unpack(FilePackElements.FPKeyWords K)
        {
            // The entry's bytes as they are stored in the archive.
            byte[] b = K.getBytes();
            // Descrambling comes first because the writers compress before they scramble. Decode
            // keys on the password given at open time, so the content comes back only when that
            // password matches the one used for packing (empty for none).
            if ((this._settings | FilePackElements.eSet.Crypt) == this._settings)
                b = Decode(b, _Password);
            if (isGZip(this._settings, K.Type))
            {
                MemoryStream z = new MemoryStream();
                // The GZipStream owns the input MemoryStream and disposes it; the decompressed
                // bytes are collected in z.
                using (GZipStream decomp = new GZipStream(new MemoryStream(b), CompressionMode.Decompress))
                    decomp.CopyTo(z);
                b = z.ToArray();
            }
            return b;
        }

        // Properties 

        /// <summary>
        /// Returns the keycount
        /// </summary>
        public int Count()
		{
            // Length of KeyWords, which equals keyCount after an open; throws
            // NullReferenceException when nothing is open.
            return KeyWords.Length;
        }

        /// <summary>
        /// Returns the keycount or filter the data set
        /// </summary>
        /// <param name="Type">Used for Filter</param>
        public int Count(FilePackElements.DataType Type)
        {
            // Counts the entries whose stored type equals Type.
            int count = 0;
            foreach (FilePackElements.FPKeyWords fpk in KeyWords)
                if (fpk.Type == Type) count++;
            return count;
        }

        /// <summary>
        /// Returns the keycount or filter the data set
        /// </summary>
        /// <param name="Extensions">Used for Filter</param>
        public int Count(string Extensions)
        {
            // Compares the stored extension text exactly: without a leading dot and in the
            // lowercase form the writers store, for example "txt". It indexes the extension table
            // directly, so it needs an archive written with the Extantions flag.
            int count = 0;
            foreach (FilePackElements.FPKeyWords fpk in KeyWords)
                if (this.Extensions[fpk.FileExtension].Extensions == Extensions) count++;
            return count;
        }

        // Functions

        /// <summary>
        /// Returns a KeywordObject when the File contains this one
        /// </summary>
        /// <param name="Name">Name of the File</param>
        /// <returns>A Keywordobject (If found one)</returns>
        public FilePackElements.FPKeyWords getKeywordByName(string Name)
        {
            // Linear scan in which the first of any duplicate names wins. Names carry their folder
            // path relative to the packed directory and no extension, e.g. docs/readme for
            // docs/readme.txt, with the separator the platform gave.
            for (Int32 i = 0; i < keyCount; i++)
            {
                if (KeyWords[i].Keyword == Name) return KeyWords[i];
            }
            return null;
        }

        /// <summary>
        /// Returns a KeywordObject when the File contains this one and match the "DataType"
        /// </summary>
        /// <param name="Name">Name of the File</param>
        /// <param name="Type">The DataType the File must have</param>
        /// <returns>A Keywordobject (If found one)</returns>
        public FilePackElements.FPKeyWords getKeywordByName(string Name, FilePackElements.DataType Type)
        {
            // Same scan, but the type must match as well, so an entry with the right name and
            // another type is passed over.
            for (Int32 i = 0; i < keyCount; i++)
            {
                if (KeyWords[i].Keyword == Name && KeyWords[i].Type == Type) return KeyWords[i];
            }
            return null;
        }

        /// <summary>
        /// Check the signature of the archive (The First 10 Bytes)
        /// </summary>
        /// <param name="b">A ByteArray of this size</param>
        public static bool checkSignature(Byte[] b)
        {
            // Null or empty input is rejected before the length comparison.
            if (b == null) return false;
            if (b.Length == 0) return false;
            // Only an array of exactly Signature's length can match.
            if (b.Length == FilePack.Signature.Length)
            {
                for (int i = 0; i < b.Length; i++)
                {
                    if (b[i] != FilePack.Signature[i]) return false;
                }
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Returns the Char of the given code
        /// </summary>
        /// <param name="b">Position (An integer value)</param>
        private static Char Chr(int b)
        {
            // Convert.ToChar(int) throws OverflowException outside the char range.
            return Convert.ToChar(b);
        }

        /// <summary>
        /// Returns the Char of the given code
        /// </summary>
        private static Char Chr(Byte b)
        {
            return Convert.ToChar(b);
        }

        private static Byte Asc(Char c)
        {
            // Convert.ToByte(char) throws OverflowException for characters above 255.
            return Convert.ToByte(c);
        }

        /// <summary>
        /// Returns a value, wether "True" or "False" === now as "If...Then...Else"
        /// </summary>
        private static string IIF(bool b, string t, string f)
        {
            return b ? t : f;
        }

        /// <summary>
        /// Returns a value, wether "True" or "False" === now as "If...Then...Else"
        /// </summary>
        private static Byte IIF(bool b, Byte t, Byte f)
        {
            return b ? t : f;
        }

        /// <summary>
        /// Returns a value, wether "True" or "False" === now as "If...Then...Else"
        /// </summary>
        private static int IIF(bool b, int t, int f)
        {
            return b ? t : f;
        }

        /// <summary>
        /// Exports into a folder named like the archive without its extension, never overwriting
        /// existing files; does nothing when no path is known.
        /// </summary>
        public void exportToDirectory()
        {
            if (!String.IsNullOrEmpty(_filePath))
            {
                FileInfo FI = new FileInfo(_filePath);
                // Example: for an archive named game.bfp the folder is the same path ending in
                // game plus a backslash.
                this.exportToDirectory(FI.FullName.Substring(0, FI.FullName.Length - FI.Extension.Length) + "\\");
            }
        }

        public void exportToDirectory(bool Overwrite)
        {
            if (!String.IsNullOrEmpty(_filePath))
            {
                FileInfo FI = new FileInfo(_filePath);
                this.exportToDirectory(FI.FullName.Substring(0, FI.FullName.Length - FI.Extension.Length) + "\\", Overwrite);
            }
        }

        /// <summary>
        /// Writes every entry into Dir as its name plus a dot and the stored extension, creating
        /// subfolders as needed. Existing files are left untouched and only reported.
        /// </summary>
        public void exportToDirectory(string Dir)
        {
            // The ExportLocked flag in the header blocks exporting altogether.
            if ((_settings | FilePackElements.eSet.ExportLocked) != _settings)
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);

                foreach (FilePackElements.FPKeyWords K in KeyWords)
                {
                    // Without the Extantions flag this yields an empty name, and the file is
                    // written without a suffix.
                    string ftype = this.Extension(K.FileExtension).Extensions;
                    // A separator is added only when Dir lacks one; the keyword itself may contain
                    // subfolder parts.
                    string dest = Dir + (Dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString()) + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "");
                    // Entries whose full path resolves outside Dir, such as names with '..' parts
                    // or rooted names, are skipped and reported.
                    if (!isInsideDirectory(Dir, dest))
                    {
                        this.Cons("Skip Data '" + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "") + "' (outside of export directory)");
                        continue;
                    }
                    // Creates the parent folder of nested entries like docs/readme before writing.
                    if (dest.Contains(Path.DirectorySeparatorChar.ToString()))
                    {
                        FileInfo DestInfo = new FileInfo(dest);
                        if (!DestInfo.Directory.Exists) DestInfo.Directory.Create();
                    }
                    if (!File.Exists(dest))
                    {
                        this.Cons("Export Data '" + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "") + "' (" + K.Length.ToString("#,##0") + " Bytes)");
                        // getByteArray returns the unpacked content, so the exported file holds
                        // the bytes that were packed.
                        File.WriteAllBytes(dest, this.getByteArray(K));
                    }
                    else
                    {
                        this.Cons("File already exists '" + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "") + "' (" + K.Length.ToString("#,##0") + " Bytes)");
                    }
                }
            }
            else
            {
                // Exception_ExportLocked reports the path, archive length and version, which needs
                // _streamBase to be still open here.
                throw new Exception.Exception_ExportLocked(_filePath, _streamBase.Length, (Byte)SignatureVersion);
            }
        }

        /// <summary>
        /// Same export, but with Overwrite set an existing file is deleted and rewritten; without
        /// it, existing files are skipped without a separate message.
        /// </summary>
        public void exportToDirectory(string Dir, bool Overwrite)
        {
            if ((_settings | FilePackElements.eSet.ExportLocked) != _settings)
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);

                foreach (FilePackElements.FPKeyWords K in KeyWords)
                {
                    string ftype = this.Extension(K.FileExtension).Extensions;
                    string dest = Dir + (Dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString()) + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "");
                    if (!isInsideDirectory(Dir, dest))
                    {
                        this.Cons("Skip Data '" + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "") + "' (outside of export directory)");
                        continue;
                    }
                    this.Cons("Export Data '" + K.Keyword + (!String.IsNullOrEmpty(ftype) ? "." + ftype : "") + "' (" + K.Length.ToString("#,##0") + " Bytes)");
                    // Creates the entry's parent folder; CreateDirectory does nothing for a folder
                    // that already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // The non-short-circuit & evaluates both sides, with the same result as &&.
                    if (File.Exists(dest) & Overwrite)
                    {
                        File.Delete(dest);
                        File.WriteAllBytes(dest, this.getByteArray(K));
                    }
                    else
                    {
                        if(!File.Exists(dest))
                        File.WriteAllBytes(dest, this.getByteArray(K));
                    }
                }
            }
            else
            {
                throw new Exception.Exception_ExportLocked(_filePath, _streamBase.Length, (Byte)SignatureVersion);
            }
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath so that '..' and '.' parts are resolved
        /// before comparing. The base gets a trailing separator, so a sibling such as out2 is not
        /// taken as inside out. The comparison ignores case.
        /// </summary>
        private static bool isInsideDirectory(string Dir, string dest)
        {
            string basePath = Path.GetFullPath(Dir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar.ToString();
            string fullPath = Path.GetFullPath(dest);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Per-file scratch record for the builders. FileSize is overwritten with the processed
        /// length, and Temp names the temp file that holds the processed bytes until the data
        /// section is written.
        /// </summary>
        private struct sFileInfo
        {
            private string _Extension;

            public string Extension
            {
                get { return _Extension; }
                set { _Extension = value; }
            }
            private string _Temp;

            public string Temp
            {
                get { return _Temp; }
                set { _Temp = value; }
            }
            private byte _ExtensionIndex;

            public byte ExtensionIndex
            {
                get { return _ExtensionIndex; }
                set { _ExtensionIndex = value; }
            }
            private string _FileName;

            public string FileName
            {
                get { return _FileName; }
                set { _FileName = value; }
            }
            private string _AbsolutePath;

            public string AbsolutePath
            {
                get { return _AbsolutePath; }
                set { _AbsolutePath = value; }
            }
            private string _Name;

            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }
            private long _FileSize;

            public long FileSize
            {
                get { return _FileSize; }
                set { _FileSize = value; }
            }
            private FilePackElements.DataType _Type;

            public FilePackElements.DataType Type
            {
                get { return _Type; }
                set { _Type = value; }
            }
        }

        /// <summary>
        /// Packs a folder into an archive named after it and placed next to it.
        /// </summary>
        public static void createFromDirectory(string DirPath, ref FilePackElements.eVersion Version)
        {
            string Destination = createFilepathFromDir(DirPath);
            createFromDirectory1(DirPath, Destination, Version, new FilePackElements.CreateSetting(true), false);
        }

        public static void createFromDirectory(string DirPath, FilePackElements.eVersion Version, FilePackElements.CreateSetting Settings)
        {
            string Destination = createFilepathFromDir(DirPath);
            createFromDirectory1(DirPath, Destination, Version, Settings, false);
        }

        public static void createFromDirectory(string DirPath, string DestinationFile, FilePackElements.eVersion Version)
        {
            createFromDirectory1(DirPath, DestinationFile, Version, new FilePackElements.CreateSetting(true), false);
        }

        public static void createFromDirectory(string DirPath, string DestinationFile, FilePackElements.eVersion Version, FilePackElements.CreateSetting Settings)
        {
            createFromDirectory1(DirPath, DestinationFile, Version, Settings, false);
        }

        /// <summary>
        /// The Console flag only controls progress output through the static Cons.
        /// </summary>
        public static void createFromDirectory(string DirPath, FilePackElements.eVersion Version, bool Console)
        {
            string Destination = createFilepathFromDir(DirPath);
            createFromDirectory1(DirPath, Destination, Version, new FilePackElements.CreateSetting(true), Console);
        }

        public static void createFromDirectory(string DirPath, FilePackElements.eVersion Version, FilePackElements.CreateSetting Settings, bool Console)
        {
            string Destination = createFilepathFromDir(DirPath);
            createFromDirectory1(DirPath, Destination, Version, Settings, Console);
        }

        public static void createFromDirectory(string DirPath, string DestinationFile, FilePackElements.eVersion Version, bool Console)
        {
            createFromDirectory1(DirPath, DestinationFile, Version, new FilePackElements.CreateSetting(true), Console);
        }

        public static void createFromDirectory(string DirPath, string DestinationFile, FilePackElements.eVersion Version, FilePackElements.CreateSetting Settings, bool Console)
        {
            createFromDirectory1(DirPath, DestinationFile, Version, Settings, Console);
        }

        /// <summary>
        /// The number of entries a folder gives: files whose name, without the extension, is
        /// shorter than 240 characters.
        /// </summary>
        private static UInt16 countKeys(string DirPath, string[] Files)
        {
            // Applies the same filters as the write loops (skip the folder itself, keep names
            // under 240 characters), so the count written before the records equals the records
            // that follow. Changing one filter without the other desynchronises the header.
            UInt16 keyCount = 0;
            foreach (string file in Files)
                if (file != DirPath)
                {
                    FileInfo Info = new FileInfo(file);
                    // The name is the path relative to DirPath without its extension; DirPath must
                    // already be the full path with a trailing separator, as the builders make it.
                    string name = Info.FullName.Substring(DirPath.Length, Info.FullName.Length - DirPath.Length - Info.Extension.Length);
                    if (name.Length < 240) keyCount++;
                }
            return keyCount;
        }

        private static string createFilepathFromDir(string DirPath)
        {
            // Example: "pack/" becomes "pack", giving "pack.bfp"; without the strip the result
            // would be "pack/.bfp" inside the folder.
            if (DirPath.EndsWith(Path.DirectorySeparatorChar.ToString())) DirPath = DirPath.Substring(0, DirPath.Length - Path.DirectorySeparatorChar.ToString().Length);
            return DirPath + ".bfp";
        }

        /// <summary>
        /// Creates a new FilePack
        /// </summary>
        /// <param name="DirPath">Content-Directory</param>
        /// <param name="Destination">Resultingfile (.bfp-Archive)</param>
        /// <param name="Version">Archiveversions</param>
        /// <param name="Settings">Password, compression, encryption, export lock and extension settings</param>
        /// <param name="bCons">Write progress to the console</param>
        private static void createFromDirectory1(string DirPath, string Destination, FilePackElements.eVersion Version, FilePackElements.CreateSetting Settings, bool bCons)
        {
            // Refuses to replace an existing archive; FileMode.CreateNew below would fail in that
            // case too.
            if (File.Exists(Destination))
            {
                throw new Exception.Exception_ArchiveExists(Destination);
            }

            DirectoryInfo BasePath = new DirectoryInfo(DirPath);
            FileStream fS = new FileStream(Destination, FileMode.CreateNew);
            BinaryWriter W = new BinaryWriter(fS);
            // The flags are gathered from CreateSetting into the single settings byte stored in
            // the header.
            FilePackElements.eSet settings = 0;
            System.Text.Encoding enc = System.Text.Encoding.UTF8;

            if (Settings.DataGZip) settings = settings | FilePackElements.eSet.Data_GZip;
            if (Settings.Crypt) settings = settings | FilePackElements.eSet.Crypt;
            if (Settings.LockExport) settings = settings | FilePackElements.eSet.ExportLocked;
            if (Settings.TextGZip) settings = settings | FilePackElements.eSet.Text_GZip;
            // The check bytes need a password, so without one the pack is not marked as protected.
            if (Settings.UsePassword & !String.IsNullOrEmpty(Settings.Password)) settings = settings | FilePackElements.eSet.UsePassword;
            if (Settings.Extantions) settings = settings | FilePackElements.eSet.Extantions;

            FilePack.Cons("Create archive '" + BasePath.Name + "' using password: " + (!String.IsNullOrEmpty(Settings.Password) & Settings.UsePassword ? "Yes" : "No"), bCons);

            // Write Header
            W.Write(FilePack.Signature);
            // The version byte is always Version_1_0 here, whatever Version argument was passed.
            W.Write(Convert.ToByte(FilePackElements.eVersion.Version_1_0));
            W.Write(Convert.ToByte(settings));
            // New archives start with zero comments.
            W.Write(Convert.ToByte(0)); // Kommentaranzahl
            // The current UTC time as the 5 date bytes.
            W.Write(dateToBytes());
            // The check bytes come right after the date, which is where checkPW1 reads them.
            if (Settings.UsePassword & !String.IsNullOrEmpty(Settings.Password)) writePW1(ref W, Settings.Password);
            string[] Files = new string[0];
            // Normalised to a full path ending in a separator, so the relative names cut from each
            // file's FullName start at the right character.
            DirPath = Path.GetFullPath(DirPath);
            if (!DirPath.EndsWith(Path.DirectorySeparatorChar.ToString())) DirPath += Path.DirectorySeparatorChar.ToString();
            // Recursive listing, capped at FileLimit files.
            getFileList(DirPath, ref Files);
            // Extension table built as files are met; an entry's index into it is stored as a
            // byte.
            string[] extArr = new string[0];
            sFileInfo[] fileinfos = new sFileInfo[0];
            // Counts the entries actually kept and indexes fileinfos.
            int iinfo = 0;
            // The entry count has to be written before the records, which is why countKeys
            // precomputes it.
            W.Write(countKeys(DirPath, Files));
            // Write Data
            foreach (string file in Files)
            {
                if (file != DirPath)
                {
                    FileInfo currentFileInfo = new FileInfo(file);
                    byte ext = 0;
                    // Extensions are compared lowercase and without the dot; the first time one
                    // appears it is appended and gets the next index. Example: a.txt, b.png and
                    // c.TXT give indices 0, 1 and 0, with the table [txt, png].
                    if (Array.IndexOf(extArr, currentFileInfo.Extension.ToLower().TrimStart('.')) > -1)
                    {
                        for (byte i = 0; i < extArr.Length; i++)
                        {
                            if (extArr[i] == currentFileInfo.Extension.ToLower().TrimStart('.'))
                            {
                                ext = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Extensions of files later skipped for long names also enter the table.
                        ext = (byte)extArr.Length;
                        Array.Resize(ref extArr, ext + 1);
                        extArr[ext] = currentFileInfo.Extension.ToLower().TrimStart('.');
                    }

                    // Example: with DirPath /pack/ and the file /pack/docs/readme.txt, the name is
                    // docs/readme: 21 characters minus 6 for the folder minus 4 for .txt leaves
                    // 11.
                    string name = currentFileInfo.FullName.Substring(DirPath.Length, currentFileInfo.FullName.Length - DirPath.Length - currentFileInfo.Extension.Length);
                    // The type follows the lowercase extension and decides, through isGZip,
                    // whether the bytes are compressed.
                    FilePackElements.DataType type = getDataType(extArr[ext]);
                    // Names of 240 characters or more are skipped, the same rule countKeys uses.
                    if (name.Length < 240)
                    {
                        Array.Resize(ref fileinfos, iinfo + 1);
                        fileinfos[iinfo] = new sFileInfo()
                        {
                            AbsolutePath = currentFileInfo.FullName,
                            Extension = extArr[ext],
                            ExtensionIndex = ext,
                            FileName = currentFileInfo.Name,
                            FileSize = currentFileInfo.Length,
                            Name = name,
                            Temp = Path.GetTempFileName(),
                            Type = type
                        };
                        FilePack.Cons("Packe '" + currentFileInfo.Name + "'", bCons);
                        // The whole file is read into memory.
                        byte[] fBuffer = File.ReadAllBytes(currentFileInfo.FullName);
                        // Compression comes before scrambling; unpack undoes them in reverse
                        // order.
                        if (isGZip(settings, type))
                        {
                            MemoryStream z = new MemoryStream();
                            GZipStream Compressor = new GZipStream(z, CompressionMode.Compress);
                            Compressor.Write(fBuffer, 0, fBuffer.Length);
                            // Closing the GZipStream flushes the last compressed block into z
                            // before ToArray reads it.
                            Compressor.Close();
                            fBuffer = z.ToArray();
                            z.Close();
                            Compressor.Dispose();
                            z.Dispose();
                        }
                        if (Settings.Crypt)
                        {
                            // With UsePassword set but an empty password, Encode falls back to its
                            // no-password branch, which matches opening with an empty password.
                            if (Settings.UsePassword)
                            {
                                fBuffer = Encode(fBuffer, Settings.Password);
                            }
                            else
                            {
                                fBuffer = Encode(fBuffer);
                            }
                        }
                        // The record stores the processed size, from which the reader builds its
                        // offsets.
                        fileinfos[iinfo].FileSize = fBuffer.Length;
                        // The bytes are parked in a temp file because all records must be written
                        // before any data.
                        File.WriteAllBytes(fileinfos[iinfo].Temp, fBuffer);


                        // The size as 8 bytes from BitConverter, in machine byte order.
                        byte[] sizeBytes = BitConverter.GetBytes(Convert.ToInt64(fileinfos[iinfo].FileSize));
                        byte[] nameBytes = enc.GetBytes(fileinfos[iinfo].Name);

                        // Record layout: name length byte, 8-byte size, type byte, extension index
                        // byte (0 without the flag), then the UTF-8 name.
                        fS.WriteByte((byte)nameBytes.Length);
                        W.Write(sizeBytes);
                        fS.WriteByte(Convert.ToByte(fileinfos[iinfo].Type));
                        if (Settings.Extantions)
                        {
                            fS.WriteByte(Convert.ToByte(fileinfos[iinfo].ExtensionIndex));
                        }
                        else
                        {
                            fS.WriteByte(0);
                        }
                        W.Write(nameBytes);
                        iinfo++;
                    }
                }
            }
            // Write Extensions
            if (Settings.Extantions)
            {
                // Extension table: a count byte, then for each extension a byte holding its length
                // plus 70, followed by its UTF-8 bytes.
                W.Write(Convert.ToByte(extArr.Length));
                foreach (string extension in extArr)
                {
                    W.Write(Convert.ToByte(extension.Length + 70));
                    W.Write(enc.GetBytes(extension));
                }
            }
            // Write File
            FilePack.Cons("Schreibe Daten", bCons);
            if (fileinfos.Length > 0)
            {
                foreach (sFileInfo info in fileinfos)
                {
                    // Data goes out in the same order as the records, which lets the reader
                    // compute offsets by summing sizes; each temp file is deleted after it is
                    // copied.
                    W.Write(File.ReadAllBytes(info.Temp));
                    File.Delete(info.Temp);
                }
            }
            // Closing the writer also closes fS; the explicit calls after it have no further
            // effect.
            W.Close();
            fS.Close();
            fS.Dispose();
        }

        /// <summary>
        /// Packs a folder into a new archive using this archive's version, settings, password and
        /// comments.
        /// </summary>
        public void Save(string DirPath, string Destination)
        {
            this.Save(DirPath, Destination, false);
        }

        public void Save(string DirPath, string Destination, bool bCons)
        {
            if (File.Exists(Destination))
            {
                throw new Exception.Exception_ArchiveExists(Destination);
            }

            DirectoryInfo BasePath = new DirectoryInfo(DirPath);
            FileStream fS = new FileStream(Destination, FileMode.CreateNew);
            BinaryWriter W = new BinaryWriter(fS);
            System.Text.Encoding enc = System.Text.Encoding.UTF8;

            // The password is applied only when the header flag is set and a password was given at
            // open time.
            bool passW = ((this._settings | FilePackElements.eSet.UsePassword) == this._settings) && _Password != "";
            // Crypt without a usable password still scrambles, using the no-password form.
            bool dataCrypt = ((this._settings | FilePackElements.eSet.Crypt) == this._settings) ;
            bool extantions = ((this._settings | FilePackElements.eSet.Extantions) == this._settings);
            
            FilePack.Cons("Create archive '" + BasePath.Name + "' using password: " + (passW ? "Yes" : "No"), bCons);
            FilePack.Cons("Using Filepack Version: " + SignatureVersion.ToString(), bCons);

            // Write Header
            W.Write(FilePack.Signature);
            // Unlike createFromDirectory1, this copies the version, flags and comment count from
            // the open archive.
            W.Write(Convert.ToByte(SignatureVersion));
            W.Write(Convert.ToByte(_settings));
            W.Write(Convert.ToByte(_commentCount)); // Kommentaranzahl
            W.Write(dateToBytes());
            // Check bytes are written only when passW holds, which matches what checkPW1 will
            // expect from the UsePassword flag when the password is non-empty.
            if (passW) writePW1(ref W, _Password);
            string[] Files = new string[0];
            DirPath = Path.GetFullPath(DirPath);
            if (!DirPath.EndsWith(Path.DirectorySeparatorChar.ToString())) DirPath += Path.DirectorySeparatorChar.ToString();
            getFileList(DirPath, ref Files);
            string[] extArr = new string[0];
            sFileInfo[] fileinfos = new sFileInfo[0];
            int iinfo = 0;
            W.Write(countKeys(DirPath, Files));
            // Write Data
            foreach (string file in Files)
            {
                if (file != DirPath)
                {
                    FileInfo currentFileInfo = new FileInfo(file);
                    byte ext = 0;
                    if (Array.IndexOf(extArr, currentFileInfo.Extension.ToLower().TrimStart('.')) > -1)
                    {
                        for (byte i = 0; i < extArr.Length; i++)
                        {
                            if (extArr[i] == currentFileInfo.Extension.ToLower().TrimStart('.'))
                            {
                                ext = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        ext = (byte)extArr.Length;
                        Array.Resize(ref extArr, ext + 1);
                        extArr[ext] = currentFileInfo.Extension.ToLower().TrimStart('.');
                    }

                    string name = currentFileInfo.FullName.Substring(DirPath.Length, currentFileInfo.FullName.Length - DirPath.Length - currentFileInfo.Extension.Length);
                    FilePackElements.DataType type = getDataType(extArr[ext]);
                    if (name.Length < 240)
                    {
                        Array.Resize(ref fileinfos, iinfo + 1);
                        fileinfos[iinfo] = new sFileInfo()
                        {
                            AbsolutePath = currentFileInfo.FullName,
                            Extension = extArr[ext],
                            ExtensionIndex = ext,
                            FileName = currentFileInfo.Name,
                            FileSize = currentFileInfo.Length,
                            Name = name,
                            Temp = Path.GetTempFileName(),
                            Type = type
                        };
                        FilePack.Cons("Packe '" + currentFileInfo.Name + "'", bCons);
                        byte[] fBuffer = File.ReadAllBytes(currentFileInfo.FullName);
                        // Compression depends on this archive's flags, the same rule unpack
                        // applies.
                        if (isGZip(_settings, type))
                        {
                            MemoryStream z = new MemoryStream();
                            GZipStream Compressor = new GZipStream(z, CompressionMode.Compress);
                            Compressor.Write(fBuffer, 0, fBuffer.Length);
                            Compressor.Close();
                            fBuffer = z.ToArray();
                            z.Close();
                            Compressor.Dispose();
                            z.Dispose();
                        }
                        if (dataCrypt)
                        {
                            if (passW)
                            {
                                fBuffer = Encode(fBuffer, _Password);
                            }
                            else
                            {
                                fBuffer = Encode(fBuffer);
                            }
                        }
                        // As in createFromDirectory1, the record carries the processed length.
                        fileinfos[iinfo].FileSize = fBuffer.Length;
                        File.WriteAllBytes(fileinfos[iinfo].Temp, fBuffer);

                        byte[] sizeBytes = BitConverter.GetBytes(Convert.ToInt64(fileinfos[iinfo].FileSize));
                        byte[] nameBytes = enc.GetBytes(fileinfos[iinfo].Name);

                        fS.WriteByte((byte)nameBytes.Length);
                        W.Write(sizeBytes);
                        fS.WriteByte(Convert.ToByte(fileinfos[iinfo].Type));
                        if (extantions)
                        {
                            fS.WriteByte(Convert.ToByte(fileinfos[iinfo].ExtensionIndex));
                        }
                        else
                        {
                            fS.WriteByte(0);
                        }
                        W.Write(nameBytes);
                        iinfo++;
                    }
                }
            }
            // Write Extensions
            if (extantions)
            {
                W.Write(Convert.ToByte(extArr.Length));
                foreach (string extension in extArr)
                {
                    W.Write(Convert.ToByte(extension.Length + 70));
                    W.Write(enc.GetBytes(extension));
                }
            }
            // Write File
            FilePack.Cons("Schreibe Daten", bCons);
            if (fileinfos.Length > 0)
            {
                foreach(sFileInfo info in fileinfos)
                {
                    W.Write(File.ReadAllBytes(info.Temp));
                    File.Delete(info.Temp);
                }
            }
            // Comments follow the entries' data.
            for (int i = 0; i < _commentCount; i++)
                _comments[i].Write(W);
            // The comments sit after all entry data, where createVersion1 looks for them.
            W.Close();
            fS.Close();
            fS.Dispose();
        }

        /// <summary>
        /// Maps a lowercase extension without a dot to an entry type; anything not listed becomes
        /// dtBinaryData, which Data_GZip compresses.
        /// </summary>
        private static FilePackElements.DataType getDataType(string FileExt)
        {
            switch (FileExt)
            {
                case "jpg": return FilePackElements.DataType.dtImage;
                case "jpeg": return FilePackElements.DataType.dtImage;
                case "gif": return FilePackElements.DataType.dtImage;
                case "png": return FilePackElements.DataType.dtImage;
                case "bmp": return FilePackElements.DataType.dtImage;
                case "dds": return FilePackElements.DataType.dtUnsuportImage;
                case "tif": return FilePackElements.DataType.dtUnsuportImage;
                case "cr2": return FilePackElements.DataType.dtUnsuportImage;
                case "tiff": return FilePackElements.DataType.dtUnsuportImage;
                case "dwf": return FilePackElements.DataType.dtUnsuportImage;
                case "dwg": return FilePackElements.DataType.dtUnsuportImage;
                case "dxf": return FilePackElements.DataType.dtUnsuportImage;
                case "3ds": return FilePackElements.DataType.dtUnsuportImage;
                case "mov": return FilePackElements.DataType.dtVideo;
                case "mpg": return FilePackElements.DataType.dtVideo;
                case "mp4": return FilePackElements.DataType.dtVideo;
                case "wmv": return FilePackElements.DataType.dtVideo;
                case "avi": return FilePackElements.DataType.dtVideo;
                case "mpeg": return FilePackElements.DataType.dtVideo;
                case "txt": return FilePackElements.DataType.dtString;
                case "log": return FilePackElements.DataType.dtString;
                case "wav": return FilePackElements.DataType.dtAudio;
                case "mp3": return FilePackElements.DataType.dtAudio;
                case "ogg": return FilePackElements.DataType.dtAudio;
                case "wma": return FilePackElements.DataType.dtAudio;
                case "js": return FilePackElements.DataType.dtSourceCode;
                case "vbs": return FilePackElements.DataType.dtSourceCode;
                case "html": return FilePackElements.DataType.dtSourceCode;
                case "css": return FilePackElements.DataType.dtSourceCode;
                case "c": return FilePackElements.DataType.dtSourceCode;
                case "cpp": return FilePackElements.DataType.dtSourceCode;
                case "h": return FilePackElements.DataType.dtSourceCode;
                case "vb": return FilePackElements.DataType.dtSourceCode;
                case "cs": return FilePackElements.DataType.dtSourceCode;
                case "vbproj": return FilePackElements.DataType.dtSourceCode;
                case "csproj": return FilePackElements.DataType.dtSourceCode;
                case "settings": return FilePackElements.DataType.dtSourceCode;
                case "xml": return FilePackElements.DataType.dtSourceCode;
                case "xls": return FilePackElements.DataType.dtSourceCode;
                case "resx": return FilePackElements.DataType.dtSourceCode;
                case "vcxproj": return FilePackElements.DataType.dtSourceCode;
                case "php": return FilePackElements.DataType.dtSourceCode;
                case "php3": return FilePackElements.DataType.dtSourceCode;
                case "php4": return FilePackElements.DataType.dtSourceCode;
                case "php5": return FilePackElements.DataType.dtSourceCode;
                case "php6": return FilePackElements.DataType.dtSourceCode;
                case "sln": return FilePackElements.DataType.dtSourceCode;
                case "ini": return FilePackElements.DataType.dtConfiguration;
                case "inf": return FilePackElements.DataType.dtConfiguration;
                case "dll": return FilePackElements.DataType.dtExecuteable;
                case "exe": return FilePackElements.DataType.dtExecuteable;
                case "com": return FilePackElements.DataType.dtExecuteable;
                case "bas": return FilePackElements.DataType.dtExecuteable;
                case "lib": return FilePackElements.DataType.dtExecuteable;
                default: return FilePackElements.DataType.dtBinaryData;
            }
        }

        /// <summary>
        /// Get the filelist from the base directory including all subfolders and return them as an array
        /// </summary>
        /// <param name="sPath">The content directory</param>
        private static void getFileList(string sPath, ref string[] sFiles)
        {
            // Walks the folder depth-first, appending file paths in the order GetFileSystemInfos
            // returns them; a subfolder's files are added in place of the folder entry. Once
            // FileLimit paths are collected, no more files are added and no more subfolders are
            // entered.
            System.IO.FileSystemInfo[] fsyslist = new System.IO.DirectoryInfo(sPath).GetFileSystemInfos();
            foreach (System.IO.FileSystemInfo f in fsyslist)
                if (sFiles.Length < FileLimit)
                    if (f is System.IO.DirectoryInfo)
                        getFileList(f.FullName + System.IO.Path.DirectorySeparatorChar, ref sFiles);
                    else
                    {
                        // The array grows by one element per file.
                        int len = sFiles.Length;
                        System.Array.Resize(ref sFiles, len + 1);
                        sFiles[len] = f.FullName;
                    }
        }

        /// <summary>
        /// The current UTC time as 5 bytes.
        /// </summary>
        private static Byte[] dateToBytes()
        {
            return bitsToBytes(dateToBits());
        }

        private static Byte[] dateToBytes(ref DateTime xDate)
        {
            return bitsToBytes(dateToBits(xDate));
        }

        private static bool[] dateToBits()
        {
            return dateToBits(DateTime.UtcNow);
        }

        /// <summary>
        /// Packs a date into 40 bits, each field most significant bit first: year minus BaseYear in
        /// bits 0-8, month in 9-13, day in 14-19, hour in 20-25, minute in 26-32 and second in
        /// 33-39. Example: month 3 sets bits 12 and 13, and day 5 sets bits 17 and 19.
        /// </summary>
        private static bool[] dateToBits(DateTime xDate)
        {
            int year = xDate.Year - BaseYear;
            bool[] bits = new bool[40];
            if (xDate.Kind != DateTimeKind.Utc) xDate = xDate.ToUniversalTime();
            for (int i = 0; i <= 8; i++)
            {
                // A bit is set when OR-ing in its power of two leaves the value unchanged, i.e.
                // the bit is already 1.
                int bx = (year | ((int)Math.Pow(2, i)));
                bits[8 - i] = ((bx == year));
            }
            for (int i = 0; i <= 4; i++)
            {
                int bx = (xDate.Month | ((int)Math.Pow(2, i)));
                bits[13 - i] = ((bx == xDate.Month));
            }
            for (int i = 0; i <= 5; i++)
            {
                int bx = (xDate.Day | ((int)Math.Pow(2, i)));
                bits[19 - i] = ((bx == xDate.Day));
            }
            for (int i = 0; i <= 5; i++)
            {
                int bx = (xDate.Hour | ((int)Math.Pow(2, i)));
                bits[25 - i] = ((bx == xDate.Hour));
            }
            for (int i = 0; i <= 6; i++)
            {
                int bx = (xDate.Minute | ((int)Math.Pow(2, i)));
                bits[32 - i] = ((bx == xDate.Minute));
            }
            for (int i = 0; i <= 6; i++)
            {
                int bx = (xDate.Second | ((int)Math.Pow(2, i)));
                bits[39 - i] = ((bx == xDate.Second));
            }
            return bits;
        }

        private static Byte[] bitsToBytes(bool[] b)
        {
            // 40 bits give 5 bytes. Within byte i, bit j (value 2^j) comes from b[i*8 + j], so the
            // first bool of each group of eight becomes the lowest bit.
            byte[] bytes = new byte[(int)Math.Ceiling((decimal)(b.Length / 8))];
            for (int i = 0; i < Math.Ceiling((decimal)(b.Length / 8)); i++)
            {
                for (int j = 0; j <= 7; j++)
                {
                    if (b.Length > (i * 8) + j)
                        if (b[(i * 8) + j]) bytes[i] = (byte)(bytes[i] | ((byte)Math.Pow(2, j)));
                }
            }
            return bytes;
        }

        private static bool[] bytesToBits(byte[] b)
        {
            // Inverse of bitsToBytes: bit j of byte i lands at index i*8 + j.
            bool[] bits = new bool[b.Length * 8];
            for (int i = 0; i < b.Length; i++)
            {
                for (int j = 0; j <= 7; j++)
                {
                    byte bx = (byte)(b[i] | ((byte)Math.Pow(2, j)));
                    bits[(i * 8) + j] = (bx == b[i]);
                }
            }
            return bits;
        }

        private static DateTime bitsToDate(byte[] b)
        {
            return bitsToDate(bytesToBits(b));
        }

        /// <summary>
        /// Reads the fields back from the same bit positions dateToBits used.
        /// </summary>
        private static DateTime bitsToDate(bool[] b)
        {
            int day = 0;
            int month = 0;
            int year = 0;
            int hour = 0;
            int minute = 0;
            int second = 0;
            for (int i = 0; i <= 8; i++)
            {
                if (b[8 - i]) year = year | ((int)Math.Pow(2, i));
            }
            for (int i = 0; i <= 4; i++)
            {
                if (b[13 - i]) month = month | ((int)Math.Pow(2, i));
            }
            for (int i = 0; i <= 5; i++)
            {
                if (b[19 - i]) day = day | ((int)Math.Pow(2, i));
            }
            for (int i = 0; i <= 5; i++)
            {
                if (b[25 - i]) hour = hour | ((int)Math.Pow(2, i));
            }
            for (int i = 0; i <= 6; i++)
            {
                if (b[32 - i]) minute = minute | ((int)Math.Pow(2, i));
            }
            for (int i = 0; i <= 6; i++)
            {
                if (b[39 - i]) second = second | ((int)Math.Pow(2, i));
            }
            // The DateTime constructor throws ArgumentOutOfRangeException for month 0, day 0 or
            // other invalid combinations, so corrupted header bytes make the open fail.
            return new DateTime(BaseYear + year, month, day, hour, minute, second, DateTimeKind.Utc);
        }

        /// <summary>
        /// Check if the file to load exists any returns if it is a valid Filepack archive
        /// </summary>
        public static bool IsValide(string Filepath)
        {
            // Lightweight probe: checks the size, the signature and that the version byte is one
            // this code parses, without reading further or checking any password.
            if (File.Exists(Filepath))
            {
                FileStream S = new FileStream(Filepath, FileMode.Open, FileAccess.Read);

                //Remarks: ... Minimum, wenn wirklich nichts vorhanden ist ...
                if (S.Length < 17)
                {
                    S.Close();
                    S.Dispose();
                    return false;
                }

                BinaryReader reader = new BinaryReader(S);
                byte[] b = reader.ReadBytes(10);
                if (checkSignature(b))
                {
                    FilePackElements.eVersion Vers = (FilePackElements.eVersion)reader.ReadByte();
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    // Only Version_1_0 counts as valid.
                    switch (Vers)
                    {
                        case FilePackElements.eVersion.Version_1_0:
                            return true;
                        default:
                            return false;
                    }
                }
                else
                {
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the file to load exists any returns its version
        /// </summary>
        public static FilePackElements.eVersion GetFileVersion(string Filepath)
        {
            // Returns Unsuported for a missing file, a short file or one without the signature;
            // otherwise it returns the raw version byte, even a value with no enum member.
            if (File.Exists(Filepath))
            {
                FileStream S = new FileStream(Filepath, FileMode.Open, FileAccess.Read);

                //Remarks: ... Minimum, wenn wirklich nichts vorhanden ist ...
                if (S.Length < 17)
                {
                    S.Close();
                    S.Dispose();
                    return FilePackElements.eVersion.Unsuported;
                }

                BinaryReader reader = new BinaryReader(S);
                byte[] b = reader.ReadBytes(10);
                if (checkSignature(b))
                {
                    FilePackElements.eVersion Vers = (FilePackElements.eVersion)reader.ReadByte();
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    return Vers;
                }
                else
                {
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    return FilePackElements.eVersion.Unsuported;
                }
            }
            else
            {
                return FilePackElements.eVersion.Unsuported;
            }
        }

        /// <summary>
        /// Check if the file to load exists any returns if contains a password
        /// </summary>
        public static bool IsPasswordProtectedFile(string Filepath)
        {
            // Reads just the settings byte to see whether the UsePassword flag is set; it does not
            // verify any password.
            if (File.Exists(Filepath))
            {
                FileStream S = new FileStream(Filepath, FileMode.Open, FileAccess.Read);

                //Remarks: ... Minimum, wenn wirklich nichts vorhanden ist ...
                if (S.Length < 17)
                {
                    S.Close();
                    S.Dispose();
                    return false;
                }

                BinaryReader reader = new BinaryReader(S);
                byte[] b = reader.ReadBytes(10);
                if (checkSignature(b))
                {
                    // Skips the version byte; the settings byte follows it at offset 11.
                    reader.ReadByte();
                    FilePackElements.eSet set = (FilePackElements.eSet)reader.ReadByte();
                    // Same flag test as elsewhere: OR-ing in the flag leaves the byte unchanged
                    // only when the flag was already set.
                    byte pwdCheck = (byte)(set | FilePackElements.eSet.UsePassword);
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    return (pwdCheck == (byte)set);
                }
                else
                {
                    reader.Close();
                    S.Close();
                    S.Dispose();
                    return false;
                }
            }
            else
            { 
                return false;
            }
        }
    }
}
