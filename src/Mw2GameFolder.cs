using System;

namespace MW2
{
    // The stock game folder, taken from an environment variable.
    public static class Mw2GameFolder
    {
        public const string EnvironmentVariable = "MW2_GAME_FOLDER";

        /// <summary>
        /// Empty when the variable is unset, never null.
        /// </summary>
        public static string Default =>
            Environment.GetEnvironmentVariable(EnvironmentVariable) ?? "";
    }
}
