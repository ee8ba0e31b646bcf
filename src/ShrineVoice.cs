/*
 * Loads the WAV files in a folder whose names start with shrine_voice into mono float lines, and
 * plays a chosen line through the Windows winmm PlaySound call. LoadFrom refills the shared Lines
 * list by way of LoadWav, which walks the RIFF chunks and averages the channels read by
 * ReadSample. Play turns a line back into a 16-bit stereo WAV in memory with BuildStereoWav, pins
 * that buffer and hands it to PlaySound to play in the background. The pinned buffer stays in a
 * static field until Stop or the next Play frees it. Once a playback call throws, a flag shuts off
 * both playing and stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace VoidCoinFlip;

/// <summary>
/// A recorded shrine line, folded down to a single channel.
/// </summary>
internal class VoiceLine
{
    public string Name;
    public float[] Samples;
    public int SampleRate;
    /// <summary>
    /// Length in seconds, for example 44100 samples at 22050 Hz gives 2.0. A zero rate yields 0
    /// instead of a division by zero.
    /// </summary>
    public float Length => SampleRate > 0 ? (float)Samples.Length / SampleRate : 0f;
}

/// <summary>
/// The Windows player the shrine talks through. PlaySound wants the whole WAV up front, so each
/// line is mixed into its own two-channel 16-bit buffer and the pan rides in as the left and
/// right levels. Whatever is still playing is stopped before the next line starts.
/// </summary>
internal static class ShrineVoice
{
    public static readonly List<VoiceLine> Lines = new();

    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;

    /// <summary>
    /// Pins the buffer PlaySound is reading in the background so the garbage collector can't move
    /// or reclaim it mid-sound.
    /// </summary>
    private static GCHandle playing;
    private static bool unavailable;

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

    public static void LoadFrom(string folder)
    {
        // Clearing first makes a second load replace the list rather than append to it.
        Lines.Clear();

        // Anything that isn't a readable WAV is skipped instead of taking the others down with it.
        foreach (string file in Directory.GetFiles(folder, "shrine_voice*").OrderBy(p => p))
        {
            // Lower-casing lets ".WAV" pass as well.
            if (Path.GetExtension(file).ToLowerInvariant() != ".wav")
            {
                VoidCoinFlipPlugin.Log.LogWarning($"Skipping {Path.GetFileName(file)}: only .wav files are supported for the shrine voice.");
                continue;
            }

            try
            {
                VoiceLine line = LoadWav(file);
                Lines.Add(line);
                VoidCoinFlipPlugin.Log.LogInfo($"Loaded shrine voice {line.Name} ({line.Length:0.0}s).");
            }
            catch (Exception ex)
            {
                VoidCoinFlipPlugin.Log.LogWarning($"Couldn't read {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        if (Lines.Count == 0)
        {
            VoidCoinFlipPlugin.Log.LogInfo("No shrine_voice .wav files found; the shrine will stay silent.");
            return;
        }

        VoidCoinFlipPlugin.Log.LogInfo($"Shrine has {Lines.Count} voice line(s).");
    }

    /// <summary>
    /// Reads the format and data chunks of a PCM or float WAV and folds the channels into one.
    /// </summary>
    private static VoiceLine LoadWav(string path)
    {
        byte[] wav = File.ReadAllBytes(path);

        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            throw new InvalidDataException("not a WAV file");
        }

        int format = 0;
        int channels = 0;
        int rate = 0;
        int bits = 0;
        int dataStart = -1;
        int dataLength = 0;

        // Chunks start after the 12-byte header of "RIFF", the file size and "WAVE".
        int offset = 12;

        while (offset + 8 <= wav.Length)
        {
            string id = Encoding.ASCII.GetString(wav, offset, 4);
            int size = BitConverter.ToInt32(wav, offset + 4);
            int body = offset + 8;

            if (id == "fmt ")
            {
                // In the fmt body the encoding sits at offset 0, the channel count at 2, the
                // sample rate at 4 and the bits per sample at 14.
                format = BitConverter.ToUInt16(wav, body);
                channels = BitConverter.ToUInt16(wav, body + 2);
                rate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToUInt16(wav, body + 14);

                // Extensible headers keep the real encoding code in the first two bytes of the
                // subformat at offset 24.
                if (format == 0xFFFE && size >= 26) // WAVE_FORMAT_EXTENSIBLE
                {
                    format = BitConverter.ToUInt16(wav, body + 24);
                }
            }
            else if (id == "data")
            {
                dataStart = body;
                // A negative size or one that runs past the end of the file is cut down to the
                // bytes actually present, so a truncated recording still loads.
                dataLength = size < 0 || body + size > wav.Length ? wav.Length - body : size;
                break;
            }

            // A negative size would move the offset backwards and the loop would never end.
            if (size < 0)
            {
                break;
            }

            // Chunks are padded to an even length, so a chunk of size 7 advances the offset by 8.
            offset = body + size + (size & 1);
        }

        if (dataStart < 0 || channels <= 0 || rate <= 0 || bits <= 0)
        {
            throw new InvalidDataException("missing format or audio data");
        }

        switch (format)
        {
            case 1: // PCM
            case 3: // IEEE float
                break;
            default:
                throw new InvalidDataException($"unsupported WAV encoding ({format}); export as Linear PCM");
        }

        int bytesPerSample = bits / 8;
        // For example, 1000 data bytes of 16-bit stereo give 1000 / (2 × 2) = 250 frames. Leftover
        // bytes that don't fill a whole frame are dropped.
        int frames = dataLength / (bytesPerSample * channels);
        float[] samples = new float[frames];

        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0f;

            for (int channel = 0; channel < channels; channel++)
            {
                int pos = dataStart + (frame * channels + channel) * bytesPerSample;
                sum += ReadSample(wav, pos, bits, format);
            }

            // Averaging rather than summing keeps the mono sample inside the range of its
            // channels.
            samples[frame] = sum / channels;
        }

        return new VoiceLine { Name = Path.GetFileNameWithoutExtension(path), Samples = samples, SampleRate = rate };
    }

    private static float ReadSample(byte[] b, int i, int bits, int format)
    {
        if (format == 3 && bits == 32)
        {
            return BitConverter.ToSingle(b, i);
        }

        if (format == 3 && bits == 64)
        {
            return (float)BitConverter.ToDouble(b, i);
        }

        switch (bits)
        {
            // 8-bit WAV samples are unsigned and centred on 128.
            case 8: return (b[i] - 128) / 128f;
            case 16: return BitConverter.ToInt16(b, i) / 32768f;
            // Assembles a little-endian 24-bit value. Casting the top byte to sbyte carries its
            // sign, and dividing by 2^23 scales the result to about -1..1.
            case 24: return ((b[i] | (b[i + 1] << 8) | (sbyte)b[i + 2] << 16)) / 8388608f;
            case 32: return BitConverter.ToInt32(b, i) / 2147483648f;
            default: throw new InvalidDataException($"unsupported bit depth {bits}");
        }
    }

    public static void Play(VoiceLine line, float volume, float pan)
    {
        if (unavailable)
        {
            VoidCoinFlipPlugin.Log.LogWarning("Shrine voice: Windows audio was unavailable earlier, not playing.");
            return;
        }

        if (line == null || line.Samples.Length == 0)
        {
            return;
        }

        // The pan sits on the stereo levels.
        float leftGain = volume * Math.Min(1f, 1f - pan);
        // With pan at 0.5 the left level is half the volume and the right is the full volume,
        // since 1 + 0.5 is capped at 1. A negative pan mirrors this.
        float rightGain = volume * Math.Min(1f, 1f + pan);

        byte[] wav = BuildStereoWav(line, leftGain, rightGain);

        try
        {
            // Stop runs before the new buffer is pinned, so the old sound is silenced and its
            // handle freed first. At most one buffer is pinned at a time.
            Stop();
            playing = GCHandle.Alloc(wav, GCHandleType.Pinned);

            // SND_ASYNC returns at once, SND_MEMORY makes the pointer a whole WAV image, and
            // SND_NODEFAULT keeps Windows from playing a default sound when this one fails.
            if (!PlaySound(playing.AddrOfPinnedObject(), IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT))
            {
                VoidCoinFlipPlugin.Log.LogWarning($"Shrine voice: Windows refused to play {line.Name} (error {Marshal.GetLastWin32Error()}).");
            }
            else
            {
                VoidCoinFlipPlugin.Log.LogInfo($"Shrine voice: playing {line.Name} (volume {volume:0.00}, pan {pan:0.00}).");
            }
        }
        catch (Exception ex)
        {
            // A throw here, such as the DLL failing to load, blocks every later Play and Stop
            // call.
            unavailable = true;
            VoidCoinFlipPlugin.Log.LogWarning($"Windows audio isn't available; the shrine will stay silent. {ex.Message}");
        }
    }

    public static void Stop()
    {
        if (unavailable)
        {
            return;
        }

        try
        {
            // A null sound stops whatever is playing. This has to happen before the handle is
            // freed, so Windows is no longer reading the buffer.
            PlaySound(IntPtr.Zero, IntPtr.Zero, 0);
        }
        catch
        {
        }

        if (playing.IsAllocated)
        {
            playing.Free();
        }
    }

    private static byte[] BuildStereoWav(VoiceLine line, float leftGain, float rightGain)
    {
        int frames = line.Samples.Length;
        // Each frame takes four bytes, one 16-bit sample for each of the two channels.
        int dataBytes = frames * 4;
        byte[] wav = new byte[44 + dataBytes];

        void Str(int at, string v)
        {
            Encoding.ASCII.GetBytes(v, 0, 4, wav, at);
        }

        void I32(int at, int v)
        {
            BitConverter.GetBytes(v).CopyTo(wav, at);
        }

        void I16(int at, short v)
        {
            BitConverter.GetBytes(v).CopyTo(wav, at);
        }

        Str(0, "RIFF");
        // The RIFF size counts everything after its own eight bytes: 44 + data - 8 = 36 + data.
        I32(4, 36 + dataBytes);
        Str(8, "WAVE");
        Str(12, "fmt ");
        I32(16, 16);
        I16(20, 1);
        I16(22, 2);
        I32(24, line.SampleRate);
        // The byte rate is the sample rate times a four-byte block, and 4 is also the block align
        // written next.
        I32(28, line.SampleRate * 4);
        I16(32, 4);
        I16(34, 16);
        Str(36, "data");
        I32(40, dataBytes);

        int position = 44;

        for (int k = 0; k < frames; k++)
        {
            float s = line.Samples[k];
            // Clamping before scaling by 32767 keeps a line boosted past full scale inside the
            // short range instead of letting it wrap.
            short left = (short)(Math.Max(-1f, Math.Min(1f, s * leftGain)) * 32767f);
            short right = (short)(Math.Max(-1f, Math.Min(1f, s * rightGain)) * 32767f);

            // Each sample is written low byte first, as WAV data is little-endian.
            wav[position++] = (byte)left;
            wav[position++] = (byte)(left >> 8);
            wav[position++] = (byte)right;
            wav[position++] = (byte)(right >> 8);
        }

        return wav;
    }
}
