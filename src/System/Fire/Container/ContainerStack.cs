/*
 * Buffers the bytes of a file transfer first in, first out, and tracks timing to report progress
 * and the time left. add appends bytes, raises both Size and WrittenBytes and records the rate of
 * that call; read removes bytes from the front and lowers only Size. AddStackPosition calls build
 * an ordered list of chunk locations, which getStackPositions turns into four bytes per entry.
 * Setting IsDone stamps the end time, which freezes UploadDuration, makes PercentLoaded report 1
 * and ExpectedTimeRemaining report 0.
 */
namespace System.Fire.Container {

    public class ContainerStack {

        /// <summary>
        /// One chunk location: group and container fit in a byte each and the chunk id in 16 bits,
        /// matching the 4-byte records of getStackPositions.
        /// </summary>
        private struct StackPositions {
            public byte ContainerGroup;
            public byte Container;
            public ushort ChunkId;

            public StackPositions (byte Group, byte Container, ushort ChunkId) {
                this.ContainerGroup = Group;
                this.Container = Container;
                this.ChunkId = ChunkId;
            }
        }

        private int _position;
        /// <summary>
        /// _size counts the bytes still buffered and goes down on read; _writtenBytes counts every
        /// byte ever added and never goes down.
        /// </summary>
        private long _size;
        private long _writtenBytes;
        private string _fileName = "";

        private System.Collections.Generic.List<byte> _stack = new System.Collections.Generic.List<byte>();
        private System.Collections.Generic.List<StackPositions> _stackPosition = new System.Collections.Generic.List<StackPositions>();

        #region Time and Data Tracking
        private long startTime;
        private long endTime;
        private bool _done = false;
        /// <summary>
        /// Stays 0 unless a constructor taking it is used, and 0 turns off the time estimate and
        /// both percentages.
        /// </summary>
        private long expectedSize;
        private long lastRecivedTime;
        private double lastBytesPerTick;
        #endregion

        #region Constructors
        public ContainerStack () {
            this.startTime = DateTime.Now.Ticks;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }

        public ContainerStack (long expectedSize) {
            this.startTime = DateTime.Now.Ticks;
            this.expectedSize = expectedSize;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }

        public ContainerStack (string FileName) {
            this._fileName = FileName;
            this.startTime = DateTime.Now.Ticks;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }

        public ContainerStack (string FileName, long expectedSize) {
            this._fileName = FileName;
            this.expectedSize = expectedSize;
            this.startTime = DateTime.Now.Ticks;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }
        #endregion

        public void AddStackPosition (Container c, ushort chunkId) {
            this._stackPosition.Add(new StackPositions(c.GroupId, c.ContainerId, chunkId));
        }

        public void AddStackPosition (byte GroupId, byte ContainerId, ushort chunkId) {
            this._stackPosition.Add(new StackPositions(GroupId, ContainerId, chunkId));
        }

        public void add (byte[] bytes) {
            this._stack.AddRange(bytes);
            this._size += bytes.Length;
            this._writtenBytes += bytes.Length;
            // Rate of this call only: its bytes over the ticks since the previous add, or since
            // construction for the first call, with a zero gap clamped to 1 tick. Example: 4096
            // bytes after 20000 ticks gives 0.2048 bytes per tick.
            long ticks = DateTime.Now.Ticks - this.lastRecivedTime;
            if (ticks == 0) ticks = 1;
            this.lastBytesPerTick = bytes.Length / (double)ticks;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }

        public void add (byte b) {
            this._stack.Add(b);
            this._size ++;
            this._writtenBytes ++;
            long ticks = DateTime.Now.Ticks - this.lastRecivedTime;
            if (ticks == 0) ticks = 1;
            this.lastBytesPerTick = 1d / ticks;
            this.lastRecivedTime = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Takes bytes from the front of the buffer. Asking for more than is buffered returns only
        /// what is there, and position and Size move by what was returned.
        /// </summary>
        public byte[] read (int length) {
            int read = Math.Min(length, this._stack.Count);
            this._position += read;
            // GetRange followed by RemoveRange shifts every remaining byte to the front, so each
            // read costs time in proportion to what is left in the buffer.
            byte[] r = this._stack.GetRange(0, read).ToArray();
            this._stack.RemoveRange(0, read);
            this._size -= read;
            return r;
        }

        #region Propertys

        public long Size {
            get {
                return this._size;
            }
        }

        public long WrittenBytes {
            get {
                return this._writtenBytes;
            }
        }

        public string FileName {
            get {
                return this._fileName;
            }
            set {
                this._fileName = value;
            }
        }

        /// <summary>
        /// Read or Write process duration in microseconds
        /// </summary>
        public double UploadDuration {
            get {
                // Ticks are 100 ns, so dividing by 10 gives microseconds; the long division
                // truncates first, so 25 ticks give 2.
                if (this.endTime == 0)
                    return (System.DateTime.Now.Ticks - this.startTime) / 10;
                else
                    return (this.endTime - this.startTime) / 10;
            }
        }

        public double ExpectedTimeRemaining {
            get {
                // Seconds left while the transfer runs with a known expected size: the bytes still
                // expected over the rate in bytes per tick, at 10000000 ticks a second; otherwise 0.
                if (this.endTime == 0 && this.expectedSize > 0) {
                    if (this.lastBytesPerTick > 0) {
                        // Averages the overall rate since start with the latest add's rate.
                        // Example: expected 1000000, written 400000 after 20000000 ticks gives
                        // 0.02; with a last rate of 0.04 the average is 0.03, so 600000 / 0.03 =
                        // 20000000 ticks = 2 seconds.
                        return (this.expectedSize - this._writtenBytes) / ((this._writtenBytes / (double)(System.DateTime.Now.Ticks - this.startTime) + this.lastBytesPerTick) / 2d) / 10000000d;
                    } else {
                        // Uses the overall rate alone; with nothing written yet that rate is 0,
                        // and the double division yields positive infinity.
                        return (this.expectedSize - this._writtenBytes) / (this._writtenBytes / (double)(System.DateTime.Now.Ticks - this.startTime)) / 10000000d;
                    }
                } else {
                    return 0;
                }
            }
        }

        #region end Result

        public byte[] getStackPositions () {
            // Entries keep the order of the AddStackPosition calls; the chunk id is stored high
            // byte first, so group 1, container 2, chunk 0x0103 becomes 01 02 01 03.
            byte[] r = new byte[this._stackPosition.Count * 4];
            for (int i = 0, _max = this._stackPosition.Count; i < _max; i++) {
                r[i * 4] = this._stackPosition[i].ContainerGroup;
                r[i * 4 + 1] = this._stackPosition[i].Container;
                r[i * 4 + 2] = (byte)(this._stackPosition[i].ChunkId >> 8);
                r[i * 4 + 3] = (byte)(this._stackPosition[i].ChunkId % 256);
            }
            return r;
        }
        #endregion

        public float PercentLoaded {
            get {
                // After IsDone is set this reports 1 whatever was written; otherwise it is written
                // over expected and goes past 1 when more than expected is added.
                if (this.expectedSize == 0 && this.endTime == 0)
                    return 0;
                else if (this.endTime > 0)
                    return 1;
                else
                    return (float)this._writtenBytes / (float)this.expectedSize;
            }
        }

        public float PercentWritten {
            get {
                // Counts only bytes that have already left the buffer through read: expected 1000,
                // added 600, 200 still buffered gives 0.4. It ignores IsDone.
                if (this.expectedSize == 0)
                    return 0;
                else
                    // We need to subtract the stack size because if we load the file is in the stack before we write it to the stream
                    return ((float)this._writtenBytes - (float)this._size) / (float)this.expectedSize;
            }
        }

        public bool IsDone {
            get {
                return this._done;
            }
            set {
                // The end time is stamped on every assignment, false included, so setting false
                // also freezes UploadDuration and makes PercentLoaded report 1.
                this.endTime = DateTime.Now.Ticks;
                this._done = value;
            }
        }
        #endregion
    }
}
