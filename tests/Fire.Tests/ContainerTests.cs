/*
 * Each test gets its own GUID-named folder holding a store folder and a files folder. The
 * constructor fills the files folder with a binary just over 9 MiB, a UTF-8 text with umlauts, a
 * text in a subfolder and a 3×3 PNG with one blue pixel, and Source reads those bytes back as the
 * expected values. Tests that reopen a store fill it inside OnOwnThread and open it again on the
 * test thread. Dispose collects before deleting, so no live store still holds files in the folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Fire;
using System.Fire.Container;
using System.Fire.Serialize.Property;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Files and objects in a ContainerList, the same out, after Save and reopening. A store holds
/// its files while it lives, so it is reopened once the first instance has been collected: that
/// instance lives on a thread of its own, where no stale reference on the test thread can keep it.
/// A store made from an empty path lies in the current directory, which FilePackTests changes too.
/// </summary>
[Collection("CurrentDirectory")]
public class ContainerTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string store, files;

    public ContainerTests()
    {
        store = Path.Combine(root, "store");
        files = Path.Combine(root, "files");
        Directory.CreateDirectory(Path.Combine(files, "sub"));
        // 9 MiB plus 300 bytes, so the file spans two chunks (NumChunks is 2 below) and reads can
        // cross the 8 MiB offset; i % 253 keeps the pattern out of step with power-of-two offsets,
        // so bytes read from the wrong place would differ.
        File.WriteAllBytes(Path.Combine(files, "big.bin"), Enumerable.Range(0, 9 * 1024 * 1024 + 300).Select(i => (byte)(i % 253)).ToArray());
        File.WriteAllText(Path.Combine(files, "note.txt"), "Notiz für später");
        File.WriteAllText(Path.Combine(files, "sub", "deep.txt"), "deep");
        using (var image = new Bitmap(3, 3))
        {
            image.SetPixel(1, 1, Color.Blue);
            image.Save(Path.Combine(files, "pixel.png"), ImageFormat.Png);
        }
    }

    public void Dispose()
    {
        Collect();
        Directory.Delete(root, true);
    }

    static void Collect()
    {
        // Three rounds, because objects released by finalizers in one round are only freed by the
        // next collection.
        for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
    }

    static void OnOwnThread(Action work)
    {
        ExceptionDispatchInfo failure = null;
        // The exception is captured instead of escaping, because an unhandled exception on a bare
        // thread ends the whole process rather than failing the test; Throw rethrows it on the
        // test thread with its original stack trace.
        var thread = new Thread(() => { try { work(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); } });
        thread.Start();
        thread.Join();
        // Collecting after Join, once the thread and its locals are gone, lets the store made
        // there be finalized before the caller opens the same folder.
        Collect();
        failure?.Throw();
    }

    byte[] Source(string name) { return File.ReadAllBytes(Path.Combine(files, name)); }

    /// <summary>
    /// Leaves big.bin at index 0 and the Version at index 1, the indexes the reopening test reads.
    /// </summary>
    void Fill()
    {
        var list = new ContainerList(store);
        Assert.True(list.ImportFile(Path.Combine(files, "big.bin")));
        Assert.Equal(1, list.WriteObject(new Version(1, 2, 3, 4), "version.bin"));
        Assert.True(list.Save());
    }

    [Fact]
    public void FilesAndObjectsComeBackAfterSaveAndReopening()
    {
        OnOwnThread(Fill);
        var list = new ContainerList(store);
        Assert.Equal(2, list.NumFiles);
        Assert.Equal(Source("big.bin"), list.ReadBytes(0));
        Assert.Equal(new Version(1, 2, 3, 4), list.GetObject<Version>(1));
        FileDetails details = list.GetFileInfo(0);
        Assert.Equal("big.bin", details.Name);
        // Extention comes back upper case and without the dot, and the MIME and media type follow
        // from the .bin extension.
        Assert.Equal("BIN", details.Extention);
        Assert.Equal("application/octet-stream", details.Mime);
        Assert.Equal(Mime.eMediaType.Application, details.MediaType);
        Assert.Equal(Source("big.bin").Length, details.Size);
        // The window is taken against DateTime.Now, so UploadDate is checked as local time.
        Assert.InRange(details.UploadDate, DateTime.Now.AddMinutes(-2), DateTime.Now);
        Assert.Equal(2, details.NumChunks);

        // Importing into the reopened store appends at index 2; the next two asserts make sure
        // both earlier entries are still intact.
        Assert.True(list.ImportFile(Path.Combine(files, "note.txt")));
        Assert.Equal("Notiz für später", Encoding.UTF8.GetString(list.ReadBytes(2)));
        Assert.Equal(Source("big.bin"), list.ReadBytes(0));
        Assert.Equal(new Version(1, 2, 3, 4), list.GetObject<Version>(1));
    }

    [Fact]
    public void ImportTakesFilesFoldersAndPatternsAndRefusesWhatIsMissing()
    {
        var list = new ContainerList(store);
        var folder = new DirectoryInfo(files);
        // A missing path, alone or in an array, is refused with false, and no entry is added.
        Assert.False(list.ImportFile(Path.Combine(files, "missing.txt")));
        Assert.False(list.ImportFile(new[] { Path.Combine(files, "missing.txt") }));
        Assert.True(list.ImportFile(new[] { Path.Combine(files, "note.txt"), Path.Combine(files, "sub") }));
        Assert.True(list.ImportFile(folder, "*.png"));
        Assert.True(list.ImportFile(folder, "*.txt", SearchOption.AllDirectories));
        Assert.True(list.ImportFile(new[] { folder.GetDirectories()[0] }));
        Assert.True(list.ImportFile(new[] { folder }, "*.png"));
        Assert.True(list.ImportFile(new[] { folder }, "deep.*", SearchOption.AllDirectories));
        Assert.False(list.ImportFile(new[] { folder }, "*.none"));
        Assert.True(list.ImportFile(new FileInfo(Path.Combine(files, "note.txt"))));
        Assert.True(list.ImportFile(Path.Combine(files, "sub")));
        // Trace of the imports in order: note.txt and the sub folder give note.txt and deep.txt;
        // *.png gives pixel.png; *.txt over all folders gives note.txt, then deep.txt; the sub
        // folder gives deep.txt; *.png gives pixel.png again; deep.* gives deep.txt; *.none adds
        // nothing; the FileInfo gives note.txt; and the sub path gives deep.txt. That makes ten
        // entries.
        Assert.Equal(new[] { "note.txt", "deep.txt", "pixel.png", "note.txt", "deep.txt", "deep.txt", "pixel.png", "deep.txt", "note.txt", "deep.txt" },
            Enumerable.Range(0, list.NumFiles).Select(i => list.GetFileInfo(i).Name));
        Assert.Equal(Source("pixel.png"), list.ReadBytes(2));
        Assert.Equal("deep", Encoding.UTF8.GetString(list.ReadBytes(9)));
        Assert.Equal(Mime.eMediaType.Image, list.GetFileInfo(2).MediaType);
        Assert.Equal("text/plain", list.GetFileInfo(0).Mime);
        // An index past the end gives the default FileDetails instead of throwing.
        Assert.Equal(default(FileDetails), list.GetFileInfo(99));
    }

    [Fact]
    public void ObjectsAndFilesAreReadInEveryForm()
    {
        var list = new ContainerList(store);
        // Objects get consecutive indexes from 0 in a new store. Each GetObject call below passes
        // the same ArraySize and StringEncoding its object was written with.
        Assert.Equal(0, list.WriteObject("plain"));
        Assert.Equal(1, list.WriteObject(new[] { 1, 2 }, ArraySize.bits_8));
        Assert.Equal(2, list.WriteObject("utf32", StringEncoding.UTF32));
        Assert.Equal(3, list.WriteObject(new[] { "a" }, ArraySize.bits_16, StringEncoding.Unicode));
        Assert.Equal(4, list.WriteObject(new Point(3, 4), "point.bin"));
        Assert.Equal(5, list.WriteObject(new[] { 5 }, "five.bin", ArraySize.bits_16));
        Assert.Equal(6, list.WriteObject("ascii", "text.bin", StringEncoding.Asci));
        Assert.Equal(7, list.WriteObject(new[] { "b" }, "b.bin", ArraySize.bits_8, StringEncoding.UTF7));
        Assert.Equal("plain", list.GetObject<string>(0));
        Assert.Equal(new[] { 1, 2 }, list.GetObject<int[]>(1, ArraySize.bits_8));
        Assert.Equal("utf32", list.GetObject<string>(2, StringEncoding.UTF32));
        Assert.Equal(new[] { "a" }, list.GetObject<string[]>(3, ArraySize.bits_16, StringEncoding.Unicode));
        Assert.Equal(new Point(3, 4), list.GetObject<Point>(4));
        Assert.Equal(new[] { 5 }, list.GetObject<int[]>(5, ArraySize.bits_16));
        Assert.Equal("ascii", list.GetObject<string>(6, StringEncoding.Asci));
        Assert.Equal(new[] { "b" }, list.GetObject<string[]>(7, ArraySize.bits_8, StringEncoding.UTF7));
        // An object written without a file name has an empty Name; the named overloads keep the
        // name they were given.
        Assert.Equal("", list.GetFileInfo(0).Name);
        Assert.Equal("point.bin", list.GetFileInfo(4).Name);

        list.ImportFile(Path.Combine(files, "pixel.png"));
        list.ImportFile(Path.Combine(files, "big.bin"));
        // After the eight objects, the PNG lands at index 8 and big.bin at index 9.
        Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)list.GetImage(8)).GetPixel(1, 1).ToArgb());
        Assert.Equal(Source("pixel.png"), ((MemoryStream)list.GetStream(8)).ToArray());
        byte[] big = Source("big.bin");
        // ReadBytes with an offset reads to the end. With a count, it can cross the 8 MiB offset
        // (8 MiB − 10, for 100 bytes). A count past the end is cut short: asking for 500 bytes 5
        // before the end returns only those 5.
        Assert.Equal(big.Skip(1000).ToArray(), list.ReadBytes(9, 1000));
        Assert.Equal(big.Skip(8 * 1024 * 1024 - 10).Take(100).ToArray(), list.ReadBytes(9, 8 * 1024 * 1024 - 10, 100));
        Assert.Equal(big.Skip(big.Length - 5).ToArray(), list.ReadBytes(9, big.Length - 5, 500));

        string target = Path.Combine(root, "out", "big.copy");
        Assert.True(list.ExportFile(9, target));
        Assert.Equal(big, File.ReadAllBytes(target));
        Directory.CreateDirectory(Path.Combine(root, "locked"));
        // With the target folder read-only, the export fails and ExportFile reports it as false
        // instead of throwing; the attribute is cleared again so Dispose can delete the tree.
        new DirectoryInfo(Path.Combine(root, "locked")).Attributes |= FileAttributes.ReadOnly;
        Assert.False(list.ExportFile(8, Path.Combine(root, "locked", "pixel.png")));
        new DirectoryInfo(Path.Combine(root, "locked")).Attributes &= ~FileAttributes.ReadOnly;
    }

    [Fact]
    public void StacksCollectWritesUntilTheyAreClosed()
    {
        var list = new ContainerList(store);
        int id = list.CreateStack("log.txt");
        // The stack collects each write in order: the string, the UTF-8 text, bytes 33 and 32 (an
        // exclamation mark and a space), a single '!' and 300 x's. CloseStack turns them into one
        // file and returns its index, 0 in this empty store.
        Assert.True(list.Write(id, "Hallo, "));
        Assert.True(list.Write(id, "Wörld", Encoding.UTF8));
        Assert.True(list.Write(id, new byte[] { 33, 32 }));
        Assert.True(list.Write(id, (byte)'!'));
        Assert.True(list.Write(id, new string('x', 300)));
        Assert.Equal(0, list.CloseStack(id));
        Assert.Equal("Hallo, Wörld! !" + new string('x', 300), Encoding.UTF8.GetString(list.ReadBytes(0)));
        Assert.Equal(Mime.eMediaType.Text, list.GetFileInfo(0).MediaType);
        // After CloseStack the id is refused just like -1, 256 and 300.
        foreach (int closedOrOutside in new[] { id, -1, 256, 300 })
            Assert.False(list.Write(closedOrOutside, "x"));
        // The closed stack's id is handed out again by the next CreateStack.
        Assert.Equal(id, list.CreateStack());
    }

    [Fact]
    public void GroupsContainersAndFiguresGrow()
    {
        var list = new ContainerList(store);
        Assert.Equal(0, list.NumGroups);
        // An empty store has no groups and size 0, and its possible size is 255 groups of 256
        // slots at 8 MiB each. The first write creates one group of 8 containers.
        Assert.Equal(255UL * 256 * 8 * 1024 * 1024, list.PossibleContainerListSize);
        Assert.Equal(0, list.Size);
        list.WriteObject(1);
        Assert.Equal(1, list.NumGroups);
        Assert.Equal(8, list.NumContainers);
        long size = list.Size;
        // CreateGroup returns the new group's index, and each new group brings four containers: 8
        // + 4 + 4 = 12.
        Assert.Equal(1, list.CreateGroup());
        Assert.Equal(2, list.CreateGroup(512));
        Assert.Equal(3, list.NumGroups);
        Assert.Equal(12, list.NumContainers);
        // Worked figure: the eight new slots leave the 8 MiB count (255 · 256 − 8 = 65272). They
        // are added back at 128 bytes each for the default group and 512 bytes each for the group
        // made with 512.
        Assert.Equal(65272UL * 8 * 1024 * 1024 + 4 * 128 + 4 * 512, list.PossibleContainerListSize);
        Assert.Equal(size + 4 * 10, list.Size);
    }

    [Fact]
    public void KeysAndChunksAreKeptInTheirFiles()
    {
        Directory.CreateDirectory(root + "/keys");
        string keyFile = Path.Combine(root, "keys", "list.cky");
        // The key file starts with only these three bytes, and a list opened on it has Count 0, so
        // the file is accepted as holding no keys.
        File.WriteAllBytes(keyFile, new byte[] { 0x43, 0x4B, 0x45 });
        var keys = new ContainerKeyList(keyFile);
        Assert.Equal(0, new ContainerKeyList(keyFile).Count);
        Assert.Equal(0, keys.Add());
        Assert.Equal(1, keys.Add(16));
        Assert.Equal(2, keys.Add(new byte[] { 1, 2, 3 }));
        // The key added as "key" is replaced by Set before saving, so the reopened list must
        // return the replacement's ASCII bytes.
        Assert.Equal(3, keys.Add("key", false));
        keys.Set(3, "yek");
        Assert.True(keys.Save());
        var again = new ContainerKeyList(keyFile);
        Assert.Equal(4, again.Count);
        // Add() without an argument made a key of 32768 bytes.
        Assert.Equal(32768, again.Get(0).Length);
        Assert.Equal(keys.Get(1), again.Get(1));
        Assert.Equal(new byte[] { 1, 2, 3 }, again.Get(2));
        Assert.Equal(Encoding.ASCII.GetBytes("yek"), again.Get(3));

        string file = Path.Combine(root, "keys", "0.cnt");
        var key = new ContainerKey(new byte[] { 0x0F, 0xF0 });
        // WriteChunks is a separate method that is never inlined, so its Container is unreachable
        // once it returns and Collect can free the file before it is opened again.
        WriteChunks(file, key);
        Collect();
        var container = new Container(0, 0, file);
        // The chunk size of 8 that WriteChunks gave is read back from the file.
        Assert.Equal(8, container.ChunkSize);
        Assert.Equal(2, container.ChunkCount);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, container.GetChunk(0));
        // Chunk 1 was stored XORed with the key, so reading it with the same key returns the
        // written bytes.
        Assert.Equal(new byte[] { 9, 0, 0, 0, 0, 0, 0, 0 }, container.GetChunk(1, key));
        // Chunks are padded to the chunk size. The one-byte chunk becomes index 2, and writing two
        // bytes over chunk 1 leaves its other six bytes as zeros.
        Assert.Equal(2, container.AddChunk(new byte[] { 7 }));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, container.GetChunk(0));
        Assert.Equal(1, container.WriteChunk(1, new byte[] { 5, 5 }));
        Assert.Equal(new byte[] { 5, 5, 0, 0, 0, 0, 0, 0 }, container.GetChunk(1));
        Assert.False(container.IsFull);
        Assert.False(container.IsQuadFull);
        Assert.True(container.CanWriteChunk);
    }

    [Fact]
    public void AStackEstimatesTheTimeLeftWhileItIsWritten()
    {
        // The stack expects 1000 bytes. The range is wide because the estimate after 100 bytes in
        // about 100 ms depends on timing.
        var stack = new ContainerStack("upload.bin", 1000);
        Thread.Sleep(100);
        stack.add(new byte[100]);
        Assert.InRange(stack.ExpectedTimeRemaining, 0.3, 60);
        // read returns at most what is held, so asking for 500 gives the 100 written. Reading
        // removes them, which is why Size is 0 afterwards.
        Assert.Equal(100, stack.read(500).Length);
        Assert.Equal(0, stack.Size);
        stack.IsDone = true;
        Assert.Equal(0, stack.ExpectedTimeRemaining);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WriteChunks(string file, ContainerKey key)
    {
        var container = new Container(0, 0, file, 8);
        Assert.Equal(0, container.AddChunk(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        Assert.Equal(1, container.WriteChunk(key ^ new byte[] { 9, 0, 0, 0, 0, 0, 0, 0 }));
        container.Close();
    }

    /// <summary>
    /// Writes six strings whose indexes must start at from, so a second call on the reopened store
    /// has to continue at 6.
    /// </summary>
    void FillSmall(int from)
    {
        var list = new ContainerList(store);
        for (int i = from; i < from + 6; i++)
            Assert.Equal(i, list.WriteObject("object " + i));
        list.Save();
    }

    [Fact]
    public void ObjectsAddedAfterReopeningLeaveTheEarlierOnesIntact()
    {
        OnOwnThread(() => FillSmall(0));
        OnOwnThread(() => FillSmall(6));
        var list = new ContainerList(store);
        // All twelve read back in order, which shows the second fill appended instead of
        // overwriting the first six.
        Assert.Equal(Enumerable.Range(0, 12).Select(i => "object " + i), Enumerable.Range(0, 12).Select(i => list.GetObject<string>(i)));
    }

    [Fact]
    public void AStoreKeepsItsGroupsAndIsSavedWhereItIsToldAndMovedWhole()
    {
        string other = Path.Combine(root, "other"), here = Path.Combine(root, "here"), current = Environment.CurrentDirectory;
        OnOwnThread(() =>
        {
            var list = new ContainerList(store);
            Assert.Equal(0, list.WriteObject("first"));
            // CreateGroup returns -1 once no group can be made, at which point the store holds 255
            // groups.
            while (list.CreateGroup() != -1) { }
            Assert.Equal(255, list.NumGroups);
            Assert.True(list.Save(store));
            Assert.True(File.Exists(Path.Combine(store, "files.cli")));
            // Setting Path moves the instance to another folder, where it starts empty; the saved
            // store keeps its 255 groups and its first object, as the reopening below shows.
            list.Path = other;
            Assert.Equal(0, list.NumGroups);
            Assert.Equal(0, list.WriteObject("second"));
            Assert.Equal("second", list.GetObject<string>(0));
        });
        var again = new ContainerList(store);
        Assert.Equal(255, again.NumGroups);
        Assert.Equal("first", again.GetObject<string>(0));

        Directory.CreateDirectory(here);
        // An empty path puts the store in the current directory, so keys.cli appears in here. The
        // directory is restored in finally because FilePackTests share it through the same
        // collection.
        Environment.CurrentDirectory = here;
        try { Assert.Equal(0, new ContainerList("").WriteObject("here")); }
        finally { Environment.CurrentDirectory = current; }
        Assert.True(File.Exists(Path.Combine(here, "keys.cli")));
    }

    [Fact]
    public void AStoreThatCannotLoadIsCollectedQuietly()
    {
        // A plain file where the store folder should be makes the constructor throw. Collect then
        // finalizes the half-made instance, and its finalizer must not throw, since that would end
        // the process.
        File.WriteAllText(store, "a file where the store would be");
        Assert.ThrowsAny<IOException>(() => new ContainerList(store));
        Collect();
    }
}
