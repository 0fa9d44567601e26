/*
 * Loads a trophy package from an IUcpSource. It reads the entry table once, turns tropconf.json
 * into trophy definitions, picks a language whose tropmeta file exists, and fills in the title,
 * group names and trophy texts from that file. Instances come only from Load, which sets every
 * property. The source and entry table are kept so IconBytes can read per-trophy PNG entries
 * later, on demand. A missing or malformed config, or no usable language, raises
 * InvalidDataException. Missing parts of the metadata only leave texts empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AstroHybrid.App.Services.Trophies;

public sealed class TrophyPackage
{
    private readonly IUcpSource _source;
    private readonly IReadOnlyDictionary<string, UcpEntry> _entries;

    public string Title { get; private set; } = "";
    public string Language { get; private set; } = "";
    public string NpCommunicationId { get; private set; } = "";
    public IReadOnlyList<string> Languages { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<TrophyDefinition> Trophies { get; private set; } = Array.Empty<TrophyDefinition>();
    public IReadOnlyDictionary<int, string> Groups { get; private set; } = new Dictionary<int, string>();

    private TrophyPackage(IUcpSource source, IReadOnlyDictionary<string, UcpEntry> entries)
    {
        _source = source;
        _entries = entries;
    }

    public static TrophyPackage Load(IUcpSource source, string languageTag)
    {
        var entries = UcpReader.ReadEntries(source);
        var package = new TrophyPackage(source, entries);
        using var config = package.Json("tropconf.json");
        var root = config.RootElement;
        // The config root must be an object with a "trophies" array. Anything else is rejected
        // before any definition is built.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("trophies", out JsonElement trophies) ||
            trophies.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("tropconf.json has no trophy list.");
        // More than 1000 entries rejects the whole package, not just the excess.
        if (trophies.GetArrayLength() > 1000)
            throw new InvalidDataException("tropconf.json lists too many trophies.");
        // These fields are optional. A missing or non-string value becomes an empty string.
        string defaultLanguage = root.TryGetProperty("defaultLanguage", out var dl) && dl.ValueKind == JsonValueKind.String
            ? dl.GetString() ?? ""
            : "";
        package.NpCommunicationId = root.TryGetProperty("trophyNpCommId", out var npCommId) && npCommId.ValueKind == JsonValueKind.String
            ? npCommId.GetString() ?? ""
            : "";
        package.Languages = entries.Keys
            .Where(n => n.StartsWith("tropmeta_", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n.Substring(9, n.Length - 14))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        package.Language = new[] { languageTag, "en-US", defaultLanguage }
            .FirstOrDefault(tag => !string.IsNullOrEmpty(tag) && entries.ContainsKey("tropmeta_" + tag + ".json")) ?? "";
        // Language is the first of the requested tag, "en-US" and defaultLanguage that has a
        // tropmeta_<tag>.json entry. For example, with "fr-FR" absent and "en-US" present, it
        // gives "en-US". Languages lists every such tag by stripping the 9-character prefix and
        // the 5-character suffix, so tropmeta_de-DE.json gives "de-DE".
        if (package.Language.Length == 0)
            throw new InvalidDataException("The trophy package has no texts for this language.");

        var definitions = new List<TrophyDefinition>();
        var ids = new HashSet<int>();
        foreach (var item in trophies.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("tropconf.json has a malformed trophy.");
            // The id must be a non-negative integer that fits in int, given as a number or a
            // digit-only string, and no earlier trophy may use it.
            int? id = ReadId(item, "id");
            if (id == null || !ids.Add(id.Value))
                throw new InvalidDataException("tropconf.json has a trophy without a unique id.");
            var definition = new TrophyDefinition { Id = id.Value, Grade = ReadGrade(item) };
            // A missing or unreadable groupId becomes -1, the base group, which is mapped to the
            // title at the end of Load.
            definition.GroupId = ReadId(item, "groupId") ?? -1;
            definition.PlatinumId = ReadId(item, "platinumTrophyId");
            // Only a JSON true counts; the string "true" leaves the trophy visible.
            definition.Hidden = item.TryGetProperty("hidden", out var hidden) && hidden.ValueKind == JsonValueKind.True;
            // Without an unlockCondition object, Progressive, StatId and Target keep their
            // defaults.
            if (item.TryGetProperty("unlockCondition", out var cond) && cond.ValueKind == JsonValueKind.Object)
            {
                definition.Progressive = cond.TryGetProperty("progressive", out var pr) && pr.ValueKind == JsonValueKind.True;
                definition.StatId = ReadUnsigned(cond, "udsStatId");
                definition.Target = ReadUnsigned(cond, "targetValue");
            }
            definitions.Add(definition);
        }

        // Texts come only from the chosen language's file. Any section that is absent or of the
        // wrong kind is skipped without error.
        using var meta = package.Json("tropmeta_" + package.Language + ".json");
        var groups = new Dictionary<int, string>();
        if (meta.RootElement.ValueKind == JsonValueKind.Object)
        {
            if (meta.RootElement.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
            {
                if (metadata.TryGetProperty("titleMetadata", out var title) && title.ValueKind == JsonValueKind.Object)
                    package.Title = ReadText(title, "name");
                if (metadata.TryGetProperty("groupMetadata", out var groupMeta) && groupMeta.ValueKind == JsonValueKind.Array)
                    foreach (var group in groupMeta.EnumerateArray())
                        if (group.ValueKind == JsonValueKind.Object)
                        {
                            int? gid = ReadId(group, "id");
                            // A later group with the same id replaces the earlier name.
                            if (gid != null) groups[gid.Value] = ReadText(group, "name");
                        }
                if (metadata.TryGetProperty("trophyMetadata", out var trophyMeta) && trophyMeta.ValueKind == JsonValueKind.Array)
                {
                    // ToDictionary cannot meet duplicate keys here because ids were checked for
                    // uniqueness above. Metadata for ids not in tropconf.json is ignored.
                    var byId = definitions.ToDictionary(t => t.Id);
                    foreach (var item in trophyMeta.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            int? id = ReadId(item, "id");
                            if (id != null && byId.TryGetValue(id.Value, out var definition))
                            {
                                definition.Name = ReadText(item, "name");
                                definition.Detail = ReadText(item, "detail");
                            }
                        }
                }
            }
        }
        // ReadId never yields a negative id, so metadata cannot claim group -1, and it always
        // names the title.
        groups[-1] = package.Title;
        package.Groups = groups;
        package.Trophies = definitions.OrderBy(t => t.Id).ToList();
        return package;
    }

    /// <summary>
    /// The entry name pads the id to at least four digits: 7 gives trop0007.png and 12345 gives
    /// trop12345.png. A missing entry, or a read failing with an I/O, access or data error, returns
    /// null instead of throwing.
    /// </summary>
    public byte[] IconBytes(int trophyId)
    {
        if (!_entries.TryGetValue("trop" + trophyId.ToString("D4", CultureInfo.InvariantCulture) + ".png", out var entry))
            return null;
        try { return UcpReader.ReadEntry(_source, entry, UcpReader.MaxIconBytes); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A missing entry or invalid JSON both surface as InvalidDataException, with the parser error
    /// kept as the inner exception. The caller owns and must dispose the returned document.
    /// </summary>
    private JsonDocument Json(string name)
    {
        if (!_entries.TryGetValue(name, out var entry))
            throw new InvalidDataException("The trophy package has no " + name + ".");
        var bytes = UcpReader.ReadEntry(_source, entry, UcpReader.MaxJsonBytes);
        try { return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException ex) { throw new InvalidDataException(name + " is not valid JSON.", ex); }
    }

    /// <summary>
    /// Only the exact uppercase letters P, G, S and B map to a grade. A missing, non-string or
    /// other value is Unknown.
    /// </summary>
    private static TrophyGrade ReadGrade(JsonElement item)
    {
        if (!item.TryGetProperty("grade", out var grade) || grade.ValueKind != JsonValueKind.String)
            return TrophyGrade.Unknown;
        return grade.GetString() switch
        {
            "P" => TrophyGrade.Platinum,
            "G" => TrophyGrade.Gold,
            "S" => TrophyGrade.Silver,
            "B" => TrophyGrade.Bronze,
            _ => TrophyGrade.Unknown,
        };
    }

    private static string ReadText(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Accepts a JSON integer or a string of plain digits. Because of NumberStyles.None, "12"
    /// parses but " 12", "-1", "+1" and "1.0" give null, as do the numbers -1 and 1.5.
    /// </summary>
    internal static ulong? ReadUnsigned(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out ulong number))
            return number;
        if (value.ValueKind == JsonValueKind.String
            && ulong.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            return number;
        return null;
    }

    private static int? ReadId(JsonElement item, string name)
    {
        ulong? value = ReadUnsigned(item, name);
        // Values above int.MaxValue, such as 2147483648, give null instead of wrapping to a
        // negative id.
        return value != null && value.Value <= int.MaxValue ? (int)value.Value : null;
    }
}
