/*
 * Checks the autopilot's rules by calling static entry points of MW2.Autopilot with fixed inputs
 * and comparing the results. Most theory rows also meet later rules, so a passing row shows that
 * the earlier rule wins. Rows that differ in one number bracket a threshold. Tests share no state;
 * Run only builds records for SeriesSummary.
 */
using System;
using MW2.Autopilot;
using Xunit;

namespace MW2.Tests
{
    /// <summary>The test modes' verdicts, series summary, report writer, plan and pilot decisions.</summary>
    public class AutopilotTests
    {
        /// <summary>
        /// Row one has errors, a death and Success, yet it is UnityError. Row three reaches Success
        /// at 999 s with 9 recoveries and is still Victory, so success outranks the timeout. At the
        /// 600 s limit, 3 recoveries give NavigationTimeout and 2 give CombatTimeout.
        /// </summary>
        [Theory]
        [InlineData(true, true, "Success", 999f, 0, "Error", "UnityError")]
        [InlineData(false, true, "Success", 999f, 0, "Defeat", "CombatDefeat")]
        [InlineData(false, false, "Success", 999f, 9, "Victory", "DirectorSuccess")]
        [InlineData(false, false, "Failure", 0f, 0, "Defeat", "MissionConditionFailure")]
        [InlineData(false, false, "Running", 600f, 3, "Timeout", "NavigationTimeout")]
        [InlineData(false, false, "Running", 600f, 2, "Timeout", "CombatTimeout")]
        public void RunOutcome_FirstMatchingRuleInPriorityOrderDecides(bool errors, bool dead, string director,
            float seconds, int recoveries, string result, string classification)
        {
            RunOutcome outcome = RunOutcome.Evaluate(errors, dead, director, seconds, 600f, true, recoveries, "Enemy");
            Assert.Equal(result, outcome.result);
            Assert.Equal(classification, outcome.classification);
        }

        [Fact]
        public void RunOutcome_RunningRunEndsOnlyAtTheDeadlineAndWithoutATargetIsAnObjectiveTimeout()
        {
            // At 599.9 s the run has no outcome, even with 5 recoveries, so null means it goes on;
            // the limit itself, 600 s, ends it.
            Assert.Null(RunOutcome.Evaluate(false, false, "Running", 599.9f, 600f, true, 5, null));
            Assert.Equal("ObjectiveTimeout", RunOutcome.Evaluate(false, false, "Running", 600f, 600f, false, 0, null).classification);
            // Another director state is a defeat whose reason is the state itself.
            Assert.Equal("Aborted", RunOutcome.Evaluate(false, false, "Aborted", 0f, 600f, false, 0, null).reason);
        }

        /// <summary>
        /// Only mode, result and classification are set; mode defaults to Fair, the mode both Build
        /// calls below ask for.
        /// </summary>
        static MissionRunRecord Run(string result, string classification, string mode = "Fair")
        {
            return new MissionRunRecord { mode = mode, result = result, classification = classification };
        }

        [Fact]
        public void SeriesSummary_CountsEveryResultAndRanksTheNonVictoriesByClassification()
        {
            SeriesSummary s = SeriesSummary.Build(new[]
            {
                Run("Victory", "DirectorSuccess"), Run("Defeat", "CombatDefeat"), Run("Timeout", "NavigationTimeout"),
                Run("Defeat", "CombatDefeat"), Run(null, null), Run("Odd", "CombatTimeout"), Run("Timeout", "CombatTimeout"),
                Run("Victory", "DirectorSuccess"),
            }, "Fair");
            // Of eight runs, the null result and "Odd" both count as errors, so anything but
            // Victory, Defeat or Timeout is an error; 2 victories of 8 give 25 percent.
            Assert.Equal(new[] { 8, 2, 2, 2, 2 }, new[] { s.total, s.victory, s.defeat, s.timeout, s.error });
            Assert.Equal(25f, s.successPercent);
            // Count first, then ordinal order of the key; a null classification is "Unknown".
            Assert.Equal(new[] { "CombatDefeat: 2", "CombatTimeout: 2", "NavigationTimeout: 1", "Unknown: 1" }, s.frequentReasons);

            // No runs give 0 percent rather than a 0/0 result.
            Assert.Equal(0f, SeriesSummary.Build(new MissionRunRecord[0], "Fair").successPercent);
            // A run whose mode differs from the mode asked for makes Build throw.
            Assert.Throws<ArgumentException>(() => SeriesSummary.Build(new[] { Run("Victory", null), Run("Victory", null, "Validation") }, "Fair"));
        }

        /// <summary>
        /// Each field is a different JSON value kind; Shared and Property show that static fields
        /// and properties are left out.
        /// </summary>
        sealed class Sample
        {
            public string text = "a\"b\\c\n\t\u0001";
            public bool flag = true;
            public float half = 0.5f;
            public double nan = double.NaN;
            public float inf = float.NegativeInfinity;
            public int[] list = { 1, 2 };
            public object none = null;
            public Sample inner;
            public static int Shared = 7;
            public int Property => 3;
        }

        [Fact]
        public void ReportJson_WritesPublicFieldsInOrderWithJsonLiteralsAndEscapes()
        {
            string json = ReportJson.Write(new Sample { inner = new Sample { list = new int[0], text = "" } });
            const string inner = "{\"text\":\"\",\"flag\":true,\"half\":0.5,\"nan\":null,\"inf\":null,\"list\":[],\"none\":null,\"inner\":null}";
            Assert.Equal("{\"text\":\"a\\\"b\\\\c\\n\\t\\u0001\",\"flag\":true,\"half\":0.5,\"nan\":null,\"inf\":null,\"list\":[1,2],\"none\":null,\"inner\":"
                + inner + "}", json);
        }

        /// <summary>
        /// Each pair follows a valid --output, so the pair alone causes the ArgumentException; the
        /// last two rows end on a bare flag.
        /// </summary>
        [Theory]
        [InlineData("--speed", "0.5")]
        [InlineData("--timeout", "NaN")]
        [InlineData("--attempts", "0")]
        [InlineData("--tactic", "balanced")]
        [InlineData("--campaign", "other")]
        [InlineData("--invulnerable", "--quit")]
        [InlineData("--mech", " ")]
        [InlineData("--quit", "--seed")]
        public void MissionTestPlan_RejectsABadValue(string flag, string value)
        {
            Assert.Throws<ArgumentException>(() => MissionTestPlan.Parse(new[] { "--output", "out", flag, value }));
        }

        [Fact]
        public void MissionTestPlan_ReadsNumbersInvariantlyAndKeepsTheLastOfARepeatedFlag()
        {
            // The second --mode wins, --invulnerable takes no value, and --unknown passes without
            // error.
            MissionTestPlan plan = MissionTestPlan.Parse(new[] { "--output", "out", "--speed", "2.5", "--mode", "Fair", "--mode", "Validation", "--invulnerable", "--unknown" });
            Assert.Equal(2.5f, plan.speed);
            Assert.Equal("Validation", plan.mode);
            Assert.True(plan.invulnerable);
            // A malformed number throws FormatException, not ArgumentException.
            Assert.Throws<FormatException>(() => MissionTestPlan.Parse(new[] { "--seed", "1x" }));
        }

        /// <summary>
        /// Finished beats everything. A stalled pilot repositions even with line of sight.
        /// Structure 0.29 retreats but 0.3 does not. Heat 65 evades but 64 does not. Distance 139
        /// evades but 140 engages. With no enemy, a goal gives Navigation, otherwise Search.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, true, true, 99f, 0.1f, 10f, PilotState.MissionFinished)]
        [InlineData(false, true, true, true, true, 0f, 1f, 500f, PilotState.Reposition)]
        [InlineData(false, true, true, false, true, 99f, 0.29f, 10f, PilotState.Retreat)]
        [InlineData(false, true, false, false, true, 65f, 0.3f, 500f, PilotState.Evade)]
        [InlineData(false, true, false, false, true, 64f, 0.3f, 10f, PilotState.Reposition)]
        [InlineData(false, true, true, false, true, 0f, 1f, 139f, PilotState.Evade)]
        [InlineData(false, true, true, false, false, 0f, 1f, 140f, PilotState.Engage)]
        [InlineData(false, false, false, false, false, 99f, 0f, 0f, PilotState.Search)]
        [InlineData(false, false, false, false, true, 99f, 0f, 0f, PilotState.Navigation)]
        public void AutopilotPolicy_DecideTakesTheFirstRuleThatHolds(bool finished, bool enemy, bool line, bool stalled, bool goal,
            float heat, float structure, float distance, PilotState expected)
        {
            Assert.Equal(expected, AutopilotPolicy.Decide(finished, enemy, line, stalled, goal, heat, structure, distance, 400f));
        }
    }
}
