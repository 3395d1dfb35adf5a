using System;
using System.Collections.Generic;

namespace MW2.Shell
{
    [Serializable]
    public sealed class HighScoreDef
    {
        public string Pilot, Unit;
        public int Score, NewRecord;
    }

    /// <summary>One pull-down menu: a title and its items.</summary>
    [Serializable]
    public sealed class MenuPopupDef
    {
        public string Text;
        public bool Grayed;
        /// <summary>
        /// Starts empty rather than null, so a new menu can take items at once.
        /// </summary>
        public List<MenuItemDef> Items = new List<MenuItemDef>();
    }
    [Serializable]
    public sealed class MenuItemDef
    {
        public int Id;         // the shell's own command: dispatched on, not displayed
        public string Text;
        public bool Grayed;
    }
}
