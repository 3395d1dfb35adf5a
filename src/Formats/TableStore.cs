/*
 * Reads and writes named tables as indented JSON files, one per name, in a single directory, using
 * Unity's JsonUtility. Extract ties these together: a missing table is produced by a
 * caller-supplied function and written, then the result is always read back from disk. The first
 * run and later runs therefore return data through the same path. Default supplies a shared store
 * whose directory comes from the command line or the persistent-data path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MW2.Formats {

    // The game's data tables, kept as json files in one directory.
    public sealed class TableStore {
        public const string DirectoryArgument = "--mw2-tables";

        public static readonly string[] MercswTables = { "weapons", "effects", "sound", "input", "hud" };

        public string Directory { get; }

        public TableStore(string directory) {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("A table directory is required");
            Directory = directory;
        }

        public string PathFor(string name) => Path.Combine(Directory, name + ".json");
        public bool Has(string name) => File.Exists(PathFor(name));

        public bool HasAll(IEnumerable<string> names) {
            // Stops at the first missing table; an empty list of names yields true.
            foreach (var n in names) if (!Has(n)) return false;
            return true;
        }

        public T Read<T>(string name) where T : class {
            var path = PathFor(name);
            var value = JsonUtility.FromJson<T>(File.ReadAllText(path));
            // A null result from FromJson becomes an error naming the file and the type. A missing
            // file already throws from ReadAllText before this point.
            if (value == null)
                throw new InvalidDataException(path + " is not a readable " + typeof(T).Name);
            return value;
        }

        public void Write<T>(string name, T value) where T : class {
            // Creating the directory first lets Write succeed even when the store points at a
            // directory that does not exist yet.
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(PathFor(name), JsonUtility.ToJson(value, true));
        }

        // Load the named table if it exists, otherwise run the extraction once
        // and keep its result for every later run.
        public T Extract<T>(string name, Func<T> extract) where T : class {
            if (!Has(name)) Write(name, extract());
            return Read<T>(name);
        }

        // A command-line argument first, then the persistent-data default.
        static TableStore _default;

        public static TableStore Default {
            get {
                if (_default == null)
                    _default = new TableStore(DefaultDirectory());
                return _default;
            }
            set { _default = value; }
        }

        static string DefaultDirectory() {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists. For arguments game
            // --mw2-tables /data the result is /data, while a trailing flag with no value falls
            // through to the default.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == DirectoryArgument && !string.IsNullOrEmpty(args[i + 1]))
                    return args[i + 1];
            return Path.Combine(Application.persistentDataPath, "tables");
        }
    }
}
