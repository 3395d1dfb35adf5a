using System;

namespace MW2.Formats
{
    /// <summary>
    /// One order of an MTBL team table. Public fields only, so that JsonUtility can copy it.
    /// </summary>
    [Serializable]
    public sealed class MissionOrder
    {
        /// <summary>The order type bits (MSK_*).</summary>
        public uint Mask;
        /// <summary>Shown to the player and voiced when it finishes.</summary>
        public bool Vital;
        /// <summary>Decides the mission result.</summary>
        public bool Mandatory;
        /// <summary>True: every condition must hold. False: any one of them is enough.</summary>
        public bool AllConditions;
        /// <summary>Seconds from the order's start; -1 means it never runs out.</summary>
        public int TimeLimit;
        public int TargetTeam;
        public int TargetOrder;
        /// <summary>The objective group shown in the cockpit and written to the report.</summary>
        public int Kind;
        /// <summary>How many lance pilots take the order; 0 means all of them.</summary>
        public int Assignees;
        public int PilotMode;
        public string StartSound;
        public string FinishSound;
        public string Target;
        public string Text;
        /// <summary>One character per condition: 'C', 'S' or 'F'.</summary>
        public string ConditionTypes;
        /// <summary>The team each condition looks at.</summary>
        public int[] ConditionA;
        /// <summary>The order, in that team's table, each condition looks at.</summary>
        public int[] ConditionB;

        /// <summary>State codes, as the director numbers them.</summary>
        private const int Succeeded = 5;
        private const int Failed = 6;

        /// <summary>
        /// Whether the order may run this pass. A finished order (its own state 5 or 6) never
        /// runs again. Otherwise its conditions decide, each on the state of the order that A
        /// (team) and B (index) name: 'S' holds once that order succeeded (5), 'F' once it failed
        /// (6), 'C' once it finished either way. AllConditions needs every condition, otherwise
        /// one is enough; so an empty list lets an all-conditions order run and keeps an
        /// any-condition order waiting. A missing list counts as empty.
        /// </summary>
        public bool CanEvaluate(int sourceState, Func<int, int, int> stateOf)
        {
            if (sourceState == Succeeded || sourceState == Failed) return false;
            string types = ConditionTypes ?? "";
            for (int i = 0; i < types.Length; i++)
            {
                int state = stateOf(ConditionA[i], ConditionB[i]);
                bool holds = types[i] == 'S' ? state == Succeeded
                    : types[i] == 'F' ? state == Failed
                    : state == Succeeded || state == Failed;
                if (holds != AllConditions) return holds;
            }
            return AllConditions;
        }

        /// <summary>
        /// True once more than <paramref name="limit"/> whole seconds have passed since the start:
        /// with a limit of 2 and a start at 0, second 2 is still in time and second 3 is not. A
        /// limit of -1 never runs out.
        /// </summary>
        public static bool TimedOut(int limit, int started, int now)
        {
            return limit != -1 && now - started > limit;
        }
    }
}
