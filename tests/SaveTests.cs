/*
 * Tests the save-file formats and SaveSync, which compares slots in a local folder with those in
 * the store folder _store. Prepare builds a per-slot plan, and Apply carries it out and returns a
 * backup folder, or null when it does nothing. The _running flag, read through the delegate each
 * SaveSync gets, makes Prepare refuse while the game runs. Own and Slot write saves in the
 * library's own format, and Name reads a slot's name back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using evraDex.Core;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>Save files and the save sync with the store's folder.</summary>
    public class SaveTests : TempFolder
    {
        readonly string _store;
        bool _running;

        public SaveTests()
        {
            _store = Path.Combine(Root, "store", "savegames", Guid.NewGuid().ToString("D"), "46");
        }

        [Fact]
        public void EveryStoreHeaderAndTheOwnFormatDecode()
        {
            var save = new SaveFile(new byte[] { 1, 2, 3 }, "Slot ü");
            SaveFile back = SaveFile.Decode(save.ToUbisoft());
            // A round trip through the store format keeps the payload and a non-ASCII name, and
            // the own format decodes to the same fingerprint.
            Assert.Equal(save.Payload, back.Payload);
            Assert.Equal(save.Name, back.Name);
            Assert.Equal(save.Fingerprint(), SaveFile.Decode(Own(save.Payload, save.Name)).Fingerprint());
            foreach (int header in new[] { 516, 1028 })
            {
                // Each buffer is header + 6 bytes long: the header value as an int at offset 0,
                // the name in UTF-16 from offset 8, and a payload from header + 4 to the end,
                // which gives {0, 9}.
                byte[] data = new byte[header + 4 + 2];
                BitConverter.GetBytes(header).CopyTo(data, 0);
                Encoding.Unicode.GetBytes("Slot").CopyTo(data, 8);
                data[header + 5] = 9;
                Assert.Equal(new SaveFile(new byte[] { 0, 9 }, "Slot").Fingerprint(), SaveFile.Decode(data).Fingerprint());
            }
            // Moving the last payload byte to the front of the name must change the fingerprint,
            // so payload and name cannot run together in it.
            Assert.NotEqual(save.Fingerprint(), new SaveFile(new byte[] { 1, 2 }, "\u0003Slot ü").Fingerprint());
        }

        [Fact]
        public void MalformedSavesAreRefused()
        {
            byte[] unterminated = new SaveFile(new byte[0], "").ToUbisoft();
            for (int i = 40; i < 552; i++) unterminated[i] = 0x41;
            byte[] highBytes = new SaveFile(new byte[0], "x").ToUbisoft();
            highBytes[5] = 1;
            // Too little data, altered store headers, trailing bytes, a NUL in the name, and
            // negative lengths after the own magic must each throw.
            foreach (byte[] data in new[] {
                new byte[7], BitConverter.GetBytes(100L), highBytes, unterminated, new byte[] { 0x24, 2, 0, 0, 0, 0, 0, 0 },
                Own(new byte[2], "a").Concat(new byte[1]).ToArray(), Own(new byte[2], "a\0"), Encoding.ASCII.GetBytes("BGFC3S01").Concat(BitConverter.GetBytes(-1L)).ToArray() })
                Assert.Throws<InvalidDataException>(() => SaveFile.Decode(data));
            byte[] badName = Own(new byte[0], "ab");
            // With an empty payload, offset 16 holds the first name byte, and 0xC3 there leaves
            // the name invalid UTF-8.
            badName[16] = 0xC3;
            Assert.Throws<InvalidDataException>(() => SaveFile.Decode(badName));
            // A 256-character name is refused already when encoding.
            Assert.Throws<InvalidDataException>(() => new SaveFile(new byte[0], new string('a', 256)).ToUbisoft());
        }

        [Fact]
        public void SlotsAreImportedExportedDeferredAndConflictsWaitForAChoice()
        {
            var sync = new SaveSync(Root, _store, () => _running);
            Slot(_store, 1, "store 1");
            SaveSyncPlan plan = sync.Prepare(false);
            Assert.Equal(SaveSyncAction.Import, plan.Slots.Single().Action);
            Assert.NotNull(sync.Apply(plan, null));
            Assert.Equal("store 1", Name(sync.LocalDirectory, 1));
            // Apply also writes the sync state to Root/save-sync/<Account>.json.
            Assert.True(File.Exists(Path.Combine(Root, "save-sync", sync.Account + ".json")));

            Slot(sync.LocalDirectory, 1, "local 2");
            // With true, a local change is deferred and Apply returns null; with false, it is
            // exported.
            plan = sync.Prepare(true);
            Assert.Equal(SaveSyncAction.Deferred, plan.Slots.Single().Action);
            Assert.Null(sync.Apply(plan, null));
            plan = sync.Prepare(false);
            Assert.Equal(SaveSyncAction.Export, plan.Slots.Single().Action);
            // Export keeps the store's previous copy under backup/ubisoft and leaves a
            // 1.save.upload file beside the new copy.
            string backup = sync.Apply(plan, null);
            Assert.Equal("local 2", Name(_store, 1));
            Assert.Equal("store 1", SaveFile.Read(Path.Combine(backup, "ubisoft", "1.save")).Name);
            Assert.True(File.Exists(Path.Combine(_store, "1.save.upload")));
            Assert.Equal(SaveSyncAction.None, sync.Prepare(false).Slots.Single().Action);

            File.Delete(Path.Combine(_store, "1.save.upload"));
            Slot(sync.LocalDirectory, 1, "local 3");
            Slot(_store, 1, "store 3");
            plan = sync.Prepare(false);
            // Both sides changed, so Apply throws until a choice is given, and the store-side
            // choice copies the store's version into the local folder.
            Assert.Equal(SaveSyncAction.Conflict, plan.Slots.Single().Action);
            Assert.Throws<IOException>(() => sync.Apply(plan, null));
            sync.Apply(plan, new Dictionary<uint, SaveSyncChoice> { { 1, SaveSyncChoice.Ubisoft } });
            Assert.Equal("store 3", Name(sync.LocalDirectory, 1));
        }

        [Fact]
        public void SyncIsRefusedWhileTheGameRunsOrAfterASlotChanged()
        {
            var sync = new SaveSync(Root, _store, () => _running);
            Slot(_store, 1, "store 1");
            SaveSyncPlan plan = sync.Prepare(false);
            Slot(_store, 1, "store 2");
            // A plan is stale once a planned slot changes or a new slot appears, and Apply then
            // throws.
            Assert.Throws<IOException>(() => sync.Apply(plan, null));
            plan = sync.Prepare(false);
            Slot(_store, 2, "store 3");
            Assert.Throws<IOException>(() => sync.Apply(plan, null));
            // A plan made by one SaveSync is refused by another.
            Assert.Throws<ArgumentException>(() => new SaveSync(Root, _store, () => false).Apply(sync.Prepare(false), null));
            _running = true;
            Assert.Throws<IOException>(() => sync.Prepare(false));
            // Prepare refuses while the game runs, before it even creates the local folder.
            Assert.False(Directory.Exists(sync.LocalDirectory));
            // The constructor refuses this path, which lacks the GUID level that _store has.
            Assert.Throws<ArgumentException>(() => new SaveSync(Root, Path.Combine(Root, "savegames", "46"), () => false));
        }

        [Fact]
        public void LegacySavesAreImportedOnce()
        {
            var sync = new SaveSync(Root, _store, () => _running);
            Slot(sync.LegacyDirectory, 3, "legacy");
            Assert.True(sync.HasLegacySaves);
            sync.ImportLegacy();
            Assert.Equal("legacy", Name(sync.LocalDirectory, 3));
            Assert.False(sync.HasLegacySaves);
        }

        [Fact]
        public void StoreFoldersAreFoundBelowTheInstallDirectory()
        {
            string account = Path.Combine(Root, "launcher", "savegames", Guid.NewGuid().ToString("D"));
            Directory.CreateDirectory(Path.Combine(account, "46"));
            Directory.CreateDirectory(Path.Combine(Root, "launcher", "savegames", "not-a-guid", "46"));
            // The finder reads InstallDir from the launcher key in the 64-bit machine registry and
            // lists savegames/<GUID>/46 below it, skipping the folder that is not named by a GUID.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var key = machine.CreateSubKey(@"SOFTWARE\Ubisoft\Launcher"))
                    key.SetValue("InstallDir", Path.Combine(Root, "launcher"));
                try
                {
                    Assert.Equal(new[] { Path.Combine(account, "46") }, SaveSync.FindUbisoftFolders());
                }
                finally
                {
                    // Deletes the whole vendor key tree, not only the value this test set.
                    machine.DeleteSubKeyTree(@"SOFTWARE\Ubisoft");
                }
            }
        }

        static byte[] Own(byte[] payload, string name)
        {
            byte[] text = Encoding.UTF8.GetBytes(name);
            // The own format is the ASCII magic, then the payload length and the UTF-8 name length
            // as BitConverter ints, then payload and name, so the name starts at offset 16 plus
            // the payload length.
            return Encoding.ASCII.GetBytes("BGFC3S01").Concat(BitConverter.GetBytes(payload.Length)).Concat(BitConverter.GetBytes(text.Length)).Concat(payload).Concat(text).ToArray();
        }

        static void Slot(string folder, uint slot, string name)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, slot + ".save"), Own(Encoding.ASCII.GetBytes(name + " data"), name));
        }

        static string Name(string folder, uint slot)
        {
            return SaveFile.Read(Path.Combine(folder, slot + ".save")).Name;
        }
    }
}
