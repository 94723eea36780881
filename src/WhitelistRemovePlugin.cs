/*
 * Removes whitelist entries whose Steam number hasn't been seen for longer than a configured
 * threshold, but only while a server-side ZNet session is active. Harmony patches on ZNet start a
 * session on Awake and end it on OnDestroy. They also stamp timestamps in SeenStore when a
 * character ID arrives and when a peer disconnects, saved to lastseen.json. ScanLoop repeatedly
 * runs RunScanOnceCoroutine and waits the configured interval between runs. A scan stamps online
 * players and sorts whitelist lines into kept and removed. It rewrites the file only if nothing
 * changed meanwhile, then logs removals to removed.log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WhitelistRemove
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public sealed class WhitelistRemovePlugin : BaseUnityPlugin
    {
        // === Metadata ===
        internal const string ModName = "WhitelistRemove";
        internal const string ModVersion = "1.0.2";
        internal const string Author = "caldebex";
        internal const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The patches reach the plugin through it and do
        /// nothing while it is null.
        /// </summary>
        internal static WhitelistRemovePlugin Instance = null;

        // === Caches ===
        private string _bypassRawLast = string.Empty;
        /// <summary>
        /// Parsed form of the bypass config string. It is rebuilt only when the raw string differs
        /// (ordinal) from the last one parsed.
        /// </summary>
        private readonly HashSet<ulong> _bypassIds = new HashSet<ulong>();

        // === Config entries ===
        private ConfigEntry<bool> CE_Enable = null;
        private ConfigEntry<string> CE_WhitelistFileName = null;

        /// <summary>
        /// Both the interval and the threshold are read again on every pass, so edits take effect
        /// without restarting the session.
        /// </summary>
        private ConfigEntry<float> CE_ScanIntervalSeconds = null;
        private ConfigEntry<float> CE_InactiveThresholdSeconds = null;
        private ConfigEntry<string> CE_BypassSteamIds = null;
        private ConfigEntry<bool> CE_BypassAdmins = null;

        // === Harmony ===
        private readonly Harmony _harmony = new Harmony(ModGUID);

        // === Runtime state ===
        private ZNet _session;
        /// <summary>
        /// Set in Awake to files in a mod-named folder under the BepInEx config path.
        /// </summary>
        private string _lastSeenPath = string.Empty;
        private string _removedLogPath = string.Empty;
        /// <summary>
        /// Uids of peers that sent a character ID this session. Departures are recorded only for
        /// these, and EndSession stamps the ones still connected.
        /// </summary>
        private readonly HashSet<long> _enteredPeers = new HashSet<long>();
        private Coroutine _scanRoutine;

        /// <summary>
        /// The string is split on commas and whitespace before the comment check runs. So "# keep
        /// 42" yields tokens "#", "keep" and "42": "#" is skipped, "keep" fails to parse, and 42 is
        /// added. Invalid tokens are dropped silently.
        /// </summary>
        private void RefreshBypassCacheIfNeeded()
        {
            string raw = CE_BypassSteamIds.Value ?? string.Empty;
            if (string.Equals(raw, _bypassRawLast, StringComparison.Ordinal)) return;
            _bypassRawLast = raw;
            _bypassIds.Clear();
            string[] tokens = raw.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                if (token.Length == 0) continue;
                if (token.StartsWith("//", StringComparison.Ordinal) || token.StartsWith("#", StringComparison.Ordinal) || token.StartsWith(";", StringComparison.Ordinal)) continue;
                if (PlatformId.TryGetSteamNumber(token, out ulong steamId)) _bypassIds.Add(steamId);
            }
        }

        /// <summary>
        /// Checks the config list first. If admin bypass is on, it then queries the admin list with
        /// both the "V_" form and the bare number. An admin-check failure is rethrown, which ends
        /// the whole scan through ScanLoop's catch instead of removing the entry.
        /// </summary>
        private bool IsBypassed(ulong steamId)
        {
            if (_bypassIds.Contains(steamId)) return true;
            if (CE_BypassAdmins.Value)
            {
                try
                {
                    if (_session != null && (_session.IsAdmin(PlatformId.ToVanillaToken(steamId)) || _session.IsAdmin(steamId.ToString(CultureInfo.InvariantCulture)))) return true;
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException("Could not verify administrator bypass.", exception);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes one UTC line per removed id. A failure here is only logged, so it cannot undo or
        /// block a removal that was already written.
        /// </summary>
        private void AppendRemovedLog(string removedLogPath, ulong steamId, long lastSeen, long inactiveSeconds, string reason)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(removedLogPath) ?? ".");
                string nowUtc = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
                string lastUtc = DateTimeOffset.FromUnixTimeSeconds(lastSeen).ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
                string line = "[" + nowUtc + "] removed steamid=" + steamId.ToString(CultureInfo.InvariantCulture) + " reason=" + reason + " lastSeen=" + lastUtc + " inactiveSeconds=" + inactiveSeconds.ToString(CultureInfo.InvariantCulture);
                File.AppendAllText(removedLogPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception exception) { Logger.LogWarning("Removal log could not be written: " + exception.Message); }
        }

        /// <summary>
        /// Returns the leading run of non-whitespace, so "42 # note" gives "42". The scan passes a
        /// trimmed, non-empty line, so the result there is never empty.
        /// </summary>
        private static string FirstToken(string trimmed)
        {
            int length = 0;
            while (length < trimmed.Length && !char.IsWhiteSpace(trimmed[length])) length++;
            return length <= 0 ? string.Empty : trimmed.Substring(0, length);
        }

        private IEnumerator RunScanOnceCoroutine()
        {
            // A SeenStore that can't be loaded stops the scan, so no entry is judged without
            // stored timestamps.
            if (_session == null || !_session.IsServer() || !CE_Enable.Value) yield break;
            if (!SeenStore.Ready && !SeenStore.Load(_lastSeenPath, Logger)) yield break;
            RefreshBypassCacheIfNeeded();
            // A null config value falls back to the default name. A whitespace-only name stops the
            // scan.
            string whitelistName = (CE_WhitelistFileName.Value ?? "permittedlist.txt").Trim();
            if (string.IsNullOrWhiteSpace(whitelistName)) yield break;
            var saveDataPath = Utils.GetSaveDataPath((FileHelpers.FileSource)2);
            if (string.IsNullOrWhiteSpace(saveDataPath)) yield break;
            string whitelistPath = Path.Combine(saveDataPath, whitelistName);
            // A missing whitelist file means there is nothing to clean this pass.
            if (!File.Exists(whitelistPath)) yield break;
            // Unix seconds, the same unit stored in SeenStore and compared with thresholdSeconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            float threshold = CE_InactiveThresholdSeconds.Value;
            if (float.IsNaN(threshold) || float.IsInfinity(threshold))
            {
                Logger.LogWarning("Invalid inactivity threshold; cleanup suspended.");
                yield break;
            }
            // Values below 1 become 1 and fractions are truncated. For example, the default 259200
            // stays 259200 seconds, which is three days.
            long thresholdSeconds = (long)Mathf.Max(1f, threshold);
            // A snapshot failure throws; ScanLoop catches it and skips this scan.
            HashSet<ulong> online = OnlineSnapshot.GetOnlineSteamIds(_session);
            bool seenChanged = false;
            // Online players are stamped first so they always count as fresh; seenChanged forces
            // a save whenever anyone is online.
            foreach (ulong onlineId in online)
            {
                SeenStore.SetLastSeen(onlineId, now);
                seenChanged = true;
            }
            string[] originalLines = Array.Empty<string>();
            bool originalLoaded = false;
            // Only an IOException advances attempt. The first two IOExceptions each wait 0.2 s of
            // real time, and the third gives up; any other exception gives up at once. The wait
            // sits outside the try because C# forbids yield return inside a try that has a catch,
            // so the catch only sets a flag.
            for (int attempt = 0; attempt < FileIoRetry.MaxRetries;)
            {
                bool shouldRetry = false;
                try
                {
                    originalLines = File.ReadAllLines(whitelistPath, Encoding.UTF8);
                    originalLoaded = true;
                    break;
                }
                catch (IOException readException)
                {
                    if (++attempt >= FileIoRetry.MaxRetries)
                        { Logger.LogWarning("Whitelist could not be read: " + readException.Message); break; }
                    shouldRetry = true;
                }
                catch (Exception readException) { Logger.LogWarning("Whitelist file operation failed: " + readException.Message); break; }
                if (shouldRetry) yield return new WaitForSecondsRealtime(FileIoRetry.RetryDelaySeconds);
            }
            if (!originalLoaded) yield break;

            // Blank lines and lines starting with //, # or ; are marked as comments. Other lines
            // keep their first token, plus the number when that token parses. Comment and
            // non-numeric lines are never candidates and are always written back.
            var originalByLine = new List<ParsedLine>(originalLines.Length);
            for (int i = 0; i < originalLines.Length; i++)
            {
                string raw = originalLines[i] ?? string.Empty;
                string trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith(";", StringComparison.Ordinal))
                {
                    originalByLine.Add(new ParsedLine(raw, true, string.Empty, false, 0));
                    continue;
                }
                string token = FirstToken(trimmed);
                if (token.Length == 0)
                {
                    originalByLine.Add(new ParsedLine(raw, true, string.Empty, false, 0));
                    continue;
                }
                if (PlatformId.TryGetSteamNumber(token, out ulong steamId))
                {
                    originalByLine.Add(new ParsedLine(raw, false, token, true, steamId));
                }
                else
                {
                    originalByLine.Add(new ParsedLine(raw, false, token, false, 0));
                }
            }
            if (originalByLine.Count == 0) yield break;

            int removedCount = 0;
            // Maps each candidate to the lastSeen value used for the decision, which is checked
            // again before writing.
            var removedEntries = new Dictionary<ulong, long>();
            // Lines are kept by exact token text, so duplicate lines carrying the same token share
            // one decision.
            var keepTokens = new HashSet<string>(StringComparer.Ordinal);
            // Passed to SeenStore.PruneTo after a successful write.
            var keepSteamIds = new HashSet<ulong>();
            
            for (int i = 0; i < originalByLine.Count; i++)
            {
                ParsedLine item = originalByLine[i];
                if (item.IsCommentOrEmpty) continue;
                if (!item.IsNumericToken) continue;
                ulong steamId = item.SteamId;

                if (online.Contains(steamId))
                {
                    keepTokens.Add(item.Token);
                    keepSteamIds.Add(steamId);
                    continue;
                }
                if (IsBypassed(steamId))
                {
                    keepTokens.Add(item.Token);
                    keepSteamIds.Add(steamId);
                    continue;
                }
                // An id with no record is stamped now and kept. A newly added entry therefore gets
                // a full threshold period before it can be removed.
                if (!SeenStore.TryGetLastSeen(steamId, out long lastSeen))
                {
                    SeenStore.SetLastSeen(steamId, now);
                    seenChanged = true;
                    keepTokens.Add(item.Token);
                    keepSteamIds.Add(steamId);
                    continue;
                }

                long elapsed = now - lastSeen;
                // The comparison is strict. With 259200, an id last seen exactly 259200 s ago is
                // kept, and one second later it is removed.
                if (elapsed > thresholdSeconds)
                {
                    removedCount++;
                    removedEntries[steamId] = lastSeen;
                    // Lasciando fuori da keepTokens viene eliminato 😉
                }
                else
                {
                    keepTokens.Add(item.Token);
                    keepSteamIds.Add(steamId);
                }
            }
            // Timestamps are saved before any edit. A failed save stops the scan with the
            // whitelist untouched.
            if (seenChanged && !SeenStore.Save(_lastSeenPath, Logger)) yield break;
            if (removedCount == 0) yield break;

            // Rebuilds the file in its original order. Only numeric lines whose token was not kept
            // are dropped.
            List<string> updatedLines = new List<string>(originalByLine.Count);
            for (int i = 0; i < originalByLine.Count; i++)
            {
                ParsedLine item = originalByLine[i];
                if (item.IsCommentOrEmpty) { updatedLines.Add(item.Raw); continue; }
                if (!item.IsNumericToken) { updatedLines.Add(item.Raw); continue; }
                if (keepTokens.Contains(item.Token)) updatedLines.Add(item.Raw);
            }
            bool writeOk = false;
            
            // Same retry pattern as the read. Each attempt first checks that the session is still
            // active and enabled, then re-reads the file and compares it with what was parsed. It
            // also takes a new online snapshot and compares stored timestamps with the decision
            // values. Any difference postpones removal to the next scan instead of overwriting.
            for (int attempt = 0; attempt < FileIoRetry.MaxRetries;)
            {
                bool shouldRetry = false;
                try
                {
                    if (_session == null || !CE_Enable.Value) break;
                    string[] currentOnDisk = File.ReadAllLines(whitelistPath, Encoding.UTF8);
                    if (!currentOnDisk.SequenceEqual(originalLines)) { Logger.LogInfo("Whitelist changed during the scan; removal postponed."); break; }
                    HashSet<ulong> onlineAfter = OnlineSnapshot.GetOnlineSteamIds(_session);
                    if (removedEntries.Keys.Any(onlineAfter.Contains)) { Logger.LogInfo("A removal candidate connected during the scan; removal postponed."); break; }
                    if (removedEntries.Any(entry => SeenStore.TryGetLastSeen(entry.Key, out long current) && current != entry.Value)) { Logger.LogInfo("Player activity changed during the scan; removal postponed."); break; }

                    // Lines are joined with Environment.NewLine and end with a trailing newline,
                    // whatever line endings the file had before.
                    FileIoRetry.AtomicWriteText(whitelistPath, string.Join(Environment.NewLine, updatedLines) + Environment.NewLine);
                    writeOk = true;
                    break; // Fuoriuscita: salvataggio riuscito
                }
                catch (IOException writeException)
                {
                    if (++attempt >= FileIoRetry.MaxRetries)
                        { Logger.LogWarning("Whitelist could not be written: " + writeException.Message); break; }
                    shouldRetry = true;
                }
                catch (Exception writeException) { Logger.LogWarning("Whitelist file operation failed: " + writeException.Message); break; }
                if (shouldRetry) yield return new WaitForSecondsRealtime(FileIoRetry.RetryDelaySeconds);
            }
            if (!writeOk) yield break;

            Logger.LogInfo("Removed " + removedEntries.Count + " inactive whitelist entries.");
            // Counts as a remaining entry any non-blank line that doesn't start with "//".
            if (!updatedLines.Any(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("//", StringComparison.Ordinal))) Logger.LogWarning("Whitelist is empty after cleanup; vanilla access restrictions are now disabled.");
            // Each removed id leaves SeenStore and gets a log line. PruneTo then receives the ids
            // that stayed, and the final save result is not checked.
            foreach (var entry in removedEntries) { SeenStore.Remove(entry.Key); AppendRemovedLog(_removedLogPath, entry.Key, entry.Value, now - entry.Value, "inactive"); }
            SeenStore.PruneTo(keepSteamIds);
            SeenStore.Save(_lastSeenPath, Logger);
        }

        /// <summary>
        /// Logs and swallows any exception, so a failure inside a patch does not propagate into
        /// ZNet's own methods.
        /// </summary>
        internal void Guard(Action action)
        {
            try { action(); }
            catch (Exception exception) { Logger.LogWarning("Whitelist operation failed: " + exception.Message); }
        }

        /// <summary>
        /// Ends any previous session first, so at most one scan loop runs. Clients return with no
        /// session. The load result is ignored here because the scan and RecordActivity try loading
        /// again.
        /// </summary>
        internal void BeginSession(ZNet network)
        {
            EndSession();
            if (!network.IsServer()) return;
            _session = network;
            SeenStore.Load(_lastSeenPath, Logger);
            _scanRoutine = StartCoroutine(ScanLoop());
        }

        /// <summary>
        /// Stops the loop and stamps still-connected peers that had entered, then saves. The
        /// finally always clears the session and entered set, so a call with no session only clears
        /// state.
        /// </summary>
        internal void EndSession()
        {
            if (_scanRoutine != null) StopCoroutine(_scanRoutine);
            _scanRoutine = null;
            try
            {
                if (_session != null && SeenStore.Ready)
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    foreach (ZNetPeer peer in _session.GetPeers())
                        if (_enteredPeers.Contains(peer.m_uid) && PlatformId.TryGetSteamId(peer, out ulong steamId)) SeenStore.SetLastSeen(steamId, now);
                    SeenStore.Save(_lastSeenPath, Logger);
                }
            }
            finally
            {
                _session = null;
                _enteredPeers.Clear();
            }
        }

        internal void RecordEntry(ZNetPeer peer)
        {
            // Counts only peers with a uid, a character and a parsable Steam number. Counting
            // happens once per uid, because HashSet.Add returns false for repeats.
            if (_session == null || peer.m_uid == 0 || peer.m_characterID.IsNone() || !PlatformId.TryGetSteamId(peer, out ulong steamId) || !_enteredPeers.Add(peer.m_uid)) return;
            RecordActivity(steamId);
        }

        internal void RecordDeparture(ZNetPeer peer)
        {
            // Removing the uid means a second Disconnect for the same peer records nothing.
            if (!_enteredPeers.Remove(peer.m_uid) || !PlatformId.TryGetSteamId(peer, out ulong steamId)) return;
            RecordActivity(steamId);
        }

        /// <summary>
        /// Loads the store if needed, then saves it immediately after each stamp.
        /// </summary>
        private void RecordActivity(ulong steamId)
        {
            if (!SeenStore.Ready && !SeenStore.Load(_lastSeenPath, Logger)) return;
            SeenStore.SetLastSeen(steamId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            SeenStore.Save(_lastSeenPath, Logger);
        }

        /// <summary>
        /// Steps the scan by hand so an exception thrown between yields can be caught, since C#
        /// forbids yield inside a try with catch. A failed scan is logged, the interval wait still
        /// follows, and the loop ends once _session is null.
        /// </summary>
        private IEnumerator ScanLoop()
        {
            while (_session != null)
            {
                IEnumerator scan = RunScanOnceCoroutine();
                while (true)
                {
                    bool moved;
                    try { moved = scan.MoveNext(); }
                    catch (Exception exception) { Logger.LogWarning("Whitelist scan aborted: " + exception.Message); break; }
                    if (!moved) break;
                    // Forwards the scan's wait objects so Unity performs the retry delays.
                    yield return scan.Current;
                }
                float interval = CE_ScanIntervalSeconds.Value;
                // NaN or infinity fall back to 900 s, and anything below 5 s becomes 5 s.
                if (float.IsNaN(interval) || float.IsInfinity(interval)) interval = 900f;
                yield return new WaitForSecondsRealtime(Mathf.Max(5f, interval));
            }
        }

        /// <summary>
        /// One whitelist line: raw text for rewriting, a comment/blank flag, the first token and
        /// its Steam number when numeric.
        /// </summary>
        private readonly struct ParsedLine
        {
            public readonly string Raw;
            public readonly bool IsCommentOrEmpty;
            public readonly string Token;
            public readonly bool IsNumericToken;
            public readonly ulong SteamId;
            public ParsedLine(string raw, bool isCommentOrEmpty, string token, bool isNumericToken, ulong steamId) { Raw = raw; IsCommentOrEmpty = isCommentOrEmpty; Token = token; IsNumericToken = isNumericToken; SteamId = steamId; }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNet_Awake_BeginSession
        {
            /// <summary>
            /// Starts a session for every ZNet that wakes; BeginSession itself ignores non-servers.
            /// </summary>
            private static void Postfix(ZNet __instance) => WhitelistRemovePlugin.Instance?.Guard(() => WhitelistRemovePlugin.Instance.BeginSession(__instance));
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class ZNet_OnDestroy_EndSession
        {
            /// <summary>
            /// As a prefix, EndSession runs before ZNet's own OnDestroy body.
            /// </summary>
            private static void Prefix() => WhitelistRemovePlugin.Instance?.Guard(WhitelistRemovePlugin.Instance.EndSession);
        }

        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        private static class ZNet_RPC_CharacterID_RecordEntry
        {
            private static void Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
            {
                // Runs after the server has handled the character ID. A none ID means no
                // character, so nothing is recorded.
                if (!__instance.IsServer() || characterID.IsNone()) return;
                ZNetPeer peer = __instance.GetPeer(rpc);
                if (peer != null) WhitelistRemovePlugin.Instance?.Guard(() => WhitelistRemovePlugin.Instance.RecordEntry(peer));
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class ZNet_Disconnect_RecordDeparture
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                // As a prefix, the departure is stamped before ZNet processes the disconnect.
                if (__instance.IsServer() && peer != null) WhitelistRemovePlugin.Instance?.Guard(() => WhitelistRemovePlugin.Instance.RecordDeparture(peer));
            }
        }

        private void Configure()
        {
            CE_Enable = Config.Bind("01 - General", "Enable", true, "Enable the whitelist inactivity cleaner.");
            CE_WhitelistFileName = Config.Bind("02 - Whitelist", "WhitelistFileName", "permittedlist.txt", "Whitelist file name.");
            CE_ScanIntervalSeconds = Config.Bind("03 - Scan", "ScanIntervalSeconds", 900f, "How often the mod scans the whitelist and removes inactive users.");
            CE_InactiveThresholdSeconds = Config.Bind("03 - Scan", "InactiveThresholdSeconds", 259200f, "If a whitelisted SteamID did not log in for more than this amount of seconds, it will be removed.");
            CE_BypassSteamIds = Config.Bind("04 - Bypass", "BypassSteamIds", "", "SteamIDs that are NEVER removed (comma separated).");
            CE_BypassAdmins = Config.Bind("04 - Bypass", "BypassAdmins", true, "If true, SteamIDs that are admins on the server are NEVER removed.");
        }

        /// <summary>
        /// Binds entries with auto-save off so the config file is written once by Config.Save. The
        /// previous setting is restored even if binding throws. It then sets the data paths and
        /// applies every patch class in this assembly.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            bool oldSave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try { Configure(); }
            finally { Config.SaveOnConfigSet = oldSave; }
            Config.Save();
            string dataDirectory = Path.Combine(Paths.ConfigPath, ModName);
            _lastSeenPath = Path.Combine(dataDirectory, "lastseen.json");
            _removedLogPath = Path.Combine(dataDirectory, "removed.log");
            _harmony.PatchAll(typeof(WhitelistRemovePlugin).Assembly);
        }

        private void OnDestroy()
        {
            // Ends the session with errors logged, then removes the patches made under this
            // Harmony id before clearing Instance.
            Guard(EndSession);
            _harmony.UnpatchSelf();
            Instance = null;
        }
    }
}
