/*
 * Builds lists of four-character story mission prefixes from a PRJ archive's BWD entries.
 * CampaignSteps decodes each entry holding campaign data into a name-keyed map. StoryMissions
 * keeps only steps reachable from CAMP and NOVICE through success and fail links, while
 * ReferencedStoryMissions keeps every decoded step. Both filter through StoryNames into a sorted,
 * case-insensitively deduplicated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MW2.Formats;

namespace MW2.Autopilot
{
	public static class MissionCatalog
	{
		/// <summary>
		/// Strips a trailing ".BWD" and then a trailing "SCN1", in that order, so " abcdscn1.bwd "
		/// becomes "ABCD"; any result that is not exactly four letters or digits throws.
		/// </summary>
		public static string Prefix(string name)
		{
			var value = name.Trim().ToUpperInvariant();
			if (value.EndsWith(".BWD", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 4);
			if (value.EndsWith("SCN1", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 4);
			if (value.Length != 4 || value.Any(c => !char.IsLetterOrDigit(c))) throw new ArgumentException("Invalid mission prefix: " + name);
			return value;
		}

		public static List<string> StoryMissions(PrjArchive prj)
		{
			var steps = CampaignSteps(prj);
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var queue = new Stack<string>(new[] { "CAMP", "NOVICE" });
			var stages = new List<Campaign>();
			while (queue.Count > 0)
			{
				var current = queue.Pop();
				// The seen set stops campaign link cycles; names without a decoded step are
				// skipped silently.
				if (!seen.Add(current) || !steps.TryGetValue(current, out var step)) continue;
				stages.Add(step);
				foreach (var next in step.SuccessList.Concat(step.FailList)) queue.Push(next);
			}
			return StoryNames(stages);
		}

		public static List<string> ReferencedStoryMissions(PrjArchive prj)
			=> StoryNames(CampaignSteps(prj).Values);

		static Dictionary<string, Campaign> CampaignSteps(PrjArchive prj)
		{
			var steps = new Dictionary<string, Campaign>(StringComparer.OrdinalIgnoreCase);
			foreach (var entry in prj.Entries("BWD"))
			{
				var data = prj.Read(entry);
				if (Campaign.Has(data)) steps[entry.Name] = Campaign.Decode(entry.Name, data);
			}
			return steps;
		}

		static List<string> StoryNames(IEnumerable<Campaign> steps)
		{
			var result = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var step in steps)
			{
				// Only type 1 and 2 steps whose mission ends in scn1 count; RAN and TRA prefixes
				// are excluded.
				if (step.Type != 1 && step.Type != 2) continue;
				if (string.IsNullOrEmpty(step.Mission) || !step.Mission.EndsWith("scn1", StringComparison.OrdinalIgnoreCase)) continue;
				var prefix = Prefix(step.Mission);
				if (prefix.StartsWith("RAN", StringComparison.Ordinal) || prefix.StartsWith("TRA", StringComparison.Ordinal)) continue;
				result.Add(prefix);
			}
			return result.ToList();
		}
	}
}
