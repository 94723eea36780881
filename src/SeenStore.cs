/*
 * Keeps an in-memory map from nonzero 64-bit IDs to Unix-second timestamps, read from and written
 * to a flat JSON object file, with every access serialized through one lock. Save writes nothing
 * until a Load has succeeded: Ready defaults to false, is cleared at the start of each Load, and
 * is set only after a fully validated file, or no file, has replaced the map. Between load and
 * save, callers read, set and remove entries, and PruneTo drops every ID not in a given keep set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace WhitelistRemove
{
    internal static class SeenStore
    {
        private static readonly object LockObj = new object();
        private static readonly Dictionary<ulong, long> LastSeenUnixBySteamId = new Dictionary<ulong, long>();

        internal static bool Ready { get; private set; }

        internal static bool Load(string path, ManualLogSource logger)
        {
            lock (LockObj)
            {
                Ready = false;
                try
                {
                    // Entries are parsed into a separate dictionary, so a bad file leaves the
                    // current map untouched and only Ready drops to false.
                    var parsed = new Dictionary<ulong, long>();
                    // A missing file counts as an empty history and still makes the store ready.
                    if (File.Exists(path))
                    {
                        var serializer = new DataContractJsonSerializer(
                            typeof(Dictionary<string, long>),
                            new DataContractJsonSerializerSettings
                            {
                                UseSimpleDictionaryFormat = true
                            });
                        using (var stream = new MemoryStream(
                            Encoding.UTF8.GetBytes(File.ReadAllText(path, Encoding.UTF8))))
                        {
                            var data = serializer.ReadObject(stream) as Dictionary<string, long>;
                            if (data == null) throw new InvalidDataException("Invalid last-seen history.");
                            foreach (var entry in data)
                            {
                                ulong steamId;
                                // NumberStyles.None accepts bare digits only, so signs, spaces and
                                // separators fail. Any single bad key or out-of-range value
                                // rejects the whole file.
                                if (!ulong.TryParse(
                                        entry.Key,
                                        NumberStyles.None,
                                        CultureInfo.InvariantCulture,
                                        out steamId) || steamId == 0UL || entry.Value < 0L ||
                                    entry.Value > 253402300799L)
                                    throw new InvalidDataException("Invalid last-seen entry.");
                                // Add throws on duplicates. Keys "7" and "007" both parse to 7, so
                                // such a file fails to load as a whole.
                                parsed.Add(steamId, entry.Value);
                            }
                        }
                    }

                    // The readonly dictionary is refilled in place only after every entry has been
                    // validated.
                    LastSeenUnixBySteamId.Clear();
                    foreach (var entry in parsed)
                        LastSeenUnixBySteamId.Add(entry.Key, entry.Value);
                    Ready = true;
                    return true;
                }
                catch (Exception ex)
                {
                    // Ready stays false here, so Save refuses to write and the file on disk is
                    // left as it was.
                    logger.LogWarning("Last-seen history could not be loaded; cleanup suspended: " +
                                      ex.Message);
                    return false;
                }
            }
        }

        internal static bool TryGetLastSeen(ulong steamId, out long lastSeen)
        {
            // When the ID is absent, this returns false and lastSeen is 0.
            lock (LockObj) return LastSeenUnixBySteamId.TryGetValue(steamId, out lastSeen);
        }

        internal static void SetLastSeen(ulong steamId, long unixSeconds)
        {
            // The indexer inserts a new ID or overwrites an existing timestamp.
            lock (LockObj) LastSeenUnixBySteamId[steamId] = unixSeconds;
        }

        internal static bool Remove(ulong steamId)
        {
            lock (LockObj) return LastSeenUnixBySteamId.Remove(steamId);
        }

        internal static int PruneTo(HashSet<ulong> keepSteamIds)
        {
            lock (LockObj)
            {
                if (LastSeenUnixBySteamId.Count == 0) return 0;
                int removed = 0;
                // The keys are copied first because removing entries while enumerating Keys would
                // throw.
                var existing = LastSeenUnixBySteamId.Keys.ToArray();
                foreach (var steamId in existing)
                    if (!keepSteamIds.Contains(steamId) && LastSeenUnixBySteamId.Remove(steamId)) ++removed;
                return removed;
            }
        }

        internal static bool Save(string path, ManualLogSource logger)
        {
            lock (LockObj)
            {
                // If no Load has succeeded, an empty or partial map never overwrites the file.
                if (!Ready) return false;
                try
                {
                    var json = new StringBuilder(4096);
                    json.AppendLine("{");
                    bool first = true;
                    // Entries are sorted by ID and written in the simple dictionary format that
                    // Load reads. For example, {7: 100} becomes "{", "  \"7\": 100", "}". An empty
                    // map gives "{", an empty line, then "}".
                    foreach (var entry in LastSeenUnixBySteamId.OrderBy(k => k.Key))
                    {
                        if (!first) json.AppendLine(",");
                        first = false;
                        json.Append("  \"");
                        json.Append(entry.Key.ToString(CultureInfo.InvariantCulture));
                        json.Append("\": ");
                        json.Append(entry.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    json.AppendLine();
                    json.AppendLine("}");
                    FileIoRetry.AtomicWriteText(path, json.ToString());
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed write returns false and leaves the in-memory map unchanged.
                    logger.LogWarning("Last-seen history could not be saved: " + ex.Message);
                    return false;
                }
            }
        }
    }
}
