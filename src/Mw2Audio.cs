/*
 * Plays the mission's audio from one Unity object. It streams a CD music track from an OGG file or
 * a music-disc reader, plays radio messages one at a time with an optional second segment or a
 * cockpit text fallback, plays positioned and preview effects and looping sounds on an owner, and
 * drives a MIDI power hum. Samples are decoded on demand from the archive's SNDS entries or from
 * loose voice files, then cached by ID in _clips, which Pitch also searches. Effects and the radio
 * voice share one channel pool that _channelSources mirrors slot by slot. QueuePair orders radio
 * requests by priority and Update starts the next one once the current one ends, while
 * PauseForGame and ResumeFromPause bracket a state in which Update and the hum do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MW2.Formats;
using UnityEngine;
using UnityEngine.Networking;

namespace MW2
{
    /// <summary>
    /// Mission music and radio messages: the mission names a CD audio track, and radio entries
    /// (priority, sound ID, side message text) are queued and played one at a time.
    /// CD tracks are redbook audio inside the image which Unity cannot mount, so they come as
    /// OGG files exported beside the image or from the music disc.
    /// </summary>
    public class Mw2Audio : MonoBehaviour
    {
        /// <summary>
        /// Path of the archive image. Its directory is also the root for the sound tables, the
        /// CD/NN.ogg exports and the KEATING loose voice folder.
        /// </summary>
        public string PrjPath;

        /// <summary>
        /// Set in OnEnable and cleared in OnDestroy only while it still points at this object, so
        /// the most recently enabled instance wins.
        /// </summary>
        public static Mw2Audio Instance;

        [Tooltip("CD audio track of the mission (MUSI -> MUS text '%d %d'); -1 = none.")]
        public int CdTrack = -1;

        [Tooltip("CD music on (bit 8 of the sound flags DAT_1008b8a8, default 0xb).")]
        public bool CdMusic = true;

        [Range(0f, 1f), Tooltip("cdt.ini of the TE release plays the tracks at volume 80; the game sets the CD aux volume to full (DAT_1008b8a4).")]
        public float MusicVolume = 0.8f;

        [Tooltip("CLIM body +4: positioned sounds beyond this many metres are muted; zero means no climate cutoff.")]
        public int ClimateSoundRange;

        /// <summary>
        /// Decoded clips by sound ID, filled by Clip and destroyed in OnDestroy. Pitch searches its
        /// values to recover a clip's ID.
        /// </summary>
        private readonly Dictionary<int, AudioClip> _clips = new();
        /// <summary>
        /// Loose voice names, matched case-insensitively, mapped to the IDs PlayVoice issues from
        /// 0x10000 upward, so repeating a name reuses its ID.
        /// </summary>
        private readonly Dictionary<string, int> _looseVoiceIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse map from loose IDs to file paths. Clip checks it before the archive, and
        /// PruneRadioForExit treats its keys as missing samples.
        /// </summary>
        private readonly Dictionary<int, string> _looseVoicePaths = new();
        /// <summary>
        /// Waiting radio messages in descending priority, with the next to play at index 0. The
        /// playing message is no longer in this list.
        /// </summary>
        private readonly List<RadioMessage> _voices = new();
        /// <summary>
        /// Per lance position toggle for reply zero, holding the row (0 or 1) to use next.
        /// Positions 0 to 4 index it.
        /// </summary>
        private readonly int[] _pilotAlternation = new int[5];
        /// <summary>
        /// Pool slot held by the playing radio voice, or -1. Both release loops skip this slot so
        /// the voice is not freed while it plays.
        /// </summary>
        private int _voiceChannel = -1;
        /// <summary>
        /// Entry i of _channelSources is the AudioSource in pool slot i, or null. Wherever an entry
        /// is cleared, the slot is also released in the pool.
        /// </summary>
        private readonly SoundChannelPool _channels = new(8);
        private readonly AudioSource[] _channelSources = new AudioSource[8];
        private AudioSource _music;
        /// <summary>
        /// Accumulated ticks for the periodic restart check in UpdateMusic.
        /// </summary>
        private float _musicTicks;

        public bool RadioIdle => !_radioActive && _voices.Count == 0;
        private PrjArchive _archive;
        private bool _radioActive;
        /// <summary>
        /// Copy of the message now playing, kept because it was already removed from _voices;
        /// PruneRadioForExit reads it.
        /// </summary>
        private RadioMessage _activeMessage;
        /// <summary>
        /// Set from the exit decision in PruneRadioForExit. Once true, QueuePair rejects every
        /// request and nothing in this class clears it.
        /// </summary>
        private bool _radioBlocked;
        /// <summary>
        /// Time.time at which the active message counts as over even if the voice source has
        /// stopped. It covers text-only messages and the moment between the two segments.
        /// </summary>
        private float _voiceUntil;
        private AudioSource _voice;
        /// <summary>
        /// Sound ID of the second segment waiting for the first clip to end, or 0.
        /// </summary>
        private int _pendingSecond;
        /// <summary>
        /// Set after an archive failure so later lookups skip the archive instead of retrying and
        /// logging once per sound.
        /// </summary>
        private bool _openFailed;

        private struct RadioMessage
        {
            /// <summary>
            /// First and Second are sound IDs, with 0 meaning none. Text is the combined message
            /// already cut to 51 characters.
            /// </summary>
            public int First, Second;
            public string Text;
            public int Priority;
        }

        private bool _midiChecked;
        private WindowsMidiOutput _midiOutput;
        private MidiPowerHum _powerHum;

        /// <summary>Engine power hum on the MIDI output, opened on first use.</summary>
        public void UpdatePowerHum(int state, int pitch, bool hudVisible, bool inCockpit)
        {
            // While paused the hum is not updated.
            if (_paused) return;
            // The MIDI device is probed only once per object. A headless or muted run returns here
            // having set the flag, so the hum stays null for good.
            if (!_midiChecked)
            {
                _midiChecked = true;
                var args = Environment.GetCommandLineArgs();
                if (Array.IndexOf(args, "-nographics") >= 0 || Array.IndexOf(args, "--mw2-mute") >= 0) return;
                _midiOutput = WindowsMidiOutput.Open();
                // When Open gives null there is no output, and the null-conditional call below
                // turns every update into a no-op.
                if (_midiOutput != null) _powerHum = new MidiPowerHum(_midiOutput.Send, 8);
            }
            _powerHum?.Update(state, pitch, Mw2Options.Effects, hudVisible, inCockpit);
        }

        private SoundTables _tables;
        private bool _tablesFailed;

        /// <summary>
        /// The tables load on first access from the image's directory. After an IO, argument or
        /// access failure, _tablesFailed stops further attempts and the property keeps returning
        /// null, so every caller checks for null.
        /// </summary>
        public SoundTables Tables
        {
            get
            {
                if (_tables == null && !_tablesFailed)
                {
                    try { _tables = SoundTables.Get(Path.GetDirectoryName(PrjPath) ?? "", null); }
                    catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
                    { Debug.LogWarning("MW2: sound tables unavailable: " + e.Message); _tablesFailed = true; }
                }
                return _tables;
            }
        }

        /// <summary>
        /// Table row for a sound ID, or null when the tables are missing or the ID has no row.
        /// </summary>
        private SoundTables.SampleInfo? Info(int id)
        {
            return Tables != null && Tables.Samples.TryGetValue(id, out var info) ? info : null;
        }

        private void OnEnable() => Instance = this;

        private void Start()
        {
            // Music starts only if CD music is on, the track is above zero and bit 8 of the sound
            // flags is set. MusicStart applies the same three checks.
            if (CdMusic && CdTrack > 0 && (Mw2Options.SoundFlags & 8) != 0)
                StartCoroutine(LoadTrack(CdTrack));
        }

        // Music volume scaled by the options' Music level.
        private float MusicGain => MusicVolume * Mathf.Min(Mw2Options.Music, 0xffff) / 65535f;

        public void ApplyMusicVolume()
        {
            // Applies a new option level to a playing track at once; UpdateMusic also reapplies it
            // every frame.
            if (_music != null) _music.volume = MusicGain;
        }

        public void MusicStart()
        {
            if (!CdMusic || CdTrack <= 0 || (Mw2Options.SoundFlags & 8) == 0) return;
            // Without a source the track is loaded, which can take several frames; with one, a
            // stopped track is played again.
            if (_music == null) StartCoroutine(LoadTrack(CdTrack));
            else if (!_music.isPlaying) _music.Play(); // 05f77000(1): resume after a pause.
        }

        public void MusicPause()
        {
            // Repeated calls do nothing. The flag is set even before a source exists, so
            // StartMusic can pause a track that finishes loading during the pause.
            if (_musicPaused) return;
            if (_music != null && (Mw2Options.SoundFlags & 8) != 0) _music.Pause();
            _musicPaused = true;
        }

        public void MusicResume()
        {
            // Only undoes a MusicPause. If the sound flag bit was cleared in the meantime, the
            // source stays paused but the flag is still reset.
            if (!_musicPaused) return;
            if (_music != null && (Mw2Options.SoundFlags & 8) != 0) _music.UnPause();
            _musicPaused = false;
        }

        public void MusicStop()
        {
            if (_music != null) _music.Stop();
        }

        private IEnumerator LoadTrack(int track)
        {
            // An OGG export at <image dir>/CD/NN.ogg comes first, then the music disc,
            // then the data folder.
            string path = Path.Combine(Path.GetDirectoryName(PrjPath) ?? "", "CD", track.ToString("00") + ".ogg");
            // With no export present, the music disc is tried. Its clip comes with a reader that
            // is kept in _musicReader and disposed in OnDestroy.
            if (!File.Exists(path))
            {
                var disc = Mw2MusicDisc.Track(track);
                if (disc != null)
                {
                    StartMusic(Mw2MusicDisc.Clip(disc, out _musicReader));
                    yield break;
                }
            }
            // Reached only with no export and no disc track; the StreamingAssets folder is the
            // last place looked.
            if (!File.Exists(path)) path = Path.Combine(Application.dataPath, "StreamingAssets", "MW2Music", track.ToString("00") + ".ogg");
            if (!File.Exists(path))
            { Debug.Log($"MW2: no CD track {track} ({path})"); yield break; }
            // The local path becomes a file URI for the web request, and streamAudio asks Unity to
            // stream the clip instead of decoding it all up front.
            using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
            yield return request.SendWebRequest();
            // A failed load logs a warning and leaves _music null, so a later MusicStart tries the
            // load again.
            if (request.result != UnityWebRequest.Result.Success)
            { Debug.LogWarning($"MW2: CD track {track}: {request.error}"); yield break; }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            clip.name = $"CD track {track}";
            StartMusic(clip);
        }

        private IDisposable _musicReader;

        private void StartMusic(AudioClip clip)
        {
            // Adds a fresh 2D source to this object and keeps it in _music.
            _music = gameObject.AddComponent<AudioSource>();
            _music.clip = clip;
            _music.spatialBlend = 0f; // the CD is a 2D line
            _music.volume = MusicGain;
            _music.Play();
            if (_musicPaused) _music.Pause(); // the timer froze before the track had finished loading
        }

        private void UpdateMusic()
        {
            // Keeps the volume in step with the options. About every two seconds it also plays
            // again a track that has stopped, for instance one that reached its end.
            if (_music == null || _music.clip == null) return;
            _music.volume = MusicGain; // the options screen changes the Music volume while playing
            if (_musicPaused || (Mw2Options.SoundFlags & 8) == 0) return; // frame stages and options changes
            // Time is counted in ticks of about 181 per second. At 60 frames per second each frame
            // adds 0.0167 * 181 = 3.02 ticks, fractions kept, so the check below runs roughly every
            // 120 frames, about two seconds.
            _musicTicks += Time.deltaTime * 181;
            // Only a count above 361 passes. The counter is then zeroed and the remainder dropped.
            if (_musicTicks <= 361) return; // 0x169 ticks
            _musicTicks = 0;
            if (!_music.isPlaying) _music.Play();
        }

        private void OnDestroy()
        {
            // Disposes the hum and the MIDI device, the music and disc reader, and the archive,
            // then destroys each cached clip, since clips made with AudioClip.Create are not freed
            // along with this component.
            _powerHum?.Dispose(); _midiOutput?.Dispose();

            if (_music != null) _music.Stop();
            _musicReader?.Dispose();
            if (Instance == this) Instance = null;
            _archive?.Dispose();
            foreach (var clip in _clips.Values)
                if (clip != null) Destroy(clip);
        }

        public void PauseForGame()
        {
            _powerHum?.Mute(); // MW2_SND_Manager, 05f7bec0

            // Every effect channel is destroyed and released, but the radio voice and the music
            // are only paused so ResumeFromPause can continue them.
            for (int i = 0; i < _channelSources.Length; i++)
            {
                if (i == _voiceChannel || _channelSources[i] == null) continue;
                Destroy(_channelSources[i].gameObject);
                _channelSources[i] = null;
                _channels.Release(i);
            }
            if (_voice != null) _voice.Pause();
            MusicPause();
            _paused = true;
        }

        public void ResumeFromPause()
        {
            // Undoes PauseForGame in reverse order; effects destroyed by the pause are not
            // restarted.
            _paused = false;
            MusicResume();
            if (_voice != null) _voice.UnPause();
        }

        private bool _paused;

        private bool _musicPaused;

        private void Update()
        {
            // Paused: nothing advances until the resume.
            if (_paused) return;

            UpdateMusic();
            ReleaseFinishedSounds();

            // A pre-voice tone must finish before the resolved clip starts. 0x05F744D0.
            if (_radioActive && _pendingSecond != 0 && _voice != null && !_voice.isPlaying)
            {
                // The pending ID is cleared before the clip is used, so a missing second clip is
                // not retried each frame. The voice keeps its pool slot and ReplaceInChannel
                // records the second ID for it.
                int second = _pendingSecond;
                var clip = Clip(second);
                _pendingSecond = 0;
                if (clip != null)
                {
                    _channels.ReplaceInChannel(_voiceChannel, second);
                    _voice.clip = clip;
                    _voice.pitch = Pitch(clip);
                    _voice.Play();
                }
            }

            if (_radioActive)
            {
                // A message stays active while its computed end time lies ahead or its voice is
                // still sounding; both must be over before the next one starts.
                if (Time.time < _voiceUntil || (_voice != null && _voice.isPlaying)) return;
            }

            // Reached once the last message is over or when none was active. Its slot is returned
            // before the next message is chosen.
            if (_voiceChannel >= 0)
            {
                _channelSources[_voiceChannel] = null;
                _channels.Release(_voiceChannel);
                _voiceChannel = -1;
            }
            _radioActive = false;
            if (_voices.Count == 0) return;
            // Messages are taken from the front, where QueuePair keeps the highest priority.
            var message = _voices[0];
            _voices.RemoveAt(0);
            // A lone second segment plays first.
            int first = message.First, second2 = message.Second;
            // For example, a message with First 0 and Second 42 plays sound 42 as its first
            // segment, with nothing after it.
            if (first == 0 && second2 != 0) { first = second2; second2 = 0; }
            var clip2 = Clip(first);
            string text = message.Text;
            _radioActive = true;
            _activeMessage = message;
            float duration = 0f;
            _pendingSecond = 0;
            if (clip2 != null)
            {
                // Table priority and copy limit; 0x50 and no limit otherwise. 05F79140.
                var radio = Info(first);
                int priority = radio is { Priority: not -1 } ? radio.Value.Priority & 0xff : 0x50; // Tables/Sound.txt
                // Radio allocates with protect true, effects with false. A negative result means
                // no slot, and the message is dropped rather than requeued.
                _voiceChannel = _channels.Allocate(first, priority, radio?.Copies ?? -1, protect: true);
                if (_voiceChannel < 0) { _radioActive = false; return; }
                // The slot may still hold an effect source; that source is stopped and its object
                // destroyed before the shared voice source takes the slot.
                if (_channelSources[_voiceChannel] != null)
                { _channelSources[_voiceChannel].Stop(); Destroy(_channelSources[_voiceChannel].gameObject); }
                // One 2D voice source, created on first use, is reused for all messages.
                if (_voice == null) { _voice = gameObject.AddComponent<AudioSource>(); _voice.spatialBlend = 0f; }
                _voice.clip = clip2;
                _voice.volume = Mw2Options.VoiceGain;
                _channelSources[_voiceChannel] = _voice;
                _voice.pitch = Pitch(clip2);
                _voice.Play();
                // Duration is in real seconds, so clip length is divided by pitch: a 2 s clip at
                // pitch 0.5 lasts 4 s. A second segment's length is added so _voiceUntil covers
                // both.
                duration = clip2.length / _voice.pitch;
                var clip3 = Clip(second2);
                if (clip3 != null)
                {
                    _pendingSecond = second2;
                    duration += clip3.length / Pitch(clip3);
                }
            }
            // Text appears only when no clip was found, and it then holds the radio for 10
            // seconds. A message with a clip does not show its text here.
            if (clip2 == null && !string.IsNullOrEmpty(text))
            {
                var cockpit = Mw2Cockpit.Player;
                if (cockpit != null) cockpit.ShowMessage(text, 0x712);
                duration = 10f;
            }
            _voiceUntil = Time.time + duration;
        }

        private AudioClip Clip(int id)
        {
            // IDs below 1 mean no sound. A cached clip returns at once; otherwise loose files are
            // decoded first, then the SNDS entries are scanned for the ID. A missing entry is not
            // cached, so the scan repeats on later calls.
            if (id < 1) return null;
            if (_clips.TryGetValue(id, out var clip)) return clip;
            try
            {
                if (_looseVoicePaths.TryGetValue(id, out string loosePath))
                {
                    var decoded = SoundSample.Decode(File.ReadAllBytes(loosePath));
                    // The frame count is the total of interleaved samples divided by channels:
                    // 88200 stereo samples make a 44100-frame clip.
                    var loose = AudioClip.Create(Path.GetFileNameWithoutExtension(loosePath), decoded.Samples.Length / decoded.Channels, decoded.Channels, decoded.Rate, false);
                    loose.SetData(decoded.Samples, 0);
                    _clips[id] = loose;
                    return loose;
                }
                if (_openFailed) return null;
                _archive ??= new PrjArchive(PrjPath);
                var entry = default(PrjArchive.Entry);
                bool found = false;
                foreach (var e in _archive.Entries("SNDS"))
                {
                    if (e.Id != id) continue;
                    entry = e; found = true; break;
                }
                if (!found) return null;
                var sample = SoundSample.Decode(_archive.Read(entry));
                var c = AudioClip.Create(entry.Name, sample.Samples.Length / sample.Channels, sample.Channels, sample.Rate, false);
                c.SetData(sample.Samples, 0);
                _clips[id] = c;
                return c;
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                Debug.LogWarning($"MW2: sound {id} unavailable: {e.Message}");
                // If the archive object already exists, the failure came from a read, so later
                // sounds still try the archive.
                if (_archive == null) _openFailed = true; // a missing image is one report, not one per sound
                return null;
            }
        }

        /// <summary>
        /// Exact voice packet names come from the image. A mission's own kit directory is the
        /// only filesystem fallback, and a file found there gets a fresh numeric ID.
        /// </summary>
        public void PlayVoice(string name, string text = null, int priority = 80)
        {
            // An ID of 0 with text still queues a text-only message. Names containing a slash,
            // backslash or colon never reach the loose-file lookup.
            int id = 0;
            if (!string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    if (!_openFailed)
                    {
                        _archive ??= new PrjArchive(PrjPath);
                        if (_archive.TryFind("SNDS", name, out var entry)) id = entry.Id;
                    }
                    if (id == 0 &&
                        name.IndexOfAny(new[] { '/', '\\', ':' }) < 0 &&
                        !_looseVoiceIds.TryGetValue(name, out id))
                    {
                        string path = Path.Combine(Path.GetDirectoryName(PrjPath) ?? "",
                            "KEATING", name + ".SFL");
                        if (File.Exists(path))
                        {
                            // Loose IDs start at 0x10000 and grow by one per new file, so the
                            // third distinct name gets 0x10002.
                            id = 0x10000 + _looseVoicePaths.Count;
                            _looseVoiceIds[name] = id;
                            _looseVoicePaths[id] = path;
                        }
                    }
                }
                catch (Exception e) when (e is IOException or ArgumentException)
                {
                    Debug.LogWarning($"MW2: sound {name} unavailable: {e.Message}");
                    // Any caught failure here, even one raised while building the loose path,
                    // turns off further archive lookups.
                    _openFailed = true;
                }
            }
            // The given priority is used as is; only a caller passing -1 makes QueuePair take the
            // table priority.
            QueuePair(new SoundTables.RadioPart { Sound = id, Text = text }, null, priority);
        }

        public bool QueuePair(SoundTables.RadioPart? firstPart,
            SoundTables.RadioPart? secondPart, int priority = -1)
        {
            // A radio-driven exit can permanently close the queue. 05F791d0.
            if (_radioBlocked) return false;
            // Returns whether the message was queued. A missing first part is replaced by the
            // second, and so is a first part with neither a sound nor text.
            if (firstPart == null) { firstPart = secondPart; secondPart = null; }
            if (firstPart == null) return false;
            var first = firstPart.Value;
            if (first.Sound < 0) first.Sound = 0;
            if (string.IsNullOrEmpty(first.Text)) first.Text = null;
            if (first.Sound == 0 && first.Text == null)
            {
                if (secondPart == null) return false;
                first = secondPart.Value; secondPart = null;
            }
            SoundTables.RadioPart? second = null;
            // A second part is kept only if its sound ID is positive; text on a soundless second
            // part is dropped.
            if (secondPart is { Sound: > 0 } requestedSecond)
            {
                if (string.IsNullOrEmpty(requestedSecond.Text)) requestedSecond.Text = null;
                second = requestedSecond;
            }
            // At most eight messages playing and queued.
            if (_voices.Count + (_radioActive ? 1 : 0) >= 8) return false;
            var text = new System.Text.StringBuilder();
            if (first.Text != null) text.Append(first.Text);
            if (second?.Text != null) text.Append(' ').Append(second.Value.Text);
            // Parts "Enemy" and "sighted" give "Enemy sighted.", and the period counts toward the
            // 51-character limit.
            if (text.Length > 0) text.Append('.');
            // Keep at most 51 visible characters of the two-part message.
            var message = text.Length > 51 ? text.ToString(0, 51) : text.ToString();
            // With priority -1 and a sound, the table priority is used, and -1 stays for a sound
            // without a row. Text-only messages keep -1 and so sort behind all non-negative
            // priorities.
            if (priority == -1 && first.Sound != 0)
                priority = Info(first.Sound) is { Priority: var p } ? p : -1;
            var entry = new RadioMessage {
                First = first.Sound, Second = second?.Sound ?? 0,
                Text = message, Priority = priority };
            // A copy limit applies only to messages that have a sound.
            int limit = first.Sound == 0 ? -1 : Info(first.Sound) is { Copies: var copies } ? copies : -1;
            int queued = 0;
            // A pair already queued as often as the sample's copy limit allows is dropped;
            // without a limit one queued instance is enough.
            foreach (var existing in _voices)
            {
                // Entries match on First. A queued entry without a second segment matches any new
                // second, but one with a different second does not. With a limit of 2, the first
                // match makes queued 1 and passes, and the second makes it 2 and drops the new
                // message.
                if (existing.First == 0 || existing.First != entry.First) continue;
                if (existing.Second != 0 && existing.Second != entry.Second) continue;
                if (limit == -1 || ++queued >= limit) return false;
            }
            // The new entry goes after every entry of equal or higher priority, so equal
            // priorities play first in, first out.
            int index = 0;
            while (index < _voices.Count && _voices[index].Priority >= priority) index++;
            _voices.Insert(index, entry);
            // Calling Update lets an idle radio start the message in the same frame; while paused,
            // Update returns at once.
            Update();
            return true;
        }

        public void PruneRadioForExit()
        {
            // Applies RadioExit's decision to the head message (the playing one, or the front of
            // the queue when nothing plays). It then filters the rest from the back so that
            // removals leave lower indices valid.
            if (_radioBlocked || RadioIdle) return;
            var target = _radioActive ? _activeMessage : _voices[0];
            // Count of waiting messages besides the head: all of _voices while one plays,
            // otherwise all but the first.
            int queued = _voices.Count - (_radioActive ? 0 : 1);
            // Loose voice IDs are passed as -1.
            int clipId = _looseVoicePaths.ContainsKey(target.First) ? -1 : target.First;
            var decision = RadioExit.Evaluate(true, false, clipId, target.Priority, queued);
            // The lowest index the filter may remove. Once the head is gone, the message now at
            // index 0 is spared as well.
            int first = _radioActive ? 0 : 1;
            if (decision.RemoveHead)
            {
                if (_radioActive)
                {
                    if (_voice != null) _voice.Stop();
                    if (_voiceChannel >= 0)
                    {
                        _channelSources[_voiceChannel] = null;
                        _channels.Release(_voiceChannel);
                        _voiceChannel = -1;
                    }
                    _radioActive = false;
                    _pendingSecond = 0;
                    _voiceUntil = 0f;
                }
                else
                {
                    _voices.RemoveAt(0);
                }
                first = 1;
            }
            for (int index = _voices.Count - 1; index >= first; index--)
            {
                var item = _voices[index];
                bool missing = _looseVoicePaths.ContainsKey(item.First);
                if (!RadioExit.KeepWaiting(missing ? -1 : item.First, missing, item.Priority))
                    _voices.RemoveAt(index);
            }
            // Blocking is applied only after pruning. An idle radio returns at the top, so calling
            // this while idle never blocks the queue.
            _radioBlocked = decision.BlockNewMessages;
        }

        /// <summary>Mission radio: the game's computer table, with the computer-state table as optional second part.</summary>
        public void Computer(int message, int variant = -1)
        {
            var tables = Tables;
            // Variant zero queues nothing, as does a missing table or an out-of-range message.
            if (variant == 0 || tables == null || message < 0 || message >= tables.Computer.Length) return;
            // Only variants from 1 up to below the state table length add a second part; -1 or a
            // larger variant queues the message alone.
            var state = variant > 0 && variant < tables.ComputerState.Length
                ? new SoundTables.RadioPart?(tables.ComputerState[variant]) : null;
            // The default priority of -1 lets QueuePair take the table priority.
            QueuePair(tables.Computer[message], state);
        }

        /// <summary>The critical-hit call followed by the damaged part's voice.</summary>
        public void CriticalVoice(int part)
        {
            var tables = Tables;
            if (tables == null || part < 0 || part >= tables.CriticalParts.Length) return;
            // The critical-hit call is the first segment and the damaged part's voice plays as the
            // second.
            QueuePair(tables.CriticalHit, tables.CriticalParts[part]);
        }

        /// <summary>A lance pilot's reply in the pilot's own voice.</summary>
        public void PilotReply(int point, int reply)
        {
            var tables = Tables;
            // Searches lance 0 for the mech at this position whose voice index lies inside the
            // table and returns that voice's row, or null if none matches.
            SoundTables.RadioPart? Part(int position)
            {
                foreach (var mech in Mw2MechAI.LanceOf(0))
                    if (mech.LancePosition == position && mech.PilotVoiceId is >= 0 && mech.PilotVoiceId < tables.PilotVoices.Length)
                    {
                        int row = reply;
                        if (reply == 0)
                        {
                            // Reply zero alternates between the first two rows per lance position.
                            row = _pilotAlternation[position];
                            // Starting from 0, the first reply zero for a position uses row 0, the
                            // next uses row 1, and the one after uses row 0 again.
                            _pilotAlternation[position] = row == 0 ? 1 : 0;
                        }
                        return tables.PilotVoices[mech.PilotVoiceId][row];
                    }
                return null;
            }
            // Point 3 and replies of 8 or more are rejected. Part is only called after this check,
            // so tables is non-null inside it.
            if (tables == null || reply < 0 || reply >= 8 || point < 0 || point >= _pilotAlternation.Length
                || point == 3) return;
            // Point zero is the whole lance: positions one and two answer together.
            if (point == 0) QueuePair(Part(1), Part(2), -1);
            else QueuePair(Part(point), null, -1);
        }

        /// <summary>Reply to a lance order. Rally has no table row. 05f7bd40.</summary>
        public void LanceReply(int code, int point)
        {
            var tables = Tables;
            // The point must be 0 to 2, and the code must lie inside the lance reply table even
            // when it maps to a pilot reply.
            if (tables == null || point < 0 || point > 2 || code < 0 || code >= tables.LanceReplies.Length) return;
            // Codes with a pilot reply row go to the pilots; the rest use the lance reply table.
            int reply = code switch { 1 => 2, 2 => 4, 3 => 3, 4 => 5, 5 => 6, 6 => 7, 9 => 1, _ => -1 };
            // A mapped code goes to PilotReply with the same point; code 2, for example, becomes
            // reply row 4. Codes 0, 7, 8 and 11 upward queue the point's call followed by the
            // lance reply row, and code 10 queues nothing.
            if (reply >= 0) { PilotReply(point, reply); return; }
            // Rally is a no-op.
            if (code != 10) QueuePair(tables.LancePoints[point], tables.LanceReplies[code]);
        }

        public AudioClip ClipByName(string name)
        {
            // Searches only the archive's SNDS entries, then decodes through Clip; loose voice
            // files are not searched.
            if (string.IsNullOrWhiteSpace(name) || _openFailed) return null;
            try
            {
                _archive ??= new PrjArchive(PrjPath);
                return _archive.TryFind("SNDS", name, out var entry) ? Clip(entry.Id) : null;
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                Debug.LogWarning($"MW2: sound {name} unavailable: {e.Message}");
                _openFailed = true;
                return null;
            }
        }

        // MW2_SND_Manager, 05f785a0/05f78710: DAT_00413c38 overwrites the source rate.
        internal float Pitch(AudioClip clip)
        {
            // Finds the clip's ID by a linear search of the cache, then uses table rate over clip
            // frequency: a table rate of 11025 on a 22050 Hz clip gives 0.5. Uncached clips and
            // rows without a positive rate play at 1.
            if (clip == null) return 1f;
            foreach (var pair in _clips)
                if (pair.Value == clip)
                    return Info(pair.Key) is { Rate: > 0 } info ? (float)info.Rate / clip.frequency : 1f;
            return 1f;
        }

        private void ReleaseFinishedSounds()
        {
            // Frees each slot, other than the voice's, whose source has stopped, destroying that
            // source's object. It runs each frame and before each allocation, so copy limits count
            // only sounds still playing.
            for (int i = 0; i < _channels.Count; i++)
            {
                if (i == _voiceChannel || _channelSources[i] == null || _channelSources[i].isPlaying) continue;
                Destroy(_channelSources[i].gameObject);
                _channelSources[i] = null;
                _channels.Release(i);
            }
        }

        /// <summary>A positioned sound; beyond the climate sound range it is not started.</summary>
        public void Play(int id, Vector3 position,
            bool local = false, int volume = 100, bool half = false)
        {
            // CLIM body +4: non-local sounds at or beyond the climate range from the camera are skipped,
            // while local sounds still start.
            if (!local && ClimateSoundRange > 0 && Camera.main != null && Vector3.Distance(position, Camera.main.transform.position) >= ClimateSoundRange) return;
            // A missing clip returns before any channel is taken.
            var clip = Clip(id);
            if (clip == null) return;
            float pitch = Pitch(clip); // before any stop below
            ReleaseFinishedSounds();

            // Priority 0x32, or the priority the game's table stores. 05F79140ff.
            var info = Info(id);
            int priority = info is { Priority: not -1 } ? info.Value.Priority & 0xff : 0x32; // Tables/Sound.txt
            int limit = info?.Copies ?? -1;
            int channel = _channels.Allocate(id, priority, limit, protect: false);
            // No slot means the sound is dropped.
            if (channel < 0) return;

            // The pool can hand back a slot whose sound still plays; that source is stopped and
            // destroyed before the new one takes the slot.
            if (_channelSources[channel] != null)
                { _channelSources[channel].Stop(); Destroy(_channelSources[channel].gameObject); }
            // Each effect gets its own GameObject placed at the position, so it does not follow a
            // moving emitter; ReleaseFinishedSounds destroys it when it ends.
            var source = new GameObject($"MW2 sound {id}")
            {
                transform = { position = position },
            }.AddComponent<AudioSource>();
            source.clip = clip;
            source.pitch = pitch;
            // Channel gain 0..100, halved on request, times the effects volume.
            source.volume = Mathf.Clamp01(volume / 100f) * (half ? .5f : 1f) * Mw2Options.EffectsGain;
            // Volume 150 clamps to 1, and volume 60 with half gives 0.3 times the effects gain.
            // Local sounds are 2D and ignore the position.
            source.spatialBlend = local ? 0f : 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 5f;
            // Linear rolloff reaches silence at maxDistance, which is 750 m or the climate range
            // if that is smaller; a range of 400 gives 400.
            source.maxDistance = ClimateSoundRange > 0 ? Mathf.Min(750f, ClimateSoundRange) : 750f;
            _channelSources[channel] = source;
            source.Play();
        }

        /// <summary>The sound test: a 2D playback at the given 16-bit volume.</summary>
        public void PlayPreview(int id, int volume)
        {
            // Follows the same channel path as Play, but in 2D, without the climate check or the
            // effects gain. Volume is out of 65536, so 32768 gives 0.5.
            var clip = Clip(id);
            if (clip == null) return;
            ReleaseFinishedSounds();
            var info = Info(id);
            int priority = info is { Priority: not -1 } ? info.Value.Priority & 0xff : 0x32;
            int channel = _channels.Allocate(id, priority, info?.Copies ?? -1, protect: false);
            if (channel < 0) return;
            if (_channelSources[channel] != null)
                { _channelSources[channel].Stop(); Destroy(_channelSources[channel].gameObject); }
            var source = new GameObject($"MW2 sound {id}").AddComponent<AudioSource>();
            source.clip = clip;
            source.pitch = Pitch(clip);
            source.volume = Mathf.Clamp01(volume / 65536f);
            source.spatialBlend = 0f;
            _channelSources[channel] = source;
            source.Play();
        }

        /// <summary>A looping positioned sound on the owner (it moves with the mech).</summary>
        public AudioSource StartLoop(int id, Transform owner)
        {
            // The source is not entered in the channel pool, so pauses, copy limits and
            // ReleaseFinishedSounds leave it alone; the caller owns the returned source and has to
            // stop or destroy it.
            var clip = Clip(id);
            if (clip == null || owner == null) return null;
            var source = owner.gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.pitch = Pitch(clip);
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 5f;
            source.maxDistance = ClimateSoundRange > 0 ? Mathf.Min(750f, ClimateSoundRange) : 750f;
            source.Play();
            return source;
        }
    }
}
