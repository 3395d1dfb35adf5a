/*
 * Holds a player's saved control preset, ready for serialization. Action bindings map an action id
 * to chord strings, and command bindings map a command name to integer key codes. Clone copies
 * every binding and its list, so an edited copy never changes the source preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MW2.Formats
{
    // A saved user control preset. Bindings are GAME actions; keys are never named.
    [Serializable]
    public sealed class ControlProfile
    {
        /// <summary>
        /// Stamped into each new profile through the Format field's initializer.
        /// </summary>
        public const int CurrentFormat = 1;

        [Serializable]
        public sealed class ActionBinding
        {
            public string Id;
            // Physical chords, e.g. "+keyboard:w" or "+mouse:left -keyboard:left_shift".
            public List<string> Chords = new List<string>();
        }

        [Serializable]
        public sealed class CommandBinding
        {
            public string Name;                 // CL_Key, e.g. "WEAPON_FIRE"
            public List<int> Codes = new List<int>();
        }

        public int Format = CurrentFormat;
        public List<ActionBinding> Actions = new List<ActionBinding>();
        public List<CommandBinding> Commands = new List<CommandBinding>();

        /// <summary>
        /// Ids are compared exactly (case-sensitive), unlike FindCommand below; returns null when
        /// absent.
        /// </summary>
        public ActionBinding FindAction(string id)
        {
            return Actions.Find(a => a.Id == id);
        }

        public CommandBinding FindCommand(string name)
        {
            // Command names match case-insensitively, so "weapon_fire" finds "WEAPON_FIRE".
            return Commands.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ControlProfile Clone()
        {
            return new ControlProfile
            {
                Format = Format,
                Actions = Actions.Select(a => new ActionBinding { Id = a.Id, Chords = new List<string>(a.Chords) }).ToList(),
                Commands = Commands.Select(c => new CommandBinding { Name = c.Name, Codes = new List<int>(c.Codes) }).ToList(),
            };
        }
    }
}
