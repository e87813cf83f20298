/*
 * A plain metadata record for one stored file. Apart from the media type, which getInfoFromFile
 * derives from the path, the caller sets every value through properties.
 */
namespace System.Fire.Container
{
    public class ContainerFile : System.Object
    {
        private Int64 _size;
        private DateTime _uploadDate;
        private bool bDeleted;
        /// <summary>
        /// Stays Unknown until a media type is set or derived.
        /// </summary>
        private Mime.eMediaType _mediaType = Mime.eMediaType.Unknown;
        private Int64 _fileInfoPos;
        private Int64 _chunkPos;
        private Int32 _chunkLen;
        
        /// <summary>
        /// Sets only the media type, using Mime.getMediaType on the path; size, dates and positions
        /// are not touched.
        /// </summary>
        public void getInfoFromFile(string path)
        {
            this._mediaType = Mime.getMediaType(path);
        }
        public Mime.eMediaType MediaType { get { return this._mediaType; } set { this._mediaType = value; } }
        public Int64 FileInfoPos { get { return this._fileInfoPos; } set { this._fileInfoPos = value; } }
        public Int64 ChunkPos { get { return this._chunkPos; } set { this._chunkPos = value; } }
        public Int32 ChunkLen { get { return this._chunkLen; } set { this._chunkLen = value; } }
        public Int64 Size { get { return _size; } set { _size = value; } }
        public DateTime UploadDate { get { return this._uploadDate; } set { this._uploadDate = value; } }
        public bool Deleted { get { return this.bDeleted; } set { this.bDeleted = value; } }
        /// <summary>
        /// ChunkLen divided by four with the remainder dropped, so 42 gives 10.
        /// </summary>
        public int NumChunks { get { return _chunkLen / 4; } } 

        /// <summary>
        /// Writes the date as its Ticks count and the media type as its byte value, so the output
        /// holds only numbers and booleans.
        /// </summary>
        public override string ToString()
        {
            string _str = "{";
            _str = _str + "\"size\":" + this._size.ToString() + ",";
            _str = _str + "\"uploadDate\":" + this._uploadDate.Ticks.ToString() + ",";
            _str = _str + "\"bDeleted\":" + (this.bDeleted ? "true":"false") + ",";
            _str = _str + "\"mediaType\":" + ((byte)this.MediaType).ToString() + ",";
            _str = _str + "\"fileInfoPos\":" + this._fileInfoPos.ToString() + ",";
            _str = _str + "\"chunkPos\":" + this._chunkPos.ToString() + ",";
            _str = _str + "\"chunkLen\":" + this._chunkLen.ToString();
            _str+="}";

            return _str;
        }
    }


}
