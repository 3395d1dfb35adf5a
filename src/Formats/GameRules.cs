/*
 * Parses the rules text into two switches and collects non-fatal problems as warnings. The top
 * level must be a JSON object, or MiniJson.Error is thrown. Keys are matched ignoring case, and
 * "comment" keys are skipped. A value that is not a boolean leaves its switch false and adds a
 * warning, as does an unknown key. Keys that are absent also leave their switches false.
 */
using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// rules/fixes.json: switches for fixes to the original game's behaviour. Entries that cannot be
    /// read are reported in Warnings.
    /// </summary>
    public sealed class GameRules
    {
        public const string File = "rules/fixes.json";

        public string Source;

        public bool FixInstantShots;

        public bool MaxMechDetail;

        public readonly List<string> Warnings = new List<string>();

        public static GameRules Parse(string text, string source)
        {
            var rules = new GameRules { Source = source };
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            if (root == null) throw new MiniJson.Error("the file must hold one { ... } object");
            foreach (var pair in root)
            {
                if (string.Equals(pair.Key, "comment", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(pair.Key, "fixInstantShots", StringComparison.OrdinalIgnoreCase))
                {
                    if (pair.Value is bool fix) rules.FixInstantShots = fix;
                    else rules.Warnings.Add("fixInstantShots: expected true or false");
                }
                else if (string.Equals(pair.Key, "maxMechDetail", StringComparison.OrdinalIgnoreCase))
                {
                    if (pair.Value is bool detail) rules.MaxMechDetail = detail;
                    else rules.Warnings.Add("maxMechDetail: expected true or false");
                }
                else
                {
                    rules.Warnings.Add("unknown name \"" + pair.Key + "\" (known: fixInstantShots, maxMechDetail)");
                }
            }
            return rules;
        }
    }
}
