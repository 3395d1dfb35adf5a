using System;
using System.Collections.Generic;

namespace MW2.Formats
{
    /// <summary>
    /// One MTBL team: its mission time limit, the voices for the mission's end, and its orders in
    /// table order (an order is named by its index in Orders).
    /// </summary>
    [Serializable]
    public sealed class TeamOrders
    {
        public int Team;
        /// <summary>Seconds; 0 means no limit.</summary>
        public int TimeLimit;
        public string SuccessSound;
        public string FailureSound;
        public List<MissionOrder> Orders = new List<MissionOrder>();
    }
}
