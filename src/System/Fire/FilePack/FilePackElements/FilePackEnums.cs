using System.Drawing;

namespace System.Fire.FilePack.FilePackElements {
    /// <summary>
    /// The Version must change if the file layout of the FilePack Files is Changed
    /// </summary>
    public enum eVersion : byte {
        /// <summary>
        /// Stored as a single byte in the file; a new layout needs a new value here.
        /// </summary>
        Unsuported = 0x00,
        Version_1_0 = 0x0A
    }

    /// <summary>
    /// Define Sets for a FilePack File
    /// </summary>
    [Flags]
    public enum eSet : byte {
        /// <summary>
        /// Sets the use of a Password protected File. The password is defined by Provider class element of the FilePack
        /// </summary>
        UsePassword = 0x01,
        /// <summary>
        /// Sets the use of Cryptography for a FilePack element. The Hash key is defined by Provider class element of the FilePack
        /// </summary>
        Crypt = 0x02,
        /// <summary>
        /// This pces will be compresssed be a GZip stream and on load needs to be decompressed
        /// </summary>
        Data_GZip = 0x04,
        /// <summary>
        /// This pces will be compresssed be a GZip stream and on load needs to be decompressed
        /// </summary>
        Text_GZip = 0x08,
        /// <summary>
        /// Locks a FilePack element to export it back to a file
        /// </summary>
        ExportLocked = 0x20,
        /// <summary>
        /// Sets the extention for save
        /// </summary>
        Extantions = 0x40
    };

    /// <summary>
    /// Codes are sparse: 0x1E, 0x1F, 0x25 to 0x27 and 0x29 to 0x31 are unused, so values should be
    /// compared by name, not range.
    /// </summary>
    public enum DataType : int {
        dtString = 0x14,
        dtImage = 0x15,
        dtInteger = 0x16,
        dtUInteger = 0x17,
        dtByte = 0x18,
        dtShort = 0x19,
        dtUShort = 0x1A,
        dtLong = 0x1B,
        dtULong = 0x1C,
        dtDecimal = 0x1D,
        dtByteArray = 0x20,
        dtBinaryData = 0x21,
        dtUnsuportImage = 0x22,
        dtVideo = 0x23,
        dtAudio = 0x24,
        dtColor = 0x28,
        dtSourceCode = 0x32,
        dtConfiguration = 0x33,
        dtExecuteable = 0x34
    }

    /// <summary>
    /// Define a file based sub element
    /// </summary>
    public enum FPCommentType : byte {

        /// <summary>
        /// Do not set unter 20 
        /// </summary>
        Not_Set = 0x00,

        /// <summary>
        /// Values below 20 describe the pack as a whole.
        /// </summary>
        TextComment = 0x01,
        Homepage = 0x02,
        Icon = 0x03,
        Email = 0x04,
        Company = 0x05,
        Version = 0x06,
        ShortTextComment = 0x07,
        Address = 0x08,
        Image = 0x09,
        Tag = 0x0A,

        /// <summary>
        /// Values from 20 upward describe a single file in the pack.
        /// </summary>
        FileComment = 20,
        FileTag = 21,
        FileByteArray = 22,
        ShortFileComment = 23,
        FileIcon = 24,
        FileImage = 25,
        FileDataLink = 26
    }
}
