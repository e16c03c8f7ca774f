/*
 * Tests the installer's unpack and removal steps on real folders under a temporary directory that
 * the constructor creates and Dispose deletes; xUnit builds a new instance for each test, so no
 * test sees another's files. Unpack writes a version folder plus an inventory of what it placed,
 * and RemovePayload later deletes only what that inventory lists. The remaining tests pin which
 * paths count as version folders or uninstallers and how created directory levels carry over on
 * update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class SetupEngineTests : IDisposable
{
    readonly string temp = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

    public SetupEngineTests() { Directory.CreateDirectory(temp); }
    public void Dispose() { Directory.Delete(temp, true); }

    static MemoryStream Zip(params string[] names)
    {
        var data = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed and finishes writing; it
        // is then rewound for Unpack.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("content of " + name);
        data.Position = 0;
        return data;
    }

    [Fact]
    public void UnpackThenRemovePayloadLeavesOnlyForeignFiles()
    {
        string root = Path.Combine(temp, "Apps", "YMPDF");
        var reported = new List<int>();
        string folder = SetupEngine.Unpack(Zip("YMPDF.exe", "lib/engine.dll", "lib/de/text.txt"), root, reported.Add);
        Assert.Equal(Path.Combine(root, "Programm 6.0.16"), folder);
        Assert.Equal("content of lib/engine.dll", File.ReadAllText(Path.Combine(folder, "lib", "engine.dll")));
        Assert.Equal(new[] { "YMPDF.exe", "lib/engine.dll", "lib/de/text.txt" }, File.ReadAllLines(Path.Combine(folder, ".ympdf-files")));
        // The last progress value Unpack reports is expected to be 96.
        Assert.Equal(96, reported.Last());
        // A second unpack never overwrites the first.
        Assert.Equal(folder + " (2)", SetupEngine.Unpack(Zip("YMPDF.exe"), root, delegate { }));

        File.WriteAllText(Path.Combine(folder, "lib", "notes.txt"), "mine");
        SetupEngine.RemovePayload(folder);
        // Only the unlisted file survives; its lib folder stays because it is not empty, while the
        // emptied lib/de folder is removed.
        Assert.Equal(new[] { Path.Combine(folder, "lib", "notes.txt") }, Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(folder, "lib", "de")));

        SetupEngine.RemovePayload(folder + " (2)");
        Assert.False(Directory.Exists(folder + " (2)"));
    }

    /// <summary>
    /// Each entry is refused: a parent step, an empty segment, a trailing dot, a drive-relative
    /// name, the program file in different case, and the inventory's own name.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("lib//a.dll")]
    [InlineData("lib/a.dll.")]
    [InlineData("C:evil.txt")]
    [InlineData("ympdf.EXE")]
    [InlineData(".ympdf-files")]
    public void UnpackRefusesAPackageAndRemovesWhatItCreated(string entry)
    {
        string root = Path.Combine(temp, "Apps", "YMPDF");
        Assert.Throws<InvalidDataException>(() => SetupEngine.Unpack(Zip("YMPDF.exe", entry), root, delegate { }));
        // The Apps folder did not exist before the call, so every level Unpack created goes again.
        Assert.False(Directory.Exists(Path.Combine(temp, "Apps")));
        Assert.False(File.Exists(Path.Combine(temp, "outside.txt")));
    }

    [Fact]
    public void UnpackRefusesAPackageWithoutTheProgram()
    {
        Directory.CreateDirectory(Path.Combine(temp, "Apps"));
        var error = Assert.Throws<InvalidDataException>(() => SetupEngine.Unpack(Zip("readme.txt"), Path.Combine(temp, "Apps"), delegate { }));
        Assert.Equal("Die Programmdatei fehlt.", error.Message);
        // The root existed before, so only the version folder goes.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(temp, "Apps")));
    }

    [Fact]
    public void RemovePayloadRefusesAnInventoryItDoesNotOwn()
    {
        // Unpacking straight into temp puts the version folder one level below it, so
        // ../victim.txt in the inventory names a file in temp.
        string folder = SetupEngine.Unpack(Zip("YMPDF.exe", "a.txt"), temp, delegate { });
        File.WriteAllLines(Path.Combine(folder, ".ympdf-files"), new[] { "YMPDF.exe", "../victim.txt" });
        File.WriteAllText(Path.Combine(temp, "victim.txt"), "keep");
        Assert.Throws<InvalidDataException>(() => SetupEngine.RemovePayload(folder));
        Assert.True(File.Exists(Path.Combine(temp, "victim.txt")));
        // Both files remain, so the inventory is checked as a whole before anything is deleted.
        Assert.True(File.Exists(Path.Combine(folder, "YMPDF.exe")));
        // A list that names no program file is not an installation.
        File.WriteAllLines(Path.Combine(folder, ".ympdf-files"), new[] { "a.txt" });
        Assert.Equal("Die Dateiliste des Programms ist unvollständig.", Assert.Throws<InvalidDataException>(() => SetupEngine.RemovePayload(folder)).Message);
        Assert.Throws<IOException>(() => SetupEngine.RemovePayload(temp));
    }

    [Fact]
    public void InstallationRootAcceptsOnlyVersionFolders()
    {
        Assert.Null(SetupEngine.InstallationRoot(null));
        // A version folder may carry a " (n)" suffix or use the app- form with four version parts
        // and a hex suffix; either way its parent is the root.
        Assert.Equal("/opt/YMPDF", SetupEngine.InstallationRoot("/opt/YMPDF/Programm 6.0.16 (2)"));
        Assert.Equal("/opt/YMPDF", SetupEngine.InstallationRoot("/opt/YMPDF/app-6.0.16.0-0123abcd"));
        // A two-part version does not make a version folder, and neither does the root itself.
        Assert.Throws<IOException>(() => SetupEngine.InstallationRoot("/opt/YMPDF/Programm 6.0"));
        Assert.Throws<IOException>(() => SetupEngine.InstallationRoot("/opt/YMPDF"));
    }

    [Fact]
    public void DirectoryCountForUpdateKeepsWhatEarlierInstallsCreated()
    {
        // The same root, differing only in case, keeps the earlier install's count, 3, instead of
        // the new 1.
        Assert.Equal(3, SetupEngine.DirectoryCountForUpdate(@"C:\Apps\YMPDF", 1, @"c:\apps\ympdf", 3));
        Assert.Equal(0, SetupEngine.DirectoryCountForUpdate("/x/New/YMPDF", 0, null, 0));
        // A new root inside or above the old one is refused.
        Assert.Throws<IOException>(() => SetupEngine.DirectoryCountForUpdate(@"C:\Apps\YMPDF\Sub", 1, @"C:\Apps\YMPDF", 1));
        Assert.Throws<IOException>(() => SetupEngine.DirectoryCountForUpdate(@"C:\Apps", 0, @"C:\Apps\YMPDF", 1));
        // The old install created /A/B/YMPDF and /A/B; the new root /A/C/YMPDF hangs below /A,
        // which that install did not create, so only the new root's own missing levels count...
        Assert.Equal(2, SetupEngine.DirectoryCountForUpdate("/A/C/YMPDF", 2, "/A/B/YMPDF", 2));
        // ...while with /A created too, /A is shared and its creation carries over.
        Assert.Equal(3, SetupEngine.DirectoryCountForUpdate("/A/C/YMPDF", 2, "/A/B/YMPDF", 3));
    }

    [Fact]
    public void IsManagedUninstallerKnowsBothLayouts()
    {
        Assert.True(SetupEngine.IsManagedUninstaller("/opt/YMPDF/Programm 6.0.16/YMPDF-Uninstall.exe", "/opt/YMPDF"));
        Assert.True(SetupEngine.IsManagedUninstaller("/opt/YMPDF/Programm 6.0.16 (3)/IXTEREL-Uninstall.exe", "/opt/YMPDF"));
        // The version folder name is matched case-sensitively, and the uninstaller must sit under
        // the given root.
        Assert.False(SetupEngine.IsManagedUninstaller("/opt/YMPDF/programm 6.0.16/YMPDF-Uninstall.exe", "/opt/YMPDF"));
        Assert.False(SetupEngine.IsManagedUninstaller("/opt/Other/Programm 6.0.16/YMPDF-Uninstall.exe", "/opt/YMPDF"));
        // Directly in the root, a name ending in 32 hex digits is accepted, while a four-digit
        // suffix is not.
        Assert.True(SetupEngine.IsManagedUninstaller("/opt/YMPDF/ymdpf-uninstall-0123456789abcdef0123456789ABCDEF.exe", "/opt/YMPDF"));
        Assert.False(SetupEngine.IsManagedUninstaller("/opt/YMPDF/YMPDF-Uninstall-0123.exe", "/opt/YMPDF"));
        // Shortcut choices stored by an earlier install count only as integers.
        Assert.False(SetupEngine.ShortcutChoice(0, true));
        // The integer 0 reads as false, while the string "0" is passed over and the fallback true
        // comes back.
        Assert.True(SetupEngine.ShortcutChoice("0", true));
    }
}
