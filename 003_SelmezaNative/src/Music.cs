/*
 * Plays a list of music tracks in a loop through two child players and crossfades when the list
 * changes. SetTracks swaps which player is current and resets the fade. _Process then raises the
 * current player and lowers the previous one over FadeSeconds, and stops the previous player once
 * the fade is done. When the current player finishes, its Finished handler moves to the next track
 * and plays it. _Ready must run before SetTracks so both players exist.
 */
using System;
using Godot;

namespace Selmeza.Native;

/// <summary>Looping music with a soft crossfade between tracks.</summary>
public sealed partial class Music : Node
{
    private const float FadeSeconds = 2.0f;
    private AudioStreamPlayer _current = null!, _previous = null!;
    private string[] _tracks = null!;
    private int _index;
    private float _fade = 1;    // 0..1, 1 once the swap is through

    /// <summary>Track level, 0..1.</summary>
    public float Volume { get; set; } = 1;

    public static readonly string[] MenuTracks = { "sea_of_stars" };
    public static readonly string[] GameTracks = { "tidal_drift", "tidal_current" };

    public override void _Ready()
    {
        _current = Player();
        _previous = Player();
    }

    private AudioStreamPlayer Player()
    {
        AudioStreamPlayer player = new() { VolumeDb = -80 };
        AddChild(player);
        player.Finished += () =>
        {
            // Only the current player advances the list, so a previous player that finishes
            // mid-fade is ignored; with two tracks, index 1 wraps to 0.
            if (player == _current && _tracks is not null)
            {
                _index = (_index + 1) % _tracks.Length;
                Play();
            }
        };
        return player;
    }

    /// <summary>Switch set if it changed; the new track fades in over the old one.</summary>
    public void SetTracks(string[] tracks)
    {
        // This compares references, so passing the same array does nothing, but a new array with
        // equal contents restarts the fade.
        if (_tracks == tracks) return;
        _tracks = tracks;
        _index = 0;
        _fade = 0;
        (_current, _previous) = (_previous, _current);
        Play();
    }

    private void Play()
    {
        _current.Stream = GD.Load<AudioStream>($"res://Assets/Music/{_tracks[_index]}.mp3");
        _current.Play();
    }

    public override void _Process(double delta)
    {
        // A frame of 0.5 seconds adds 0.25, so the fade completes after 2 seconds in total.
        _fade = Math.Min(1, _fade + (float)delta / FadeSeconds);
        _current.VolumeDb = Db(Volume * _fade);
        _previous.VolumeDb = Db(Volume * (1 - _fade));
        if (_fade >= 1 && _previous.Playing) _previous.Stop();
    }

    /// <summary>
    /// Silence maps to -80 dB, the level new players start at, instead of taking the logarithm of
    /// zero.
    /// </summary>
    private static float Db(float linear) => linear <= 0 ? -80 : Mathf.LinearToDb(linear);
}
