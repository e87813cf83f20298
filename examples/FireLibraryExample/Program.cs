/*
 * Runs each part of System.Fire once, in turn, on files it makes under a fresh temporary folder
 * whose name ends in a new GUID, so runs never collide. An ini value is saved and then read back
 * through a second handle opened on the same path. A Note is serialized to a file and read back.
 * The content folder is packed into a .bfp, and its one entry is read by its name without the
 * extension. The text file and the Note then go into a ContainerList store. Each step prints its
 * result, and the whole folder is deleted at the end.
 */
using System;
using System.Fire.Container;
using System.Fire.FilePack;
using System.Fire.FilePack.FilePackElements;
using System.Fire.Ini;
using System.Fire.Serialize;
using System.IO;
using System.Text;

/// <summary>
/// Uses each part of System.Fire once on data it makes in a temporary folder and prints what
/// came back.
/// </summary>
static class Program
{
    public class Note
    {
        public string Title;
        public int[] Marks;
    }

    static int Main()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fire-example-" + Guid.NewGuid().ToString("N"));
        string content = Path.Combine(folder, "content");
        Directory.CreateDirectory(content);
        File.WriteAllText(Path.Combine(content, "hello.txt"), "Hello from a pack");

        var ini = new iniHandle(Path.Combine(folder, "settings.ini"));
        ini["Server"]["Port"].Int32 = 8443;
        ini.Save();
        // The read goes through a new handle on ini.FilePath, not the handle that set the value,
        // so the printed port has gone through Save.
        Console.WriteLine("Ini:        Port = " + new iniHandle(ini.FilePath)["Server", "Port"].Int32);

        string serialized = Path.Combine(folder, "note.bin");
        Serializer.SerializeObject(serialized, new Note { Title = "Serializer", Marks = new[] { 1, 2, 3 } });
        Note note = Serializer.DeserializeObject<Note>(serialized);
        Console.WriteLine("Serializer: " + note.Title + " " + string.Join(",", note.Marks));

        string pack = Path.Combine(folder, "content.bfp");
        FilePack.createFromDirectory(content, pack, eVersion.Version_1_0, new CreateSetting(true));
        using (var opened = new FilePack(pack))
            Console.WriteLine("FilePack:   " + opened.Count() + " entry, hello = " + opened.getText("hello"));

        var store = new ContainerList(Path.Combine(folder, "store"));
        store.ImportFile(Path.Combine(content, "hello.txt"));
        // WriteObject returns the index the Note is stored under, and GetObject takes that index
        // below; the imported text file is the store's first entry, read at index 0.
        int index = store.WriteObject(note, "note.bin");
        store.Save();
        Console.WriteLine("Container:  " + store.GetFileInfo(0).Name + " = " + Encoding.UTF8.GetString(store.ReadBytes(0)) + ", " + store.GetObject<Note>(index).Title);
        Directory.Delete(folder, true);
        return 0;
    }
}
