/*
 * Stores fixed-size chunks in one file, after a header made of a four-byte signature, the ushort
 * Version and the Int32 chunk size. Load opens or creates the file, then writes or reads that
 * header and sets the offset where chunk 0 starts. Every chunk access places chunk i at i * chunk
 * size + offset. bInUse is set during loads and writes, and CanWriteChunk reports false while it
 * is set.
 */
using System.IO;


namespace System.Fire.Container
{
    public class Container
    {
        /// <summary>
        /// The only version LoadVersion accepts.
        /// </summary>
        private const ushort Version = 257;
        private FileStream _s;
        private BinaryWriter _bw;
        private String _f;
        private UInt16 _chunkCount;
        private Byte _groupId;
        private Byte _containerId;
        private int _chunkSize = 5000;
        /// <summary>
        /// Start of chunk 0. For a new file it is 10, the header's 4 + 2 + 4 bytes.
        /// </summary>
        private Int64 _offset = 0;
        private bool bInUse = true;

        /// <summary>
        /// The 12000-byte chunk size applies only when the file is new.
        /// </summary>
        public Container(byte GroupId, byte ContainerId,String File)
        {
            this.bInUse = true;
            this._chunkSize = 12000;
            this._groupId = GroupId;
            this._containerId = ContainerId;
            this.Load(File);

            System.Diagnostics.Debug.WriteLine( this.ToString() );
            return;
        }

        /// <summary>
        /// ChunkSize only shapes a new file; the size stored in an existing header wins.
        /// </summary>
        public Container(byte GroupId, byte ContainerId, String File, int ChunkSize)
        {
            this.bInUse = true;
            this._chunkSize = ChunkSize;
            this._groupId = GroupId;
            this._containerId = ContainerId;
            this.Load(File);

            System.Diagnostics.Debug.WriteLine(this.ToString());
            return;
        }

        ~Container()
        {
            this.Close();
        }

        /// <summary>
        /// Once the stream is null, repeat calls do nothing.
        /// </summary>
        public void Close()
        {
            if (_s != null)
            {
                _s.Close();
                _s = null;
            }
        }

        public Byte GroupId { get { return _groupId; } }
        public Byte ContainerId { get { return _containerId; } }
        public int ChunkSize { get { return _chunkSize; } }
        /// <summary>
        /// Counts whole chunks after the header, dropping a partial tail. For example, (36010 - 10)
        /// / 12000 = 3.
        /// </summary>
        public UInt16 ChunkCount { get { return (UInt16)((_s.Length - _offset) / _chunkSize); } }
        public Int64 MaxContainerSize { get { return (Int64)ChunkSize * 65535; } }
        /// <summary>
        /// Setting this reopens the container through Load.
        /// </summary>
        public String File { get { return _f; } set { this.Load(value); } }

        /// <summary>
        /// A different non-empty name closes the current stream and opens or creates that file.
        /// Files over 6 bytes are parsed and return true only when both signature and version
        /// match. Shorter files get a fresh header. Passing the current name returns false, and an
        /// empty name also closes the current stream and returns false.
        /// </summary>
        public bool Load(String File)
        {
            this.bInUse = true;
            bool hasLoad = false;
            if (File != this._f)
            {
                if (this._s != null)
                {
                    this._s.Close();
                    this._s = null;
                }
                if (File != "")
                {
                    this._f = File;
                    this._s = new FileStream(File, FileMode.OpenOrCreate);
                    this._bw = new BinaryWriter(this._s);
                    if (this._s.Length > 6)
                    {
                        BinaryReader br = new BinaryReader(this._s);
                        byte[] signature_byte = br.ReadBytes(4);
                        // On a mismatch, the chunk size and offset keep their previous values.
                        if (signature_byte[0] == 0x46 && signature_byte[1] == 0x49 && signature_byte[2] == 0x52 && signature_byte[3] == 0x45)
                        {
                            UInt16 version = br.ReadUInt16();
                            hasLoad = this.LoadVersion(br, version);
                        }
                        this.bInUse = false;
                        return hasLoad;
                    }
                    else
                    {
                        this._bw.Write(new byte[] { 70, 73, 82, 69 });
                        this._bw.Write(Version);
                        this._bw.Write(this._chunkSize);
                        this._offset = this._s.Position;
                        hasLoad = true;
                        this.bInUse = false;
                        return hasLoad;
                    }
                }
            }
            this.bInUse = false;
            return false;

        }

        private bool LoadVersion(BinaryReader br, ushort version)
        {
            switch (version)
            {
                case Version:
                    return this.LoadVersion_0101(br);
            }
            return false;
        }

        private bool LoadVersion_0101(BinaryReader br)
        {
            // The stored size replaces the constructor's, since the chunk positions in this file
            // depend on it.
            _chunkSize = br.ReadInt32();
            this._offset = this._s.Position;
            // New chunks go after the stored ones.
            this._chunkCount = this.ChunkCount;

            return true;
        }

        /// <summary>
        /// For example, pos 3 with size 12000 and offset 10 reads from byte 36010. Bytes the read
        /// leaves unfilled stay zero.
        /// </summary>
        public byte[] GetChunk( UInt16 pos )
        {
            byte[] Chunk = new byte[_chunkSize];
            this._s.Position = ((Int64)pos * _chunkSize) + _offset;
            this._s.Read( Chunk, 0, Chunk.Length);

            return Chunk;
        }
        
        public Byte[] GetChunk( UInt16 pos, ContainerKey Key )
        {
            Byte[] Chunk = new Byte[_chunkSize];
            this._s.Position = ((Int64)pos * _chunkSize) + _offset;
            this._s.Read( Chunk, 0, Chunk.Length );
            if (Key != null)
            {
                // Key bytes restart at index 0 for each chunk, and applying XOR with the same key
                // again restores the data.
                Chunk = (Key ^ Chunk);
            }
            
            return Chunk;
        }

        /// <summary>
        /// Takes the next index from the in-memory counter. Resizing pads short input with zeros
        /// and cuts long input down to one chunk.
        /// </summary>
        public UInt16 AddChunk( byte[] bytes )
        {
            this.bInUse = true;
            int pos = _chunkCount++;
            Array.Resize(ref bytes, _chunkSize);
            this._s.Position = ((Int64)pos * _chunkSize) + _offset; ;
            this._s.Write(bytes, 0, this._chunkSize);
            this.bInUse = false;
            return (UInt16)pos;
        }
        /// <summary>
        /// Leaves the chunk counter unchanged.
        /// </summary>
        public UInt16 WriteChunk( UInt16 ChunkIndex, byte[] bytes )
        {
            this.bInUse = true;
            Array.Resize(ref bytes, _chunkSize);
            this._s.Position = ((Int64)ChunkIndex * _chunkSize) + _offset;
            this._s.Write(bytes, 0, this._chunkSize);
            this.bInUse = false;
            return (UInt16)ChunkIndex;
        }

        public UInt16 WriteChunk(byte[] bytes) 
        {
            this.bInUse = true;
            return this.AddChunk(bytes);
        }

        /// <summary>
        /// 65535 is the limit of the UInt16 chunk index.
        /// </summary>
        public bool CanWriteChunk { get { if (this.bInUse) return false; else return this._chunkCount < 65535;  } }
        public bool IsFull { get { return _chunkCount >= 65535; } }
        /// <summary>
        /// Integer division gives thresholds of 32767 and 16383.
        /// </summary>
        public bool IsHalfFull { get { return _chunkCount >= 65535/2; } }
        public bool IsQuadFull { get { return _chunkCount >= 65535/4; } }
        public Int64 ContainerSize { get { return this._s.Length; } }
        /// <summary>
        /// chunkSize is written as a bare number; the other values are quoted strings.
        /// </summary>
        public override string  ToString()
        {
	        string _str="{";
	        _str = _str + "\"chunkSize\":" +this._chunkSize.ToString() + ",";
            _str = _str + "\"file\":\"" + this._f + "\",";
            _str = _str + "\"offset\":\"" + this._offset.ToString() + "\",";
            _str = _str + "\"chunkCount\":\"" + this._chunkCount.ToString() + "\",";
            _str = _str + "\"inUse\":\"" + (this.bInUse ? "true":"false") + "\",";
            _str = _str + "\"groupId\":\"" + this._groupId.ToString() + "\",";
            _str = _str + "\"containerId\":\"" + this._containerId.ToString() + "\",";
	        _str+="}";

	        return _str;
        }

    }

}
