// Stand-in for Godot's audio classes: streams and players that hold their state; nothing sounds.
using System;

namespace Godot;

public class AudioStream : Resource { }

public class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }

    // Null for a file that is not Ogg Vorbis.
    public static AudioStreamOggVorbis LoadFromFile(string path)
    {
        var head = new byte[4];
        using (var f = System.IO.File.OpenRead(path)) if (f.Read(head, 0, 4) < 4) return null;
        return System.Text.Encoding.ASCII.GetString(head) == "OggS" ? new AudioStreamOggVorbis { ResourcePath = path } : null;
    }
}

public class AudioStreamWav : AudioStream
{
    public enum FormatEnum { Format8Bits, Format16Bits }
    public enum LoopModeEnum { Disabled, Forward }

    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public byte[] Data { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
}

public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }

    /// <summary>
    /// fromPosition is ignored, and Playing stays true until Stop is called, whereas Godot clears
    /// it when the stream ends.
    /// </summary>
    public void Play(float fromPosition = 0) => Playing = Stream != null;
    public void Stop() => Playing = false;
}

public class AudioStreamPlayer3D : Node3D
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float UnitSize { get; set; } = 10;
    public float MaxDistance { get; set; }
    public bool Playing { get; private set; }

    /// <summary>
    /// This event is never raised in this stub; Godot raises it when playback ends.
    /// </summary>
    public event Action Finished;

    public void Play(float fromPosition = 0) => Playing = Stream != null;
    public void Stop() => Playing = false;
}
