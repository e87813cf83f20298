namespace System.Fire.Container.Exception {
    /// <summary>
    /// This Exception is thrown when a chunk size is passed to a container that is not compatible
    /// </summary>
    public class Exception_Chunk_Size : ApplicationException {

        private int _c=0;

        /// <summary>
        /// Keeps the rejected size so callers can report it; the message states the rule of at
        /// least 4 and a multiple of 4.
        /// </summary>
        public Exception_Chunk_Size (int ChunkSize)
            : base("The Container Chunk-Size must be 4 or greater and divideable throw 4") {
            _c=ChunkSize;
        }

        public int ChunkSize {
            get {
                return _c;
            }
        }

    }

}
