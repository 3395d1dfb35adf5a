using System;

namespace MW2.Formats
{
    /// <summary>
    /// The power-plant hum, driven as a MIDI voice on one channel through the given send callback.
    /// </summary>
    public sealed class MidiPowerHum : IDisposable
    {
        private readonly Action<uint> _send;
        private readonly int _channel;
        private bool _active;

        public MidiPowerHum(Action<uint> send, int channel = 8) { _send = send; _channel = channel; }

        /// <summary>
        /// Status ORed with the channel sits in the low byte, with the data bytes above it; channel
        /// 8 turns 0xB0 into 0xB8.
        /// </summary>
        private void Send(int status, int a, int b) => _send((uint)(status | _channel | (a << 8) | (b << 16)));

        /// <param name="state">1 starts the hum, 2 keeps it running, 4 and 5 are ignored; any other stops it.</param>
        public void Update(int state, int pitchInput, int effectsVolume, bool hudVisible, bool inCockpit)
        {
            // A hidden HUD or state 4/5 skips everything, including the cockpit mute.
            if (!hudVisible || state == 4 || state == 5) { return; }
            // State 1 while playing, and state 2 while not playing, do nothing.
            if (state == 1 && !_active)
            {
                // Controllers, program and pitch precede the Note On.
                Send(0xB0, 0x72, 0x00);
                Send(0xC0, 0x03, 0x00);
                Send(0xE0, 0x00, 0x30);
                Send(0xB0, 0x0A, 0x40);
                // Volume starts at zero before the Note On; state 2 raises it.
                Send(0xB0, 0x07, 0x00);
                Send(0x90, 0x26, 0x7F);                      // note 38
                _active = true;
            }
            else if (state == 2 && _active)
            {
                // Bend is centred on 0x2000 with four steps per input unit; the LSB is the low
                // seven bits.
                var pitch = (uint)(pitchInput * 4 + 0x2000);
                Send(0xE0, (int)pitch & 0x7F, ((int)pitch & 0x3F80) >> 7);
                var gain = effectsVolume * 100L;
                // Volume is effectsVolume × 100 / 65536, rounded at half; 32768 gives 50.
                Send(0xB0, 0x07, ((int)(gain >> 16) + ((gain & 0x8000L) != 0 ? 1 : 0)) & 0xFF);
            }
            else if (state != 1 && state != 2)
            {
                Stop();
            }
            // Outside the cockpit, each update re-mutes after the state handling.
            if (!inCockpit) { Mute(); }
        }

        /// <summary>Drops the channel volume to zero while the hum plays.</summary>
        public void Mute()
        {
            if (_active) { Send(0xB0, 0x07, 0x00); }
        }

        /// <summary>Sends the Note Off if the hum is playing.</summary>
        public void Stop()
        {
            if (!_active) { return; }
            Send(0x80, 0x26, 0x7F);
            _active = false;
        }

        public void Dispose() => Stop();
    }
}
