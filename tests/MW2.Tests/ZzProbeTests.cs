using System;
using System.IO;
using MW2.Shell;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MW2.Tests
{
    [Collection("Engine")]
    public class ZzProbeTests
    {
        readonly ITestOutputHelper _o;
        public ZzProbeTests(ITestOutputHelper o) { _o = o; }
        [Fact]
        public void Probe()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mw2probe");
            SampleGame.SampleFolder.Write(dir);
            PlayerLoop.Reset();
            Application.logMessageReceived += (m, st, t) => _o.WriteLine(t + ": " + m);
            PlayerPrefs.SetString("MW2.GameFolder", dir);
            var shell = new GameObject("Shell").AddComponent<Mw2Shell>();
            for (int i = 0; i < 80; i++)
            {
                PlayerLoop.Step();
                if (i % 10 == 0) _o.WriteLine(i + " handler " + (shell.Handler?.Method.DeclaringType?.Name ?? "null") + "." + shell.Handler?.Method.Name);
            }
            PlayerLoop.Reset();
        }
    }
}
