/*
 * Plays the trophy chime at a given volume. On Windows it plays from memory through PlaySound.
 * Elsewhere it writes a temporary WAV file and starts the first of pw-play, paplay and aplay that
 * launches. I/O, access and native-library errors are swallowed, so a failed play stays silent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AstroHybrid.App.Services.Trophies;

public static class TrophySoundPlayer
{
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndMemory = 0x0004;

    /// <summary>
    /// Pins the buffer while the asynchronous PlaySound may still be reading it, so no garbage
    /// collection moves it. Freed once the next play has replaced the sound.
    /// </summary>
    private static GCHandle _playing;

    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

    public static void Play(int volumePercent)
    {
        // A volume of zero or less skips building the sound entirely.
        if (volumePercent <= 0) return;
        try
        {
            byte[] wav = TrophyChime.Wav(volumePercent);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var previous = _playing;
                _playing = GCHandle.Alloc(wav, GCHandleType.Pinned);
                // SndNoDefault keeps Windows from playing its default sound when this buffer
                // cannot be played.
                PlaySound(_playing.AddrOfPinnedObject(), IntPtr.Zero, SndAsync | SndMemory | SndNoDefault);
                if (previous.IsAllocated) previous.Free();
                return;
            }
            // Every play overwrites the same temporary file.
            string path = Path.Combine(Path.GetTempPath(), "astrohybrid-trophy-preview.wav");
            File.WriteAllBytes(path, wav);
            foreach (var candidate in new[] { "pw-play", "paplay", "aplay" })
            {
                var startInfo = new ProcessStartInfo(candidate, candidate == "aplay" ? "-q \"" + path + "\"" : "\"" + path + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                try
                {
                    using var process = Process.Start(startInfo);
                    // The player is not waited for. A missing program throws Win32Exception, and
                    // the next candidate is tried.
                    if (process != null) return;
                }
                catch (Win32Exception)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }
}
