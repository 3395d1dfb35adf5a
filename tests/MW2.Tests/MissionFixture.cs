using System;
using System.IO;
using MW2.Formats;
using UnityEngine;

namespace MW2.Tests
{
    /// <summary>
    /// A mission test's own folder: HOME and the table store point into it, and the sample game is
    /// written to its "game" folder. Dispose resets the engine and the statics a mission leaves set,
    /// gives HOME back and deletes the folder.
    /// </summary>
    public abstract class MissionFixture : IDisposable
    {
        protected readonly string _folder, _game;
        readonly string _oldHome;

        protected MissionFixture()
        {
            PlayerLoop.Reset();
            _folder = PlayerRun.NewFolder();
            _game = Path.Combine(_folder, "game");
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            Directory.CreateDirectory(Path.Combine(_folder, "home"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(_folder, "home"));
            TableStore.Default = new TableStore(Path.Combine(_folder, "tables"));
        }

        public virtual void Dispose()
        {
            Mw2Pause.ResetForMissionExit();
            PlayerLoop.Reset();
            TableStore.Default = null;
            Mw2Input.GameFolder = null;
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Directory.Delete(_folder, true);
        }
    }
}
