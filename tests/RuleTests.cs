/*
 * Checks single rules of the plug-in with smaller scripts than the job tests, each through a fresh
 * Game with assertions on the log. Position pulls the first 'at (x, y, z)' after a given log text
 * into a Vector of x and z, so distances are measured on the ground plane.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace VoidCoinFlip.Tests;

/// <summary>The rules the jobs rest on, related cases grouped.</summary>
public class RuleTests
{
    /// <summary>
    /// Searching only from the first occurrence of after onward ties the coordinates to that log
    /// line; invariant culture parses the decimal point the same way on every locale, and the y
    /// group is ignored.
    /// </summary>
    private static Vector Position(string output, string after) =>
        Regex.Match(output[output.IndexOf(after, StringComparison.Ordinal)..], @"at \((\S+), (\S+), (\S+)\)") is { } m
            ? new Vector(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))
            : default;

    /// <summary>
    /// Height is dropped, and default is the origin, where the players stand.
    /// </summary>
    private readonly record struct Vector(float X, float Z)
    {
        public float DistanceTo(Vector other) => MathF.Sqrt((X - other.X) * (X - other.X) + (Z - other.Z) * (Z - other.Z));
    }

    [Fact]
    public void WithoutAReadyVentTheShrineIsPlacedNearThePlayers()
    {
        // Completing ward 0 first leaves no ready vent when the shrine is placed, which forces the
        // fallback.
        string output = new Game().Run("join Ann", "stage arena", "ward 0 Complete", "wait 13");

        Assert.Contains("Couldn't find the first cell vent; spawning the shrine near the players instead.", output);
        float distance = Position(output, "[game] spawned ShrineChance(Clone)").DistanceTo(default);
        Assert.InRange(distance, 6f, 20f);
    }

    [Fact]
    public void OnlyTheCallerCallsAndOnlyHeadsOrTailsCount()
    {
        // Bob, a remote player, takes the wager, so the call is made in chat. Ann's 'heads'
        // doesn't count because she isn't the caller, and 'head' and 'maybe' aren't calls. The
        // uppercase 'TAILS' counts, and on the next arena visit 'h' alone counts as Heads.
        string output = new Game().Run(
            "join Ann", "join Bob remote", "stage arena", "wait 2", "use Bob ShrineChance", "say Ann heads", "say Bob head", "say Bob maybe", "say Bob TAILS",
            "stage arena", "wait 2", "use Bob ShrineChance", "say Bob h");

        Assert.Contains("<b>Bob</b> accepts the void's wager. <b>Bob</b>: type <b>heads</b> or <b>tails</b> in chat.", output);
        Assert.DoesNotContain("[dialog]", output);
        Assert.DoesNotContain(" calls <b>", output[..output.IndexOf("> say Bob TAILS", StringComparison.Ordinal)]);
        Assert.Contains("> say Bob TAILS\n[chat] Bob: TAILS\n[chat] <color=#c08cff><b>Bob</b> calls <b>Tails</b>", output);
        Assert.Equal(1, Game.Count(output, "<b>Bob</b> calls <b>Tails</b>"));
        Assert.Equal(1, Game.Count(output, "<b>Bob</b> calls <b>Heads</b>"));
    }

    [Fact]
    public void WalkingAwayOrNoCallGivesTheShrineBack()
    {
        // The call timeout is 2 seconds. The first Escape, with no wager open, only opens the
        // pause menu. Escape and the Walk away button both walk away, a 3-second wait runs out the
        // timeout, and the last use is called with T.
        string output = new Game("[General]", "CallTimeoutSeconds = 2").Run(
            "join Ann", "stage arena", "wait 2", "key Escape",
            "use Ann ShrineChance", "wait 0.1", "key Escape", "wait 0.1",
            "use Ann ShrineChance", "wait 0.1", "click Walk away", "wait 0.1",
            "use Ann ShrineChance", "wait 3",
            "use Ann ShrineChance", "key T");

        Assert.Equal(1, Game.Count(output, "[game] pause menu opened"));
        Assert.Contains("> key Escape\n[game] pause menu opened\n> use Ann ShrineChance", output);
        // Two walk-aways and one timeout each hand the shrine back, so Ann accepts four times in
        // all.
        Assert.Equal(2, Game.Count(output, "<b>Ann</b> walks away from the wager. The shrine waits for another taker."));
        Assert.Contains("No call was made. The shrine waits for another taker.", output);
        Assert.Equal(4, Game.Count(output, "<b>Ann</b> accepts the void's wager"));
        Assert.Contains("<b>Ann</b> calls <b>Tails</b>.", output);
    }

    [Fact]
    public void RewardCellsSkipEmptyAndUnknownTiersSpreadThePilesAndPayNoNegativeGold()
    {
        // Of an empty entry, a padded unknown name and two valid tiers, only Tier1 and Void make
        // reward cells, two per player and four in all; a negative gold value pays nothing.
        string output = new Game("[Rewards]", "WinRewards = Tier1,, Bogus ,Void", "OptionsPerPick = 12", "GoldChestsWorth = -3", "[Debug]", "EnableDebugKeys = true").Run(
            "join Ann", "join Bob remote", "stage arena", "key F10", "wait 2", "use Ann ShrineChance", "key H", "wait 25", "status");
        string[] drops = output.Split('\n').Where(l => l.StartsWith("[game] pickup dropped")).ToArray();

        Assert.Contains("Unknown reward tier 'Bogus', skipping.", output);
        Assert.Equal(4, drops.Length);
        // A tier with fewer items than OptionsPerPick offers them all; Void draws on all three void tiers.
        Assert.Equal(4, Regex.Matches(drops[0], @"Tier1Item\d").Count);
        Assert.Contains("ItemTier.VoidTier1", drops[1]);
        Assert.Equal(12, Regex.Matches(drops[1], @"VoidTier[123]Item\d").Count);
        // The two players' piles land 6 to 12 m apart.
        Assert.InRange(Position(output, "<b>Bob</b>'s rewards").DistanceTo(Position(output, "<b>Ann</b>'s rewards")), 6f, 12f);
        Assert.DoesNotContain("receives $", output);
        Assert.DoesNotContain("pays out", output);
    }

    [Fact]
    public void VoiceLinesLoadFromEveryWavEncodingAndSkipWhatIsNotOne()
    {
        Game game = new();
        // Samples makes a varying byte pattern of the requested length.
        byte[] Samples(int bytes) => Enumerable.Range(0, bytes).Select(i => (byte)(i * 7)).ToArray();
        void Line(string name, byte[] wav) => File.WriteAllBytes(Path.Combine(game.Plugins, name), wav);

        // Each file holds exactly one second: rate × channels × bytes per sample, such as 8000 × 2
        // × 2 = 32000 for the stereo 16-bit line.
        Line("shrine_voice_08.wav", Game.Wav(1, 1, 8000, 8, Samples(8000)));
        Line("shrine_voice_16.wav", Game.Wav(1, 2, 8000, 16, Samples(32000)));
        Line("shrine_voice_24.wav", Game.Wav(1, 1, 8000, 24, Samples(24000)));
        Line("shrine_voice_32.wav", Game.Wav(1, 1, 8000, 32, Samples(32000)));
        Line("shrine_voice_float.wav", Game.Wav(3, 1, 8000, 32, new byte[32000]));
        Line("shrine_voice_extensible.wav", Game.Wav(1, 1, 8000, 16, Samples(16000), extensible: true));
        // A LIST chunk of odd size 3 followed by its pad byte, which a reader must step over to
        // reach the data.
        Line("shrine_voice_oddchunk.wav", Game.Wav(1, 1, 8000, 16, Samples(16000), extraChunk: "LIST\x03\0\0\0abc\0"u8.ToArray()));
        // Not a RIFF file at all, so it has to be reported and skipped.
        Line("shrine_voice_text.wav", "not a sound"u8.ToArray());
        // Valid WAV content under a .mp3 name, skipped for its extension alone.
        Line("shrine_voice_song.mp3", Game.Wav(1, 1, 8000, 16, Samples(16000)));

        // No commands are given, because the lines load at startup.
        string output = game.Run();

        foreach (string name in new[] { "08", "16", "24", "32", "float", "extensible", "oddchunk" })
        {
            Assert.Contains($"Loaded shrine voice shrine_voice_{name} (1.0s).", output);
        }
        Assert.Contains("Couldn't read shrine_voice_text.wav: not a WAV file", output);
        Assert.Contains("Skipping shrine_voice_song.mp3: only .wav files are supported for the shrine voice.", output);
        // Seven of the nine files load.
        Assert.Contains("Shrine has 7 voice line(s).", output);
    }

    [Fact]
    public void A24BitLineKeepsItsSign()
    {
        Game game = new(Game.DebugKeys);
        // -0.5 as 24-bit: 0xC00000.
        File.WriteAllBytes(Path.Combine(game.Plugins, "shrine_voice_24.wav"), Game.Wav(1, 1, 8000, 24, Enumerable.Repeat(new byte[] { 0, 0, 0xC0 }, 800).SelectMany(b => b).ToArray()));
        // F9 plays the line; 0xC00000 read without sign extension would come out positive.
        game.Run("key F9");
        // -0.5 × 1.5 = -0.75, and -0.75 × 32767 = -24575.25 comes back as -24575; the output is
        // 2-channel 16-bit whatever the source depth.
        Assert.Equal((-24575, -24575, 2, 8000, 16), game.LastPlayed());
    }
}
