/*
 * Sets up a throwaway install of the plug-in in a fresh temporary folder, optionally with a config
 * file. Each Run starts the host program once with a newline-joined command script and returns
 * everything it printed. Config and voice files stay in Folder between runs, so a test can run,
 * edit a file and run again. Static helpers count literal text in the output, cut the output at a
 * command's echo and build WAV files byte by byte, and LastPlayed reads back the WAV the host
 * wrote for the last sound.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace VoidCoinFlip.Tests;

/// <summary>
/// A player's install in its own working folder, the plug-in under BepInEx/plugins, played
/// through the start program with a command script on standard input.
/// </summary>
internal sealed class Game
{
    public static readonly string[] DebugKeys = { "[Debug]", "EnableDebugKeys = true" };
    public const string WinLine = "<color=#7fff7f>It lands <b>Heads</b>! The void trials are passed.</color>";

    /// <summary>
    /// Created during field initialisation, before the constructor body runs, so Plugins and
    /// ConfigFile already point inside it; each Game gets its own folder.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("voidcoinflip").FullName;

    public Game(params string[] config)
    {
        Directory.CreateDirectory(Plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "VoidCoinFlip.dll"), Path.Combine(Plugins, "VoidCoinFlip.dll"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "libwinmm.dll.so"), Path.Combine(Plugins, "libwinmm.dll.so"));
        // With no lines no config file exists, and the plug-in writes its defaults on the first
        // run.
        if (config.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllLines(ConfigFile, config);
        }
    }

    public string Plugins => Path.Combine(Folder, "BepInEx", "plugins");

    public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.welvoDor.VoidCoinFlip.cfg");

    public string Run(params string[] commands)
    {
        // Both pipes are redirected so the script goes in on standard input and the whole log
        // comes back as one string.
        ProcessStartInfo start = new("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
        start.ArgumentList.Add(Path.Combine(Plugins, "VoidCoinFlip.dll"));
        using Process host = Process.Start(start);
        host.StandardInput.Write(string.Join('\n', commands));
        // Closing standard input marks the end of the script for the host.
        host.StandardInput.Close();
        // Reading to the end before WaitForExit lets the host finish even when its output is
        // larger than the pipe buffer.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    /// <summary>
    /// Escaping makes the text match literally, so brackets and dots in log lines aren't read as
    /// regex syntax; matches don't overlap.
    /// </summary>
    public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    /// <summary>The part of the output after the echo of a command.</summary>
    public static string After(string output, string command) => output[(output.IndexOf("> " + command + "\n", StringComparison.Ordinal) + 1)..];

    /// <summary>A WAV file: its format chunk, any extra chunks, then the data.</summary>
    public static byte[] Wav(int format, int channels, int rate, int bits, byte[] data, bool extensible = false, byte[] extraChunk = null)
    {
        using MemoryStream bytes = new();
        using BinaryWriter w = new(bytes);
        w.Write("RIFF"u8);
        // Placeholder for the RIFF size, patched at the end once the length is known: 44100 data
        // bytes with no extra chunk make a 44144-byte file, and this becomes 44136.
        w.Write(0);
        w.Write("WAVEfmt "u8);
        w.Write(extensible ? 40 : 16);
        // An extensible file puts the marker tag here and the real format code further down, in
        // the first two bytes of the sub-format field.
        w.Write((short)(extensible ? 0xFFFE : format));
        w.Write((short)channels);
        w.Write(rate);
        // Byte rate and block align follow from the other fields: mono 16-bit at 22050 Hz gives
        // 44100 bytes a second and 2 bytes a frame.
        w.Write(rate * channels * bits / 8);
        w.Write((short)(channels * bits / 8));
        w.Write((short)bits);
        if (extensible)
        {
            w.Write((short)22);
            w.Write((short)bits);
            w.Write(0);
            w.Write((short)format);
            w.Write(new byte[14]);
        }
        // Any extra chunk sits between the format and data chunks, so a reader has to step over it
        // to find the data.
        w.Write(extraChunk ?? Array.Empty<byte>());
        w.Write("data"u8);
        w.Write(data.Length);
        w.Write(data);
        // The size written back leaves out the 8 bytes of the RIFF id and the size field itself.
        w.Seek(4, SeekOrigin.Begin);
        w.Write((int)bytes.Length - 8);
        return bytes.ToArray();
    }

    /// <summary>Left and right of the first frame of the WAV that the winmm stand-in last played.</summary>
    public (short left, short right, int channels, int rate, int bits) LastPlayed()
    {
        // The fixed offsets assume a plain 44-byte header, a 16-byte format chunk followed
        // directly by the data chunk, so bytes 44 and 46 are the first frame's two samples.
        byte[] wav = File.ReadAllBytes(Path.Combine(Folder, "winmm_last.wav"));
        return (BitConverter.ToInt16(wav, 44), BitConverter.ToInt16(wav, 46), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 34));
    }
}
