/*
 * Sends the text rules that map sign labels to item prefab names from the server to clients.
 * Configure parses the embedded default text and writes it to the config folder when no file
 * exists. On the server, Refresh re-parses that file whenever its write time changes and keeps the
 * last text that parsed. Each new connection gets an RPC handler: the server replies to requests
 * with its text, and the client stores each parsed reply. Tick, on clients only, sends requests,
 * and TryGet returns client rules only when they are fresh and came over the current connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge;

internal static class FullaRules
{
    /// <summary>
    /// Both sides must register identical RPC names.
    /// </summary>
    internal const string Request = "Cofferforge.Fulla.RulesRequest.v1";
    internal const string Reply = "Cofferforge.Fulla.RulesReply.v1";
    internal const int MaxText = 32000;
    private static string path;
    private static string payload;
    /// <summary>
    /// next is the unscaled time of the client's next request; received is when the last reply
    /// parsed.
    /// </summary>
    private static float next, received;
    /// <summary>
    /// The server RPC the remote rules belong to; a different object means a new connection.
    /// </summary>
    private static ZRpc connection;
    private static FullaRuleset local;
    private static FullaRuleset remote;
    private static ManualLogSource log;
    /// <summary>
    /// MinValue makes the first Refresh read the file.
    /// </summary>
    private static DateTime stamp = DateTime.MinValue;

    internal static void Configure(ConfigFile config, ManualLogSource logger)
    {
        log = logger;
        path = Path.Combine(Paths.ConfigPath, "Cofferforge.FullaCategories.txt");
        try
        {
            // Local rules come from the embedded text until the server's first Refresh loads the
            // config file.
            using (var input = typeof(FullaRules).Assembly.GetManifestResourceStream("Cofferforge.FullaCategories.txt"))
            using (var reader = new StreamReader(input)) payload = reader.ReadToEnd();
            local = FullaRuleset.Parse(payload);
            if (!File.Exists(path))
                try
                {
                    // CreateNew fails if the file appeared meanwhile; that IOException is
                    // swallowed only when the file now exists.
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(output)) writer.Write(payload);
                }
                catch (IOException) { if (!File.Exists(path)) throw; }
        }
        catch (Exception exception)
        {
            log.LogWarning("Fulla's category file: " + exception.Message);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class PeerRegistration
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                // Captured by the closure, so each connection has its own two-second reply limit.
                float nextResponse = 0f;
                peer.m_rpc.Register(Request, rpc =>
                {
                    // Answers only a live server's current peer for that id, and at most once
                    // every two seconds.
                    if (!__instance || !__instance.IsServer() || peer.m_uid == 0L ||
                        !ReferenceEquals(__instance.GetPeer(peer.m_uid), peer) ||
                        Time.unscaledTime < nextResponse) return;
                    nextResponse = Time.unscaledTime + 2f;
                    // Nothing is sent until some text has parsed.
                    Refresh();
                    if (local != null) rpc.Invoke(Reply, payload);
                });
            }
            else
                peer.m_rpc.Register<string>(Reply, (rpc, value) =>
                {
                    // Drops replies that do not come from the current server peer or from the
                    // connection Tick is tracking.
                    if (!__instance || __instance.IsServer() ||
                        !ReferenceEquals(__instance.GetServerPeer()?.m_rpc, rpc) ||
                        !ReferenceEquals(rpc, connection)) return;
                    try
                    {
                        remote = FullaRuleset.Parse(value);
                        received = Time.unscaledTime;
                    }
                    catch (InvalidDataException) { }
                });
        }
    }

    private static void Refresh()
    {
        try
        {
            var modified = File.GetLastWriteTimeUtc(path);
            if (stamp == modified || !File.Exists(path)) return;
            // The stamp is updated before validation, so a bad file is reported once and not read
            // again until it changes.
            stamp = modified;
            // Checks the byte size before reading; Parse separately rejects text over 32000
            // characters.
            if (new FileInfo(path).Length > 96000L) throw new InvalidDataException("File too large");
            string candidate = File.ReadAllText(path);
            var rules = FullaRuleset.Parse(candidate);
            // Text and rules change together only after a successful parse, so clients receive
            // exactly what the server uses.
            payload = candidate;
            local = rules;
        }
        catch (Exception exception) { log.LogWarning("Keeping last valid Fulla categories: " + exception.Message); }
    }

    internal static bool TryGet(out FullaRuleset rules)
    {
        rules = null;
        if (!ZNet.instance) return false;
        if (ZNet.instance.IsServer()) { Refresh(); rules = local; return rules != null; }
        var rpc = ZNet.instance.GetServerPeer()?.m_rpc;
        // With a reply every 30 seconds, the 65-second limit tolerates about two missed replies.
        if (rpc == null || !ReferenceEquals(rpc, connection) || remote == null ||
            Time.unscaledTime - received > 65f) return false;
        rules = remote;
        return true;
    }

    internal static void Tick()
    {
        if (!ZNet.instance || ZNet.instance.IsServer()) return;
        var peer = ZNet.instance.GetServerPeer();
        if (peer == null || peer.m_uid == 0L) return;
        // A new server connection clears the old rules and requests new ones at once.
        if (!ReferenceEquals(connection, peer.m_rpc))
        {
            connection = peer.m_rpc;
            remote = null;
            next = 0f;
        }
        if (Time.unscaledTime < next) return;
        // Polls every 4 seconds until rules arrive, then every 30 seconds to keep them fresh.
        next = Time.unscaledTime + (remote == null ? 4f : 30f);
        connection.Invoke(Request);
    }
}

internal sealed class FullaRuleset
{
    /// <summary>
    /// Labels are up to 80 characters and may contain letters, digits, spaces and some punctuation;
    /// prefab ids are up to 100 ASCII letters, digits, underscores, dots or hyphens.
    /// </summary>
    private static readonly Regex SafeToken = new(@"\A[\p{L}\p{N}_][\p{L}\p{N}_+ .'&()-]{0,79}\z", RegexOptions.CultureInvariant);
    private static readonly Regex SafeId = new(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,99}\z", RegexOptions.CultureInvariant);
    internal const int MaxText = 32000;
    /// <summary>
    /// Maps every label on a line, the first included, to that line's first label, ignoring case.
    /// </summary>
    private readonly Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> items = new(StringComparer.OrdinalIgnoreCase);

    internal static FullaRuleset Parse(string text)
    {
        if (text == null || text.Length > MaxText) throw new InvalidDataException("Category data size");
        var rules = new FullaRuleset();
        int line = 0;
        // Trimming each line also removes the carriage return of \r\n endings.
        foreach (var raw in text.Split('\n'))
        {
            line++;
            string source = raw.Trim();
            if (source.Length == 0 || source.StartsWith("#", StringComparison.Ordinal)) continue;
            // A rule is label|alias... = prefab, prefab...; a second '=' is an error.
            var pair = source.Split('=');
            if (pair.Length != 2) throw new InvalidDataException("Expected label = prefabs at line " + line);
            var labels = pair[0].Split('|').Select(x => x.Trim()).ToArray();
            var prefabs = pair[1].Split(',').Select(x => x.Trim()).ToArray();
            // An empty entry, such as one left by a trailing comma, fails the patterns and rejects
            // the whole text.
            if (labels.Any(x => !SafeToken.IsMatch(x)) || prefabs.Any(x => !SafeId.IsMatch(x)) ||
                rules.items.ContainsKey(labels[0]))
                throw new InvalidDataException("Invalid or duplicate category at line " + line);
            rules.items.Add(labels[0], new HashSet<string>(prefabs, StringComparer.OrdinalIgnoreCase));
            foreach (var alias in labels)
            {
                // No label may repeat on any line, so each sign title resolves to exactly one
                // category.
                if (rules.aliases.ContainsKey(alias))
                    throw new InvalidDataException("Duplicate sign label at line " + line);
                rules.aliases.Add(alias, labels[0]);
            }
        }
        return rules;
    }

    internal string Resolve(string title)
    {
        // The length is checked before trimming, in line with the 80-character label cap.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 80) return null;
        return aliases.TryGetValue(title.Trim(), out string id) ? id : null;
    }
    internal bool Matches(string category, string prefab)
    {
        // The category must be an id returned by Resolve; prefab names match regardless of case.
        return category != null && prefab != null && items.TryGetValue(category, out var prefabs) && prefabs.Contains(prefab);
    }
}
