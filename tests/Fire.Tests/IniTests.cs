/*
 * Checks that iniHandle loads a small settings file, exposes its sections and keys by name, reads
 * and writes typed values, and saves its content back. The constructor writes the same content to
 * a temp file before each test, and Dispose deletes that file afterwards. Each test loads the
 * file, changes or reads values through the indexers and typed properties, and checks the values,
 * the text ToString produces and the hasChanged flag. Save and Load both clear that flag.
 */
using System;
using System.Fire.Ini;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Settings files read into sections and keys, typed values, and written back.
/// </summary>
public class IniTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file with a unique name, so each test instance works on its
    /// own file, which the constructor fills and Dispose removes.
    /// </summary>
    readonly string file = Path.GetTempFileName();

    public IniTests()
    {
        // The content covers the cases the tests rely on: a key before any header, a comment line,
        // spaces around '=' and around a value, a second header "[general]" that differs only in
        // case and so merges into General (its Name replaces "Fire" with "Second"), and a section
        // with no keys.
        File.WriteAllText(file, "top = before\n[General]\nName = Fire\nPort=8080\n; a comment\nFlag=yes\n[general]\nName = Second\nExtra   =  spaced  \n[Empty]\n");
    }

    public void Dispose() { File.Delete(file); }

    [Fact]
    public void AFileIsLoadedChangedSavedAndLoadedAgain()
    {
        var ini = new iniHandle(file);
        Assert.False(ini.hasChanged);
        Assert.Equal(8080, ini["General", "Port"].Int32);
        // Writing through the section indexer and then the key indexer marks the handle changed. A
        // fresh handle that reads the key with lowercase names still finds 9090, so lookups ignore
        // case.
        ini["General"]["Port"].Int32 = 9090;
        Assert.True(ini.hasChanged);
        ini.Save();
        Assert.False(ini.hasChanged);
        var again = new iniHandle(file);
        Assert.Equal(9090, again["general"]["port"].Int32);
        // Equal text from both handles shows that saving and loading again keeps the whole
        // content, not just the changed key.
        Assert.Equal(ini.ToString(), again.ToString());
    }

    [Fact]
    public void LoadingFollowsTheFilesRules()
    {
        var ini = new iniHandle(file);
        // Sections come back in the order first seen: the unnamed one for keys before any header,
        // then General with the later "[general]" merged into it, then Empty.
        Assert.Equal(new[] { "", "General", "Empty" }, ini.Categories.ConvertAll(c => c.Name));
        Assert.Equal("before", ini["", "top"].Value);
        Assert.Equal("Second", ini["General", "Name"].Value);
        Assert.Equal("spaced", ini["General", "Extra"].Value);
        // Each section is written as its header in brackets, even the unnamed one as "[]", with
        // keys as "key = value" joined by CRLF. Sections are separated by a blank line, comment
        // lines are dropped, and no newline follows the last section.
        Assert.Equal("[]\r\ntop = before\r\n\r\n[General]\r\nName = Second\r\nPort = 8080\r\nFlag = yes\r\nExtra = spaced\r\n\r\n[Empty]", ini.ToString());
        // Loading a path that does not exist returns false and, as the next assert shows, leaves
        // the sections already loaded in place.
        Assert.False(ini.Load(file + ".missing"));
        Assert.Equal(3, ini.Categories.Count);
    }

    [Fact]
    public void TypedValuesAreReadAndWritten()
    {
        // Indexing a section name the file lacks gives a new, empty section, so every typed write
        // below creates its key.
        iniCategorie section = new iniHandle(file)["Types"];
        section["short"].Int16 = -12; section["ushort"].UInt16 = 65535; section["int"].Int32 = -70000; section["uint"].UInt32 = 4000000000;
        section["long"].Int64 = long.MinValue; section["ulong"].UInt64 = ulong.MaxValue; section["double"].Double = -0.25;
        section["decimal"].Decimal = 12.5m; section["byte"].Byte = 255; section["bool"].Bool = true; section["quoted"].ValueQuoted = "two words";
        Assert.Equal(-12, section["short"].Int16);
        Assert.Equal(65535, section["ushort"].UInt16);
        Assert.Equal(-70000, section["int"].Int32);
        Assert.Equal(4000000000, section["uint"].UInt32);
        Assert.Equal(long.MinValue, section["long"].Int64);
        Assert.Equal(ulong.MaxValue, section["ulong"].UInt64);
        Assert.Equal(-0.25, section["double"].Double);
        Assert.Equal(12.5m, section["decimal"].Decimal);
        Assert.Equal(255, section["byte"].Byte);
        Assert.True(section["bool"].Bool);
        // Bool stores the Boolean's own text, "True", not the "yes" spelling found in the file.
        Assert.Equal("True", section["bool"].Value);
        // ValueQuoted wraps the text in double quotes on write and strips them on read; the next
        // two lines show that single quotes are stripped as well.
        Assert.Equal("\"two words\"", section["quoted"].Value);
        Assert.Equal("two words", section["quoted"].ValueQuoted);
        section["quoted"].Value = "'single'";
        Assert.Equal("single", section["quoted"].ValueQuoted);
        // Each of these spellings, in any case, reads as true, and "no" reads as false.
        foreach (string truth in new[] { "y", "YES", "True", "1" })
        {
            section["bool"].Value = truth;
            Assert.True(section["bool"].Bool);
        }
        section["bool"].Value = "no";
        Assert.False(section["bool"].Bool);
        // Text that does not parse reads as 0 for both Int32 and Double instead of throwing. A
        // value that parses but does not fit, such as the 65535 under "ushort" read as Byte,
        // throws OverflowException.
        section["int"].Value = "twelve";
        Assert.Equal(0, section["int"].Int32);
        Assert.Equal(0, section["int"].Double);
        Assert.Throws<OverflowException>(() => section["ushort"].Byte);

        // Under de-DE the comma is the decimal separator, yet doubles are written and read with a
        // point whatever the thread culture is. The finally restores the culture so later tests
        // see the old one.
        var culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            section["double"].Double = 1.5;
            Assert.Equal("1.5", section["double"].Value);
            section["double"].Value = "-0.25";
            Assert.Equal(-0.25, section["double"].Double);
            Assert.Equal(-0.25m, section["double"].Decimal);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        // An iniValue built with null for its first two arguments still stores and reads typed
        // values on its own.
        var alone = new iniValue(null, null, "alone");
        alone.Int32 = 5;
        Assert.Equal(5, alone.Int32);
    }

    [Fact]
    public void MissingSectionsAndKeysAreCreatedOnDemand()
    {
        var ini = new iniHandle(file);
        Assert.False(ini.HasCategorie("New"));
        // Reading an absent key through the two-name indexer creates both the section and the key
        // with an empty value and counts as a change. HasCategorie and HasValue then find them in
        // any letter case.
        Assert.Equal("", ini["New", "Key"].Value);
        Assert.True(ini.HasCategorie("new"));
        Assert.True(ini.HasValue("NEW", "key"));
        Assert.True(ini.hasChanged);
        // Value(section, key, default) creates the key holding the default when it is absent, with
        // overloads for string, short, int, long, double, byte and bool. For an existing key it
        // returns the stored value, as the General lines show with 8080 and "Second".
        Assert.Equal("x", ini.Value("Other", "Text", "x").Value);
        Assert.Equal(5, ini.Value("Other", "Short", (short)5).Int16);
        Assert.Equal(6, ini.Value("Other", "Int", 6).Int32);
        Assert.Equal(7, ini.Value("Other", "Long", 7L).Int64);
        Assert.Equal(0.5, ini.Value("Other", "Double", 0.5).Double);
        Assert.Equal(8, ini.Value("Other", "Byte", (byte)8).Byte);
        Assert.True(ini.Value("Other", "Bool", true).Bool);
        Assert.Equal(8080, ini.Value("General", "Port", 1).Int32);
        Assert.Equal("Second", ini.Value("General", "Name", "default").Value);
        Assert.False(ini.HasValue("General", "Missing"));
        Assert.False(ini.HasValue("Nowhere", "Name"));
    }

    [Fact]
    public void SectionsAreFoundByTheValueOfAKey()
    {
        var ini = new iniHandle(file);
        ini["A"]["id"].Int32 = 1; ini["A"]["on"].Bool = true; ini["A"]["price"].Decimal = 2.5m; ini["A"]["name"].Value = " Alpha ";
        ini["B"]["id"].Int32 = 2; ini["B"]["on"].Bool = false; ini["B"]["ratio"].Double = 0.75;
        // GetCategoryWhereValueIs returns the section whose key holds the given value, or null. "
        // Alpha " was stored with spaces yet "Alpha" matches it. Letter case only counts when the
        // flag is false or left out.
        Assert.Equal("A", ini.GetCategoryWhereValueIs("name", "Alpha").Name);
        Assert.Null(ini.GetCategoryWhereValueIs("name", "alpha"));
        Assert.Equal("A", ini.GetCategoryWhereValueIs("name", "alpha", true).Name);
        Assert.Null(ini.GetCategoryWhereValueIs("name", "alpha", false));
        // The typed overloads compare parsed values, so an int, a short and a long all find the id
        // written through Int32.
        Assert.Equal("B", ini.GetCategoryWhereValueIs("id", 2).Name);
        Assert.Equal("B", ini.GetCategoryWhereValueIs("id", (short)2).Name);
        Assert.Equal("A", ini.GetCategoryWhereValueIs("id", 1L).Name);
        Assert.Equal("B", ini.GetCategoryWhereValueIs("on", false).Name);
        Assert.Equal("A", ini.GetCategoryWhereValueIs("price", 2.5m).Name);
        Assert.Equal("B", ini.GetCategoryWhereValueIs("ratio", 0.75).Name);
        Assert.Null(ini.GetCategoryWhereValueIs("id", 3));
        // Searching every section for "id" did not add that key to General.
        Assert.False(ini.HasValue("General", "id"));
    }

    [Fact]
    public void ChangesAreTrackedUntilSavedOrLoaded()
    {
        var ini = new iniHandle(file);
        // Writing the text or typed value a key already holds is not a change. Flag holds "yes",
        // which reads as true, so setting Bool to true leaves hasChanged false, while false sets
        // it on the handle and on General but not on Empty.
        ini["General"]["Port"].Value = "8080";
        Assert.False(ini.hasChanged);
        ini["General"]["Flag"].Bool = true;
        Assert.False(ini.hasChanged);
        ini["General"]["Flag"].Bool = false;
        Assert.True(ini.hasChanged);
        Assert.True(ini["General"].hasChanged);
        Assert.False(ini["Empty"].hasChanged);
        // Load without a path rereads the file the handle was opened with, drops unsaved changes
        // and clears hasChanged, so Flag reads true again.
        ini.Load();
        Assert.False(ini.hasChanged);
        Assert.True(ini["General"]["Flag"].Bool);
        string copy = file + ".copy";
        ini["General"]["Name"].Value = "Third";
        // Save with a path writes to that file instead and still clears hasChanged on this handle.
        ini.Save(copy);
        Assert.False(ini.hasChanged);
        Assert.Equal("Third", new iniHandle(copy)["General", "Name"].Value);
        File.Delete(copy);
    }
}
