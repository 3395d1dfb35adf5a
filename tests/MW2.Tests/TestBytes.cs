using System;
using System.IO;
using System.Text;
using Xunit;

// Tests share static state (the frame loop, user folders, the collision counter), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MW2.Tests
{
    /// <summary>Little-endian bytes for chunk bodies and small files the tests write by hand.</summary>
    internal sealed class TestBytes
    {
        readonly MemoryStream _stream = new MemoryStream();
        readonly BinaryWriter _w;

        public TestBytes()
        {
            _w = new BinaryWriter(_stream);
        }

        public TestBytes Int(params int[] values)
        {
            foreach (int v in values) _w.Write(v);
            return this;
        }

        public TestBytes Short(params short[] values)
        {
            foreach (short v in values) _w.Write(v);
            return this;
        }

        public TestBytes Byte(params byte[] values)
        {
            _w.Write(values);
            return this;
        }

        /// <summary>ASCII text in a NUL-padded field of size bytes.</summary>
        public TestBytes Text(string text, int size)
        {
            var field = new byte[size];
            Encoding.ASCII.GetBytes(text, 0, text.Length, field, 0);
            _w.Write(field);
            return this;
        }

        public byte[] ToArray()
        {
            _w.Flush();
            return _stream.ToArray();
        }

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "mw2tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
