/*
 * Holds the data produced by one autopilot mission run and by a series of runs, and turns it into
 * JSON text. RunOutcome.Evaluate maps end-of-run signals to a result, a classification and a
 * reason, which a MissionRunRecord carries beside its counters, armor arrays, objective, weapon
 * and timeline entries. SeriesSummary.Build folds many records of one mode into counts, a success
 * percentage and a ranked list of failure classifications. ReportJson walks any of these objects
 * by reflection, so a public field added to a record is written out with no further code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace MW2.Autopilot
{
    [Serializable]
    public sealed class ValidationCoverage
    {
        public int navTriggers;
        public int objectiveActivations;
        public int objectiveCompletions;
        public int unitRegistrations;
        public int unitReveals;
        public int unitDeaths;
        public bool originalFinishObserved;
        public bool invulnerabilityRequested;
        public bool effectiveInvulnerability;
        public string[] reviewNotes;
    }

    public sealed class RunOutcome
    {
        public string result;
        public string classification;
        public string reason;

        /// <summary>
        /// Checks run in a fixed order, so an error outranks a death, a death outranks the director
        /// verdict, and the timeout is only reached while the director still reports "Running".
        /// Null means none of these applied and the run goes on.
        /// </summary>
        public static RunOutcome Evaluate(bool errors, bool dead, string director, float seconds, float timeout, bool target, int recoveries, string killer)
        {
            if (errors) return New("Error", "UnityError", "See errors and Player.log");
            if (dead) return New("Defeat", "CombatDefeat", "Player destroyed by " + killer + "; root cause requires trace analysis");
            if (director == "Success") return New("Victory", "DirectorSuccess", "Original mission evaluator returned Success");
            // Any director value other than "Success" or "Running", null included, ends the run as
            // a Defeat and is passed through as the reason.
            if (director != "Running") return New("Defeat", "MissionConditionFailure", director);
            // Recoveries are tested before the target flag. With seconds 300 and timeout 300,
            // recoveries 3 gives NavigationTimeout. Recoveries 2 with a target gives
            // CombatTimeout, and recoveries 2 without one gives ObjectiveTimeout.
            if (seconds >= timeout) return New("Timeout", recoveries > 2 ? "NavigationTimeout" : target ? "CombatTimeout" : "ObjectiveTimeout", "Test deadline reached; this is not evidence of an original-game bug");
            return null;
        }

        private static RunOutcome New(string result, string classification, string reason)
        {
            return new RunOutcome { result = result, classification = classification, reason = reason };
        }
    }

    [Serializable]
    public sealed class ObjectiveRecord
    {
        public int index;
        public string text;
        public string state;
        public string mask;
        public bool visible;
        public bool mandatory;
    }

    /// <summary>Observed state of one objective within one team.</summary>
    [Serializable]
    public sealed class TeamObjectiveRecord
    {
        public int team;
        public int index;
        public int boundTargets;
        public string target;
        public string mask;
        public string state;
        public bool visible;
        public bool mandatory;
        /// <summary>Every lifecycle state observed during the run.</summary>
        public string[] observedStates;
    }

    [Serializable]
    public sealed class WeaponRecord
    {
        public string name;
        public int group;
        public int shots;
        public int ammo;
        public float damagePotential;
    }

    [Serializable]
    public sealed class TimelineEvent
    {
        public float seconds;
        public string kind;
        public string detail;
    }

    [Serializable]
    public sealed class MissionRunRecord
    {
        public int schema = 1;
        public string campaign = "Mercenaries";
        public string faction = "Mercenary";
        public string mission;
        public string mode;
        public string tactic;
        public string mech;
        public string mek;
        public int attempt;
        public int seed;
        public float timeScale = 1f;
        public float simulationHz = 60f;
        public int difficulty;
        public int processId;
        public string runtimeAssemblySha256;
        public string originalDllSha256;
        public string directorResult;
        public string deathMechanism;
        public bool invulnerable;
        public bool unlimitedAmmo;
        public bool playerHeat;
        public bool fairEligible;
        public float durationSeconds;
        public float wallSeconds;
        public string result;
        public string classification;
        public string reason;
        public string lastNav;
        public string finalPilotState;
        public string lastDecision;
        public string deathSource;
        public int enemiesDestroyed;
        public int enemiesDestroyedByPlayer;
        public int enemiesRemaining;
        public float damageTaken;
        public float rawDamageTaken;
        public float peakHeat;
        public bool timelineTruncated;
        public int[] armor;
        public int[] rearArmor;
        public int[] structure;
        public ObjectiveRecord[] objectives;
        public TeamObjectiveRecord[] allTeamObjectives;
        public WeaponRecord[] weapons;
        public string[] errors;
        public string[] missingResources;
        public TimelineEvent[] timeline;
        public ValidationCoverage validation;

        /// <summary>
        /// Writes every public instance field, including nested records and arrays. A field left
        /// null is written as JSON null.
        /// </summary>
        public string ToJson() { return ReportJson.Write(this); }
    }

    [Serializable]
    public sealed class SeriesSummary
    {
        public string mode;
        public string campaign;
        public string note = "Independent fresh-process scenarios; not a persistent career simulation";
        public int total;
        public int victory;
        public int defeat;
        public int timeout;
        public int error;
        public float successPercent;
        public string[] frequentReasons;

        /// <summary>
        /// Enumerates records once. The exception for a foreign mode is thrown partway through, so
        /// no partial summary is returned.
        /// </summary>
        public static SeriesSummary Build(IEnumerable<MissionRunRecord> records, string mode)
        {
            var s = new SeriesSummary { mode = mode, campaign = "Mercenaries" };
            var counts = new Dictionary<string, int>();
            foreach (var r in records)
            {
                if (r.mode != mode) throw new ArgumentException("Validation and fair runs must not be mixed");
                s.total++;
                switch (r.result)
                {
                    case "Victory": s.victory++; break;
                    case "Defeat": s.defeat++; break;
                    case "Timeout": s.timeout++; break;
                    // Any result other than the three known strings, null included, is counted as
                    // an error.
                    default: s.error++; break;
                }
                // Only non-victories feed the reason ranking, and a missing classification is
                // grouped under "Unknown".
                if (r.result != "Victory")
                {
                    var key = r.classification ?? "Unknown";
                    counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
                }
            }
            // The zero check returns 0 for an empty input instead of dividing by zero. For
            // example, 3 victories out of 4 records gives 75.
            s.successPercent = s.total > 0 ? 100f * s.victory / s.total : 0f;
            var sorted = new List<KeyValuePair<string, int>>(counts);
            // Sorts by descending count and breaks ties by ordinal key order, so equal counts
            // always come out in the same order.
            sorted.Sort((a, b) => { int c = b.Value.CompareTo(a.Value); return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key); });
            // Each entry reads as "key: count", for example "CombatTimeout: 2".
            s.frequentReasons = sorted.ConvertAll(p => p.Key + ": " + p.Value).ToArray();
            return s;
        }
    }

    /// <summary>Small deterministic JSON writer.</summary>
    public static class ReportJson
    {
        public static string Write(object value)
        {
            var sb = new StringBuilder(); Append(sb, value); return sb.ToString();
        }

        /// <summary>
        /// Chooses the output form by the value's runtime type and recurses into array items and
        /// object fields.
        /// </summary>
        private static void Append(StringBuilder b, object v)
        {
            if (v == null) { b.Append("null"); return; }
            // This string test must stay ahead of the IEnumerable test, because a string is also
            // enumerable and would otherwise be written as an array of characters.
            if (v is string s)
            {
                b.Append('"');
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': b.Append("\\\""); break;
                        case '\\': b.Append("\\\\"); break;
                        case '\n': b.Append("\\n"); break;
                        case '\r': b.Append("\\r"); break;
                        case '\t': b.Append("\\t"); break;
                        default:
                            if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
                            else b.Append(c);
                            break;
                    }
                }
                b.Append('"'); return;
            }
            if (v is bool bo) { b.Append(bo ? "true" : "false"); return; }
            if (v.GetType().IsPrimitive || v is decimal)
            {
                // The invariant culture keeps the decimal point a dot whatever the machine locale,
                // so 1.5f is written as 1.5 and not 1,5.
                var text = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                // JSON has no literal for NaN or the infinities, so those values are written as
                // null to keep the output parseable.
                b.Append(text == "NaN" || text.Contains("Infinity") ? "null" : text); return;
            }
            // Arrays such as armor or timeline are written as JSON arrays, with each item passed
            // back through Append.
            if (v is System.Collections.IEnumerable e)
            {
                b.Append('[');
                bool first = true;
                foreach (var item in e) { if (!first) b.Append(','); first = false; Append(b, item); }
                b.Append(']'); return;
            }
            b.Append('{');
            bool firstField = true;
            // Only public instance fields are written; properties and static fields are skipped.
            // Each field name goes through the string branch, so it is quoted and escaped like any
            // other value.
            foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!firstField) b.Append(',');
                firstField = false;
                Append(b, f.Name); b.Append(':'); Append(b, f.GetValue(v));
            }
            b.Append('}');
        }
    }
}
