/*
 * Loads rules from YAML, either from the assembly's embedded "rules/" resources or from a folder's
 * *.yaml files, and turns each file into one Rule through Parse. Parse deserializes the YAML into
 * untyped maps, lists and scalars, then walks them with small helpers that check each node's shape
 * and throw a RuleException naming the source and the path of the bad node. Conditions are built
 * recursively into a tree of AllOf, AtLeast, NotOf, ProgramTest and SettingTest nodes, and
 * optional apply edits are checked just as strictly. Overlaps then reads the parsed trees to
 * report which settings the same rule tests together.
 */
using System.Globalization;
using System.Reflection;
using FfbDoctor.Core.Snapshot;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace FfbDoctor.Core.Rules;

/// <summary>A rule file the doctor could not accept.</summary>
public sealed class RuleException(string message) : Exception(message);

/// <summary>
/// The rules, parsed once and ready to run - a folder of YAML, the built-in set, or (in the UI)
/// the set that ships alongside the app, so a new rule needs no rebuild on either side.
/// </summary>
public sealed class RuleSet(IReadOnlyList<Rule> rules)
{
    /// <summary>
    /// Rules stay in load order, which is the order RuleEngine.Audit keeps for findings of equal
    /// severity.
    /// </summary>
    public IReadOnlyList<Rule> Rules { get; } = rules;

    /// <summary>
    /// Which settings the rules test together: for each setting id, the other ids that appear in
    /// the same rule's tests. Quiet tests do not count.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> Overlaps()
    {
        var about = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var rule in Rules)
        {
            // Distinct keeps a setting tested twice in one rule from being listed twice. For a
            // rule testing a, b, and a quiet c, the ids are [a, b], so a gets {b} and b gets {a}.
            var ids = rule.When.Tests()
                .Where(t => !t.Quiet)
                .SelectMany(t => t.SettingIds())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            foreach (var id in ids)
            {
                // A setting that is the only one tested in its rule still gets an entry, with an
                // empty set.
                if (!about.TryGetValue(id, out var set))
                {
                    about[id] = set = new(StringComparer.Ordinal);
                }

                // Sets grow across rules: if one rule tests a with b and another tests a with c, a
                // maps to {b, c}.
                set.UnionWith(ids.Where(other => other != id));
            }
        }

        return about.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<string>)kv.Value, StringComparer.Ordinal);
    }

    /// <summary>The rules the doctor shipped with.</summary>
    public static RuleSet LoadEmbedded()
    {
        var assembly = typeof(RuleSet).Assembly;
        var rules = new List<Rule>();

        // Only resources whose names start with "rules/" are read, in ordinal name order, so the
        // load order is the same on every run.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("rules/", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            // The name comes from GetManifestResourceNames, so the stream is expected to exist.
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            rules.Add(Parse(name, reader.ReadToEnd()));
        }

        return new RuleSet(rules);
    }

    /// <summary>A folder of rules, for a dev passing --rules or the UI reading the shipped ones.</summary>
    public static RuleSet LoadFolder(string folder)
    {
        // A missing folder is reported as a RuleException, while an existing folder with no *.yaml
        // files gives an empty rule set.
        if (!Directory.Exists(folder))
        {
            throw new RuleException($"Rules folder not found: {folder}");
        }

        // Only files directly in the folder are read, sorted case-insensitively; the first bad
        // file stops the whole load.
        return new RuleSet(Directory.EnumerateFiles(folder, "*.yaml")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(f => Parse(f, File.ReadAllText(f)))
            .ToList());
    }

    /// <summary>Parses one rule - the rule is three sentences (plain, why, fix) about something measured.</summary>
    public static Rule Parse(string source, string yaml)
    {
        ArgumentNullException.ThrowIfNull(source);

        object? root;
        try
        {
            // Deserializing to object yields dictionaries, lists and string scalars; an empty
            // document gives null, which AsMap rejects.
            root = new DeserializerBuilder().Build().Deserialize<object?>(yaml);
        }
        catch (YamlException error)
        {
            throw new RuleException($"{source}: not valid YAML ({error.Message}).");
        }

        var map = AsMap(root, source, "the file");
        // The first unknown top-level key throws; "notes" is accepted but never read.
        foreach (var key in map.Keys.Where(k => !RuleKeys.Contains(k)))
        {
            throw new RuleException($"{source}: unknown key '{key}'.");
        }

        // The id must equal the file name without its extension, compared case-sensitively:
        // "rules/low-gain.yaml" needs id "low-gain".
        var id = Text(map, "id", source);
        if (!string.Equals(id, Path.GetFileNameWithoutExtension(source), StringComparison.Ordinal))
        {
            throw new RuleException($"{source}: id '{id}' must match the file name '{Path.GetFileNameWithoutExtension(source)}'.");
        }

        // Severity must be exactly one of the three lowercase words.
        var severity = Text(map, "severity", source) switch
        {
            "critical" => Severity.Critical,
            "overlap" => Severity.Overlap,
            "info" => Severity.Info,
            var other => throw new RuleException($"{source}: severity must be critical, overlap or info, not '{other}'."),
        };

        // Without an applies block, or with one that has no games key, the rule's Games list is
        // empty.
        var games = new List<string>();
        if (map.TryGetValue("applies", out var applies))
        {
            var applyMap = AsMap(applies, source, "applies");
            foreach (var key in applyMap.Keys.Where(k => k != "games"))
            {
                throw new RuleException($"{source}: applies has unknown key '{key}'.");
            }
            games = applyMap.TryGetValue("games", out var g) ? List(g, source, "applies.games") : [];
            // Every listed game must be one of GameKeys; the first one that is not throws.
            foreach (var bad in games.Where(x => !GameKeys.Contains(x)))
            {
                throw new RuleException($"{source}: unknown game '{bad}' (use {string.Join(", ", GameKeys)}).");
            }
        }

        // layers is required and must be a list, though an empty list passes; each name must match
        // a Layers key exactly.
        var layers = List(Get(map, "layers", source), source, "layers")
            .Select(l => Layers.TryGetValue(l, out var layer)
                ? layer
                : throw new RuleException($"{source}: unknown layer '{l}'."))
            .ToList();

        // title, plain, why and fix must be present and non-blank, while evidence and apply
        // default to empty lists.
        return new Rule
        {
            Id = id,
            Title = Text(map, "title", source),
            Severity = severity,
            Games = games,
            Layers = layers,
            When = ParseCondition(Get(map, "when", source), source, "when"),
            Plain = Text(map, "plain", source),
            Why = Text(map, "why", source),
            Fix = Text(map, "fix", source),
            Evidence = map.TryGetValue("evidence", out var evidence) ? List(evidence, source, "evidence") : [],
            Apply = map.TryGetValue("apply", out var apply) ? ParseApply(apply, source) : [],
            Source = source,
        };
    }

    /// <summary>Game files only - what the doctor writes is always a game setting.</summary>
    private static readonly string[] FixablePrefixes = ["ac1.", "acrally."];

    /// <summary>apply: a list of setting/set or setting/remove - nothing else, so a typo fails at load here, not against a customer's file there.</summary>
    private static List<FixAction> ParseApply(object? node, string source)
    {
        // An apply key that is present must hold at least one edit; leaving apply out entirely
        // gives an empty list instead.
        if (node is not List<object?> items || items.Count == 0)
        {
            throw new RuleException($"{source}: apply must be a list of edits.");
        }

        var actions = new List<FixAction>();
        for (var i = 0; i < items.Count; i++)
        {
            var path = $"apply[{i}]";
            var map = AsMap(items[i], source, path);
            foreach (var key in map.Keys.Where(k => k is not ("setting" or "set" or "remove")))
            {
                throw new RuleException($"{source}: {path} has unknown key '{key}' (use setting with set or remove).");
            }

            // A missing or null setting becomes an empty string through Scalar and is rejected
            // below.
            var id = Scalar(map.TryGetValue("setting", out var setting) ? setting : null).Trim();
            if (id.Length == 0)
            {
                throw new RuleException($"{source}: {path} needs a setting.");
            }
            // Edits may only target ids starting with one of FixablePrefixes, so "ac1.gain" passes
            // and "acevo.gain" does not.
            if (!FixablePrefixes.Any(p => id.StartsWith(p, StringComparison.Ordinal)))
            {
                throw new RuleException($"{source}: {path} can only change a game file ({string.Join(", ", FixablePrefixes.Select(p => p + "*"))}), not '{id}'.");
            }
            // Each setting can be edited at most once per rule.
            if (actions.Any(a => a.SettingId == id))
            {
                throw new RuleException($"{source}: {path} changes '{id}' a second time.");
            }

            var hasSet = map.TryGetValue("set", out var set);
            var hasRemove = map.TryGetValue("remove", out var remove);
            // Exactly one of set or remove is required; a key that is present with a null value
            // still counts as present.
            if (hasSet == hasRemove)
            {
                throw new RuleException($"{source}: {path} needs either set or remove.");
            }
            if (hasRemove)
            {
                // The only removal form is "section", recorded as a FixAction with a null value.
                if (Scalar(remove) != "section")
                {
                    throw new RuleException($"{source}: {path}.remove must be section, not '{Scalar(remove)}'.");
                }
                actions.Add(new FixAction(id, null, RemoveSection: true));
                continue;
            }

            if (set is List<object?> or Dictionary<object, object?>)
            {
                throw new RuleException($"{source}: {path}.set must be a single value.");
            }
            var value = Scalar(set).Trim();
            // The value must be non-empty and free of semicolons, line breaks and square brackets,
            // so it stays a plain single line.
            if (value.Length == 0 || value.IndexOfAny([';', '\r', '\n', '[', ']']) >= 0)
            {
                throw new RuleException($"{source}: {path}.set must be a plain value on one line, not '{value}'.");
            }
            actions.Add(new FixAction(id, value, RemoveSection: false));
        }

        return actions;
    }

    private static Condition ParseCondition(object? node, string source, string path)
    {
        var map = AsMap(node, source, path);

        // The Count checks mean that a key like all with any sibling key falls through to the
        // setting branch and fails there.
        if (map.Count == 1 && map.TryGetValue("all", out var all))
        {
            return new AllOf(Items(all, source, path + ".all"));
        }
        if (map.Count == 1 && map.TryGetValue("any", out var any))
        {
            // any is stored as AtLeast with a count of 1.
            return new AtLeast(1, Items(any, source, path + ".any"));
        }
        if (map.Count == 1 && map.TryGetValue("not", out var not))
        {
            return new NotOf(ParseCondition(not, source, path + ".not"));
        }
        // at_least needs exactly the two keys at_least and of, and a count of 1 or more; the count
        // is not compared with the number of items.
        if (map.Count == 2 && map.TryGetValue("at_least", out var atLeast) && map.TryGetValue("of", out var of))
        {
            if (!int.TryParse(Scalar(atLeast), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 1)
            {
                throw new RuleException($"{source}: {path}.at_least must be a whole number of 1 or more.");
            }
            return new AtLeast(count, Items(of, source, path + ".of"));
        }
        if (map.Count == 1 && map.TryGetValue("program", out var program))
        {
            // program takes either one name or a list of names.
            return new ProgramTest(program is List<object?> ? List(program, source, path + ".program") : [Scalar(program)]);
        }

        if (!map.TryGetValue("setting", out var settingNode))
        {
            throw new RuleException($"{source}: {path} is not a condition (use all, any, not, at_least + of, program, or setting + a test).");
        }

        // The setting id is taken as written and is not checked against any known settings.
        var id = Scalar(settingNode);
        // The test is whichever key remains once setting, tolerance and quiet are set aside:
        // {setting: x, gt: 5} leaves [gt].
        var tests = map.Keys.Where(k => k is not ("setting" or "tolerance" or "quiet")).ToList();
        if (tests.Count != 1 || !Ops.TryGetValue(tests[0], out var op))
        {
            throw new RuleException($"{source}: {path} needs exactly one test ({string.Join(", ", Ops.Keys)}), found: {string.Join(", ", tests)}.");
        }

        // Tolerance defaults to 0 and is accepted only with differs_from.
        var tolerance = 0.0;
        if (map.TryGetValue("tolerance", out var toleranceNode))
        {
            if (op != TestOp.DiffersFrom || !double.TryParse(Scalar(toleranceNode), NumberStyles.Float, CultureInfo.InvariantCulture, out tolerance))
            {
                throw new RuleException($"{source}: {path}.tolerance goes with differs_from and must be a number.");
            }
        }

        // The constant stays the raw scalar text; only the numeric and is operators check it
        // further.
        var constant = Scalar(map[tests[0]]);
        // Gt, Gte, Lt and Lte all need a constant that parses as a number.
        if (op is TestOp.Gt or TestOp.Gte or TestOp.Lt or TestOp.Lte && !double.TryParse(constant, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            throw new RuleException($"{source}: {path}.{tests[0]} needs a number, not '{constant}'.");
        }
        if (op == TestOp.Is && constant is not ("on" or "off"))
        {
            throw new RuleException($"{source}: {path}.is must be on or off, not '{constant}'.");
        }

        // Only the exact lowercase text "true" or "yes" marks a test quiet; any other value, or no
        // quiet key, leaves it false.
        var quiet = map.TryGetValue("quiet", out var quietNode) && Scalar(quietNode) is "true" or "yes";
        return new SettingTest(id, op, constant, tolerance, quiet);
    }

    private static List<Condition> Items(object? node, string source, string path)
    {
        if (node is not List<object?> items)
        {
            throw new RuleException($"{source}: {path} must be a list.");
        }
        // Each item's index goes into its path, so errors read like "when.all[2]".
        return items.Select((item, i) => ParseCondition(item, source, $"{path}[{i}]")).ToList();
    }

    private static Dictionary<string, object?> AsMap(object? node, string source, string path)
    {
        if (node is not Dictionary<object, object?> raw)
        {
            throw new RuleException($"{source}: {path} must be a mapping.");
        }
        // Keys are turned into strings with Scalar and matched ordinally, so key names are
        // case-sensitive.
        return raw.ToDictionary(kv => Scalar(kv.Key), kv => kv.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// A key that is present but null is reported as missing, just like an absent one.
    /// </summary>
    private static object? Get(Dictionary<string, object?> map, string key, string source) =>
        map.TryGetValue(key, out var value) && value is not null
            ? value
            : throw new RuleException($"{source}: '{key}' is missing.");

    private static string Text(Dictionary<string, object?> map, string key, string source)
    {
        var text = Scalar(Get(map, key, source)).Trim();
        // A value made only of whitespace counts as empty.
        return text.Length > 0 ? text : throw new RuleException($"{source}: '{key}' is empty.");
    }

    private static List<string> List(object? node, string source, string path)
    {
        if (node is not List<object?> items)
        {
            throw new RuleException($"{source}: {path} must be a list.");
        }
        // List items are turned into strings with Scalar.
        return items.Select(Scalar).ToList();
    }

    /// <summary>
    /// Null becomes an empty string, strings pass through, and any other value is formatted with
    /// the invariant culture.
    /// </summary>
    private static string Scalar(object? node) => node switch
    {
        null => string.Empty,
        string s => s,
        _ => Convert.ToString(node, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>
    /// The only top-level keys a rule file may use.
    /// </summary>
    private static readonly HashSet<string> RuleKeys =
        ["id", "title", "severity", "applies", "layers", "when", "plain", "why", "fix", "evidence", "apply", "notes"];

    /// <summary>
    /// Ordinal keys: "GT" or "Is" are not recognized as tests.
    /// </summary>
    private static readonly Dictionary<string, TestOp> Ops = new(StringComparer.Ordinal)
    {
        ["is"] = TestOp.Is,
        ["gt"] = TestOp.Gt,
        ["gte"] = TestOp.Gte,
        ["lt"] = TestOp.Lt,
        ["lte"] = TestOp.Lte,
        ["eq"] = TestOp.Eq,
        ["ne"] = TestOp.Ne,
        ["differs_from"] = TestOp.DiffersFrom,
        ["exists"] = TestOp.Exists,
    };

    /// <summary>
    /// Layer names are case-sensitive, so "baseinput" is rejected while "baseInput" is accepted.
    /// </summary>
    private static readonly Dictionary<string, ChainLayer> Layers = new(StringComparer.Ordinal)
    {
        ["physics"] = ChainLayer.Physics,
        ["game"] = ChainLayer.Game,
        ["post"] = ChainLayer.Post,
        ["dinput"] = ChainLayer.Dinput,
        ["baseInput"] = ChainLayer.BaseInput,
        ["baseEffects"] = ChainLayer.BaseEffects,
        ["motor"] = ChainLayer.Motor,
    };

    /// <summary>
    /// Game keys that applies.games may name; apply edits are limited further by FixablePrefixes to
    /// two of them.
    /// </summary>
    private static readonly string[] GameKeys = ["ac1", "acevo", "acrally"];
}
