using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Fire.Serialize.Annotations;
using System.Fire.Serialize.Property;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Fire.Serialize
{
    /// <summary>
    /// Provides serialization functionality to encode an runtime Object to platform-independent byte sequence
    /// </summary>
    public class Serializer
    {
        protected const ArraySize DefaultArraySize = ArraySize.bits_32;
        protected const ArraySize DefaultStringSize = ArraySize.bits_16;
        protected const ByteOrder DefaultByteOrder = ByteOrder.BigEndian;
        protected const StringEncoding DefaultStringEncoding = StringEncoding.UTF8;

        // The types of the null fields whose empty values are being written on this thread.
        [ThreadStatic] private static HashSet<Type> emptyFieldTypes;

        protected static void echange<T>(ref T n1, ref T n2) { T tmp = n1; n1 = n2; n2 = tmp; }

        protected static void ChangeEndian(byte[] n, int startIndex, int length)
        {
            // Reverses the bytes of the range in place. For startIndex 0 and length 4 it swaps 0↔3
            // and 1↔2. With an odd length the middle byte stays put. Every caller in this file
            // passes startIndex 0.
            for (int i = startIndex; i < startIndex + (length / 2); i++)
                echange<byte>(ref n[i], ref n[startIndex + length - i - 1]);
        }

        protected static decimal ByteArrayToDecimal(byte[] src, int offset)
        {
            // Builds a decimal from a 16-byte block. Bytes 0–11 are read as three host-order Int32
            // values (lo, mid, hi), byte 14 is the scale and byte 15 equals 128 when negative. For
            // example, scale 2 with lo 12345 gives 123.45.
            return new decimal(
        BitConverter.ToInt32(src, offset),
        BitConverter.ToInt32(src, offset+4),
        BitConverter.ToInt32(src, offset+8),
        src[offset+15]==128,
        src[offset+14]
    );
        }

        protected static object BytesToN(byte[] n, int startIndex, Type type)
        {
            object output = null;
            if (type == null) return null;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    output = n[0] == 1;
                    break;
                case TypeCode.Byte:
                    output = n[0];
                    break;
                case TypeCode.Double:
                    // The bytes are reversed into host order for BitConverter. They are then
                    // reversed back after the read, so the caller's buffer is left in big-endian
                    // order. This lets the same buffer be decoded twice, as the probe-then-read
                    // sequence does.
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    output = BitConverter.ToDouble(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    break;
                case TypeCode.Int16:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    output = BitConverter.ToInt16(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    break;
                case TypeCode.Int32:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    output = BitConverter.ToInt32(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    break;
                case TypeCode.Int64:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    output = BitConverter.ToInt64(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    break;
                case TypeCode.Single:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    output = BitConverter.ToSingle(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    break;
                case TypeCode.UInt16:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    output = BitConverter.ToUInt16(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    break;
                case TypeCode.UInt32:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    output = BitConverter.ToUInt32(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 4);
                    break;
                case TypeCode.UInt64:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    output = BitConverter.ToUInt64(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 8);
                    break;
                case TypeCode.SByte:
                    // SByte is stored with an offset of 128, so a stored byte above 127 maps back
                    // by subtracting 128. For example, 200 gives 72.
                    if (n[0] > 127) output = (SByte)(-128 + n[0]);
                    else output = (SByte)n[0];
                    break;
                case TypeCode.Decimal:
                    // Returns null so that the probe reports Decimal as unsupported. Decimal
                    // values are handled earlier by their own branch.
                    output = null;
                    break;
                case TypeCode.Char:
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    output = BitConverter.ToChar(n, startIndex);
                    if (BitConverter.IsLittleEndian) ChangeEndian(n, startIndex, 2);
                    break;
                case TypeCode.DateTime:
                    // Null here likewise marks DateTime as unsupported in the primitive decoder.
                    output = null;
                    break;
                default:
                    output = null;
                    break;
            }

            return output;
        }

        #region SERIALIZE

        /// <summary>
        /// Serialize an object to File (default: 32 Bit Array-Size, UTF-8 String-Encoding)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="o">Object to serialize</param>
        public static void SerializeObject(string FilePath, object o)
        {
            // FileMode.Create truncates an existing file, so earlier contents are replaced.
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeObject(fs, o, ArraySize.bits_32, StringEncoding.UTF8);
            fs.Close();
        }

        /// <summary>
        /// Serialize an object to File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="o">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        public static void SerializeObject(string FilePath, object o, ArraySize size)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeObject(fs, o, size, StringEncoding.UTF8);
            fs.Close();
        }

        /// <summary>
        /// Serialize an object to Stream (default: 32 Bit Array-Size, UTF-8 String-Encoding)
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="o">Object to serialize</param>
        public static void SerializeObject(Stream str, object o)
        {
            SerializeObject(str, o, ArraySize.bits_32, StringEncoding.UTF8);
        }

        /// <summary>
        /// Serialize an object to File (default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="o">Object to serialize</param>
        public static void SerializeObject(string FilePath, object o, StringEncoding encode)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeObject(fs, o, ArraySize.bits_32, encode);
            fs.Close();
        }

        /// <summary>
        /// Serialize an object to File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="o">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeObject(string FilePath, object o, ArraySize size, StringEncoding encode)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeObject(fs, o, size, encode);
            fs.Close();
        }

        /// <summary>
        /// Serialize an object to Stream (UTF-8 String-Encoding)
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="o">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        public static void SerializeObject(Stream str, object o, ArraySize size)
        {
            SerializeObject(str, o, size, StringEncoding.UTF8);
        }

        /// <summary>
        /// Serialize an object to Stream (32 Bit Array-Size)
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="o">Object to serialize</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeObject(Stream str, object o, StringEncoding encode)
        {
            SerializeObject(str, o, ArraySize.bits_32, encode);
        }

        /// <summary>
        /// Serialize an object to Stream
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="o">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeObject(Stream str, object o, ArraySize size, StringEncoding encode)
        {
            // A null value writes no bytes at all; the format has no null marker. Null fields and
            // array elements are therefore written as their type's empty value.
            if (o == null) return;
            var Ty = o.GetType().GetTypeInfo();

            // Custom writers are looked up only among methods declared on the runtime type itself,
            // not inherited ones. They must be instance methods named ToDataStream whose first
            // parameter is a Stream.
            var MCustomSerializeStreamSum = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "ToDataStream") && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(Stream) && (!x.IsStatic));
            var MCustomSerializeStreamSumArray = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "ToDataStream") && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(ArraySize) && (!x.IsStatic));
            var MCustomSerializeStreamSumEncoding = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "ToDataStream") && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(StringEncoding) && (!x.IsStatic));
            var MCustomSerializeStreamSumArrayEncoding = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "ToDataStream") && x.GetParameters().Length == 3 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(ArraySize) && x.GetParameters()[2].ParameterType == typeof(StringEncoding) && (!x.IsStatic));

            // Custom Serialition Function (Option 1)
            if (MCustomSerializeStreamSumArrayEncoding != null)
                MCustomSerializeStreamSumArrayEncoding.Invoke(o, new object[] { str, size, encode });

            // Custom Serialition Function (Option 2)
            else if (MCustomSerializeStreamSumEncoding != null)
                MCustomSerializeStreamSumEncoding.Invoke(o, new object[] { str, encode });

            // Custom Serialition Function (Option 3)
            else if (MCustomSerializeStreamSumArray != null)
                MCustomSerializeStreamSumArray.Invoke(o, new object[] { str, size });

            // Custom Serialition Function (Option 4)
            else if (MCustomSerializeStreamSum != null)
                MCustomSerializeStreamSum.Invoke(o, new object[] { str });

            // Standart Serialiter: String
            else if (o.GetType() == typeof(String))
            {
                var s = (string)o;
                Debug.WriteLine("String: " + o?.ToString());
                byte[] bytes;
                if (encode == StringEncoding.UTF8) bytes = Encoding.UTF8.GetBytes(s);
                else if (encode == StringEncoding.UTF7) bytes = Encoding.UTF7.GetBytes(s);
                else if (encode == StringEncoding.UTF32) bytes = Encoding.UTF32.GetBytes(s);
                else if (encode == StringEncoding.Asci) bytes = Encoding.ASCII.GetBytes(s);
                else bytes = Encoding.Unicode.GetBytes(s);
                // Strings always carry a 2-byte length prefix, whatever array size was requested,
                // unless the mode is NullTerminated. The string reader always expects a UInt16
                // count for the same reason. The encoded bytes are written one element at a time
                // through SerializeArray.
                if (size == ArraySize.NullTerminated) SerializeArray(str, bytes, ArraySize.NullTerminated, encode);
                else SerializeArray(str, bytes, ArraySize.bits_16, encode);
                // In NullTerminated mode SerializeArray already writes one zero byte. These extra
                // zeros widen the terminator to one full code unit: 4 bytes for UTF-32 and 2 for
                // Unicode. This matches the unit width the reader scans in.
                if (size == ArraySize.NullTerminated)
                    if (encode == StringEncoding.UTF32) str.Write(new byte[3], 0, 3);
                    else if (encode == StringEncoding.Unicode) str.Write(new byte[1], 0, 1);
            }

            // Standart Serialiter: Memory-Stream
            else if (o.GetType() == typeof(MemoryStream))
            {
                Debug.WriteLine("MemoryStream: Length " + ((MemoryStream)o).Length);
                var memStr = (MemoryStream)o;
                // Streams longer than UInt32.MaxValue are written as length 0 with no payload,
                // which the reader restores as an empty stream.
                if (memStr.Length > 0xFFFFFFFF)
                {
                    SerializeObject(str, (UInt32)0, size, encode);
                }
                else
                {
                    // The 4-byte length is written through the UInt32 primitive path, so it is
                    // big-endian regardless of the array-size setting.
                    SerializeObject(str, (UInt32)memStr.Length, size, encode);

                    // The caller's position is saved and restored, so serializing does not move
                    // the source stream. The copy always starts from position 0.
                    long c = memStr.Position;
                    memStr.Position = 0;
                    while (memStr.Position < memStr.Length)
                    {
                        byte[] buffer = new Byte[10000];
                        int bytesRead = memStr.Read(buffer, 0, 10000);
                        str.Write(buffer, 0, bytesRead);
                    }
                    memStr.Position = c;
                }
            }

            // Standart Serialiter: Regex
            else if (o.GetType() == typeof(Regex))
            {
                Debug.WriteLine("RegEx: " + ((Regex)o).ToString());
                // RegexOptions is narrowed to 2 bytes, then the pattern is written as a string.
                // The reader consumes them in the same order.
                SerializeObject(str, (UInt16)((Regex)o).Options, size, encode);
                SerializeObject(str, ((Regex)o).ToString(), size, encode);
            }

            // Standart Serialiter: Image
            else if (o is Image)
            {
                Debug.WriteLine("Image");
                // The image is re-encoded as PNG and written as a length-prefixed MemoryStream, so
                // the reader decodes it with Image.FromStream. Every image is of a subclass such
                // as Bitmap, which takes this branch too.
                MemoryStream imgStr = new MemoryStream();
                ((Image)o).Save(imgStr, ImageFormat.Png);
                SerializeObject(str, imgStr, size, encode);
            }

            // Standart Serialiter: Version
            else if (o.GetType() == typeof(Version))
            {
                Debug.WriteLine("Version");
                SerializeObject(str, ((Version)o).Major, size, encode);
                SerializeObject(str, ((Version)o).Minor, size, encode);
                SerializeObject(str, ((Version)o).Build, size, encode);
                SerializeObject(str, ((Version)o).Revision, size, encode);
            }

            // Standart Serialiter: Uniform (UKR) Sources (URI)
            else if (o.GetType() == typeof(Uri))
            {
                Debug.WriteLine("Uri");
                // OriginalString is stored as written; the reader accepts it relative or absolute.
                SerializeObject(str, ((Uri)o).OriginalString, size, encode);
            }

            // Standart Serialiter: Rectangle
            else if (o.GetType() == typeof(Rectangle))
            {
                Debug.WriteLine("Rectangle");
                SerializeObject(str, ((Rectangle)o).X, size, encode);
                SerializeObject(str, ((Rectangle)o).Y, size, encode);
                SerializeObject(str, ((Rectangle)o).Width, size, encode);
                SerializeObject(str, ((Rectangle)o).Height, size, encode);
            }

            // Standart Serialiter: RectangleF
            else if (o.GetType() == typeof(RectangleF))
            {
                Debug.WriteLine("RectangleF");
                SerializeObject(str, ((RectangleF)o).X, size, encode);
                SerializeObject(str, ((RectangleF)o).Y, size, encode);
                SerializeObject(str, ((RectangleF)o).Width, size, encode);
                SerializeObject(str, ((RectangleF)o).Height, size, encode);
            }

            // Standart Serialiter: Size
            else if (o.GetType() == typeof(Size))
            {
                Debug.WriteLine("Size");
                SerializeObject(str, ((Size)o).Width, size, encode);
                SerializeObject(str, ((Size)o).Height, size, encode);
            }

            // Standart Serialiter: SizeF
            else if (o.GetType() == typeof(SizeF))
            {
                Debug.WriteLine("SizeF");
                SerializeObject(str, ((SizeF)o).Width, size, encode);
                SerializeObject(str, ((SizeF)o).Height, size, encode);
            }

            // Standart Serialiter: Point
            else if (o.GetType() == typeof(Point))
            {
                Debug.WriteLine("Point");
                SerializeObject(str, ((Point)o).X, size, encode);
                SerializeObject(str, ((Point)o).Y, size, encode);
            }

            // Standart Serialiter: PointF
            else if (o.GetType() == typeof(PointF))
            {
                Debug.WriteLine("PointF");
                SerializeObject(str, ((PointF)o).X, size, encode);
                SerializeObject(str, ((PointF)o).Y, size, encode);
            }

            // Standart Serialiter: Color
            else if (o.GetType() == typeof(Color))
            {
                Debug.WriteLine("Color");
                // Written in A, R, G, B order to match Color.FromArgb(a, r, g, b) on read. Each
                // channel is one byte.
                SerializeObject(str, ((Color)o).A, size, encode);
                SerializeObject(str, ((Color)o).R, size, encode);
                SerializeObject(str, ((Color)o).G, size, encode);
                SerializeObject(str, ((Color)o).B, size, encode);
            }

            // Standart Serialiter: CultureInfo
            else if (o.GetType() == typeof(CultureInfo))
            {
                Debug.WriteLine("CultureInfo");
                // Only the LCID is stored, so the reader rebuilds the culture from that number
                // alone.
                SerializeObject(str, ((CultureInfo)o).LCID, size, encode);
            }

            // Standart Serialiter: Font
            else if (o.GetType() == typeof(Font))
            {
                Debug.WriteLine("Font");
                // Font is written as a style byte, a float size, a unit byte and then the family
                // name. The reader at the Font branch reads this order and passes the name first
                // to the Font constructor.
                SerializeObject(str, (Byte)((Font)o).Style, size, encode);
                SerializeObject(str, ((Font)o).Size, size, encode);
                SerializeObject(str, (Byte)((Font)o).Unit, size, encode);
                SerializeObject(str, ((Font)o).FontFamily.Name, size, encode);
            }

            // Standart Serialiter: Bool
            else if (o.GetType() == typeof(Boolean))
            {
                Debug.WriteLine("Boolean: " + ((bool)o ? "True" : "False"));
                if ((Boolean)o) str.WriteByte(1);
                else str.WriteByte(0);
            }

            // Standart Serialiter: SByte
            else if (o.GetType() == typeof(SByte))
            {
                Debug.WriteLine("SByte");
                byte[] bytes = new byte[1];
                // Stores SByte shifted by +128, so -128 becomes 0, 0 becomes 128 and 127 becomes
                // 255. The reader subtracts 128 to undo this, and BytesToN does the same.
                bytes[0] = (byte)((SByte)o + 128);
                str.Write(bytes, 0, 1);
            }

            // Standart Serialiter: Char
            else if (o.GetType() == typeof(Char))
            {
                Debug.WriteLine("Char");
                byte[] bytes = new byte[2];
                // Char is written in host byte order with no swap. The reader at the Char branch
                // also uses BitConverter without a swap, so both sides assume the same endianness.
                bytes = BitConverter.GetBytes((Char)o);
                str.Write(bytes, 0, 2);
            }

            // Standart Serialiter: Decimal
            else if (o.GetType() == typeof(Decimal))
            {
                Debug.WriteLine("Decimal");
                // Decimal.GetBits returns lo, mid, hi and a flags word. Each is written as a
                // big-endian Int32, giving 16 bytes, and the reader's Decimal branch rebuilds the
                // value from the same four ints.
                int[] i = Decimal.GetBits((Decimal)o);
                SerializeObject(str, i[0], size, encode);
                SerializeObject(str, i[1], size, encode);
                SerializeObject(str, i[2], size, encode);
                SerializeObject(str, i[3], size, encode);
            }

            // Standart Serialiter: DateTime
            else if (o.GetType() == typeof(DateTime))
            {
                Debug.WriteLine("DateTime");
                // Only Ticks are stored, so DateTimeKind is not preserved. The reader constructs
                // the value with the default kind.
                SerializeObject(str, ((DateTime)o).Ticks, size, encode);
            }

            // Standart Serialiter: Arrays
            else if (Ty.IsArray)
            {
                Debug.WriteLine("Array");
                SerializeArray(str, (Array)o, size, encode);
            }

            // Standart Serialiter: List
            else if (Ty.IsGenericType)
            {
                bool ie = false;
                // Matches the IEnumerable<> interface by name on the generic definition. Any
                // generic enumerable is then written like an array through dynamic dispatch to
                // Enumerable.ToArray.
                var interfaceName = typeof(IEnumerable<>).Name;
                var tyInterfaces = Ty.GetGenericTypeDefinition().GetInterfaces();
                foreach (var n in tyInterfaces) if (n.Name == interfaceName) { ie = true; break; }

                // A generic type that is not enumerable takes this branch and writes nothing.
                if (ie)
                {
                    SerializeArray(str, Enumerable.ToArray(o as dynamic), size, encode);
                }
            }

            // Standart Serialiter: Others
            else
            {
                byte[] bytes = null;

                // Byte gets its own case because BitConverter has no GetBytes overload for a
                // single byte.
                if (o.GetType() == typeof(Byte)) bytes = new byte[] { (Byte)o };
                else if (typeof(BitConverter).GetTypeInfo().DeclaredMethods.Any(x => x.Name == "GetBytes" && x.IsStatic && x.GetParameters().SingleOrDefault().ParameterType == o.GetType()))
                {
                    bytes = BitConverter.GetBytes(o as dynamic);
                }

                else
                {
                    //let's check if there is  something that i can use ^^
                    foreach (var field in Ty.DeclaredFields)
                        if ((field.IsPublic || field.IsAssembly) && !field.IsStatic && field.GetCustomAttribute(typeof(SerializeIgnore)) == null)
                        {
                            Debug.WriteLine("- " + field.Name + " [" + (field.IsPublic ? "Y" : "N") + (field.IsAssembly ? "Y" : "N") + (field.IsStatic ? "Y" : "N") + "]");
                            var value = field.GetValue(o);
                            // The empty value written for a null field must not need an empty value of
                            // the same type again, as a node with a null field of its own type would.
                            if (value == null && !(emptyFieldTypes ?? (emptyFieldTypes = new HashSet<Type>())).Add(field.FieldType))
                                throw new NotSupportedException("A null field of type " + field.FieldType + " has no empty value that ends.");
                            try { SerializeObject(str, value ?? createEmptyObject(field.FieldType), size, encode); }
                            finally { if (value == null) emptyFieldTypes.Remove(field.FieldType); }
                        }

                    return;
                }

                // BitConverter produces host order, so on little-endian hosts the bytes are
                // reversed to big-endian. For example, Int32 1 becomes 00 00 00 01.
                if (BitConverter.IsLittleEndian) ChangeEndian(bytes, 0, bytes.Length);

                str.Write(bytes, 0, bytes.Length);
            }
        }

        #endregion SERIALIZE

        #region DESERIALIZE

        /// <summary>
        /// Deserialize an Object from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(string FilePath)
        {
            return (T)DeserializeObject(FilePath, typeof(T));
        }

        /// <summary>
        /// Deserialize an Object from File
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(string FilePath, ArraySize size)
        {
            return (T)DeserializeObject(FilePath, typeof(T), size);
        }

        /// <summary>
        /// Deserialize an Object from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(string FilePath, StringEncoding encode)
        {
            return (T)DeserializeObject(FilePath, typeof(T), encode);
        }

        /// <summary>
        /// Deserialize an Object from File
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(string FilePath, ArraySize size, StringEncoding encode)
        {
            return (T)DeserializeObject(FilePath, typeof(T), size, encode);
        }

        /// <summary>
        /// Deserialize an Object from Stream (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(Stream str)
        {
            return (T)DeserializeObject(str, typeof(T));
        }

        /// <summary>
        /// Deserialize an Object from Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(Stream str, ArraySize size)
        {
            return (T)DeserializeObject(str, typeof(T), size);
        }

        /// <summary>
        /// Deserialize an Object from Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(Stream str, StringEncoding encode)
        {
            return (T)DeserializeObject(str, typeof(T), encode);
        }

        /// <summary>
        /// Deserialize an Object from Stream
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeObject<T>(Stream str, ArraySize size, StringEncoding encode)
        {
            return (T)DeserializeObject(str, typeof(T), size, encode);
        }

        /// <summary>
        /// Deserialize an Object from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(string FilePath, Type T)
        {
            // A missing or empty file returns null rather than throwing, so a value-type T causes
            // the cast in the generic wrapper to fail.
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                if (fs.Length > 0)
                {
                    object o = DeserializeObject(fs, T, ArraySize.bits_32, StringEncoding.UTF8);
                    fs.Close();
                    return o;
                }
                fs.Close();
            }
            return null;
        }

        /// <summary>
        /// Deserialize an Object from File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(string FilePath, Type T, ArraySize size)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                if (fs.Length > 0)
                {
                    object o = DeserializeObject(fs, T, size, StringEncoding.UTF8);
                    fs.Close();
                    return o;
                }
                fs.Close();
            }
            return null;
        }

        /// <summary>
        /// Deserialize an Object from Stream (UTF-8 String)
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(Stream str, Type T, ArraySize size)
        {
            // Returns null for an empty stream. This check needs a seekable stream.
            if (str.Length > 0)
                return DeserializeObject(str, T, size, StringEncoding.UTF8);
            else return null;
        }

        /// <summary>
        /// Deserialize an Object from Stream (32 Bit Array-Size)
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(Stream str, Type T)
        {
            if (str.Length > 0)
                return DeserializeObject(str, T, ArraySize.bits_32, StringEncoding.UTF8);
            else return null;
        }

        /// <summary>
        /// Deserialize an Object from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(string FilePath, Type T, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                if (fs.Length > 0)
                {
                    object o = DeserializeObject(fs, T, ArraySize.bits_32, encode);
                    fs.Close();
                    return o;
                }
                fs.Close();
            }
            return null;
        }

        /// <summary>
        /// Deserialize an Object from File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(string FilePath, Type T, ArraySize size, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                if (fs.Length > 0)
                {
                    object o = DeserializeObject(fs, T, size, encode);
                    fs.Close();
                    return o;
                }
                fs.Close();
            }
            return null;
        }

        /// <summary>
        /// Deserialize an Object from Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(Stream str, Type T, StringEncoding encode)
        {
            if (str.Length > 0)
                return DeserializeObject(str, T, ArraySize.bits_32, encode);
            else return null;
        }

        /// <summary>
        /// Deserialize an Object from Stream
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="T">The Type of the Deserialized Object</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static object DeserializeObject(Stream str, Type T, ArraySize size, StringEncoding encode)
        {
            // An empty stream returns null before any type lookup. Length requires a seekable
            // stream.
            if (str.Length == 0)
                return null;
            #region preprocessor

            TypeInfo Ty = T.GetTypeInfo();
            // Custom readers must be static, be declared on T itself, and return exactly T. A
            // method returning a base type or object is not found.
            MethodInfo MCustomDeserializeStreamSum = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "FromDataStream") && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.IsStatic && x.ReturnType == T);
            MethodInfo MCustomDeserializeStreamSumArray = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "FromDataStream") && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(ArraySize) && x.IsStatic && x.ReturnType == T);
            MethodInfo MCustomDeserializeStreamSumEncoding = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "FromDataStream") && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(StringEncoding) && x.IsStatic && x.ReturnType == T);
            MethodInfo MCustomDeserializeStreamSumArrayEncoding = Ty.DeclaredMethods.FirstOrDefault(x => (x.Name == "FromDataStream") && x.GetParameters().Length == 3 && x.GetParameters()[0].ParameterType == typeof(Stream) && x.GetParameters()[1].ParameterType == typeof(ArraySize) && x.GetParameters()[2].ParameterType == typeof(StringEncoding) && x.IsStatic && x.ReturnType == T);

            #endregion preprocessor

            #region Deserialization to the correct Type

            // Custom Deserialition Function (Option 1)
            if (MCustomDeserializeStreamSumArrayEncoding != null)
                return MCustomDeserializeStreamSumArrayEncoding.Invoke(null, new object[] { str, size, encode });

            // Custom Deserialition Function (Option 2)
            else if (MCustomDeserializeStreamSumEncoding != null)
                return MCustomDeserializeStreamSumEncoding.Invoke(null, new object[] { str, encode });

            // Custom Deserialition Function (Option 3)
            else if (MCustomDeserializeStreamSumArray != null)
                return MCustomDeserializeStreamSumArray.Invoke(null, new object[] { str, size });

            // Custom Deserialition Function (Option 4)
            else if (MCustomDeserializeStreamSum != null)
                return MCustomDeserializeStreamSum.Invoke(null, new object[] { str });

            // Standard Deserializer: String
            else if (T == typeof(string))
            {
                string result = "";

                // The length prefix here is always 2 bytes big-endian, matching the writer's fixed
                // bits_16 prefix for strings.
                if (size != ArraySize.NullTerminated)
                {
                    byte[] bytes = new byte[2];
                    str.Read(bytes, 0, 2);
                    if (BitConverter.IsLittleEndian) ChangeEndian(bytes, 0, 2);
                    int count = BitConverter.ToUInt16(bytes, 0);

                    // A count of zero yields the empty string and reads no payload.
                    if (count > 0)
                    {
                        byte[] Data = new byte[count];
                        str.Read(Data, 0, count);

                        if (encode == StringEncoding.UTF8) result = Encoding.UTF8.GetString(Data);
                        else if (encode == StringEncoding.UTF7) result = Encoding.UTF7.GetString(Data);
                        else if (encode == StringEncoding.UTF32) result = Encoding.UTF32.GetString(Data);
                        else if (encode == StringEncoding.Asci) result = Encoding.ASCII.GetString(Data);
                        else result = Encoding.Unicode.GetString(Data);
                    }
                }
                else
                {
                    List<byte> stringBytes = new List<byte>();
                    bool reading = true;
                    int len = 1;
                    // Width of one code unit to scan for the terminator. UTF-8 and UTF-7 use 1
                    // byte, Unicode 2 and UTF-32 4. Reading stops at the first unit whose bytes
                    // are all zero.
                    if (encode == StringEncoding.UTF32) len = 4;
                    else if (encode == StringEncoding.Asci) len = 1;
                    else if (encode == StringEncoding.Unicode) len = 2;

                    byte[] unit = new byte[len];
                    while (reading)
                    {
                        // End of stream also ends the string, so a missing terminator yields
                        // whatever bytes were read.
                        if (str.Read(unit, 0, len) <= 0) break;
                        bool allZero = true;
                        for (int i = 0; i < len; i++)
                            if (unit[i] != 0x00)
                            {
                                allZero = false;
                                break;
                            }

                        if (!allZero)
                            for (int i = 0; i < len; i++)
                                stringBytes.Add(unit[i]);
                        else
                        {
                            reading = false;
                        }
                    }

                    if (encode == StringEncoding.UTF8) result = Encoding.UTF8.GetString(stringBytes.ToArray());
                    else if (encode == StringEncoding.UTF7) result = Encoding.UTF7.GetString(stringBytes.ToArray());
                    else if (encode == StringEncoding.UTF32) result = Encoding.UTF32.GetString(stringBytes.ToArray());
                    else if (encode == StringEncoding.Asci) result = Encoding.ASCII.GetString(stringBytes.ToArray());
                    else result = Encoding.Unicode.GetString(stringBytes.ToArray());
                }

                return result;
            }

            // Standart Deserializer: Regex
            else if (T == typeof(Regex))
            {
                // Read order must match the writer: 2-byte options first, then the pattern.
                UInt16 options = DeserializeObject<UInt16>(str, size, encode);
                string pattern = DeserializeObject<String>(str, size, encode);
                return new Regex(pattern, (RegexOptions)options);
            }

            // Standart Deserializer: MemoryStream
            else if (T == typeof(MemoryStream))
            {
                MemoryStream ms = new MemoryStream();
                UInt32 len = DeserializeObject<UInt32>(str, size, encode);
                // Reads in chunks of at most 10000 bytes. For example, a length of 25000 reads
                // 10000, 10000 and then 5000. A short stream ends the loop early, so the result
                // can hold fewer bytes than announced.
                while (ms.Length < len)
                {
                    Int32 chunkSize = 10000;
                    if (len - ms.Length < 10000) chunkSize = (int)(len - ms.Length);
                    if (chunkSize >= 1)
                    {
                        byte[] buffer = new Byte[chunkSize];
                        int bytesRead = str.Read(buffer, 0, chunkSize);
                        if (bytesRead <= 0) break;
                        ms.Write(buffer, 0, bytesRead);
                    }
                    else break;
                }
                // The returned stream is positioned at its start, ready to be read.
                ms.Position = 0;
                return ms;
            }

            // Standart Deserializer: Uniform (UKR) Sources (URI)
            else if (T == typeof(Uri))
            {
                string uri = DeserializeObject<String>(str, size, encode);
                return new Uri(uri, UriKind.RelativeOrAbsolute);
            }

            // Standart Deserializer: Image
            else if (typeof(Image).IsAssignableFrom(T))
            {
                // Image.FromStream receives the MemoryStream as returned, positioned at its start.
                // An empty stream was written for a null image.
                MemoryStream imgStr = DeserializeObject<MemoryStream>(str, size, encode);
                return imgStr.Length == 0 ? null : Image.FromStream(imgStr);
            }

            // Standart Deserializer: Version
            else if (T == typeof(Version))
            {
                int major = DeserializeObject<int>(str, size, encode);
                int minor = DeserializeObject<int>(str, size, encode);
                int build = DeserializeObject<int>(str, size, encode);
                int revision = DeserializeObject<int>(str, size, encode);
                return build < 0 ? new Version(major, minor) : revision < 0 ? new Version(major, minor, build) : new Version(major, minor, build, revision);
            }

            // Standart Deserializer: Rectangle
            else if (T == typeof(Rectangle))
            {
                int x = DeserializeObject<int>(str, size, encode);
                int y = DeserializeObject<int>(str, size, encode);
                int width = DeserializeObject<int>(str, size, encode);
                int height = DeserializeObject<int>(str, size, encode);
                return new Rectangle(x, y, width, height);
            }

            // Standart Deserializer: RectangleF
            else if (T == typeof(RectangleF))
            {
                float x = DeserializeObject<float>(str, size, encode);
                float y = DeserializeObject<float>(str, size, encode);
                float width = DeserializeObject<float>(str, size, encode);
                float height = DeserializeObject<float>(str, size, encode);
                return new RectangleF(x, y, width, height);
            }

            // Standart Deserializer: Size
            else if (T == typeof(Size))
            {
                int width = DeserializeObject<int>(str, size, encode);
                int height = DeserializeObject<int>(str, size, encode);
                return new Size(width, height);
            }

            // Standart Deserializer: SizeF
            else if (T == typeof(SizeF))
            {
                float width = DeserializeObject<float>(str, size, encode);
                float height = DeserializeObject<float>(str, size, encode);
                return new SizeF(width, height);
            }

            // Standart Deserializer: Point
            else if (T == typeof(Point))
            {
                int x = DeserializeObject<int>(str, size, encode);
                int y = DeserializeObject<int>(str, size, encode);
                return new Point(x, y);
            }

            // Standart Deserializer: PointF
            else if (T == typeof(PointF))
            {
                float x = DeserializeObject<float>(str, size, encode);
                float y = DeserializeObject<float>(str, size, encode);
                return new PointF(x, y);
            }

            // Standart Deserializer: Color
            else if (T == typeof(Color))
            {
                byte alpha = DeserializeObject<byte>(str, size, encode);
                byte red = DeserializeObject<byte>(str, size, encode);
                byte green = DeserializeObject<byte>(str, size, encode);
                byte blue = DeserializeObject<byte>(str, size, encode);
                return Color.FromArgb(alpha, red, green, blue);
            }

            // Standart Deserializer: Font
            else if (T == typeof(Font))
            {
                byte style = DeserializeObject<byte>(str, size, encode);
                float emSize = DeserializeObject<float>(str, size, encode);
                byte unit = DeserializeObject<byte>(str, size, encode);
                string familyName = DeserializeObject<String>(str, size, encode);
                return new Font(familyName, emSize, (FontStyle)style, (GraphicsUnit)unit);
            }

            // Standart Deserializer: CultureInfo
            else if (T == typeof(CultureInfo))
            {
                int lcid = DeserializeObject<int>(str, size, encode);
                return new CultureInfo(lcid);
            }

            // Standart Deserializer: Bool
            else if (T == typeof(Boolean))
            {
                byte[] value = new byte[1];
                str.Read(value, 0, 1);
                return value[0] == 0x1;
            }

            // Standart Deserializer: SByte
            else if (T == typeof(SByte))
            {
                byte[] value = new byte[1];
                str.Read(value, 0, 1);
                // Reverses the +128 shift from the writer. For example, a stored 0 gives -128 and
                // a stored 255 gives 127.
                return (SByte)(-128 + value[0]);
            }

            // Standart Deserializer: Char
            else if (T == typeof(Char))
            {
                byte[] value = new byte[2];
                str.Read(value, 0, 2);
                // Reads the two bytes in host order, mirroring the writer, which did not convert
                // them to big-endian.
                return BitConverter.ToChar(value, 0);
            }

            // Standart Deserializer: Decimal
            else if (T == typeof(Decimal))
            {
                int[] n = new int[4];
                n[0] = (int)DeserializeObject(str, typeof(Int32), size, encode);
                n[1] = (int)DeserializeObject(str, typeof(Int32), size, encode);
                n[2] = (int)DeserializeObject(str, typeof(Int32), size, encode);
                n[3] = (int)DeserializeObject(str, typeof(Int32), size, encode);
                return new Decimal(n);
            }

            // Standart Deserializer: DateTime
            else if (T == typeof(DateTime))
            {
                return new DateTime((long)DeserializeObject(str, typeof(Int64), size, encode));
            }

            // Standart Deserializer: Arrays
            else if (Ty.IsArray)
                return DeserializeArray(str, Ty.GetElementType(), size, encode);

            // Standart Deserializer: List
            else if (Ty.IsGenericType && Ty.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                // Only exact List<> instances are rebuilt here. The elements are read as an array
                // of the generic argument and converted with dynamic dispatch. Other generic types
                // fall through to the field path.
                return Enumerable.ToList(DeserializeArray(str, Enumerable.First(Ty.GetGenericArguments()), size, encode) as dynamic);
            }

            // Standart Deserializer: Others
            else
            {
                // Value types first try the primitive decoder. Classes and unsupported structs go
                // straight to field-by-field reading.
                if (!T.IsClass)
                {
                    // The buffer length comes from the marshalled size of the type, for example 4
                    // bytes for Int32 and 8 for Double. It must match the width the writer
                    // produced through BitConverter.GetBytes.
                    byte[] bytes = new byte[Marshal.SizeOf(T)];

                    // A zero-filled buffer is passed first only to test whether BytesToN knows
                    // this type. It returns non-null for the supported primitives and null for
                    // everything else. The probe runs before any read, so unsupported value types
                    // consume nothing here and fall through to the field-by-field path below.
                    if (BytesToN(bytes, 0, T) != null)
                    {
                        str.Read(bytes, 0, bytes.Length);
                        return BytesToN(bytes, 0, T);
                    }
                }
                
                // Requires a parameterless constructor, or a value type. Fields are then filled in
                // the same order and with the same filter the writer used.
                var o = Activator.CreateInstance(Ty);
                foreach (var field in Enumerable.Where<FieldInfo>(Ty.DeclaredFields, x => (x.IsPublic || x.IsAssembly) && !x.IsStatic && x.GetCustomAttribute(typeof(SerializeIgnore)) == null))
                {
                    field.SetValue(o, DeserializeObject(str, field.FieldType, size, encode));
                }
                    // Struct fields are set on the boxed copy created above, so the changes are
                    // kept in the returned object.
                    return o;
            }

            #endregion Deserialization to the correct Type
        }

        #endregion DESERIALIZE

        #region ARRAY

        #region SERIALIZE

        /// <summary>
        /// Serialize an Array to File (Default: UTF-8 String)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="array">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        public static void SerializeArray(string FilePath, Array array, ArraySize size)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeArray(fs, array, size, StringEncoding.UTF8);
            fs.Close();
        }

        /// <summary>
        /// Serialize an Array to File (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="array">Object to serialize</param>
        public static void SerializeArray(string FilePath, Array array)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeArray(fs, array, ArraySize.bits_32, StringEncoding.UTF8);
            fs.Close();
        }

        /// <summary>
        /// Serialize an Array to Stream (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="array">Object to serialize</param>
        public static void SerializeArray(Stream str, Array array)
        {
            Serializer.SerializeArray(str, array, ArraySize.bits_32, StringEncoding.UTF8);
        }

        /// <summary>
        /// Serialize an Array to File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="array">Object to serialize</param>
        public static void SerializeArray(string FilePath, Array array, StringEncoding encode)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeArray(fs, array, ArraySize.bits_32, encode);
            fs.Close();
        }

        /// <summary>
        /// Serialize an Array to File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="array">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeArray(string FilePath, Array array, ArraySize size, StringEncoding encode)
        {
            var fs = new FileStream(FilePath, FileMode.Create);
            Serializer.SerializeArray(fs, array, size, encode);
            fs.Close();
        }

        /// <summary>
        /// Serialize an Array to Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="array">Object to serialize</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeArray(Stream str, Array array, StringEncoding encode)
        {
            Serializer.SerializeArray(str, array, ArraySize.bits_32, encode);
        }

        /// <summary>
        /// Serialize an Array to Stream
        /// </summary>
        /// <param name="str">The Output-Stream</param>
        /// <param name="array">Object to serialize</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        public static void SerializeArray(Stream str, Array array, ArraySize size, StringEncoding encode)
        {
            int sizeByteCount;
            byte[] sizeBytes;

            if (size == ArraySize.bits_8)
            {
                // The length must fit in a byte; it is widened so GetBytes returns a buffer, and
                // only the first byte is written. On little-endian hosts the 1-byte swap leaves
                // it unchanged. A length of 300 throws an OverflowException.
                sizeBytes = BitConverter.GetBytes((Int16)checked((byte)array.Length));
                sizeByteCount = 1;
            }
            else if (size == ArraySize.bits_32)
            {
                sizeBytes = BitConverter.GetBytes(array.Length);
                sizeByteCount = 4;
            }
            else
            {
                // This branch covers both bits_16 and NullTerminated. In NullTerminated mode the
                // prefix is never written; otherwise a length above 65535 throws.
                sizeBytes = BitConverter.GetBytes(size == ArraySize.NullTerminated ? (UInt16)array.Length : checked((UInt16)array.Length));
                sizeByteCount = 2;
            }

            // Converts the prefix to big-endian before writing. Only the first sizeByteCount bytes
            // are used.
            if (BitConverter.IsLittleEndian) ChangeEndian(sizeBytes, 0, sizeByteCount);
            if (size != ArraySize.NullTerminated) str.Write(sizeBytes, 0, sizeByteCount);

            // Elements are written with the same size and encoding settings. Nested arrays,
            // strings and objects therefore follow the outer mode, and the reader must use the
            // same settings.
            foreach (var n in array)
                Serializer.SerializeObject(str, n ?? createEmptyObject(array.GetType().GetElementType()), size, encode);

            // A single zero byte terminates a NullTerminated array. The reader peeks one byte
            // before each element, so an element whose encoding starts with a zero byte is read as
            // this terminator.
            if (size == ArraySize.NullTerminated)
                str.Write(new byte[1], 0, 1);
        }

        #endregion SERIALIZE

        #region DESERIALIZE

        /// <summary>
        /// Deserialize an Array from File (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(string FilePath, Type ElemType)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, ElemType, ArraySize.bits_32, StringEncoding.UTF8);
                fs.Close();
                return o;
            }
            // A missing file returns an empty array of ElemType.
            return createEmptyObject(ElemType.MakeArrayType());
        }

        /// <summary>
        /// Deserialize an Array from File (Default: UTF-8 String)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(string FilePath, Type ElemType, ArraySize size)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, ElemType, size, StringEncoding.UTF8);
                fs.Close();
                return o;
            }
            return createEmptyObject(ElemType.MakeArrayType());
        }

        /// <summary>
        /// Deserialize an Array from Stream (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(Stream str, Type ElemType)
        {
            return Serializer.DeserializeArray(str, ElemType, ArraySize.bits_32, StringEncoding.UTF8);
        }

        /// <summary>
        /// Deserialize an Array from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(string FilePath, Type ElemType, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, ElemType, ArraySize.bits_32, encode);
                fs.Close();
                return o;
            }
            return createEmptyObject(ElemType.MakeArrayType());
        }

        /// <summary>
        /// Deserialize an Array from File
        /// </summary>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(string FilePath, Type ElemType, ArraySize size, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, ElemType, size, encode);
                fs.Close();
                return o;
            }
            return createEmptyObject(ElemType.MakeArrayType());
        }

        /// <summary>
        /// Deserialize an Array from Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(Stream str, Type ElemType, StringEncoding encode)
        {
            return Serializer.DeserializeArray(str, ElemType, ArraySize.bits_32, encode);
        }

        /// <summary>
        /// Deserialize an Array from Stream
        /// </summary>
        /// <param name="str">The Input-Stream</param>
        /// <param name="ElemType">The Element-Type-Name of the Deserialized Array</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Array</returns>
        public static object DeserializeArray(Stream str, Type ElemType, ArraySize size, StringEncoding encode)
        {
            object result;
            if (size != ArraySize.NullTerminated)
            {
                int count;
                if (size == ArraySize.bits_8)
                {
                    // The count is read as a primitive of the configured width: 1, 4 or 2 bytes.
                    // This mirrors the prefix written by SerializeArray.
                    count = (byte)Serializer.DeserializeObject(str, typeof(byte), size, encode);
                }
                else if (size == ArraySize.bits_32)
                {
                    count = (int)Serializer.DeserializeObject(str, typeof(Int32), size, encode);
                }
                else
                {
                    count = (ushort)Serializer.DeserializeObject(str, typeof(UInt16), size, encode);
                }
                // Rejects negative counts and counts larger than the bytes left. This assumes each
                // element takes at least one byte. The check only runs when the stream can report
                // its length.
                if (count < 0 || (str.CanSeek && count > str.Length - str.Position))
                    throw new InvalidDataException("Array length exceeds the remaining stream length.");
                // Creates an ElemType[] of the exact count, so elements are assigned by index into
                // a correctly typed array.
                result = Activator.CreateInstance(ElemType.MakeArrayType(), count);

                for (int i = 0; i < count; i++)
                {
                    ((Array)result).SetValue(Serializer.DeserializeObject(str, ElemType, size, encode), i);
                }
            }
            else
            {
                bool reading = true;
                List<object> elements = new List<object>();
                while (reading)
                {
                    // Peeks one byte and rewinds, so the element reader sees the stream from its
                    // own start. This requires a seekable stream.
                    long position = str.Position;
                    byte[] next = new byte[1];
                    str.Read(next, 0, 1);
                    str.Position = position;

                    if (next[0] == 0x00)
                        reading = false;
                    else
                    {
                        elements.Add(DeserializeObject(str, ElemType, size, encode));
                    }
                }

                // Elements are collected before their count is known, then copied into an array
                // of ElemType.
                result = Array.CreateInstance(ElemType, elements.Count);
                Array.Copy(elements.ToArray(), (Array)result, elements.Count);
            }

            return result;
        }

        #endregion DESERIALIZE
      
        #region DESERIALIZE GENERIC

        /// <summary>
        /// Deserialize an Array from File (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(string FilePath)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, typeof(T).GetElementType(), ArraySize.bits_32, StringEncoding.UTF8);
                fs.Close();
                // T is the array type: its element type is read, and the result is converted back
                // to T through dynamic dispatch.
                return (T)(o as dynamic);
            }
            return createEmptyObject<T>();
        }

        /// <summary>
        /// Deserialize an Array from File (UTF-8 String)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(string FilePath, ArraySize size)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, typeof(T).GetElementType(), size, StringEncoding.UTF8);
                fs.Close();
                return (T)(o as dynamic);
            }
            return createEmptyObject<T>();
        }

        /// <summary>
        /// Deserialize an Array from Stream (Default: 32 Bit Array-Size and UTF-8 String)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(Stream str)
        {
            return (T)(Serializer.DeserializeArray(str, typeof(T).GetElementType(), ArraySize.bits_32, StringEncoding.UTF8) as dynamic);
        }

        /// <summary>
        /// Deserialize an Array from File (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(string FilePath, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, typeof(T).GetElementType(), ArraySize.bits_32, encode);
                fs.Close();
                return (T)(o as dynamic);
            }
            return createEmptyObject<T>();
        }

        /// <summary>
        /// Deserialize an Array from File
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="FilePath">The Path to the File</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(string FilePath, ArraySize size, StringEncoding encode)
        {
            if (File.Exists(FilePath))
            {
                var fs = new FileStream(FilePath, FileMode.Open);
                object o = Serializer.DeserializeArray(fs, typeof(T).GetElementType(), size, encode);
                fs.Close();
                return (T)(o as dynamic);
            }
            return createEmptyObject<T>();
        }

        /// <summary>
        /// Deserialize an Array from Stream (Default: 32 Bit Array-Size)
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(Stream str, StringEncoding encode)
        {
            return (T)(Serializer.DeserializeArray(str, typeof(T).GetElementType(), ArraySize.bits_32, encode) as dynamic);
        }

        /// <summary>
        /// Deserialize an Array from Stream
        /// </summary>
        /// <typeparam name="T">The Type of the Deserialized Object</typeparam>
        /// <param name="str">The Input-Stream</param>
        /// <param name="size">The Array-Size Setting</param>
        /// <param name="encode">The String Encoding</param>
        /// <returns>An Object</returns>
        public static T DeserializeArray<T>(Stream str, ArraySize size, StringEncoding encode)
        {
            return (T)(Serializer.DeserializeArray(str, typeof(T).GetElementType(), size, encode) as dynamic);
        }
        #endregion DESERIALIZE GENERIC
        #endregion ARRAY 

        private static object createEmptyObject(Type T)
        {
            TypeInfo Ty = T.GetTypeInfo();
            // A string has no parameterless constructor; its empty value is "".
            if (T == typeof(string)) return "";
            // These have no public parameterless constructor; each gets a value its reader takes back.
            if (T == typeof(Uri)) return new Uri("", UriKind.RelativeOrAbsolute);
            if (T == typeof(Regex)) return new Regex("");
            if (T == typeof(CultureInfo)) return CultureInfo.InvariantCulture;
            if (T == typeof(Font)) return SystemFonts.DefaultFont;
            // An image is stored as its PNG stream; an empty stream is read back as no image.
            if (typeof(Image).IsAssignableFrom(T)) return new MemoryStream();
            if (Ty.IsArray)
            {
                // Array types have no parameterless constructor, so a length of 0 is passed to
                // create an empty array.
                return Activator.CreateInstance(Ty, 0);
            }
            else
            {
                // A non-public constructor is taken too, as FileAttachment's.
                return Activator.CreateInstance(Ty, true);
            }
        }

        private static T createEmptyObject<T>()
        {
            // T is the array type, so this gives an empty array.
            return (T)createEmptyObject(typeof(T));
        }
    }
}
