/*
 * Loads two shape files from the game folder's LAUNCH directory and turns them into textures using
 * a palette read from the background file. It then draws them inside a centred 4:3 frame. Begin
 * must run before Draw has anything to show. Draw reads Event.current, so it must be called during
 * a GUI pass. OnDestroy frees the textures.
 */
namespace MW2.Shell;

using System;
using System.IO;
using MW2.Formats;
using UnityEngine;

/// <summary>
/// Displays the original title pair: background SUPANM6 plus the LAUNCH6
/// heartbeat, laid out on a 640x480 frame.
/// </summary>
public sealed class Mw2LaunchScreen : MonoBehaviour
{
    Texture2D _background;
    Texture2D[] _heartbeat;
    /// <summary>
    /// Realtime at Begin; the heartbeat frame index is counted from this moment.
    /// </summary>
    float _started;
    /// <summary>
    /// Ensures the first-repaint log line is written only once.
    /// </summary>
    bool _painted;

    public void Begin(string gameFolder)
    {
        // Set before loading so that timing starts even if loading throws.
        _started = Time.realtimeSinceStartup;
        try {
            var launch = Path.Combine(gameFolder, "LAUNCH");
            var background = File.ReadAllBytes(Path.Combine(launch, "SUPANM6.SHP"));
            var animation = File.ReadAllBytes(Path.Combine(launch, "LAUNCH6.SHP"));
            // The palette comes only from SUPANM6 and is shared by both shapes.
            var colours = ReadPalette(background);
            _background = Shape.DecodeFrames(background)[0]
                .ToTexture(colours, "SUPANM6");
            var frames = Shape.DecodeFrames(animation);
            _heartbeat = new Texture2D[frames.Length];
            for (var index = 0; index < frames.Length; index++)
                _heartbeat[index] = frames[index]
                    .ToTexture(colours, $"LAUNCH6 {index}");
            Debug.Log($"MW2 launch display: loaded SUPANM6 and {_heartbeat.Length} LAUNCH6 frames");
        } catch (Exception error) {
            // After a failure, Draw still paints the black backdrop and skips any null textures.
            Debug.LogWarning("MW2 launch display: " + error.Message);
        }
    }

    /// <summary>
    /// Sixteen RGB triples (48 bytes) that fill palette indices 0–15.
    /// </summary>
    static readonly byte[] FirstColours =
    {
        0, 0, 0, 51, 52, 54, 39, 40, 43, 32, 32, 35,
        27, 28, 30, 23, 25, 27, 21, 21, 23, 18, 20, 22,
        17, 18, 20, 16, 16, 18, 14, 16, 18, 13, 14, 16,
        12, 12, 14, 9, 9, 10, 4, 4, 5, 1, 1, 2
    };

    /// <summary>
    /// Starts with all 256 entries opaque black and then applies the fixed table. File records are
    /// applied last, so they can overwrite any index, including 0–15.
    /// </summary>
    static Color32[] ReadPalette(byte[] data)
    {
        var colours = new Color32[256];
        void set(int index, byte r, byte g, byte b)
        {
            colours[index] = new Color32(Palette.Expand(r), Palette.Expand(g),
                Palette.Expand(b), 255);
        }
        for (var index = 0; index < colours.Length; index++)
            colours[index] = new Color32(0, 0, 0, 255);
        for (var index = 0; index < 16; index++)
            set(index, FirstColours[index * 3], FirstColours[index * 3 + 1],
                FirstColours[index * 3 + 2]);
        // The int at byte 12 is the palette offset. At that offset is a count, followed by count
        // 4-byte records of index, r, g, b. For example, count 3 needs offset + 16 bytes to fit.
        var offset = BitConverter.ToInt32(data, 12);
        var count = BitConverter.ToInt32(data, offset);
        if (count < 0 || count > 256 || offset + 4 + count * 4 > data.Length)
            throw new InvalidDataException("SUPANM6 palette is invalid");
        for (var index = 0; index < count; index++) {
            var entry = offset + 4 + index * 4;
            set(data[entry], data[entry + 1], data[entry + 2], data[entry + 3]);
        }
        return colours;
    }

    public void Draw()
    {
        // Layout and input events are ignored, so drawing happens once per repaint.
        if (Event.current.type != EventType.Repaint) return;
        if (!_painted) {
            _painted = true;
            Debug.Log("MW2 launch display: first repaint");
        }
        // GUI depth and colour are saved here and restored at the end.
        var depth = GUI.depth;
        var colour = GUI.color;
        GUI.depth = -1000;
        GUI.color = Color.white;
        // Gives the largest 4:3 frame that fits the screen. For example, 1920x1080 gives width
        // 1440, height 1080 and an x offset of 240.
        var width = Mathf.Min(Screen.width, Screen.height * 4f / 3f);
        var height = width * 3f / 4f;
        var frame = new Rect((Screen.width - width) * 0.5f,
            (Screen.height - height) * 0.5f, width, height);
        // Fills the whole screen so the letterbox bars are black.
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height),
            Texture2D.blackTexture);
        if (_background != null) GUI.DrawTexture(frame, _background);
        if (_heartbeat != null && _heartbeat.Length > 0) {
            // Advances one frame every 0.33 s and loops. For example, 1.0 s with 3 frames gives 3
            // % 3 = 0.
            var index = (int)((Time.realtimeSinceStartup - _started) / 0.33f)
                % _heartbeat.Length;
            var texture = _heartbeat[index];
            // Placed at (217, 364) in 640x480 coordinates and sized at native pixels scaled by the
            // same factor.
            GUI.DrawTexture(new Rect(frame.x + frame.width * 217f / 640f,
                    frame.y + frame.height * 364f / 480f,
                    frame.width * texture.width / 640f,
                    frame.height * texture.height / 480f), texture);
        }
        GUI.depth = depth;
        GUI.color = colour;
    }

    /// <summary>
    /// Runtime-created textures are Unity objects and must be destroyed explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (_background != null) Destroy(_background);
        if (_heartbeat != null)
            foreach (var texture in _heartbeat)
                if (texture != null) Destroy(texture);
    }
}
