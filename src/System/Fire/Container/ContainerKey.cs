/*
 * Keeps byte keys for XOR-style masking and persists them in a key file. ContainerKey repeats its
 * bytes over any input length, and its operators return new arrays that combine each input byte
 * with the key byte at the same index. ContainerKeyList maps int indexes to keys and fills gaps
 * first when adding. By default it saves the whole list after each Add. Load and Save share the
 * binary layout written by the Version 0101 region.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System.Fire.Container
{
    public class ContainerKey
    {
        Byte[] _k;

        public ContainerKey() { }
        public ContainerKey( Byte[] Key ) { this._k = Key; }

        public Byte[] Key { get { return _k; } set { _k = value; } }
        /// <summary>
        /// The index wraps modulo the key length, so length 4 and index 6 give byte 2. The key must
        /// be set and non-empty, or this throws.
        /// </summary>
        public Byte GetAt(int index) { return _k[index % _k.Length]; }
        public int Length { get { return _k.Length; } }

        /// <summary>
        /// The result has the input's length, and the input array is not changed.
        /// </summary>
        public static Byte[] operator |(ContainerKey key, Byte[] s)
        {
            Byte[] Data = new Byte[s.Length];
            for (int c = 0, l = s.Length; c < l; c++) Data[c] = (Byte)(s[c] | key.GetAt(c));
            return Data;
        }

        public static Byte[] operator &(ContainerKey key, Byte[] s)
        {
            Byte[] Data = new Byte[s.Length];
            for (int c = 0, l = s.Length; c < l; c++) Data[c] = (Byte)(s[c] & key.GetAt(c));
            return Data;
        }

        public static Byte[] operator ^(ContainerKey key, Byte[] s)
        {
            Byte[] Data = new Byte[s.Length];
            for (int c = 0, l = s.Length; c < l; c++) Data[c] = (Byte)(s[c] ^ key.GetAt(c));
            return Data;
        }

        /// <summary>
        /// The string variants encode with Encoding.Default, whose byte mapping depends on the
        /// platform.
        /// </summary>
        public static Byte[] operator |(ContainerKey key, String s)
        {
            return key | System.Text.Encoding.Default.GetBytes(s);
        }

        public static Byte[] operator &(ContainerKey key, String s)
        {
            return key & System.Text.Encoding.Default.GetBytes(s);
        }

        public static Byte[] operator ^(ContainerKey key, String s)
        {
            return key ^ System.Text.Encoding.Default.GetBytes(s);
        }

    }

    public class ContainerKeyList
    {
        /// <summary>
        /// Maps index to key. After loading, the indexes need not be contiguous.
        /// </summary>
        private Dictionary<int, ContainerKey> _k = new Dictionary<int, ContainerKey>();
        private String path;

        private ushort Version = 257;
        
        /// <summary>
        /// Loads keylist.cky relative to the working directory. That name also becomes the Save
        /// target, even when the file does not exist.
        /// </summary>
        public ContainerKeyList() { this.Load("keylist.cky"); }
        public ContainerKeyList(String File) { this.Load(File); }

        public int Count { get { return _k.Count; } }

        /// <summary>
        /// Stores a new 32768-byte random key at the first free index and saves the list to the
        /// loaded path.
        /// </summary>
        public int Add()
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(this.GenerateKey()));
            this.Save();
            return key;
        }

        public int Add(int size)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(this.GenerateKey(size)));
            this.Save();
            return key;
        }
        public int Add(Byte[] Key)
        {

            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(Key));
            this.Save();
            return key;
        }

        /// <summary>
        /// ASCII encoding turns characters outside ASCII into '?'.
        /// </summary>
        public int Add(String Key)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(Encoding.ASCII.GetBytes(Key)));
            this.Save();
            return key;
        }

        /// <summary>
        /// With bAutoSave false, the new key stays only in memory until Save is called.
        /// </summary>
        public int Add(bool bAutoSave)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(this.GenerateKey()));
            if (bAutoSave) this.Save();
            return key;
        }

        public int Add(int size, bool bAutoSave)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(this.GenerateKey(size)));
            if(bAutoSave) this.Save();
            return key;
        }

        public int Add(Byte[] Key, bool bAutoSave)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(Key));
            if (bAutoSave) this.Save();
            return key;
        }

        public int Add(String Key, bool bAutoSave)
        {
            int key = this.NextFreePosition();
            this._k.Add(key, new ContainerKey(Encoding.ASCII.GetBytes(Key)));
            if (bAutoSave) this.Save();
            return key;
        }

        /// <summary>
        /// A missing index throws KeyNotFoundException.
        /// </summary>
        public Byte[] Get(int index)
        {
            return this._k[index].Key;
        }

        /// <summary>
        /// Does not save; call Save to persist the change.
        /// </summary>
        public void Set(int index, String Key)
        {
            this._k[index].Key = Encoding.ASCII.GetBytes(Key);
        }

        public void Set(int index, Byte[] Key)
        {
            this._k[index].Key = Key;
        }

        private byte[] GenerateKey()
        {
            // The random bytes come from RandomNumberGenerator, the platform's cryptographic
            // generator.
            Byte[] Key = new Byte[32768];
            using (RandomNumberGenerator _R = RandomNumberGenerator.Create())
            {
                _R.GetBytes(Key);
            }
            return Key;
        }

        private byte[] GenerateKey(int size)
        {
            Byte[] Key = new Byte[size];
            using (RandomNumberGenerator _R = RandomNumberGenerator.Create())
            {
                _R.GetBytes(Key);
            }
            return Key;
        }
        
        /// <summary>
        /// Only a file over 6 bytes with the matching signature replaces the current keys;
        /// otherwise they stay and the method returns false. The stored version is read to move
        /// past it, but it is not checked.
        /// </summary>
        public bool Load(String file)
        {
            path = file;
            if (System.IO.File.Exists(file))
            {
                using (FileStream _f = new FileStream(file, FileMode.Open))
                {
                    if (_f.Length > 6)
                    {
                        BinaryReader br = new BinaryReader(_f);
                        Byte[] header_byte = br.ReadBytes(4);
                        if (header_byte[0] == 0x43 && header_byte[1] == 0x4B && header_byte[2] == 0x45 && header_byte[3] == 0x59)
                        {
                            UInt16 version = br.ReadUInt16();
                            bool bLoad = this.LoadVersion_0101(br);
                            _f.Close();
                            return bLoad;
                        }
                    }
                }
            }
            return false;
        }

        public bool Save()
        {
            return this.Save(this.path);
        }

        /// <summary>
        /// Rewrites the file from scratch with the signature and then the Version 0101 body. For
        /// example, one 32768-byte key makes 4 + 2 + 4 + 4 + 4 + 32768 = 32786 bytes.
        /// </summary>
        public bool Save(String file)
        {
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            FileStream _f = new FileStream(file, FileMode.OpenOrCreate);
            BinaryWriter bw = new BinaryWriter(_f);

            bw.Write( new byte[] { 0x43, 0x4B, 0x45, 0x59 } );
            bool sl = this.SaveVersion_0101(bw);
            bw.Close();

            return sl;
        }

        /// <summary>
        /// Returns the lowest unused index below Count, or Count itself. For example, keys {0, 1,
        /// 3} give 2, and keys {0, 1, 2} give 3.
        /// </summary>
        public int NextFreePosition()
        {
            Int32 c = _k.Count;
            for( int p = 0; p<c; p++ )
                if ( !_k.ContainsKey(p) )
                {
                    return p;
                }
            return _k.Count;
        }

        #region Version 0101
        /// <summary>
        /// Reads the count, then for each entry an Int32 index, an Int32 length and that many key
        /// bytes, in the order SaveVersion_0101 writes them. A duplicate index throws from
        /// Dictionary.Add.
        /// </summary>
        private bool LoadVersion_0101( BinaryReader br )
        {
            this._k = new Dictionary<int, ContainerKey>();
            int count = br.ReadInt32();
            for (int c = 0; c < count; c++)
            {
                int index = br.ReadInt32();
                int length = br.ReadInt32();
                byte[] key = br.ReadBytes(length);
                this._k.Add(index, new ContainerKey(key));
            }

            return true;
        }

        private bool SaveVersion_0101( BinaryWriter bw )
        {
            // The version goes right after the signature that Save wrote.
            bw.Write(this.Version);
            bw.Write(this._k.Count());
            foreach(var entry in this._k)
            {
                bw.Write(entry.Key);
                bw.Write(entry.Value.Length);
                bw.Write(entry.Value.Key);
            }
            return true;
        }
        #endregion

    }
}
