/*
 * Packs the content folder made by the constructor into .bfp files under a per-test folder, then
 * opens them and checks each reader against the source bytes. The folder holds a UTF-8 text over
 * 500 bytes, a log in a subfolder, 3000 bytes of binary, a 4×3 PNG with one red pixel, and a copy
 * of the xunit.abstractions assembly as lib.dll. Pack writes with version 1.0 and the given
 * CreateSetting. Entries are addressed by keyword: the relative path without its extension, with
 * '/' before the file in sub. Tests that change the current directory or culture set it back in
 * finally.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Fire.FilePack;
using System.Fire.FilePack.Exception;
using System.Fire.FilePack.FilePackElements;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// .bfp packs made from a folder, opened, read, exported and saved.
/// </summary>
[Collection("CurrentDirectory")]
public class FilePackTests : IDisposable
{
    /// <summary>
    /// The same string protects a pack and opens it; any other string is refused, as
    /// WhatIsNotAReadablePackIsRefusedWithItsOwnException checks.
    /// </summary>
    const string Password = "c2VjcmV0";
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string folder;

    public FilePackTests()
    {
        folder = Path.Combine(root, "content");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "Grüße aus dem Archiv\n" + new string('x', 500));
        File.WriteAllText(Path.Combine(folder, "sub", "notes.log"), "line one");
        File.WriteAllBytes(Path.Combine(folder, "data.bin"), Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 % 251)).ToArray());
        using (var logo = new Bitmap(4, 3))
        {
            logo.SetPixel(2, 1, Color.Red);
            logo.Save(Path.Combine(folder, "logo.png"), ImageFormat.Png);
        }
        // The xunit.abstractions assembly is copied in so that getAssembly has a loadable assembly
        // with a known name to return.
        File.Copy(typeof(Xunit.Abstractions.ITest).Assembly.Location, Path.Combine(folder, "lib.dll"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    string Pack(CreateSetting settings, string name = "pack.bfp")
    {
        string destination = Path.Combine(root, name);
        FilePack.createFromDirectory(folder, destination, eVersion.Version_1_0, settings);
        return destination;
    }

    byte[] Source(string name) { return File.ReadAllBytes(Path.Combine(folder, name)); }

    [Fact]
    public void AFolderIsPackedOpenedReadAndExported()
    {
        using (var pack = new FilePack(Pack(new CreateSetting(Password)), Password))
        {
            // Five entries, one per file including the one in sub. The umlauts in readme survive
            // getText's default decoding.
            Assert.Equal(5, pack.Count());
            Assert.StartsWith("Grüße aus dem Archiv", pack.getText("readme"));
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)pack.getImage("logo")).GetPixel(2, 1).ToArgb());
            Assert.Equal(Source("data.bin"), pack.getByteArray("data"));
            Assert.Equal("xunit.abstractions", pack.getAssembly("lib").GetName().Name);
            // Export restores the original file names with their extensions, and the sub folder,
            // which the loop below compares byte for byte.
            pack.exportToDirectory(Path.Combine(root, "out"));
        }
        foreach (string name in new[] { "readme.txt", "data.bin", "logo.png", "lib.dll", Path.Combine("sub", "notes.log") })
            Assert.Equal(Source(name), File.ReadAllBytes(Path.Combine(root, "out", name)));
    }

    [Fact]
    public void EveryEntryComesBackByteForByteUnderEachSetting()
    {
        // Each setting is a different mix of options. The seven-argument form ends with the
        // password, and an empty password means an unprotected pack, which IsPasswordProtectedFile
        // must agree with.
        var settings = new[]
        {
            new CreateSetting(true), new CreateSetting(false), new CreateSetting(Password),
            new CreateSetting(false, false, true, true, true, false, ""),
            new CreateSetting(true, true, true, true, false, true, Password),
            new CreateSetting(false, true, true, false, true, false, ""),
            new CreateSetting("geheim, nicht Base64!"), new CreateSetting(true, true, false, false, true, false, ""),
        };
        for (int s = 0; s < settings.Length; s++)
        {
            string file = Pack(settings[s], s + ".bfp");
            Assert.Equal(settings[s].Password != "", FilePack.IsPasswordProtectedFile(file));
            using (var pack = new FilePack(file, settings[s].Password))
            {
                Assert.Equal(settings[s].DataGZip, pack.Settings.HasFlag(eSet.Data_GZip));
                Assert.Equal(settings[s].LockExport, pack.Settings.HasFlag(eSet.ExportLocked));
                for (int i = 0; i < pack.Count(); i++)
                {
                    FPKeyWords keyword = pack.Keyword(i);
                    // With Extantions the pack keeps each entry's extension, and the test reads it
                    // from there. Without it, the extension is found by asking which source file
                    // with that keyword exists: data matches data.bin, and sub/notes matches
                    // notes.log.
                    string extension = settings[s].Extantions ? pack.Extension(keyword.FileExtension).Extensions : new[] { "txt", "log", "bin", "png", "dll" }.Single(e => File.Exists(Path.Combine(folder, keyword.Keyword + "." + e)));
                    byte[] expected = Source(keyword.Keyword + "." + extension);
                    // The same bytes must come back by index, by keyword object and by keyword
                    // name.
                    Assert.Equal(expected, pack.getByteArray(i));
                    Assert.Equal(expected, pack.getByteArray(keyword));
                    Assert.Equal(expected, pack.getByteArray(keyword.Keyword));
                }
            }
        }
    }

    [Fact]
    public void EntriesAreFoundByIndexKeywordAndName()
    {
        // This pack is opened from a read-only FileStream rather than from a path.
        using (var stream = new FileStream(Pack(new CreateSetting(false, false, true, true, true, false, "")), FileMode.Open, FileAccess.Read))
        using (var pack = new FilePack(stream))
        {
            FPKeyWords readme = pack.Keyword("readme");
            // Keyword() without an argument lists every keyword in entry order, so readme's
            // position there is its entry index, and Keyword((short)index) returns the very same
            // object.
            int index = Array.IndexOf(pack.Keyword(), readme);
            string text = File.ReadAllText(Path.Combine(folder, "readme.txt"));
            Assert.Same(readme, pack.Keyword((short)index));
            Assert.Equal(text, pack.getText(index));
            Assert.Equal(text, pack.getText(readme));
            Assert.Equal(text, pack[readme]);
            Assert.Equal(text, pack["readme"]);
            // Decoded as ISO-8859-1, each UTF-8 umlaut becomes two characters, matching the same
            // decoding of the source bytes; getData matches the ASCII decoding.
            Assert.Equal(Encoding.GetEncoding("iso-8859-1").GetString(Source("readme.txt")), pack.getText("readme", Encoding.GetEncoding("iso-8859-1")));
            Assert.Equal(Encoding.ASCII.GetString(Source("readme.txt")), pack.getData("readme"));
            Assert.Equal(pack.getData(index), pack.getData(readme));
            Assert.Equal(Source("sub/notes.log"), ((MemoryStream)pack.getStream("sub/notes")).ToArray());
            Assert.Equal(Source("logo.png"), ((MemoryStream)pack.getStream(pack.Keyword("logo"))).ToArray());
            // getImage gives null for an entry that is not an image, and getText gives null for a
            // keyword that is not in the pack.
            Assert.Null(pack.getImage("readme"));
            Assert.Equal(new Size(4, 3), pack.getImage(pack.Keyword("logo")).Size);
            Assert.Equal("xunit.abstractions", pack.getAssembly(Array.IndexOf(pack.Keyword(), pack.Keyword("lib"))).GetName().Name);
            Assert.Null(pack.getText("missing"));
            Assert.Equal(5, pack.Length);
            // Two entries count as strings, and exactly one has the png extension.
            Assert.Equal(2, pack.Count(DataType.dtString));
            Assert.Equal(1, pack.Count("png"));
            Assert.True(pack.Exsists("sub/notes"));
            Assert.True(pack.Exsists(new[] { "readme", "data" }));
            Assert.False(pack.Exsists(new[] { "readme", "nothing" }));
            // CreateDate is checked against UtcNow, unlike ContainerList's UploadDate, which is
            // checked against local time.
            Assert.InRange(pack.CreateDate, DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow.AddMinutes(1));
        }
    }

    [Fact]
    public void EveryCreateOverloadMakesAPackThatOpens()
    {
        // The overloads without a destination write the pack beside the folder as folder + .bfp,
        // so every overload is checked at that one path.
        string beside = folder + ".bfp";
        var version = eVersion.Version_1_0;
        Action[] creates =
        {
            () => FilePack.createFromDirectory(folder, ref version),
            () => FilePack.createFromDirectory(folder, version, new CreateSetting(Password)),
            () => FilePack.createFromDirectory(folder, version, false),
            () => FilePack.createFromDirectory(folder, version, new CreateSetting(false), false),
            () => FilePack.createFromDirectory(folder, beside, version),
            () => FilePack.createFromDirectory(folder, beside, version, false),
            () => FilePack.createFromDirectory(folder, beside, version, new CreateSetting(false), false),
        };
        foreach (Action create in creates)
        {
            create();
            // Creating again onto an existing pack throws Exception_ArchiveExists instead of
            // overwriting it.
            Assert.Throws<Exception_ArchiveExists>(create);
            // Only one overload uses the Password setting, so whether to pass the password is
            // decided by asking the file itself.
            using (var pack = new FilePack(beside, FilePack.IsPasswordProtectedFile(beside) ? Password : "", false))
                Assert.Equal("line one", pack.getText("sub/notes"));
            // The pack is deleted so the next overload finds the path free.
            File.Delete(beside);
        }
    }

    [Fact]
    public void ARelativeFolderWithAFileWithoutExtensionIsPackedAndSaved()
    {
        string inhalt = Path.Combine(root, "inhalt"), current = Environment.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(inhalt, "unter"));
        File.WriteAllText(Path.Combine(inhalt, "LIESMICH"), "lies mich");
        File.WriteAllText(Path.Combine(inhalt, "gedicht.txt"), "ein Gedicht");
        File.WriteAllText(Path.Combine(inhalt, "unter", "tief.txt"), "ganz tief");
        // Both the folder and the pack names are relative, so they resolve against root while it
        // is the current directory. LIESMICH has no extension and keeps its bare name, both as a
        // keyword and on export.
        Environment.CurrentDirectory = root;
        try
        {
            FilePack.createFromDirectory("inhalt", "inhalt.bfp", eVersion.Version_1_0, new CreateSetting(true));
            using (var pack = new FilePack("inhalt.bfp"))
                pack.Save("inhalt", "saved.bfp");
            foreach (string packed in new[] { "inhalt", "saved" })
                using (var pack = new FilePack(packed + ".bfp"))
                {
                    Assert.Equal("lies mich", pack.getText("LIESMICH"));
                    Assert.Equal("ein Gedicht", pack.getText("gedicht"));
                    Assert.Equal("ganz tief", pack.getText("unter/tief"));
                    pack.exportToDirectory(Path.Combine(root, packed + "-out"));
                    Assert.Equal("lies mich", File.ReadAllText(Path.Combine(root, packed + "-out", "LIESMICH")));
                }
        }
        finally { Environment.CurrentDirectory = current; }
    }

    [Fact]
    public void WhatIsNotAReadablePackIsRefusedWithItsOwnException()
    {
        string packed = Pack(new CreateSetting(Password));
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // The culture is fixed to en-US so the exception messages compare against their English
        // text.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        try
        {
            // A wrong password is caught by the pack's own check and throws
            // Exception_PassCheckSum, which is derived from Exception_FilePackBase.
            var wrong = Assert.ThrowsAny<Exception_FilePackBase>(() => new FilePack(packed, "b3RoZXI="));
            Assert.Equal("Exception_PassCheckSum", wrong.GetType().Name);
            Assert.Equal("Passwort failed (Check 24bit).", wrong.Message);
            Assert.Equal("Archive already exists.", Assert.Throws<Exception_ArchiveExists>(() => Pack(new CreateSetting(Password))).Message);
        }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        string small = Path.Combine(root, "small.bfp"), foreign = Path.Combine(root, "foreign.bfp"), future = Path.Combine(root, "future.bfp");
        // A file holding only the signature is refused for its size. 40 zero bytes are refused for
        // their signature. A real pack with byte 10 set to 0x0B is refused for its version, and
        // GetFileVersion reads that byte back as (eVersion)0x0B.
        File.WriteAllBytes(small, FilePack.Signature);
        File.WriteAllBytes(foreign, new byte[40]);
        byte[] bytes = File.ReadAllBytes(packed);
        bytes[10] = 0x0B;
        File.WriteAllBytes(future, bytes);
        Assert.Equal("Exception_Filesize", Assert.ThrowsAny<Exception_FilePackBase>(() => new FilePack(small)).GetType().Name);
        Assert.Equal("Exception_Signature", Assert.ThrowsAny<Exception_FilePackBase>(() => new FilePack(foreign)).GetType().Name);
        Assert.Equal("Exception_UnsportVersion", Assert.ThrowsAny<Exception_FilePackBase>(() => new FilePack(future)).GetType().Name);
        // A missing path is the one case that throws the plain FileNotFoundException rather than a
        // pack exception.
        Assert.Throws<FileNotFoundException>(() => new FilePack(Path.Combine(root, "missing.bfp")));

        // The static checks report instead of throwing. Every bad or missing file gives false, and
        // a missing or foreign file gives Unsuported as its version.
        Assert.True(FilePack.IsValide(packed));
        Assert.Equal(eVersion.Version_1_0, FilePack.GetFileVersion(packed));
        Assert.True(FilePack.IsPasswordProtectedFile(packed));
        foreach (string other in new[] { small, foreign, future, Path.Combine(root, "missing.bfp") })
            Assert.False(FilePack.IsValide(other));
        foreach (string other in new[] { small, foreign, Path.Combine(root, "missing.bfp"), Pack(new CreateSetting(true), "open.bfp") })
            Assert.False(FilePack.IsPasswordProtectedFile(other));
        Assert.Equal((eVersion)0x0B, FilePack.GetFileVersion(future));
        Assert.Equal(eVersion.Unsuported, FilePack.GetFileVersion(foreign));
        Assert.Equal(eVersion.Unsuported, FilePack.GetFileVersion(Path.Combine(root, "missing.bfp")));
    }

    [Fact]
    public void ExportWritesEachEntryOnceOrOverwritesAndALockedPackRefuses()
    {
        // With all options off, entries keep no extension, so export writes data and readme
        // without one, into a folder named after the pack and placed beside it.
        string packed = Pack(new CreateSetting(false, false, false, false, false, false, ""));
        string beside = Path.Combine(root, "pack");
        using (var pack = new FilePack(packed))
        {
            pack.exportToDirectory();
            Assert.Equal(Source("data.bin"), File.ReadAllBytes(Path.Combine(beside, "data")));
            File.WriteAllText(Path.Combine(beside, "readme"), "changed");
            // Without overwrite, neither the default folder nor a named one replaces the changed
            // readme. Passing true does replace it, as the next asserts show.
            pack.exportToDirectory(false);
            pack.exportToDirectory(beside);
            Assert.Equal("changed", File.ReadAllText(Path.Combine(beside, "readme")));
            pack.exportToDirectory(true);
            Assert.Equal(Source("readme.txt"), File.ReadAllBytes(Path.Combine(beside, "readme")));
            File.WriteAllText(Path.Combine(beside, "readme"), "changed");
            pack.exportToDirectory(beside, true);
            Assert.Equal(Source("readme.txt"), File.ReadAllBytes(Path.Combine(beside, "readme")));
            // A folder that does not exist yet is created, together with its sub folder.
            pack.exportToDirectory(Path.Combine(root, "fresh"), true);
            Assert.Equal(Source(Path.Combine("sub", "notes.log")), File.ReadAllBytes(Path.Combine(root, "fresh", "sub", "notes")));
        }
        // A pack created with export locked throws Exception_ExportLocked even when overwrite is
        // asked for.
        using (var locked = new FilePack(Pack(new CreateSetting(false, false, false, false, true, true, ""), "locked.bfp")))
            Assert.Equal("Exception_ExportLocked", Assert.ThrowsAny<Exception_FilePackBase>(() => locked.exportToDirectory(beside, true)).GetType().Name);
    }

    [Fact]
    public void CommentsAndTheSettingsSurviveSave()
    {
        string saved = Path.Combine(root, "saved.bfp");
        // This file is written after the pack is made, so only Save(folder, saved), which packs
        // the folder anew, brings in the sixth entry.
        File.WriteAllText(Path.Combine(folder, "added.txt"), "added later");
        using (var pack = new FilePack(Pack(new CreateSetting(true, true, true, true, true, false, Password)), Password))
        {
            // Text, image and icon comments are each added once for the whole pack and once for a
            // file index.
            pack.addComment("https://example.org", FilePack.TextCommentType.Homepage);
            pack.addComment(2, "about the third file");
            pack.addComment(new Bitmap(5, 6));
            pack.addComment(1, new Bitmap(2, 2));
            pack.addComment(SystemIcons.Information);
            pack.addComment(3, SystemIcons.Warning);
            pack.Save(folder, saved);
        }
        using (var pack = new FilePack(saved, Password))
        {
            Assert.Equal(6, pack.Count());
            Assert.Equal("added later", pack.getText("added"));
            Assert.Equal(Source("data.bin"), pack.getByteArray("data"));
            // The flags read back are those the seven-argument setting turned on, with UsePassword
            // among them because a password was given.
            Assert.Equal(eSet.UsePassword | eSet.Crypt | eSet.Text_GZip | eSet.Data_GZip | eSet.Extantions, pack.Settings);
            // The comments have no public reader, so the private _comments field is read by
            // reflection; they appear in the order they were added.
            var comments = (FPComment[])typeof(FilePack).GetField("_comments", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pack);
            Assert.Equal("Homepage FileComment Image FileImage Icon FileIcon", string.Join(" ", comments.Select(c => c.Type)));
            // FileID is 0 for the comments on the whole pack and the given index for the others.
            Assert.Equal(new ushort[] { 0, 2, 0, 1, 0, 3 }, comments.Select(c => c.FileID));
            Assert.Equal("https://example.org", comments[0].Caption);
            Assert.Equal("about the third file", comments[1].Caption);
            Assert.Equal(new Size(5, 6), comments[2].Picture.Size);
            Assert.Equal(SystemIcons.Warning.Size, comments[5].Icon.Size);
        }
        // Saving onto a file that already exists throws Exception_ArchiveExists, just as creating
        // does.
        Assert.Throws<Exception_ArchiveExists>(() => new FilePack(saved, Password).Save(folder, saved));
    }
}
