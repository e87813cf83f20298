/*
 * Stores files and serialized objects as chunks spread over Container files, which sit in numbered
 * group folders under one directory, and keeps index files beside them. Writing goes through a
 * stack. CreateStack reserves a slot, and each Write buffers bytes and moves at most one chunk
 * into a container picked by GetBestContainer. CloseStack flushes the rest, appends the chunk
 * table to chunk.cli and the name record to fileinfos.cli, and adds a ContainerFile whose index it
 * returns. Reading follows that table back to the containers and joins the chunks, cutting the
 * result at the recorded size. Load must run before any read or write, because it opens chunk.cli
 * and fileinfos.cli and builds the file list; Save rewrites container.cli and files.cli and
 * reopens the two open files.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;

using System.Fire.Serialize;
using System.Fire.Serialize.Property;

namespace System.Fire.Container
{
    #region Datentyp

    /// <summary>
    /// One instance owns every open stream and container of its directory. The finalizer closes
    /// them, and the Path setter closes them before loading another directory.
    /// </summary>
    public class ContainerList
    {
        /// <summary>
        /// Written after the four header bytes of container.cli, files.cli, chunk.cli and
        /// fileinfos.cli. The loaders read this value but do not branch on it, so each file is
        /// parsed in the 0x0101 layout.
        /// </summary>
        public const ushort Version = 0x0101;

        /// <summary>
        /// Length of the _stack array and the factor for the default key size: 512 * 64 = 32768 for
        /// each of the ten keys Load adds to an empty key list. CreateStack hands out, and Write
        /// accepts, only ids 0 to 255.
        /// </summary>
        public const int StackSize = 512;

        /// <summary>
        /// container.cli stores the group count in one byte, so at most 255 groups exist.
        /// </summary>
        private const int MaxGroups = 255;
        /// <summary>
        /// Set by CalculateMaxContainerSize to the largest entry of _containerSizes, 8 * 1024 *
        /// 1024 = 8388608 bytes. It is the chunk size of the containers made for an empty store and
        /// for stacks that reach it, the block size ImportFile reads, and the size at which
        /// PossibleContainerListSize counts unused slots.
        /// </summary>
        int _maxContainerSize;

        /// <summary>
        /// Chunk sizes a container can use, each four times the one before, from 128 bytes up to 8
        /// MiB. GetBestContainer matches these sizes exactly, and ReadBytes learns each chunk's
        /// length from its container.
        /// </summary>
        private static readonly int[] _containerSizes = new int[] { 128, 512, 2048, 8 * 1024, 32 * 1024, 128 * 1024, 512 * 1024, 2 * 1024 * 1024, 8 * 1024 * 1024 };

        /// <summary>
        /// The outer index is the group id and the inner index the container id. Both match the
        /// file path group\id.cnt and the first two bytes of each chunk-table entry, so entries
        /// must not be removed or reordered while chunk.cli refers to them.
        /// </summary>
        private List<List<Container>> _container = new List<List<Container>>();
        /// <summary>
        /// Read from keys.cli by Load and written by Save; this class only fills it with ten
        /// default keys when it is empty.
        /// </summary>
        private ContainerKeyList _keys;

        /// <summary>
        /// One record per stored file, in the order CloseStack added them. The index returned by
        /// CloseStack and WriteObject is a position in this list, and it is what the int overloads
        /// of GetStream, GetObject, ReadBytes and ExportFile take.
        /// </summary>
        private List<ContainerFile> _files;

        /// <summary>
        /// Position just after the header of chunk.cli. Chunk tables are appended at the end and
        /// addressed by absolute stream position, so the reader and writer share the single open
        /// stream and each access seeks first.
        /// </summary>
        private long ChunkFile_Offset = 0;
        private FileStream ChunkFile;
        private BinaryReader ChunkFileR;
        private BinaryWriter ChunkFileW;

        /// <summary>
        /// fileinfos.cli is opened like chunk.cli, with a shared reader and writer. WriteFileInfo
        /// appends a record, and ReadFileInfo seeks to a stored position.
        /// </summary>
        private FileStream InfoFile;
        private BinaryReader InfoFileR;
        private BinaryWriter InfoFileW;
        private long FileInfo_Offset = 0;

        string _containerName;
        private string _path;

        /// <summary>
        /// Open write stacks by id. CreateStack fills a slot and CloseStack sets it back to null,
        /// so an id can be reused once its file is closed.
        /// </summary>
        private ContainerStack[] _stack = new ContainerStack[StackSize];
        #endregion

        #region Datentyp Initialisieren
        /// <summary>
        /// Opens no files and leaves the file list unset, so nothing that reads or writes stored
        /// data can be used until Load has run.
        /// </summary>
        public ContainerList()
        {
            _path = "";
            _maxContainerSize = 0;

            CalculateMaxContainerSize();
        }
        /// <summary>
        /// Works out the chunk size limit before Load, because Load does not call
        /// CalculateMaxContainerSize and later writes depend on the limit.
        /// </summary>
        public ContainerList(string Path)
        {
            _maxContainerSize = 0;
            CalculateMaxContainerSize();

            Load(Path);
        }
        ~ContainerList()
        {
            // Load may have failed before the two files were opened.
            if (ChunkFile != null) ChunkFile.Close();
            if (InfoFile != null) InfoFile.Close();

            // Each container is closed and its slot cleared. container.cli and files.cli are not
            // written here, so changes since the last Save are not recorded in them.
            for (int i = 0; i < _container.Count; i++)
            {
                for (int k = 0; k < _container[i].Count; k++)
                {
                    _container[i][k].Close();
                    _container[i][k] = null;
                }
            }
        }
        /// <summary>
        /// Takes the largest value in _containerSizes. With the current table the result is
        /// 8388608, so the 32 * 1024 fallback below applies only when the table holds no value of
        /// 100 or more.
        /// </summary>
        private void CalculateMaxContainerSize()
        {
            foreach (int i in _containerSizes)
                if (i > _maxContainerSize)
                    _maxContainerSize = i;

            if (_maxContainerSize < 100)
                _maxContainerSize = 32 * 1024;

            // Debug output is compiled in because DEBUG is defined at the top of this file.
            Debug.WriteLine("Max Container Size: " + _maxContainerSize.ToString());
        }
        /// <summary>
        /// Normalises a directory so file names can be appended to it. An empty string becomes the
        /// current directory .\\ and any other path gets a trailing backslash, so 'data' becomes
        /// 'data\\' and 'data\\' is left as it is.
        /// </summary>
        private string getPath(string Path)
        {
            if (Path == "")
                return ".\\";
            else
            {
                if (!Path.EndsWith("\\"))
                    Path += "\\";
                return Path;
            }
        }
        #endregion

        #region Datentyp Laden/Speichern
        /// <summary>
        /// Loads the index files of the directory and opens the two append files, creating the
        /// directory when it is missing. Any index file that is absent, no longer than six bytes,
        /// or has a wrong header is skipped, and that part stays empty.
        /// </summary>
        public void Load(string Path)
        {
            DateTime saveNow = DateTime.Now;

            _path = getPath(Path);
            if (!Directory.Exists(_path))
                Directory.CreateDirectory(_path);

            // container.cli holds the store name and the container count of each group. Groups are
            // appended to _container, so the list has to be empty here; the Path setter clears it
            // first.
            if (File.Exists(_path + "container.cli"))
            {
                FileStream fs = new FileStream(_path + "container.cli", FileMode.Open);
                // More than six bytes are needed: four header bytes plus the two-byte version.
                if (fs.Length > 6)
                {
                    BinaryReader br = new BinaryReader(fs);
                    byte[] headId = br.ReadBytes(4);
                    if ((headId[0] == 0x43) &&
                        (headId[1] == 0x6f) &&
                        (headId[2] == 0x4c) &&
                        (headId[3] == 0x69))
                    {
                        // The version is read only to move past it; the 0x0101 layout is parsed
                        // whatever value it holds.
                        ushort version = br.ReadUInt16();
                        LoadVersion_0101(br);
                    }
                }
                fs.Close();
            }

            // The file list is recreated on each Load, unlike _container, which is appended to.
            _files = new List<ContainerFile>();
            if (File.Exists(_path + "files.cli"))
            {
                FileStream fs = new FileStream(_path + "files.cli", FileMode.Open);
                if (fs.Length > 6)
                {
                    BinaryReader br = new BinaryReader(fs);
                    byte[] headId = br.ReadBytes(4);
                    if ((headId[0] == 0x43) &&
                        (headId[1] == 0x6f) &&
                        (headId[2] == 0x46) &&
                        (headId[3] == 0x69))
                    {
                        ushort version = br.ReadUInt16();
                        LoadFileVersion_0101(br);
                    }
                }
                fs.Close();
            }

            // keys.cli is read by ContainerKeyList. An empty list gets ten keys of 512 * 64 =
            // 32768 and is saved at once.
            _keys = new ContainerKeyList(_path + "keys.cli");

            if (_keys.Count == 0)
            {
                for (int i = 0, e = 10; i < e; i++)
                {
                    _keys.Add(ContainerList.StackSize * 64, false);
                }
                _keys.Save();
            }

            // Opened after the index files, so the positions in the file records read above point
            // into these streams. Both stay open until Save, the Path setter or the finalizer
            // closes them.
            OpenFileInfo(_path + "fileinfos.cli");
            OpenChunkFile(_path + "chunk.cli");

            DateTime upNow = DateTime.Now;
            // The elapsed ticks are stored as a DateTime counted from tick zero, so its Ticks or
            // TimeOfDay reads as the duration: a load of 1.5 seconds gives a TimeOfDay of 1.5
            // seconds.
            loadDuration = new DateTime(upNow.Ticks - saveNow.Ticks);
        }
        public bool Save()
        {
            // Saves into the directory that was loaded.
            return Save(_path);
        }
        /// <summary>
        /// Writes keys.cli, container.cli and files.cli under Path, replacing any existing copies.
        /// It then closes and reopens fileinfos.cli and chunk.cli under the current _path, which
        /// pushes appended records to disk. The .cnt files and those two append files are not
        /// copied when Path differs from _path. Returns the result of writing files.cli.
        /// </summary>
        public bool Save(string Path)
        {
            DateTime saveNow = DateTime.Now;

            Path = getPath(Path);
            if (!Directory.Exists(Path))
                Directory.CreateDirectory(Path);

            bool keySave = false;
            if (_keys != null)
                keySave = _keys.Save(Path + "keys.cli");

            // The old file is deleted so that CreateNew can be used; an exception between the
            // delete and the write leaves no container.cli.
            if (File.Exists(Path + "container.cli"))
                File.Delete(Path + "container.cli");
            FileStream fs = new FileStream(Path + "container.cli", FileMode.CreateNew);
            BinaryWriter bw = new BinaryWriter(fs);

            // These are the same four header bytes that Load checks. SaveVersion_0101 adds the
            // version and the group table.
            bw.Write(new byte[] { 0x43, 0x6f, 0x4c, 0x69 });
            bool succ = SaveVersion_0101(bw);

            bw.Close();

            if (File.Exists(Path + "files.cli"))
                File.Delete(Path + "files.cli");
            FileStream fse = new FileStream(Path + "files.cli", FileMode.CreateNew);
            BinaryWriter bwe = new BinaryWriter(fse);

            bwe.Write(new byte[] { 0x43, 0x6f, 0x46, 0x69 });
            bool succ2 = SaveFileVersion_0101(bwe);

            bwe.Close();

            CloseFileInfo();
            // Reopening checks the header again. Both files are longer than six bytes once
            // anything has been appended, so their records are kept.
            OpenFileInfo(_path + "fileinfos.cli");

            CloseChunkFile();
            OpenChunkFile(_path + "chunk.cli");

            DateTime uptNow = DateTime.Now;
            saveDuration = new DateTime(uptNow.Ticks - saveNow.Ticks);

            return succ2;
        }
        #endregion

        #region Stacking
        /// <summary>
        /// Appends the encoded text to an open stack and lets WriteStack move at most one chunk to
        /// a container. Returns false for an id outside 0 to 255 or for a slot with no open stack.
        /// </summary>
        public bool Write(int StackId, string s, Encoding enc)
        {
            if ((StackId >= 0) && (StackId < 256) && (_stack[StackId] != null))
            {
                _stack[StackId].add(enc.GetBytes(s));
                WriteStack(StackId);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Uses Encoding.Default, so the stored bytes depend on the platform's default encoding,
        /// and a reader has to decode with the same one.
        /// </summary>
        public bool Write(int StackId, string s)
        {
            if ((StackId >= 0) && (StackId < 256) && (_stack[StackId] != null))
            {
                _stack[StackId].add(Encoding.Default.GetBytes(s));
                WriteStack(StackId);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Raw bytes go into the stack unchanged; any bytes beyond one chunk stay buffered until a
        /// later Write or CloseStack.
        /// </summary>
        public bool Write(int StackId, byte[] b)
        {
            if ((StackId >= 0) && (StackId < 256) && (_stack[StackId] != null))
            {
                _stack[StackId].add(b);
                WriteStack(StackId);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// A single byte rarely fills a chunk, so it usually stays buffered in the stack.
        /// </summary>
        public bool Write(int StackId, byte b)
        {
            if ((StackId >= 0) && (StackId < 256) && (_stack[StackId] != null))
            {
                _stack[StackId].add(b);
                WriteStack(StackId);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Reads one chunk by direct address, using the same three values a chunk-table entry
        /// holds. Returns null only when the group or container entry is null.
        /// </summary>
        public byte[] Read(byte GroupId, byte ContainerId, ushort Chunk)
        {
            if ((_container[GroupId] != null) && (_container[GroupId][ContainerId] != null))
            {
                return _container[GroupId][ContainerId].GetChunk(Chunk);
            }
            else
                return null;
        }


        /// <summary>
        /// Chooses the container that receives the next chunk of a stack, and with it the chunk
        /// size. The first call on an empty store creates group 0 with four containers at the
        /// largest chunk size and returns container 0.
        /// </summary>
        private Container GetBestContainer(ContainerStack stack)
        {
            int chunkSize = 0;

            if (!Directory.Exists(_path))
                Directory.CreateDirectory(_path);

            if (_container.Count == 0)
            {
                _container.Add(new List<Container>());
                if (!Directory.Exists(_path + "0\\"))
                    Directory.CreateDirectory(_path + "0\\");
                _container[0].Add(new Container(0, 0, _path + "0\\0.cnt", _maxContainerSize));
                _container[0].Add(new Container(0, 1, _path + "0\\1.cnt", _maxContainerSize));
                _container[0].Add(new Container(0, 2, _path + "0\\2.cnt", _maxContainerSize));
                _container[0].Add(new Container(0, 3, _path + "0\\3.cnt", _maxContainerSize));

                return _container[0][0];
            }
            else
            {
                List<Container> contGoodList = new List<Container>();

                // Stack Groesser als Container
                if (stack.Size >= _maxContainerSize)
                {
                    // A stack holding at least 8 MiB gets full-size chunks, whether it is finished
                    // or not.
                    chunkSize = _maxContainerSize;
                }
                else if (stack.IsDone)
                {
                    // A finished stack below 8 MiB gets the smallest size above its byte count.
                    // For 3000 bytes the loop passes 128, 512 and 2048 and stops at 8192, so the
                    // rest fits in one chunk. If no entry is larger, the loop ends on the last
                    // one.
                    chunkSize = _containerSizes[0];

                    // Waehle die kleinste veruegbare Chunk-Groesse
                    for (int i = 0, e = _containerSizes.Length; i < e; i++)
                    {
                        chunkSize = _containerSizes[i];
                        if (stack.Size < _containerSizes[i])
                        {
                            break;
                        }
                    }
                }
                // An unfinished stack below 8 MiB reaches this point with chunkSize 0 and is
                // raised to 128. Its pending data is therefore written in 128-byte chunks until
                // the stack is closed or grows past 8 MiB.
                if (chunkSize < _containerSizes[0])
                {
                    chunkSize = _containerSizes[0];
                }

                // naechst groesste ChunkGroesse im Container
                foreach (List<Container> cont in _container)
                {
                    foreach (Container c in cont)
                    {
                        // Ist der Container gut zum benutzen?
                        if (c.ChunkSize == chunkSize)
                        {
                            // A container with the wanted chunk size and a ContainerSize below 120
                            // is returned at once. Otherwise, writable containers with fewer than
                            // 50 chunks are collected as candidates.
                            if (c.ContainerSize < 120)
                            {
                                return c;   //Container ist einwandfrei
                            }
                            if (c.CanWriteChunk && (c.ChunkCount < 50))
                            {
                                contGoodList.Add(c);
                            }
                        }
                    }
                }

                // With four or more candidates one is chosen at random, which spreads chunks of
                // the same size over several files.
                if (contGoodList.Count >= 4)
                {
                    return contGoodList[new Random().Next(0, contGoodList.Count)];
                }
                else
                {
                    // neuen Container erzeugen
                    bool made = CreateNewContainer(chunkSize);

                    // naechst groesste ChunkGroesse im Container
                    foreach (List<Container> cont in _container)
                    {
                        // After growing, the rescan returns the first container in group order
                        // whose ContainerSize is below 120, whatever its chunk size. Otherwise it
                        // adds matching candidates to the same list, which still holds those found
                        // in the first scan.
                        foreach (Container c in cont)
                        {
                            // Ist der Container gut zum benutzen?
                            if (c.ContainerSize < 120)
                            {
                                return c;   //Container ist einwandfrei
                            }
                            if ((c.ChunkSize == chunkSize) && c.CanWriteChunk && (c.ChunkCount < 50))
                            {
                                contGoodList.Add(c);
                            }
                        }
                    }

                    // Random.Next picks an index below the list count. The list must hold at least
                    // one container here, which depends on CreateNewContainer having added
                    // writable containers of this size.
                    return contGoodList[new Random().Next(0, contGoodList.Count)];
                }
            }
        }
        /// <summary>
        /// Growth order: first a group with fewer than 10 containers, then one with fewer than 20,
        /// then a new group while there are fewer than 255, then groups below limits rising from 32
        /// to 240 in steps of 16. Each step adds four containers with consecutive ids in that
        /// group's folder.
        /// </summary>
        private bool CreateNewContainer(int size)
        {
            // Weniger wie 10 Gruppen? (in 10er Schritten)
            bool newMade = false;
            // The group count is cast to byte, which holds because at most 255 groups exist. For
            // example, with group 0 at 12 containers and group 1 at 4, group 0 fails the test and
            // group 1 receives ids 4 to 7.
            for (int i = 0, e = (byte)_container.Count; (i < e) && (!newMade); i++)
            {
                int grpNum = (byte)_container[i].Count;
                if (grpNum < 10)
                {
                    if (!Directory.Exists(_path + i.ToString()))
                        Directory.CreateDirectory(_path + i.ToString());
                    // File names follow group\id.cnt, the same pattern LoadVersion_0101 uses to
                    // reopen containers with ids 0 to count - 1, so ids have to stay consecutive
                    // from 0.
                    _container[i].Add(new Container((byte)i, (byte)grpNum, _path + i.ToString() + "\\" + grpNum.ToString() + ".cnt", size));
                    _container[i].Add(new Container((byte)i, (byte)(grpNum + 1), _path + i.ToString() + "\\" + (grpNum + 1).ToString() + ".cnt", size));
                    _container[i].Add(new Container((byte)i, (byte)(grpNum + 2), _path + i.ToString() + "\\" + (grpNum + 2).ToString() + ".cnt", size));
                    _container[i].Add(new Container((byte)i, (byte)(grpNum + 3), _path + i.ToString() + "\\" + (grpNum + 3).ToString() + ".cnt", size));
                    newMade = true;
                }
            }
            if (!newMade)
            {
                // Weniger wie 20 Chunks? (in 20er schritten) - Alli Gruppen in die Selben Verzeichnisse
                for (int i = 0, e = _container.Count; (i < e) && (!newMade); i++)
                {
                    // This pass is reached only when every group already has at least 10
                    // containers. The first group below 20 gets four more, so groups fill to 20 in
                    // turn.
                    int grpNum = (byte)_container[i].Count;
                    if (!newMade)
                        if (grpNum < 20)
                        {
                            if (!Directory.Exists(_path + i.ToString()))
                                Directory.CreateDirectory(_path + i.ToString());
                            _container[i].Add(new Container((byte)i, (byte)grpNum, _path + i.ToString() + "\\" + grpNum.ToString() + ".cnt", size));
                            _container[i].Add(new Container((byte)i, (byte)(grpNum + 1), _path + i.ToString() + "\\" + (grpNum + 1).ToString() + ".cnt", size));
                            _container[i].Add(new Container((byte)i, (byte)(grpNum + 2), _path + i.ToString() + "\\" + (grpNum + 2).ToString() + ".cnt", size));
                            _container[i].Add(new Container((byte)i, (byte)(grpNum + 3), _path + i.ToString() + "\\" + (grpNum + 3).ToString() + ".cnt", size));
                            newMade = true;
                        }
                }
            }
            // A new group holds ids 0 to 3 in its own folder; this branch runs only while fewer
            // than 255 groups exist.
            if ((!newMade) && (_container.Count < MaxGroups))
            {
                // Neue Gruppe
                int grpNum = _container.Count;
                _container.Add(new List<Container>());
                if (!Directory.Exists(_path + grpNum.ToString()))
                    Directory.CreateDirectory(_path + grpNum.ToString());
                _container[grpNum].Add(new Container((byte)grpNum, 0, _path + grpNum.ToString() + "\\0.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 1, _path + grpNum.ToString() + "\\1.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 2, _path + grpNum.ToString() + "\\2.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 3, _path + grpNum.ToString() + "\\3.cnt", size));
                newMade = true;
            }

            if (!newMade)
            {
                // Weniger wie x Container? (in 16er schritten)
                for (int containerSize = 32; containerSize < 256; containerSize += 16)
                {
                    for (int i = 0, e = _container.Count; (i < e) && (!newMade); i++)
                    {
                        int grpNum = (byte)_container[i].Count;
                        if (!newMade)
                            if (_container[i].Count < containerSize)
                            {
                                if (!Directory.Exists(_path + i.ToString()))
                                    Directory.CreateDirectory(_path + i.ToString());
                                _container[i].Add(new Container((byte)i, (byte)grpNum, _path + i.ToString() + "\\" + grpNum.ToString() + ".cnt", size));
                                _container[i].Add(new Container((byte)i, (byte)(grpNum + 1), _path + i.ToString() + "\\" + (grpNum + 1).ToString() + ".cnt", size));
                                _container[i].Add(new Container((byte)i, (byte)(grpNum + 2), _path + i.ToString() + "\\" + (grpNum + 2).ToString() + ".cnt", size));
                                _container[i].Add(new Container((byte)i, (byte)(grpNum + 3), _path + i.ToString() + "\\" + (grpNum + 3).ToString() + ".cnt", size));
                                newMade = true;
                            }
                    }
                }
            }

            return newMade;
        }
        #endregion

        #region Stockwerk-Gruppe erzeugen
        /// <summary>
        /// This returns -1 once 255 groups exist, since container.cli stores their count in one
        /// byte.
        /// </summary>
        public int CreateGroup()
        {
            if (_container.Count == MaxGroups)
                return -1;
            else
            {
                // The new group id is the current count, and its folder is named after it. This
                // overload adds no containers, so the group stays empty until CreateNewContainer
                // fills it in its first pass.
                int grpNum = _container.Count;
                _container.Add(new List<Container>());
                if (!Directory.Exists(_path + grpNum.ToString()))
                    Directory.CreateDirectory(_path + grpNum.ToString());
                return grpNum;
            }
        }
        /// <summary>
        /// Same as CreateGroup() but also adds containers 0 to 3 with the given chunk size.
        /// GetBestContainer matches sizes exactly against _containerSizes, so only a size from that
        /// table can be matched there.
        /// </summary>
        public int CreateGroup(int size)
        {
            if (_container.Count == MaxGroups)
                return -1;
            else
            {
                int grpNum = _container.Count;
                _container.Add(new List<Container>());
                if (!Directory.Exists(_path + grpNum.ToString()))
                    Directory.CreateDirectory(_path + grpNum.ToString());
                _container[grpNum].Add(new Container((byte)grpNum, 0, _path + grpNum.ToString() + "\\0.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 1, _path + grpNum.ToString() + "\\1.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 2, _path + grpNum.ToString() + "\\2.cnt", size));
                _container[grpNum].Add(new Container((byte)grpNum, 3, _path + grpNum.ToString() + "\\3.cnt", size));

                return grpNum;
            }
        }
        #endregion

        #region Datentyp Context

        /// <summary>
        /// Returns the default value for an index outside the list instead of throwing.
        /// </summary>
        public FileDetails GetFileInfo(int FileIndex)
        {
            if (FileIndex >= 0 && _files.Count > FileIndex)
            {
                return GetFileInfo(_files[FileIndex]);
            }
            return default(FileDetails);
        }
        public FileDetails GetFileInfo(ContainerFile File)
        {
            if (File == null)
                return default(FileDetails);

            // Combines the stored record with the name, mime and extension read from fileinfos.cli
            // at the position saved by CloseStack.
            return new FileDetails(File, ReadFileInfo(File.FileInfoPos));
        }

        /// <summary>
        /// Reads only the group and container bytes of entry ChunkNum and returns that container's
        /// chunk size. ReadBytes uses it to skip whole chunks without reading their data.
        /// </summary>
        private int GetContainerLenFromChunk(long pos, int ChunkNum)
        {
            // Each table entry is four bytes, so entry 3 of a table at position 100 starts at 112.
            ChunkFile.Position = (ChunkNum * 4) + pos;

            byte ContainerGroupId = ChunkFileR.ReadByte();
            byte ContainerId = ChunkFileR.ReadByte();

            return _container[ContainerGroupId][ContainerId].ChunkSize;
        }
        private byte[] ReadChunk(long pos, int ChunkNum)
        {
            ChunkFile.Position = (ChunkNum * 4) + pos;

            byte ContainerGroupId = ChunkFileR.ReadByte();
            byte ContainerId = ChunkFileR.ReadByte();
            byte posH = ChunkFileR.ReadByte();
            byte posL = ChunkFileR.ReadByte();

            // The position is stored high byte first: bytes 1 and 2 give 1 * 256 + 2 = 258.
            ushort ContainerPos = (ushort)((posH * 256) + posL);
            Debug.WriteLine("Read Chunk: " + ContainerGroupId.ToString().PadLeft(3) + " | " + ContainerId.ToString().PadLeft(3) + " | " + ContainerPos.ToString().PadLeft(5) + " (" + pos.ToString() + " | " + ChunkNum.ToString() + ")");

            return _container[ContainerGroupId][ContainerId].GetChunk(ContainerPos);
        }
        /// <summary>
        /// Appends a chunk table at the end of chunk.cli and returns its absolute position, which
        /// CloseStack stores as ChunkPos. Earlier tables are never overwritten, because every write
        /// seeks to the end first.
        /// </summary>
        private long WriteChunk(byte[] b)
        {
            ChunkFile.Seek(0, SeekOrigin.End);
            long pos = ChunkFile.Position;
            Debug.WriteLine("Writ Chunk:  (" + pos.ToString() + " | " + (b.Length / 4).ToString() + ")");

            ChunkFileW.Write(b);

            return pos;
        }
        /// <summary>
        /// Opens chunk.cli for shared reading and appending. A file no longer than six bytes, or
        /// with a different header, is deleted and created again with a fresh header. A file
        /// created and never appended to is exactly six bytes, so reopening it recreates it without
        /// losing data.
        /// </summary>
        private void OpenChunkFile(string Path)
        {
            bool load = false;

            if (File.Exists(Path))
            {
                ChunkFile = new FileStream(Path, FileMode.Open);
                if (ChunkFile.Length > 6)
                {
                    ChunkFileR = new BinaryReader(ChunkFile);
                    // The reader and writer wrap the same stream and share one position, which is
                    // why every read and write seeks first.
                    ChunkFileW = new BinaryWriter(ChunkFile);

                    byte[] headId = ChunkFileR.ReadBytes(4);
                    if ((headId[0] == 0x43) &&
                        (headId[1] == 0x6f) &&
                        (headId[2] == 0x43) &&
                        (headId[3] == 0x68))
                    {
                        ushort version = ChunkFileR.ReadUInt16();
                        load = true;

                        ChunkFile_Offset = ChunkFile.Position;
                    }
                }
                if (!load)
                {
                    ChunkFile.Close();
                    File.Delete(Path);
                }
            }
            if (!load)
            {
                ChunkFile = new FileStream(Path, FileMode.CreateNew);
                ChunkFileR = new BinaryReader(ChunkFile);
                ChunkFileW = new BinaryWriter(ChunkFile);

                ChunkFileW.Write(new byte[] { 0x43, 0x6f, 0x43, 0x68 });
                ChunkFileW.Write(Version);

                ChunkFile_Offset = ChunkFile.Position;
            }
        }
        /// <summary>
        /// Closing the stream writes out its buffered bytes. The reader and writer still point at
        /// the closed stream until OpenChunkFile replaces them, so a reopen has to follow before
        /// the next read or write.
        /// </summary>
        private void CloseChunkFile()
        {
            ChunkFile.Close();
        }

        public bool ExportFile(int FileIndex, string ExportPath)
        {
            // An index outside the file list makes the List indexer throw; unlike GetFileInfo,
            // this method has no range check.
            return ExportFile(_files[FileIndex], ExportPath);
        }

        /// <summary>
        /// Writes the file's bytes to ExportPath, creating the folder if needed and replacing any
        /// existing file. Returns false without writing when the folder is read-only; a hidden
        /// folder is only logged.
        /// </summary>
        public bool ExportFile(ContainerFile File, string ExportPath)
        {
            FileInfo nfo = new FileInfo(ExportPath);
            if (!Directory.Exists(nfo.DirectoryName))
                Directory.CreateDirectory(nfo.DirectoryName);
            FileAttributes att = (new DirectoryInfo(nfo.DirectoryName)).Attributes;

            // (att | ReadOnly) == att is true exactly when the ReadOnly flag is already set; the
            // Hidden test below works the same way.
            if ((att | FileAttributes.ReadOnly) == att)
            {
                Debug.WriteLine(nfo.DirectoryName + " is ReadOnly");
                return false;
            }
            if ((att | FileAttributes.Hidden) == att)
            {
                Debug.WriteLine(nfo.DirectoryName + " is Hidden");
            }

            if (System.IO.File.Exists(ExportPath))
                System.IO.File.Delete(ExportPath);
            FileStream fs = new FileStream(ExportPath, FileMode.CreateNew);
            BinaryWriter bw = new BinaryWriter(fs);

            long writtenBytes = 0;
            // Each chunk is read whole and the last one is cut so the total equals Size. With Size
            // 300 and three 128-byte chunks, the output is 128, 128 and 44 bytes.
            for (int i = 0, e = File.NumChunks; i < e; i++)
            {
                byte[] bytes = ReadChunk(File.ChunkPos, i);

                if (writtenBytes + bytes.Length > File.Size)
                {
                    bw.Write(bytes.Take((int)(File.Size - writtenBytes)).ToArray());
                    writtenBytes += File.Size - writtenBytes;
                }
                else
                {
                    bw.Write(bytes);
                    writtenBytes += bytes.Length;
                }
            }

            bw.Close();
            return true;
        }


        /// <summary>
        /// Reads a record written by WriteFileInfo: marker 1, then three strings, each a length
        /// byte followed by that many UTF-8 bytes. Any other marker yields an empty FileInfoX.
        /// </summary>
        private FileInfoX ReadFileInfo(long pos)
        {
            FileInfoX infoX = new FileInfoX();

            InfoFile.Position = pos;
            byte marker = InfoFileR.ReadByte();
            if (marker == 1)
            {
                byte len0 = InfoFileR.ReadByte();
                byte[] name = InfoFileR.ReadBytes(len0);
                infoX.Name = System.Text.Encoding.UTF8.GetString(name);

                byte len1 = InfoFileR.ReadByte();
                byte[] mime = InfoFileR.ReadBytes(len1);
                infoX.Mime = System.Text.Encoding.UTF8.GetString(mime);

                byte len2 = InfoFileR.ReadByte();
                byte[] ext = InfoFileR.ReadBytes(len2);
                infoX.Extention = System.Text.Encoding.UTF8.GetString(ext);
            }

            return infoX;
        }
        /// <summary>
        /// Appends a record and returns its start position. Each length is cast to byte, so a
        /// string has to encode to at most 255 UTF-8 bytes for ReadFileInfo to read it back.
        /// </summary>
        private long WriteFileInfo(FileInfoX nfo)
        {
            InfoFile.Seek(0, SeekOrigin.End);
            long pos = InfoFile.Position;
            byte marker = 1;
            InfoFileW.Write(marker);

            byte[] name = System.Text.Encoding.UTF8.GetBytes(nfo.Name);
            InfoFileW.Write((byte)(name.Length));
            InfoFileW.Write(name);

            byte[] mime = System.Text.Encoding.UTF8.GetBytes(nfo.Mime);
            InfoFileW.Write((byte)(mime.Length));
            InfoFileW.Write(mime);

            byte[] ext = System.Text.Encoding.UTF8.GetBytes(nfo.Extention);
            InfoFileW.Write((byte)(ext.Length));
            InfoFileW.Write(ext);

            return pos;
        }

        /// <summary>
        /// Uses the same open-or-recreate steps as OpenChunkFile, with its own header bytes and
        /// FileInfo_Offset.
        /// </summary>
        private void OpenFileInfo(string Path)
        {
            bool load = false;

            if (File.Exists(Path))
            {
                InfoFile = new FileStream(Path, FileMode.Open);
                if (InfoFile.Length > 6)
                {
                    InfoFileR = new BinaryReader(InfoFile);
                    InfoFileW = new BinaryWriter(InfoFile);

                    byte[] headId = InfoFileR.ReadBytes(4);
                    if ((headId[0] == 0x43) &&
                        (headId[1] == 0x6f) &&
                        (headId[2] == 0x46) &&
                        (headId[3] == 0x49))
                    {
                        ushort version = InfoFileR.ReadUInt16();
                        load = true;

                        FileInfo_Offset = InfoFile.Position;
                    }
                }
                if (!load)
                {
                    InfoFile.Close();
                    File.Delete(Path);
                }
            }

            if (!load)
            {
                InfoFile = new FileStream(Path, FileMode.CreateNew);
                InfoFileR = new BinaryReader(InfoFile);
                InfoFileW = new BinaryWriter(InfoFile);

                InfoFileW.Write(new byte[] { 0x43, 0x6f, 0x46, 0x49 });
                InfoFileW.Write(Version);

                FileInfo_Offset = InfoFile.Position;
            }
        }
        private void CloseFileInfo()
        {
            // Save reopens the file right after this call, because ReadFileInfo and WriteFileInfo
            // both use InfoFile.
            InfoFile.Close();
        }

        #region Bilder aus Container lesen
        public Image GetImage(int FileIndex)
        {
            return GetImage(_files[FileIndex]);
        }
        /// <summary>
        /// Decodes the whole file from the memory stream GetStream builds. The stream is not
        /// disposed here, which Image.FromStream requires for the lifetime of the image.
        /// </summary>
        public Image GetImage(ContainerFile File)
        {
            return Image.FromStream(GetStream(File));
        }
        #endregion

        #region Objekte aus Container lesen
        public T GetObject<T>(int FileIndex)
        {
            return this.GetObject<T>(_files[FileIndex]);
        }
        /// <summary>
        /// Each GetObject overload passes its options to the matching Serializer.DeserializeObject,
        /// reading from the start of the rebuilt stream. The int overloads look the file up in
        /// _files first.
        /// </summary>
        public T GetObject<T>(ContainerFile File)
        {
            return Serializer.DeserializeObject<T>(GetStream(File));
        }

        public T GetObject<T>(int FileIndex, ArraySize size)
        {
            return this.GetObject<T>(_files[FileIndex], size);
        }
        public T GetObject<T>(ContainerFile File, ArraySize size)
        {
            return Serializer.DeserializeObject<T>(GetStream(File), size);
        }

        public T GetObject<T>(int FileIndex, StringEncoding encode)
        {
            return this.GetObject<T>(_files[FileIndex], encode);
        }
        public T GetObject<T>(ContainerFile File, StringEncoding encode)
        {
            return Serializer.DeserializeObject<T>(GetStream(File), encode);
        }

        public T GetObject<T>(int FileIndex, ArraySize size, StringEncoding encode)
        {
            return this.GetObject<T>(_files[FileIndex], size, encode);
        }
        public T GetObject<T>(ContainerFile File, ArraySize size, StringEncoding encode)
        {
            return Serializer.DeserializeObject<T>(GetStream(File), size, encode);
        }
        #endregion

        #region Objekte in Container schreiben
        /// <summary>
        /// Serializes obj into memory, hands the whole buffer to one Write, and closes the stack,
        /// returning the new file index. Write moves at most one chunk, and CloseStack writes the
        /// remainder. The stack has no file name, so no name is stored for it.
        /// </summary>
        public int WriteObject(object obj)
        {
            int sId = CreateStack();

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, ArraySize size)
        {
            int sId = CreateStack();

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, size);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, StringEncoding encode)
        {
            int sId = CreateStack();

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, encode);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, ArraySize size, StringEncoding encode)
        {
            int sId = CreateStack();

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, size, encode);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }

        /// <summary>
        /// Same as above, but the stack carries FileName, which is stored in fileinfos.cli and
        /// decides the MediaType through Mime.getMediaType.
        /// </summary>
        public int WriteObject(object obj, string FileName)
        {
            int sId = CreateStack(FileName);

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, string FileName, ArraySize size)
        {
            int sId = CreateStack(FileName);

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, size);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, string FileName, StringEncoding encode)
        {
            int sId = CreateStack(FileName);

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, encode);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        public int WriteObject(object obj, string FileName, ArraySize size, StringEncoding encode)
        {
            int sId = CreateStack(FileName);

            MemoryStream ms = new MemoryStream();
            Serializer.SerializeObject(ms, obj, size, encode);
            Write(sId, ms.ToArray());

            return CloseStack(sId);
        }
        #endregion

        #region Generel: Datei als Binär-Stream lesen
        public Stream GetStream(int FileIndex)
        {
            return GetStream(_files[FileIndex]);
        }
        /// <summary>
        /// Rebuilds the file in memory by joining its chunks in table order and cutting the last
        /// one so the length equals Size. The whole file is held in memory at once.
        /// </summary>
        public Stream GetStream(ContainerFile File)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            long writtenBytes = 0;
            for (int i = 0, e = File.NumChunks; i < e; i++)
            {
                byte[] bytes = ReadChunk(File.ChunkPos, i);

                if (writtenBytes + bytes.Length > File.Size)
                {
                    bw.Write(bytes.Take((int)(File.Size - writtenBytes)).ToArray());
                    writtenBytes += File.Size - writtenBytes;
                }
                else
                {
                    bw.Write(bytes);
                    writtenBytes += bytes.Length;
                }
            }

            // Returned at its start, so it reads from the first byte.
            ms.Position = 0;
            return ms;
        }
        #endregion

        #region Import von normalen Dateien
        /// <summary>
        /// Imports every path and returns true when at least one import succeeded; an empty array
        /// gives false.
        /// </summary>
        public bool ImportFile(string[] FilePath)
        {
            int num = 0;
            foreach (string p in FilePath)
                if (ImportFile(p))
                    num++;
            return num > 0;
        }
        /// <summary>
        /// A directory path imports only its top-level files, because ImportFile(DirectoryInfo)
        /// calls GetFiles() without a search option. A path that is neither a file nor a directory
        /// gives false.
        /// </summary>
        public bool ImportFile(string FilePath)
        {
            if (Directory.Exists(FilePath) && (!File.Exists(FilePath)))
            {
                return ImportFile(new DirectoryInfo(FilePath));
            }
            else if (File.Exists(FilePath))
            {
                FileInfo nfo = new FileInfo(FilePath);
                return ImportFile(nfo);
            }
            return false;
        }
        /// <summary>
        /// The pattern goes to DirectoryInfo.GetFiles, and the result is true when any matched file
        /// was imported.
        /// </summary>
        public bool ImportFile(DirectoryInfo nfo, string filePattern)
        {
            return this.ImportFile(nfo.GetFiles(filePattern));
        }
        public bool ImportFile(DirectoryInfo nfo, string filePattern, SearchOption fileSearchOption)
        {
            return this.ImportFile(nfo.GetFiles(filePattern, fileSearchOption));
        }
        public bool ImportFile(DirectoryInfo nfo)
        {
            return this.ImportFile(nfo.GetFiles());
        }
        /// <summary>
        /// Each directory counts as a success when at least one of its files was imported.
        /// </summary>
        public bool ImportFile(DirectoryInfo[] nfo, string filePattern)
        {
            int num = 0;
            foreach (DirectoryInfo n in nfo)
                if (this.ImportFile(n, filePattern))
                    num++;
            return num > 0;
        }
        public bool ImportFile(DirectoryInfo[] nfo, string filePattern, SearchOption fileSearchOption)
        {
            int num = 0;
            foreach (DirectoryInfo n in nfo)
                if (this.ImportFile(n, filePattern, fileSearchOption))
                    num++;
            return num > 0;
        }
        public bool ImportFile(DirectoryInfo[] nfo)
        {
            int num = 0;
            foreach (DirectoryInfo n in nfo)
                if (this.ImportFile(n))
                    num++;
            return num > 0;
        }
        public bool ImportFile(FileInfo[] nfo)
        {
            int num = 0;
            foreach (FileInfo n in nfo)
                if (this.ImportFile(n))
                    num++;
            return num > 0;
        }
        /// <summary>
        /// Reads the file in blocks of _maxContainerSize into a stack named after the file, then
        /// closes the stack. Returns false only when the file does not exist.
        /// </summary>
        public bool ImportFile(FileInfo nfo)
        {
            if (nfo.Exists)
            {
                Debug.WriteLine("Import '" + nfo.Name + "'");

                FileStream fs = nfo.OpenRead();
                byte[] bytes = new byte[_maxContainerSize];

                int stackId = CreateStack(nfo.Name);
                // Full blocks are read only while more than one block remains, so the last block,
                // full or not, goes through the rest path. A 20 MiB file gives two 8 MiB blocks
                // and a 4 MiB rest; a file of exactly 8 MiB is read whole as the rest. An empty
                // file writes no chunk.
                while (fs.Position < fs.Length - _maxContainerSize)
                {
                    fs.Read(bytes, 0, _maxContainerSize);
                    // Once the stack holds 8 MiB, GetBestContainer picks the full chunk size, so
                    // each of these Write calls moves one 8 MiB chunk to a container.
                    this.Write(stackId, bytes);
                    Debug.WriteLine(stackId.ToString().PadRight(4) + " | " + bytes[0].ToString().PadRight(3) + " | " + bytes[1].ToString().PadRight(3) + " | " + bytes[2].ToString().PadRight(3) + " | " + bytes[3].ToString().PadRight(3));
                }
                if (fs.Position != fs.Length)
                {
                    byte[] bytesRest = new byte[fs.Length - fs.Position];
                    fs.Read(bytesRest, 0, (int)(fs.Length - fs.Position));
                    this.Write(stackId, bytesRest);
                }
                // Closing writes any pending bytes and records the chunk table, the file name and
                // the size.
                this.CloseStack(stackId);
                fs.Close();

                return true;
            }
            else
                return false;
        }
        #endregion

        #region Container-Magie
        public string ContainerName
        {
            get
            {
                return _containerName;
            }
            set
            {
                _containerName = value;
            }
        }
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                // The current store is saved and its files and containers are closed before the
                // new path is loaded.
                if (value != Path)
                {
                    // Save writes the index files into the old directory before its streams are
                    // closed.
                    Save();

                    ChunkFile.Close();
                    InfoFile.Close();
                    foreach (List<Container> group in _container)
                        foreach (Container c in group)
                            c.Close();
                    // Load appends groups, so the list is cleared first. Stacks still open in
                    // _stack are not cleared and continue into the new directory.
                    _container.Clear();

                    Load(value);
                }
            }
        }
        /// <summary>
        /// Counts every record, including those flagged Deleted, since no filter is applied.
        /// </summary>
        public int NumFiles
        {
            get
            {
                return _files.Count();
            }
        }

        public ulong PossibleContainerListSize
        {
            get
            {
                ulong possibleFileSize = 0;
                int num = 0;
                // Each of the up to 255 groups that does not exist yet counts as 256 possible
                // containers, and each existing group adds its missing containers up to 256. Unused
                // slots are counted at the largest chunk size, existing containers at their own
                // chunk size. One group of four containers gives 254 * 256 + 252 = 65276 unused slots.
                num += ((MaxGroups - _container.Count) * 256);

                for (int i = 0; i < _container.Count; i++)
                {
                    num += (256 - _container[i].Count);
                    for (int u = 0; u < _container[i].Count; u++)
                    {
                        possibleFileSize += (ulong)_container[i][u].ChunkSize;
                    }
                }
                // The product is computed in ulong: 65532 unused slots of 8388608 bytes overflow
                // an int.
                return possibleFileSize + (ulong)num * (ulong)_maxContainerSize;
            }
        }
        /// <summary>
        /// Sums ContainerSize over every container in every group.
        /// </summary>
        public long Size
        {
            get
            {
                long n = 0;
                for (int i = 0, e = _container.Count; i < e; i++)
                {
                    for (int k = 0, l = _container[i].Count; k < l; k++)
                        n += _container[i][k].ContainerSize;
                }
                return n;
            }
        }
        /// <summary>
        /// Adds up the container count of each group.
        /// </summary>
        public int NumContainers
        {
            get
            {
                int n = 0;
                for (int i = 0, e = _container.Count; i < e; i++)
                    n += _container[i].Count;
                return n;
            }
        }
        public int NumGroups
        {
            get
            {
                return _container.Count;
            }
        }

        /// <summary>
        /// Durations of the last Load and Save, stored as DateTime values counted from tick zero;
        /// each stays zero until its first run.
        /// </summary>
        private DateTime loadDuration = new DateTime(0);
        public DateTime LoadDuration { get { return loadDuration; } }
        private DateTime saveDuration = new DateTime(0);
        public DateTime SaveDuration { get { return saveDuration; } }
        #endregion
        #endregion
        #region Neue Methoden

        /// <summary>
        /// Overloads without a range read from StartPos to Size. The int forms look the file up in
        /// _files and throw for an index outside it.
        /// </summary>
        public byte[] ReadBytes(int FileIndex)
        {
            return ReadBytes(_files[FileIndex]);
        }
        public byte[] ReadBytes(ContainerFile File)
        {
            return ReadBytes(File, 0, File.Size);
        }

        public byte[] ReadBytes(int FileIndex, long StartPos)
        {
            return ReadBytes(_files[FileIndex], StartPos);
        }
        public byte[] ReadBytes(ContainerFile File, long StartPos)
        {
            return ReadBytes(File, StartPos, File.Size - StartPos);
        }

        public byte[] ReadBytes(int FileIndex, long StartPos, long Length)
        {
            return ReadBytes(_files[FileIndex], StartPos, Length);
        }
        /// <summary>
        /// Returns Length bytes from StartPos, cut at the file's end. Chunk lengths come from their
        /// containers, so chunks before StartPos are skipped without reading their data. With
        /// 128-byte chunks, StartPos 200 and Length 100: chunk 0 is skipped, leaving 72; chunk 1
        /// gives bytes 72 to 127 (56 bytes); chunk 2 gives the remaining 44 from its start.
        /// </summary>
        public byte[] ReadBytes(ContainerFile File, long StartPos, long Length)
        {
            long targetLen = Length;
            // Length is capped at the bytes left after StartPos: Size 300, StartPos 250 and Length
            // 100 give 50.
            if (targetLen > File.Size - StartPos)
                targetLen = File.Size - StartPos;

            byte[] data = new byte[0];

            Debug.WriteLine("ReadBytes 1: " + StartPos.ToString() + " | " + Length.ToString() + " | " + targetLen.ToString());
            for (int i = 0, e = File.NumChunks; i < e; i++)
            {
                int ChunkLen = GetContainerLenFromChunk(File.ChunkPos, i);
                // Taken before StartPos is reduced, so it is the offset inside the current chunk;
                // Math.Max keeps a negative start at 0.
                long _targetPos = Math.Max(0, StartPos);

                Debug.WriteLine("ReadBytes 2: " + i.ToString() + " | " + _targetPos.ToString() + " | " + ChunkLen.ToString());

                if (StartPos <= ChunkLen)
                {
                    int _targetLen = (int)Math.Min(targetLen, ChunkLen - StartPos);
                    byte[] _data = ReadChunk(File.ChunkPos, i).Skip((int)_targetPos).Take(_targetLen).ToArray();

                    Debug.WriteLine("ReadBytes X: " + _targetPos.ToString() + " | " + _targetLen.ToString() + " | " + _data.Length.ToString());

                    // targetLen, capped at Size above, keeps any bytes past the file's end out of
                    // the result.
                    data = data.Concat(_data).ToArray();
                    // Later chunks are read from their start.
                    StartPos = 0;
                    targetLen -= _data.Length;
                }
                else
                {
                    StartPos -= ChunkLen;
                }

                // Stops once enough bytes are collected; if the chunks run out first, fewer bytes
                // are returned.
                if (targetLen <= 0)
                    break;
            }

            return data;
        }

        #endregion

        #region Stacking
        /// <summary>
        /// Fills the first free slot among ids 0 to 255 with a new stack named FileName and marks
        /// it unfinished. Returns -1 when all 256 slots are open.
        /// </summary>
        public int CreateStack(string FileName)
        {
            for (int i = 0; i < 256; i++)
            {
                if (_stack[i] == null)
                {
                    _stack[i] = new ContainerStack(FileName);
                    _stack[i].IsDone = false;
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Same as above, for a stack without a file name.
        /// </summary>
        public int CreateStack()
        {
            for (int i = 0; i < 256; i++)
            {
                if (_stack[i] == null)
                {
                    _stack[i] = new ContainerStack();
                    _stack[i].IsDone = false;
                    return i;
                }
            }
            return -1;
        }
        public int CloseStack(int StackId)
        {
            // IsDone must be set before the last writes, because GetBestContainer picks a
            // chunk size that fits the remaining bytes only for a finished stack.
            _stack[StackId].IsDone = true;
            WriteAllStack(StackId);

            // The chunk table is appended to chunk.cli and the name record to fileinfos.cli, and
            // their positions and the table length go into the new record.
            ContainerFile file = new ContainerFile();
            byte[] fileStacks = _stack[StackId].getStackPositions();

            file.UploadDate = DateTime.Now;
            file.FileInfoPos = WriteFileInfo(new FileInfoX(_stack[StackId].FileName));
            file.ChunkPos = WriteChunk(fileStacks);
            file.ChunkLen = fileStacks.Length;

            // Size is the byte count the stack reports as written; the readers use it to cut the
            // last chunk.
            file.Size = _stack[StackId].WrittenBytes;

            file.MediaType = Mime.getMediaType(_stack[StackId].FileName);

            // The slot is freed before the record is added, so CreateStack can hand the id out
            // again.
            _stack[StackId] = null;

            // The returned index is the record's position in _files. The record reaches files.cli
            // only on the next Save.
            int c = _files.Count();
            _files.Add(file);
            return c;
        }

        private void WriteStack(int stackId)
        {
            WriteStack(_stack[stackId]);
        }
        private void WriteStack(ContainerStack stack)
        {
            Container cont = GetBestContainer(stack);
            // At most one chunk's worth of bytes is taken from the stack per call, and the slot
            // returned by the container is recorded as the next chunk entry. Until the stack is
            // done only full chunks are written, since every chunk but the last is read whole.
            if (!stack.IsDone && stack.Size < cont.ChunkSize) return;
            ushort cpos = cont.WriteChunk(stack.read(cont.ChunkSize));

            // The container and slot of each written chunk are recorded on the stack; CloseStack
            // later stores getStackPositions as the chunk table.
            stack.AddStackPosition(cont, cpos);
        }

        private void WriteAllStack(int stackId)
        {
            WriteAllStack(_stack[stackId]);
        }
        /// <summary>
        /// Writes chunks until the stack reports no bytes left, asking GetBestContainer again each
        /// time. A finished 9 MiB stack gives one 8 MiB chunk and then one 2 MiB chunk for the last
        /// 1 MiB. The loop relies on each read taking bytes off the stack.
        /// </summary>
        private void WriteAllStack(ContainerStack stack)
        {
            while (stack.Size > 0)
            {
                Container cont = GetBestContainer(stack);
                ushort cpos = cont.WriteChunk(stack.read(cont.ChunkSize));
                Debug.WriteLine("Writ: " + cont.GroupId.ToString().PadLeft(3) + " | " + cont.ContainerId.ToString().PadLeft(3) + " | " + cpos.ToString().PadLeft(3) + " | ");
                stack.AddStackPosition(cont, cpos);
            }
        }
        #endregion

        #region Laden/Speichern von Info-Dateien

        /// <summary>
        /// Parses container.cli after the header and version: a length byte with that many ASCII
        /// bytes for the name, a group count byte, then one count byte per group. Containers are
        /// reopened from group\id.cnt with ids 0 to count - 1, using the Container constructor
        /// without a chunk size.
        /// </summary>
        private void LoadVersion_0101(BinaryReader br)
        {
            byte[] numb = new byte[1];
            br.Read(numb, 0, 1);

            byte[] c = new byte[numb[0]];
            br.Read(c, 0, numb[0]);
            _containerName = Encoding.ASCII.GetString(c);

            byte[] numG = new byte[1];
            br.Read(numG, 0, 1);
            // Group ids follow the file order, so the i-th count byte belongs to folder i.
            for (int i = 0; i < numG[0]; i++)
            {
                byte[] numc = new byte[1];
                br.Read(numc, 0, 1);
                _container.Add(new List<Container>());
                for (int k = 0; k < numc[0]; k++)
                {
                    _container[i].Add(new Container((byte)i, (byte)k, _path + i.ToString() + "\\" + k.ToString() + ".cnt"));
                }
            }
        }
        /// <summary>
        /// Reads the int32 record count, then 38 bytes per record: size, upload ticks, flags, media
        /// type, info position, chunk-table position and chunk-table length, in the order
        /// SaveFileVersion_0101 writes them.
        /// </summary>
        private void LoadFileVersion_0101(BinaryReader br)
        {
            int numFiles = br.ReadInt32();
            for (int i = 0, e = numFiles; i < e; i++)
            {
                long size = br.ReadInt64();
                long dateTicks = br.ReadInt64();
                byte flags = br.ReadByte();

                byte mediaType = br.ReadByte();

                long posInfo = br.ReadInt64();
                long posStack = br.ReadInt64();
                int posStacklen = br.ReadInt32();

                ContainerFile file = new ContainerFile();

                file.Size = size;
                file.UploadDate = new DateTime(dateTicks);
                // Only bit 0 of flags is read, as the Deleted mark.
                file.Deleted = (flags & 0x01) == 0x01;


                file.MediaType = (Mime.eMediaType)(mediaType);
                file.FileInfoPos = posInfo;

                file.ChunkPos = posStack;
                file.ChunkLen = posStacklen;

                _files.Add(file);
            }
        }

        /// <summary>
        /// Writes the version, then the name as a length byte plus ASCII bytes (a null name as
        /// length 0), the group count, and one container count byte per group. ASCII encoding
        /// stores characters outside its range as '?'.
        /// </summary>
        private bool SaveVersion_0101(BinaryWriter bw)
        {
            bw.Write(Version);

            if (_containerName == null)
            {
                bw.Write((byte)0);
            }
            else
            {
                byte[] b = Encoding.ASCII.GetBytes(_containerName);
                bw.Write((byte)b.Length);
                bw.Write(b);
            }
            bw.Write((byte)_container.Count);
            for (int i = 0; i < _container.Count; i++)
            {
                bw.Write((byte)_container[i].Count);
            }
            return true;
        }
        /// <summary>
        /// Writes the version, the int32 record count, and one 38-byte record per file (8 + 8 + 1 +
        /// 1 + 8 + 8 + 4). Records flagged Deleted are still written, with bit 0 set.
        /// </summary>
        private bool SaveFileVersion_0101(BinaryWriter bw)
        {
            bw.Write(Version);

            bw.Write(_files.Count);
            for (int i = 0; i < _files.Count; i++)
            {
                byte flags = 0;
                if (_files[i].Deleted)
                    flags |= 0x01;

                bw.Write(_files[i].Size);
                bw.Write(_files[i].UploadDate.Ticks);
                bw.Write(flags);

                bw.Write((byte)(_files[i].MediaType));

                bw.Write(_files[i].FileInfoPos);

                bw.Write(_files[i].ChunkPos);
                bw.Write(_files[i].ChunkLen);

                Debug.WriteLine(_files[i].ToString());
            }
            return true;
        }
        #endregion
    }
}
