/*
 * Checks that Serializer writes values to a stream or a file and reads them back equal, across
 * every ArraySize and StringEncoding. The values include primitives, strings, arrays, lists,
 * drawing types, a nested class and struct, and file attachments. Values are compared through
 * Plain, which turns each into a string so that types without value equality, such as Bitmap,
 * Font, Regex and MemoryStream, can be compared. Further tests cover null and missing input,
 * fields marked SerializeIgnore, lengths too large for their prefix, a type that refers to itself,
 * and several values read one after another from one stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Fire.Serialize;
using System.Fire.Serialize.Annotations;
using System.Fire.Serialize.Objects;
using System.Fire.Serialize.Property;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// SerializeObject then DeserializeObject, SerializeArray then DeserializeArray.
/// </summary>
public class SerializerTests
{
    /// <summary>
    /// Puts a field of most kinds the serializer handles into one object: a list, a struct, drawing
    /// types, two Version fields and an ignored field.
    /// </summary>
    public class Order
    {
        public int Number;
        public string Customer;
        public List<int> Lines;
        public DateTime Placed;
        public decimal Total;
        public Point Where;
        /// <summary>
        /// Release has two components and Patch three, so both Version forms must survive.
        /// </summary>
        public Version Release, Patch;
        public Bitmap Logo;
        public Pair Pair;
        /// <summary>
        /// SerializeIgnore keeps Note out of the stream, so an order read back always has Note
        /// null.
        /// </summary>
        [SerializeIgnore] public string Note;
    }

    public struct Pair
    {
        public double Left;
        public string Right;
    }

    /// <summary>
    /// Holds reference types that the null test leaves null when writing. After comes last, so a
    /// misread of any earlier field shows up in its value.
    /// </summary>
    public class Extras
    {
        public Uri Site;
        public Regex Pattern;
        public CultureInfo Culture;
        public Font Font;
        public FileAttachment File;
        public int After;
    }

    /// <summary>
    /// A class that refers to its own type, which SerializeObject refuses with
    /// NotSupportedException.
    /// </summary>
    public class Node
    {
        public Node Next;
    }

    /// <summary>
    /// Builds an equal order on every call. The pixel with alpha 90 checks that partial
    /// transparency survives.
    /// </summary>
    static Order NewOrder(string note = null)
    {
        var logo = new Bitmap(2, 3);
        logo.SetPixel(0, 2, Color.FromArgb(90, 1, 2, 3));
        return new Order { Number = 42, Customer = "Jörg Ωmega", Lines = new List<int> { 3, -1, 70000 }, Placed = new DateTime(2026, 12, 14, 8, 30, 0),
            Total = -1234.5678m, Where = new Point(-5, 6), Release = new Version(2, 5), Patch = new Version("1.2.3"), Logo = logo, Pair = new Pair { Left = 0.25, Right = "r" }, Note = note };
    }

    [Fact]
    public void AnObjectComesBackThroughAStreamAndThroughAFile()
    {
        var stream = new MemoryStream();
        // Both copies are written with a note and compared with an order that has none, so
        // equality also shows that Note was not stored.
        Serializer.SerializeObject(stream, NewOrder("not stored"));
        stream.Position = 0;
        string file = Path.GetTempFileName();
        Serializer.SerializeObject(file, NewOrder("not stored"));
        foreach (Order order in new[] { Serializer.DeserializeObject<Order>(stream), Serializer.DeserializeObject<Order>(file) })
            Assert.Equal(Plain(NewOrder()), Plain(order));
        File.Delete(file);
    }

    /// <summary>
    /// Covers the ends of the numeric ranges, non-ASCII characters and strings, empty strings and
    /// arrays, a jagged array with an empty row, a stream, relative and absolute URIs, and the
    /// drawing types.
    /// </summary>
    static IEnumerable<object> Values()
    {
        var bitmap = new Bitmap(3, 2);
        bitmap.SetPixel(1, 1, Color.FromArgb(200, 10, 20, 30));
        return new object[]
        {
            true, false, (byte)200, (sbyte)-100, 'ж', (short)-2, (ushort)65000, -70000, 4000000000u, long.MinValue, ulong.MaxValue, 1.5f, -2.25,
            79228162514264337593543950335m, 0.0001m, new DateTime(1999, 12, 31, 23, 59, 59, 999), "", "Straße ✓", new[] { 1, -2, 3 }, new[] { "a", "", "Ω" },
            new[] { new[] { 1 }, new int[0] }, new List<string> { "x", "y" }, new MemoryStream(new byte[] { 0, 1, 255 }), new Regex("^a+$", RegexOptions.IgnoreCase),
            new Uri("https://example.org/a?b=c"), new Uri("a/b?c", UriKind.Relative), new Version(1, 2, 3, 4), new CultureInfo("de-DE"), bitmap, Color.FromArgb(1, 2, 3, 4), new Point(1, -1),
            new PointF(1.5f, -0.5f), new Size(7, 8), new SizeF(7.5f, 8.5f), new Rectangle(1, 2, 3, 4), new RectangleF(1.5f, 2, 3, 4.5f),
            new Font(FontFamily.GenericSansSerif, 12.5f, FontStyle.Bold, GraphicsUnit.Point), NewOrder(), new Pair { Left = -1, Right = "x" }
        };
    }

    [Fact]
    public void EveryNamedTypeComesBackInEachArraySizeAndEncoding()
    {
        foreach (ArraySize size in new[] { ArraySize.bits_8, ArraySize.bits_16, ArraySize.bits_32 })
            foreach (StringEncoding encoding in Enum.GetValues(typeof(StringEncoding)))
                foreach (object value in Values())
                {
                    var stream = new MemoryStream();
                    Serializer.SerializeObject(stream, value, size, encoding);
                    stream.Position = 0;
                    Type type = value.GetType();
                    object back = Serializer.DeserializeObject(stream, type, size, encoding);
                    // Asci cannot hold characters above 127. Such values must still write and read
                    // without throwing, but their content is not compared.
                    if (encoding == StringEncoding.Asci && Plain(value).ToString().Any(c => c > 127)) continue;
                    Assert.True(Plain(value).Equals(Plain(back)), value + " in " + size + ", " + encoding + " came back as " + Plain(back));
                    // Position equal to Length shows that the read consumed exactly the bytes that
                    // were written.
                    Assert.Equal(stream.Length, stream.Position);
                    string file = Path.GetTempFileName();
                    Serializer.SerializeObject(file, value, size, encoding);
                    Assert.Equal(Plain(value), Plain(Serializer.DeserializeObject(file, type, size, encoding)));
                    File.Delete(file);
                }
    }

    [Fact]
    public void NullTerminatedStringsAndArraysComeBackTyped()
    {
        foreach (StringEncoding encoding in Enum.GetValues(typeof(StringEncoding)))
            foreach (object value in new object[] { "plain text", new[] { "a", "bc" }, new byte[] { 1, 2, 255 } })
            {
                var stream = new MemoryStream();
                // NullTerminated ends each string and array with a terminator instead of a count.
                // None of these values holds a zero element.
                Serializer.SerializeObject(stream, value, ArraySize.NullTerminated, encoding);
                stream.Position = 0;
                Assert.Equal(Plain(value), Plain(Serializer.DeserializeObject(stream, value.GetType(), ArraySize.NullTerminated, encoding)));
            }
    }

    [Fact]
    public void ArraysComeBackThroughSerializeArrayAndDeserializeArray()
    {
        var stream = new MemoryStream();
        // The generic form, taking the array type, and the form taking the element type read the
        // same data the same way. The file overloads use the default size and encoding.
        Serializer.SerializeArray(stream, new[] { "x", "y" }, ArraySize.bits_16, StringEncoding.Unicode);
        stream.Position = 0;
        Assert.Equal(new[] { "x", "y" }, Serializer.DeserializeArray<string[]>(stream, ArraySize.bits_16, StringEncoding.Unicode));
        stream.Position = 0;
        Assert.Equal(new[] { "x", "y" }, (string[])Serializer.DeserializeArray(stream, typeof(string), ArraySize.bits_16, StringEncoding.Unicode));
        string file = Path.GetTempFileName();
        Serializer.SerializeArray(file, new[] { 1.5, -2 });
        Assert.Equal(new[] { 1.5, -2 }, Serializer.DeserializeArray<double[]>(file));
        Assert.Equal(new[] { 1.5, -2 }, (double[])Serializer.DeserializeArray(file, typeof(double)));
        File.Delete(file);
        // Once the file is deleted, both file overloads return an empty array instead of throwing.
        Assert.Empty(Serializer.DeserializeArray<double[]>(file));
        Assert.Empty((double[])Serializer.DeserializeArray(file, typeof(double)));
    }

    [Fact]
    public void AFileAttachmentComesBackWithItsContentAndExportsIt()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string source = Path.Combine(folder, "report.txt");
        File.WriteAllText(source, "Bericht über alles");
        var stream = new MemoryStream();
        Serializer.SerializeObject(stream, new FileAttachment(source), ArraySize.bits_16, StringEncoding.UTF32);
        File.Delete(source);
        stream.Position = 0;
        FileAttachment back = Serializer.DeserializeObject<FileAttachment>(stream, ArraySize.bits_16, StringEncoding.UTF32);
        Assert.Equal("report.txt", back.Name);
        Assert.Equal(new FileInfo(Path.Combine(folder, "report.txt")).FullName, back.FullName);
        // 19 is the UTF-8 length of the text: 18 characters, with "ü" taking two bytes.
        Assert.Equal(19, back.Size);
        // Source was deleted after serializing, so Export rebuilds it in the folder under its
        // stored name. A second Export to that now existing path with false returns false.
        Assert.True(back.Export(new DirectoryInfo(folder)));
        Assert.Equal("Bericht über alles", File.ReadAllText(source));
        Assert.False(back.Export(source, false));

        // A file another program holds open for reading only, and one that is gone before its
        // content was read, followed by a value that must still come back.
        string gone = Path.Combine(folder, "gone.txt");
        File.WriteAllText(gone, "weg");
        var missing = new FileAttachment(gone);
        File.Delete(gone);
        stream = new MemoryStream();
        // The open FileStream with FileShare.Read stands for another program reading the file; a
        // FileAttachment can still read all 19 bytes.
        using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Equal(19, new FileAttachment(source).Data.Length);
            Serializer.SerializeObject(stream, new FileAttachment(source));
        }
        Serializer.SerializeObject(stream, missing);
        Serializer.SerializeObject(stream, 7);
        stream.Position = 0;
        Assert.Equal(19, Serializer.DeserializeObject<FileAttachment>(stream).Data.Length);
        // The attachment whose file was deleted comes back with no data. The int after it still
        // reads 7, so each record consumes exactly its own bytes.
        Assert.Equal(0, Serializer.DeserializeObject<FileAttachment>(stream).Data.Length);
        Assert.Equal(7, Serializer.DeserializeObject<int>(stream));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void NothingInGivesNothingBackAndATooLongArrayIsRefused()
    {
        Order order = NewOrder();
        order.Customer = null;
        order.Lines = null;
        order.Logo = null;
        var withNulls = new MemoryStream();
        Serializer.SerializeObject(withNulls, order);
        Serializer.SerializeObject(withNulls, new Extras { After = 7 });
        Serializer.SerializeArray(withNulls, new[] { "a", null, "b" });
        withNulls.Position = 0;
        Order orderBack = Serializer.DeserializeObject<Order>(withNulls);
        // Null fields come back as defaults: a null string as "", a null list as empty, a null
        // Bitmap as null.
        Assert.Equal("", orderBack.Customer);
        Assert.Empty(orderBack.Lines);
        Assert.Null(orderBack.Logo);
        Assert.Equal(Plain(order.Pair), Plain(orderBack.Pair));
        Extras extrasBack = Serializer.DeserializeObject<Extras>(withNulls);
        // An Uri and a Regex written as null come back with empty text, and a null culture as the
        // invariant one. A null Font comes back non-null, a null FileAttachment stays null, and a
        // null array element reads as "".
        Assert.Equal("", extrasBack.Site.OriginalString + extrasBack.Pattern);
        Assert.Equal(CultureInfo.InvariantCulture, extrasBack.Culture);
        Assert.NotNull(extrasBack.Font);
        Assert.Null(extrasBack.File);
        Assert.Equal(7, extrasBack.After);
        Assert.Equal(new[] { "a", "", "b" }, Serializer.DeserializeArray<string[]>(withNulls));
        // 70000 characters do not fit the default array size's length prefix, and 300 elements do
        // not fit bits_8, whose count tops out at 255.
        Assert.Throws<OverflowException>(() => Serializer.SerializeObject(new MemoryStream(), new string('x', 70000)));
        Assert.Throws<OverflowException>(() => Serializer.SerializeObject(new MemoryStream(), new int[300], ArraySize.bits_8));
        Assert.Throws<NotSupportedException>(() => Serializer.SerializeObject(new MemoryStream(), new Node()));

        var stream = new MemoryStream();
        // Serializing null writes nothing. Reading a string from an empty stream or from a file
        // that does not exist gives null.
        Serializer.SerializeObject(stream, null);
        Assert.Equal(0, stream.Length);
        Assert.Null(Serializer.DeserializeObject<string>(stream));
        Assert.Null(Serializer.DeserializeObject<string>(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        Serializer.SerializeObject(stream, 5);
        Serializer.SerializeObject(stream, 1);
        stream.Position = 0;
        // Bytes written as the two ints 5 and 1 are refused with InvalidDataException when read as
        // an int array.
        Assert.Throws<InvalidDataException>(() => Serializer.DeserializeObject<int[]>(stream));
    }

    /// <summary>
    /// Converts a value to comparable text. A MemoryStream gives only the bytes from its current
    /// Position on, a Bitmap its size followed by each pixel's ARGB row by row, and a Font its
    /// name, size, style and unit. An enumerable gives its type name and its items converted in
    /// turn, so int[] and List differ. Order and Pair give each public field. Anything else gives
    /// its type name and ToString, and null gives "null".
    /// </summary>
    static object Plain(object value)
    {
        if (value is MemoryStream) return "stream " + Convert.ToBase64String(((MemoryStream)value).ToArray().Skip((int)((MemoryStream)value).Position).ToArray());
        if (value is Regex) return "regex " + value + " " + ((Regex)value).Options;
        var image = value as Bitmap;
        if (image != null) return "image " + image.Size + string.Join(",", Enumerable.Range(0, image.Width * image.Height).Select(i => image.GetPixel(i % image.Width, i / image.Width).ToArgb()));
        if (value is Font) return "font " + ((Font)value).Name + ((Font)value).Size + ((Font)value).Style + ((Font)value).Unit;
        if (value is Color) return "color " + ((Color)value).ToArgb();
        if (value is IEnumerable && !(value is string)) return value.GetType().Name + "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(Plain)) + "]";
        if (value is Order || value is Pair) return string.Join(";", value.GetType().GetFields().Select(f => Plain(f.GetValue(value))));
        return value == null ? "null" : value.GetType().Name + " " + value;
    }
}
