namespace System.Fire.Serialize.Property {
    /// <summary>
    /// Lists all available array size bit modes
    /// </summary>
    public enum  ArraySize : byte {
        /// <summary>
        /// Selects how an array length is stored: no prefix with a terminator, or a length prefix
        /// of 8, 16 or 32 bits.
        /// </summary>
        NullTerminated = 0x00,
        bits_8 = 1,
        bits_16 = 2,
        bits_32 = 3
    }

    /// <summary>
    /// Lists all Available encodings
    /// </summary>
    public enum  StringEncoding : byte {
        /// <summary>
        /// Stored as one byte; the numbers are part of the serialized format and must not be
        /// renumbered.
        /// </summary>
        Asci = 0,
        UTF7 = 1,
        UTF8 = 2,
        Unicode = 3,
        UTF32 = 4
    }

    /// <summary>
    /// Byte order, should be LittleEndian by default
    /// </summary>
    public enum  ByteOrder : byte {
        /// <summary>
        /// little-endian byte order
        /// </summary>
        LittleEndian = 0,

        /// <summary>
        /// big-endian byte order
        /// </summary>
        BigEndian = 1
    }
}
