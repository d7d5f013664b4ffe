/*
 * Keeps numbered save slots in a local folder under root and an account's UbisoftDirectory in
 * step, using a three-way comparison against a stored baseline. Prepare fingerprints each slot
 * file on both sides and compares them with the hashes in save-sync/<account>.json, classifying
 * each slot into a plan. Apply checks that nothing changed since Prepare and resolves conflicts
 * from the caller's choices. It then copies saves across with backups, creates .upload markers for
 * exports and writes the new baseline, rolling back its own writes on failure. Every operation on
 * an instance holds a named mutex and stops if gameRunning reports true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace evraDex.Core
{
    /// <summary>
    /// Per-slot result of Prepare; a hash and its time are null when that side has no file for the
    /// slot.
    /// </summary>
    public sealed class SaveSyncSlot
    {
        public uint Slot { get; internal set; }
        public SaveSyncAction Action { get; internal set; }
        public string LocalHash { get; internal set; }
        public string UbisoftHash { get; internal set; }
        public DateTime? LocalModified { get; internal set; }
        public DateTime? UbisoftModified { get; internal set; }
    }

    /// <summary>
    /// The internal fields are what Apply rechecks: the raw state-file hash, each side's sorted
    /// slot list, and the SaveSync that built the plan.
    /// </summary>
    public sealed class SaveSyncPlan
    {
        internal string StateHash;
        internal uint[] LocalSlots;
        internal uint[] UbisoftSlots;
        internal SaveSync Owner;
        public bool Offline { get; internal set; }
        public List<SaveSyncSlot> Slots { get; internal set; }
    }

    /// <summary>
    /// Persisted baseline; LoadState accepts only Version 1, the same Account, and distinct slots
    /// with 64-hex-digit hashes.
    /// </summary>
    [DataContract]
    sealed class SaveSyncState
    {
        [DataMember]
        public int Version = 1;
        [DataMember]
        public string Account;
        [DataMember]
        public List<SaveBaseline> Slots = new List<SaveBaseline>();
    }

    [DataContract]
    sealed class SaveBaseline
    {
        [DataMember] public uint Slot;
        /// <summary>
        /// Fingerprint both sides were known to share after the last Apply.
        /// </summary>
        [DataMember] public string Hash;
    }

    [DataContract]
    sealed class SaveBackupEntry
    {
        [DataMember] public string Target;
        [DataMember] public string Backup;
        /// <summary>
        /// False means the target did not exist, so rollback deletes it instead of restoring
        /// Backup.
        /// </summary>
        [DataMember] public bool Existed;
    }

    public sealed class SaveSync
    {
        readonly string root;
        readonly string statePath;
        /// <summary>
        /// Polled by CheckStopped before work and again before each copy.
        /// </summary>
        readonly Func<bool> gameRunning;
        public string Account { get; }
        public string LocalDirectory { get; }
        public string UbisoftDirectory { get; }
        public string LegacyDirectory { get; }

        /// <summary>
        /// ubisoftDirectory must end in 46 under a GUID-named folder; the GUID is normalised to "D"
        /// form so the state path and mutex name do not depend on how the folder was spelled.
        /// </summary>
        public SaveSync(string root, string ubisoftDirectory, Func<bool> gameRunning)
        {
            this.root = Path.GetFullPath(root);
            // Trimming the separator lets GetFileName return "46" for a path given with a trailing
            // slash.
            UbisoftDirectory = Path.GetFullPath(ubisoftDirectory).TrimEnd(Path.DirectorySeparatorChar);
            Guid account;
            if (Path.GetFileName(UbisoftDirectory) != "46" || !Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(UbisoftDirectory)), out account))
                throw new ArgumentException("Choose the Ubisoft savegames/<account>/46 folder.");
            Account = account.ToString("D");
            LocalDirectory = Path.Combine(this.root, "savegames", Account, "46");
            LegacyDirectory = Path.Combine(this.root, "savegames", "46");
            statePath = Path.Combine(this.root, "save-sync", Account + ".json");
            this.gameRunning = gameRunning ?? throw new ArgumentNullException("gameRunning");
            if (string.Equals(LocalDirectory, UbisoftDirectory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Local and Ubisoft save folders must be separate.");
        }

        /// <summary>
        /// Collects savegames roots from both registry views plus the default Program Files (x86)
        /// path, then returns each existing 46 folder under a GUID-named account, deduplicated and
        /// sorted case-insensitively; the result is empty when none exist.
        /// </summary>
        public static List<string> FindUbisoftFolders()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = machine.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher"))
                {
                    var install = key?.GetValue("InstallDir") as string;
                    if (!string.IsNullOrWhiteSpace(install)) roots.Add(Path.Combine(install, "savegames"));
                }
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Ubisoft", "Ubisoft Game Launcher", "savegames"));
            var found = new List<string>();
            foreach (var savegames in roots.Where(Directory.Exists))
                foreach (var account in Directory.GetDirectories(savegames))
                {
                    Guid guid;
                    if (Guid.TryParse(Path.GetFileName(account), out guid) && Directory.Exists(Path.Combine(account, "46")))
                        found.Add(Path.Combine(account, "46"));
                }
            return found.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public bool HasLegacySaves
        {
            // True only before first use: no state file, no local slots, and slots in the older
            // account-less folder.
            get { return !File.Exists(statePath) && !Files(LocalDirectory).Any() && Files(LegacyDirectory).Any(); }
        }

        public void ImportLegacy()
        {
            using (Acquire())
            {
                CheckStopped();
                // Rechecked under the mutex, so a second caller finds local saves and does
                // nothing.
                if (!HasLegacySaves) return;
                Directory.CreateDirectory(LocalDirectory);
                var files = Files(LegacyDirectory);
                // Every file is parsed first so a corrupt one throws before anything is copied.
                foreach (var file in files.Values) SaveFile.Read(file);
                var copied = new List<string>();
                try
                {
                    foreach (var entry in files)
                    {
                        // overwrite is false; any failure deletes the copies made so far and
                        // rethrows.
                        File.Copy(entry.Value, SlotPath(LocalDirectory, entry.Key), false);
                        copied.Add(SlotPath(LocalDirectory, entry.Key));
                    }
                }
                catch
                {
                    foreach (var path in copied) File.Delete(path);
                    throw;
                }
            }
        }

        public SaveSyncPlan Prepare(bool offline)
        {
            using (Acquire())
            {
                CheckStopped();
                var local = ReadFingerprints(LocalDirectory);
                var ubisoft = ReadFingerprints(UbisoftDirectory);
                var baseline = LoadState().Slots.ToDictionary(s => s.Slot, s => s.Hash);
                // StateHash and the sorted slot lists let Apply detect any change made after this
                // snapshot.
                var plan = new SaveSyncPlan { Owner = this, Offline = offline, StateHash = RawHash(statePath), Slots = new List<SaveSyncSlot>(), LocalSlots = local.Keys.OrderBy(s => s).ToArray(), UbisoftSlots = ubisoft.Keys.OrderBy(s => s).ToArray() };
                // Baseline-only slots are included; when both files are gone both hashes are null
                // and the slot becomes None.
                foreach (var slot in local.Keys.Union(ubisoft.Keys).Union(baseline.Keys).OrderBy(s => s))
                {
                    var localHash = Value(local, slot);
                    var ubisoftHash = Value(ubisoft, slot);
                    var baselineHash = Value(baseline, slot);
                    SaveSyncAction action;
                    // With baseline B: local L and Ubisoft B gives Export (Deferred offline);
                    // local B and Ubisoft U gives Import; both changed gives Conflict. A side
                    // missing while a baseline exists is a Conflict, never a deletion. With no
                    // baseline, a slot only in Ubisoft is imported, one only local is exported,
                    // and one on both sides with different hashes is a Conflict.
                    if (localHash == ubisoftHash) action = SaveSyncAction.None;
                    else if (baselineHash != null && (localHash == null || ubisoftHash == null)) action = SaveSyncAction.Conflict;
                    else if (localHash == baselineHash) action = SaveSyncAction.Import;
                    else if (ubisoftHash == baselineHash) action = offline ? SaveSyncAction.Deferred : SaveSyncAction.Export;
                    else action = SaveSyncAction.Conflict;
                    plan.Slots.Add(new SaveSyncSlot { Slot = slot, Action = action, LocalHash = localHash, UbisoftHash = ubisoftHash, LocalModified = Modified(LocalDirectory, slot, localHash), UbisoftModified = Modified(UbisoftDirectory, slot, ubisoftHash) });
                }
                return plan;
            }
        }

        public string Apply(SaveSyncPlan plan, IDictionary<uint, SaveSyncChoice> choices)
        {
            // A plan is only valid on the instance that produced it.
            if (!ReferenceEquals(plan.Owner, this)) throw new ArgumentException("The save plan belongs to another account/session.");
            using (Acquire())
            {
                CheckStopped();
                // Another Apply since Prepare would have rewritten the state file.
                if (RawHash(statePath) != plan.StateHash) throw new IOException("Save synchronization changed. Start again to compare the latest saves.");
                if (!Files(LocalDirectory).Keys.OrderBy(s => s).SequenceEqual(plan.LocalSlots) || !Files(UbisoftDirectory).Keys.OrderBy(s => s).SequenceEqual(plan.UbisoftSlots))
                    throw new IOException("The save slot list changed. Compare again before launching.");
                var applicable = new List<Tuple<SaveSyncSlot, SaveSyncAction>>();
                foreach (var slot in plan.Slots)
                {
                    // Recomputes both fingerprints, catching content edits that leave the slot
                    // lists unchanged.
                    Verify(slot);
                    var action = slot.Action;
                    if (action == SaveSyncAction.Conflict)
                    {
                        if (choices == null || !choices.ContainsKey(slot.Slot)) throw new IOException("A save conflict needs a choice.");
                        var keepLocal = choices[slot.Slot] == SaveSyncChoice.Local;
                        // Choosing a side whose file is missing would mean deleting the other
                        // copy, so it throws instead.
                        if ((keepLocal ? slot.LocalHash : slot.UbisoftHash) == null) throw new IOException("Automatic save deletion is unsupported. Keep the existing copy or cancel synchronization.");
                        // A kept local copy is exported, or deferred when offline; a kept Ubisoft
                        // copy is imported.
                        action = keepLocal ? (plan.Offline ? SaveSyncAction.Deferred : SaveSyncAction.Export) : SaveSyncAction.Import;
                    }
                    if (action == SaveSyncAction.Export && File.Exists(SlotPath(UbisoftDirectory, slot.Slot) + ".upload"))
                        throw new IOException("Ubisoft has a pending save upload. Wait for it to finish before exporting progress.");
                    applicable.Add(Tuple.Create(slot, action));
                }

                // Timestamp plus GUID keeps backup folders unique; the folder is only created when
                // something is written to it.
                var backup = Path.Combine(root, "save-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"), Account);
                var manifest = new List<SaveBackupEntry>();
                var replaced = new List<SaveBackupEntry>();
                // SHA-256 of each written target in uppercase hex, the same form RawHash returns,
                // so rollback can tell whether a target still holds what this run wrote.
                var reserved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var upload = new List<string>();
                try
                {
                    // None and Deferred slots copy nothing.
                    foreach (var work in applicable.Where(a => a.Item2 == SaveSyncAction.Import || a.Item2 == SaveSyncAction.Export))
                    {
                        var s = work.Item1;
                        var exporting = work.Item2 == SaveSyncAction.Export;
                        var source = SlotPath(exporting ? LocalDirectory : UbisoftDirectory, s.Slot);
                        var target = SlotPath(exporting ? UbisoftDirectory : LocalDirectory, s.Slot);
                        var entry = new SaveBackupEntry { Target = target, Existed = File.Exists(target), Backup = Path.Combine(backup, exporting ? "ubisoft" : "local", s.Slot + ".save") };
                        Directory.CreateDirectory(Path.GetDirectoryName(entry.Backup));
                        if (entry.Existed) File.Copy(target, entry.Backup, false);
                        manifest.Add(entry);
                        // The manifest is rewritten after every entry, so it lists each backup
                        // made so far even if a later step fails.
                        JsonFile.Write(Path.Combine(backup, "manifest.json"), manifest);
                        CheckStopped();
                        Verify(s);
                        // Checks are repeated right before the copy because the backup step took
                        // time.
                        if (exporting && File.Exists(target + ".upload")) throw new IOException("Ubisoft started a save upload. Try again after it finishes.");
                        var data = SaveFile.Read(source);
                        var expected = exporting ? s.LocalHash : s.UbisoftHash;
                        if (data.Fingerprint() != expected) throw new IOException("Save changed during synchronization.");
                        // Targets on both sides are always written in the 548 layout, whichever
                        // layout the source used.
                        var ubisoft = data.ToUbisoft();
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        JsonFile.WriteAtomically(target, ubisoft);
                        // Added only after the write succeeds, so rollback touches only files this
                        // run replaced.
                        replaced.Add(entry);
                        using (var sha = SHA256.Create()) reserved[target] = BitConverter.ToString(sha.ComputeHash(ubisoft)).Replace("-", "");
                    }
                    foreach (var export in applicable.Where(a => a.Item2 == SaveSyncAction.Export))
                    {
                        var marker = SlotPath(UbisoftDirectory, export.Item1.Slot) + ".upload";
                        // CreateNew throws if a marker already exists, which triggers the
                        // rollback.
                        using (new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
                        upload.Add(marker);
                    }
                    var nextState = new SaveSyncState { Account = Account };
                    foreach (var work in applicable)
                    {
                        // Deferred stores the Ubisoft hash so the unexported local change still
                        // differs from the baseline, and the next online Prepare marks it Export.
                        // Import and None store a hash both sides share; slots absent on both
                        // sides are dropped.
                        var hash = work.Item2 == SaveSyncAction.Deferred ? work.Item1.UbisoftHash : work.Item2 == SaveSyncAction.Import ? work.Item1.UbisoftHash : work.Item1.LocalHash;
                        if (hash != null) nextState.Slots.Add(new SaveBaseline { Slot = work.Item1.Slot, Hash = hash });
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                    // The previous state is kept in the backup folder before it is replaced.
                    if (File.Exists(statePath)) { Directory.CreateDirectory(backup); File.Copy(statePath, Path.Combine(backup, "state-before.json"), false); }
                    JsonFile.Write(statePath, nextState);
                    // Null when no slot was imported or exported.
                    return manifest.Count == 0 ? null : backup;
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is SerializationException)
                {
                    var unrestored = new List<string>();
                    // Markers are removed first, and then replaced files newest-first.
                    foreach (var path in upload)
                        try { File.Delete(path); }
                        catch (Exception delete) when (delete is IOException || delete is UnauthorizedAccessException) { unrestored.Add(path); }
                    foreach (var entry in replaced.AsEnumerable().Reverse())
                        try
                        {
                            // A target that no longer matches what was written is left alone and
                            // reported, not overwritten.
                            if (RawHash(entry.Target) != reserved[entry.Target]) { unrestored.Add(entry.Target); continue; }
                            if (entry.Existed) JsonFile.WriteAtomically(entry.Target, File.ReadAllBytes(entry.Backup)); else File.Delete(entry.Target);
                        }
                        catch (Exception restore) when (restore is IOException || restore is UnauthorizedAccessException) { unrestored.Add(entry.Target); }
                    throw new IOException("Save synchronization failed. Backups: " + backup + (unrestored.Count > 0 ? ". Some files changed externally or could not be restored: " + string.Join(", ", unrestored) : ". Replaced saves were restored.") + "\n" + e.Message, e);
                }
            }
        }

        SaveSyncState LoadState()
        {
            // No state file means an empty baseline; a malformed one throws instead of being
            // reset.
            if (!File.Exists(statePath)) return new SaveSyncState { Account = Account };
            var state = JsonFile.Read<SaveSyncState>(statePath);
            if (state == null || state.Version != 1 || state.Account != Account || state.Slots == null ||
                state.Slots.Any(s => s == null || s.Hash == null || s.Hash.Length != 64 || s.Hash.Any(c => !Uri.IsHexDigit(c))) ||
                state.Slots.Select(s => s.Slot).Distinct().Count() != state.Slots.Count)
                throw new IOException("Invalid save synchronization state. Restore its backup before synchronizing.");
            return state;
        }

        void CheckStopped() { if (gameRunning()) throw new IOException("Close Far Cry 3 before synchronizing saves."); }
        /// <summary>
        /// A slot maps to "&lt;slot&gt;.save" in decimal.
        /// </summary>
        static string SlotPath(string folder, uint slot) { return Path.Combine(folder, slot + ".save"); }
        static string Value(Dictionary<uint, string> values, uint slot) { string value; return values.TryGetValue(slot, out value) ? value : null; }
        /// <summary>
        /// Local write time, or null for a side without the file.
        /// </summary>
        static DateTime? Modified(string folder, uint slot, string hash) { return hash == null ? (DateTime?)null : File.GetLastWriteTime(SlotPath(folder, slot)); }
        static Dictionary<uint, string> Files(string folder)
        {
            var result = new Dictionary<uint, string>();
            if (!Directory.Exists(folder)) return result;
            foreach (var path in Directory.GetFiles(folder, "*.save"))
            {
                uint slot;
                // Only the canonical spelling counts: "007.save" parses to 7 but is skipped
                // because it is not "7.save", so no two files map to one slot.
                if (uint.TryParse(Path.GetFileNameWithoutExtension(path), out slot) && Path.GetFileName(path) == slot + ".save")
                {
                    // Folders with more than 1024 valid slot files are rejected.
                    if (result.Count >= 1024) throw new IOException("Too many save slots.");
                    result.Add(slot, path);
                }
            }
            return result;
        }
        /// <summary>
        /// Each file is parsed, so one invalid save throws and aborts Prepare.
        /// </summary>
        static Dictionary<uint, string> ReadFingerprints(string folder) { return Files(folder).ToDictionary(p => p.Key, p => SaveFile.Read(p.Value).Fingerprint()); }
        void Verify(SaveSyncSlot slot)
        {
            if (Fingerprint(SlotPath(LocalDirectory, slot.Slot)) != slot.LocalHash || Fingerprint(SlotPath(UbisoftDirectory, slot.Slot)) != slot.UbisoftHash)
                throw new IOException("Save slot " + slot.Slot + " changed. Compare the saves again before launching.");
        }
        /// <summary>
        /// Null for a missing file, matching the null hashes Prepare stored.
        /// </summary>
        static string Fingerprint(string path) { return File.Exists(path) ? SaveFile.Read(path).Fingerprint() : null; }
        /// <summary>
        /// Hash of raw bytes in uppercase hex; it is not comparable with Fingerprint, which hashes
        /// parsed content in lowercase.
        /// </summary>
        static string RawHash(string path)
        {
            if (!File.Exists(path)) return null;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        IDisposable Acquire()
        {
            string suffix;
            // The mutex name comes from the lowercased root and the account, so instances with the
            // same root and account exclude each other within the session (Local\ namespace).
            using (var sha = SHA256.Create()) suffix = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant() + Account))).Replace("-", "");
            var mutex = new System.Threading.Mutex(false, @"Local\bgFC3-save-sync-" + suffix);
            bool acquired;
            // WaitOne(0) does not wait. An abandoned mutex is now owned by this thread, so it
            // counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (System.Threading.AbandonedMutexException) { acquired = true; }
            if (!acquired) { mutex.Dispose(); throw new IOException("Another launcher is synchronizing these saves."); }
            return new MutexScope(mutex);
        }
        sealed class MutexScope : IDisposable
        {
            readonly System.Threading.Mutex mutex;
            public MutexScope(System.Threading.Mutex mutex) { this.mutex = mutex; }
            /// <summary>
            /// ReleaseMutex must run on the thread that acquired the mutex, so the using block must
            /// end on that thread.
            /// </summary>
            public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
        }
    }
}
