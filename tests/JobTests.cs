/*
 * Runs the plug-in end to end. Each test builds a fresh Game, feeds the host a script of commands
 * such as join, stage, wait, use, key and status, and checks the printed log. With Game.DebugKeys
 * on, F10 forces the next flip to be a win and F11 a loss. F9 and F8 test the voice and the chime,
 * and F7 jumps to the Void Fields. A player joined without 'remote' uses the dialog, a remote
 * player calls in chat, and the 'client' command puts the run in client mode. Assertions compare
 * exact log text, so any wording change in the plug-in needs matching edits here.
 */
using Xunit;

namespace VoidCoinFlip.Tests;

/// <summary>One short test a job, each through the start program as a user runs it.</summary>
public class JobTests
{
    [Fact]
    public void LoadsWritesItsConfigAndTakesAnEditedValue()
    {
        // No config lines are passed, so the first run starts from defaults and the plug-in writes
        // the file that is read back below.
        Game game = new();
        string first = game.Run("key F10");
        string config = File.ReadAllText(game.ConfigFile);

        Assert.Contains("[Info   :VoidCoinFlip] VoidCoinFlip 1.0.1 loaded.", first);
        Assert.Contains("[General]", config);
        Assert.Contains("LossOutcome = Die", config);
        Assert.Contains("HearingRange = 18", config);
        // Debug keys are off by default, so F10 does nothing on the first run.
        Assert.DoesNotContain("Next coin flip", first);

        // The edit relies on the written default reading exactly 'EnableDebugKeys = false'; the
        // second run reuses the same folder and picks up the changed value.
        File.WriteAllText(game.ConfigFile, config.Replace("EnableDebugKeys = false", "EnableDebugKeys = true"));
        Assert.Contains("[Debug] Next coin flip will be a win.", game.Run("key F10"));
    }

    [Fact]
    public void TheWagerShrineAppearsByTheReadyVentInTheVoidFieldsOnly()
    {
        // The arena is entered twice, half a second apart, and After cuts from the first of the
        // two echoes, so arena covers both visits.
        string output = new Game().Run("join Ann", "stage golemplains", "wait 13", "status", "stage arena", "wait 0.5", "stage arena", "wait 2", "status");
        string arena = Game.After(output, "stage arena");

        // Everything before the first arena echo, including 13 seconds on another stage, must not
        // mention the shrine.
        Assert.DoesNotContain("ShrineChance", output[..^arena.Length]);
        // The shrine sits on the edge of the 15 m radius that faces the players, so on the z axis
        // it stands at 60 - 15 = 45.
        Assert.Contains("Placing the shrine on the edge of NullSafeWard's safe zone (radius 15.0m).", arena);
        // The ready vent stands at (0, 0, 60) and the players at the origin.
        Assert.Contains("[game] spawned ShrineChance(Clone) at (0.00, 0.00, 45.00)", arena);
        // Entering again before the first shrine is up spawns it once, for the new stage.
        Assert.Equal(1, Game.Count(arena, "[game] spawned ShrineChance"));
        // The relabelled shrine costs nothing and is open to use.
        Assert.Contains("ShrineChance(Clone): \"Shrine of the Void's Wager\" (Call the coin), cost 0, available True, prompt Available, colour #C08CFF", arena);
    }

    [Fact]
    public void StartingACellVentWithdrawsTheShrine()
    {
        // Using the NullSafeWard starts the first cell vent, which must remove the shrine both in
        // the log and in the status listing.
        string output = new Game().Run("join Ann", "stage arena", "wait 2", "use Ann NullSafeWard", "wait 1", "status");

        Assert.Contains("A cell vent has been activated. The void's wager is withdrawn.", output);
        Assert.Contains("[game] destroyed ShrineChance(Clone)", output);
        Assert.DoesNotContain("ShrineChance(Clone):", Game.After(output, "status"));
    }

    [Fact]
    public void ThePlayerAtTheKeyboardCallsTheCoinInTheDialogForFree()
    {
        // Ann has $50 before the flip and after it, which shows the call is free; the stock shrine
        // roll must not run.
        string output = new Game().Run("join Ann", "gold Ann 50", "stage arena", "wait 2", "use Ann ShrineChance", "wait 0.1", "click Heads", "status");

        Assert.Contains("[dialog] THE VOID'S WAGER", output);
        Assert.Contains("[dialog] buttons: Heads | Tails | Walk away", output);
        Assert.Contains("<b>Ann</b> calls <b>Heads</b>. The coin spins...", output);
        Assert.DoesNotContain("the chance shrine rolls", output);
        Assert.Contains("player Ann: alive, health 100, at (0.00, 0.00, 0.00), $50", output);
    }

    [Fact]
    public void AWonFlipFinishesTheVoidFieldsAndPaysOut()
    {
        // F10 forces the win and H calls Heads from the keyboard; the 25-second wait leaves time
        // for the completion and every reward to appear.
        string output = new Game(Game.DebugKeys).Run(
            "join Ann", "join Bob remote", "stage arena", "key F10", "wait 2", "use Ann ShrineChance", "key H", "wait 25", "status");
        string status = Game.After(output, "status");

        Assert.Contains("It lands <b>Heads</b>! The void trials are passed.", output);
        // The win chime plays exactly once.
        Assert.Equal(1, Game.Count(output, "[game] sound Play_env_arena_cell_complete"));
        // Completion is logged immediately before the portal spawns.
        Assert.Contains("[game] the Void Fields are complete\n[game] spawned PortalArena", output);
        Assert.Contains("[game] destroyed NullSafeWard\n", output);
        Assert.DoesNotContain("NullSafeWard:", status);
        // Eight entries in the status read as unavailable, disabled and off.
        Assert.Equal(8, Game.Count(status, "available False, prompt Disabled, state Off"));
        Assert.Contains("<b>Ann</b>'s rewards", output);
        Assert.Contains("<b>Bob</b>'s rewards", output);
        // Two players and 18 option pickups make nine each, and every pickup offers exactly three
        // items.
        Assert.Equal(18, Game.Count(output, "as OptionPickup, options "));
        Assert.Equal(18, System.Text.RegularExpressions.Regex.Matches(output, @"options Tier\dItem\d, Tier\dItem\d, Tier\dItem\d\n").Count);
        // Each survivor gets the same $125, Ann first.
        Assert.Contains("[game] Ann receives $125\n[game] Bob receives $125", output);
        Assert.Contains("The void pays out <b>$125</b> to each survivor.", output);
        Assert.Contains("The void is beaten. Take a portal when you're ready.", output);
    }

    [Fact]
    public void ALostFlipKillsEveryoneByTheFuelArrayAndGivesTheirEquipmentBack()
    {
        // F11 forces the loss under the default LossOutcome of Die, and H calls Heads anyway.
        string output = new Game(Game.DebugKeys).Run(
            "join Ann", "join Bob remote", "stage arena", "key F11", "wait 2", "use Ann ShrineChance", "key H", "wait 8", "status");

        Assert.Contains("You have lost the void's wager. Your soul is now forfeit.", output);
        // The loss hands out the battery equipment, and its countdown kills both players in place
        // of the void's own death.
        Assert.Contains("[game] Ann's equipment: QuestVolatileBattery", output);
        Assert.Contains("Fuel Array countdown started on 2/2 player(s).", output);
        Assert.Contains("[game] Ann dies (damage type Generic, by QuestVolatileBatteryAttachment)", output);
        Assert.Contains("[game] Bob dies (damage type Generic, by QuestVolatileBatteryAttachment)", output);
        Assert.DoesNotContain("VoidDeath", output);
        // Both end dead at the origin with $0 and equipment None.
        Assert.Contains("player Ann: dead, health 0, at (0.00, 0.00, 0.00), $0, equipment None", output);
        Assert.Contains("player Bob: dead, health 0, at (0.00, 0.00, 0.00), $0, equipment None", output);
    }

    [Fact]
    public void ALostFlipWithSkipVoidFieldsSendsEveryoneOnAndTurnsGoldIntoExperience()
    {
        // The config lines set the loss outcome and turn debug keys on; the players carry $300 and
        // $200, and T calls Tails after F11 forces the loss.
        string output = new Game("[General]", "LossOutcome = SkipVoidFields", "[Debug]", "EnableDebugKeys = true").Run(
            "join Ann", "join Bob remote", "gold Ann 300", "gold Bob 200", "stage arena", "key F11", "wait 2", "use Ann ShrineChance", "key T", "wait 6", "status");
        string status = Game.After(output, "status");

        Assert.Contains("The void casts you out empty-handed.", output);
        // 300 + 200 = 500 gold becomes 500 team experience, leaving both players at $0, and the
        // run moves on to golemplains with no pickups.
        Assert.Contains("Converted $500 of unspent gold into experience.", output);
        Assert.Contains("[status] scene golemplains", status);
        Assert.Contains("[status] team experience 500", status);
        Assert.Equal(2, Game.Count(status, ", $0, "));
        Assert.DoesNotContain("pickup dropped", output);
    }

    [Fact]
    public void MusicIsQuietInTheArenaUntilAVentStartsAndAfterAWin()
    {
        // Splitting on the arena echo gives three parts: before the first visit, the first visit,
        // and the second visit.
        string[] server = new Game(Game.DebugKeys).Run(
            "join Ann", "stage arena", "key F10", "wait 2", "use Ann ShrineChance", "key H", "wait 5", "ward 1 Active", "wait 1", "stage arena", "ward 1 Active")
            .Split("> stage arena");
        // On the first visit the arena starts silent, and after the win, activating a vent must
        // not bring the theme back.
        Assert.Contains("[music] silence", server[1]);
        Assert.Contains("The void trials are passed.", server[1]);
        Assert.DoesNotContain("[music] arena theme", server[1]);
        // A new arena stage clears that, so the same vent activation starts the theme.
        Assert.Contains("> ward 1 Active\n[game] NullSafeWard (1) is now Active\n[music] arena theme", server[2]);

        // Nine commands, ward 0 through ward 8, complete every vent.
        string[] allComplete = Enumerable.Range(0, 9).Select(i => $"ward {i} Complete").ToArray();
        // In client mode the theme starts on the first active vent, and the log ends with silence
        // once all nine are complete.
        string client = new Game().Run(new[] { "client", "stage arena", "ward 0 Active" }.Concat(allComplete).ToArray());
        Assert.Contains("> ward 0 Active\n[game] NullSafeWard is now Active\n[music] arena theme", client);
        Assert.EndsWith("[music] silence\n", client);
    }

    [Fact]
    public void TheShrineSpeaksToThePlayerInRange()
    {
        Game game = new(Game.DebugKeys);
        // One second of mono 16-bit samples, each the bytes 0 and 32, which read little-endian is
        // 8192.
        File.WriteAllBytes(Path.Combine(game.Plugins, "shrine_voice_a.wav"), Game.Wav(1, 1, 22050, 16, Enumerable.Repeat(new byte[] { 0, 32 }, 22050).SelectMany(b => b).ToArray()));

        // F9 plays a line centred, with no player near the shrine.
        string test = game.Run("key F9");
        Assert.Contains("Shrine voice: test key pressed.", test);
        // 8192 / 32768 = 0.25, times 1.5 gives 0.375, and 0.375 × 32767 = 12287.6 comes back as
        // 12287; the mono line is played as 2-channel 16-bit at its own rate.
        Assert.Contains("Shrine voice: playing shrine_voice_a (volume 1.50, pan 0.00).", test);
        // The line's 0.25 at the default volume of 1.5, on both sides.
        Assert.Equal((12287, 12287, 2, 22050, 16), game.LastPlayed());

        // No voice plays before the move, and moving Ann to x = -5 puts the shrine 5 m from her
        // along x at the same z.
        string output = game.Run("join Ann", "stage arena", "wait 3", "move Ann -5 0 45", "wait 1");
        Assert.DoesNotContain("Shrine voice: playing", output[..output.IndexOf("> move", StringComparison.Ordinal)]);
        // The shrine stands on Ann's right.
        Assert.Contains("Shrine voice: playing shrine_voice_a (volume 1.50, pan 1.00).", output);
        // Full right pan leaves the left channel at 0 and the right at full level.
        Assert.Equal((0, 12287, 2, 22050, 16), game.LastPlayed());
    }

    [Fact]
    public void AClientRelabelsTheFirstChanceShrineAndHearsTheWin()
    {
        // In client mode both shrines keep the cost of 17, and only the first one spawned is
        // renamed.
        string output = new Game().Run(
            "client", "join Ann", "stage arena", "spawn ShrineChance 0 0 45", "spawn ShrineChance 9 0 45", "wait 2", "status", "broadcast " + Game.WinLine, "broadcast hello");

        Assert.Equal(1, Game.Count(output, "\"Shrine of the Void's Wager\" (Call the coin), cost 17, available True, prompt Available, colour #C08CFF"));
        Assert.Contains("\"Shrine of Chance\" (Try your luck), cost 17, available True, prompt Available, colour #FFFFFF", output);
        // Only the exact win line plays the chime; the 'hello' broadcast plays nothing.
        Assert.Equal(1, Game.Count(output, "[game] sound Play_env_arena_cell_complete"));
        // The chime follows the win line directly.
        Assert.Contains(Game.WinLine + "\n[game] sound", output);
    }

    [Fact]
    public void DebugKeysWorkOnlyWhenTurnedOn()
    {
        // F7 and F8 come before any run, F7 is pressed again once a stage has started, and F10 and
        // F11 follow.
        string[] script = { "key F7", "key F8", "join Ann", "stage golemplains", "key F7", "wait 1", "key F10", "key F11" };
        string on = new Game(Game.DebugKeys).Run(script);
        string off = new Game().Run(script);

        Assert.Contains("[Debug] Start a run first, then press the jump key.", on);
        Assert.Contains("Win chime: test key pressed.\n[game] sound Play_env_arena_cell_complete on BepInEx_Manager", on);
        Assert.Contains("[Debug] Jumping to the Void Fields.\n[game] advancing to arena", on);
        Assert.Contains("[game] stage arena", on);
        Assert.Contains("[Debug] Next coin flip will be a win.", on);
        Assert.Contains("[Debug] Next coin flip will be a loss.", on);

        // With the default config none of the keys print anything or change the stage.
        Assert.DoesNotContain("[Debug]", off);
        Assert.DoesNotContain("[game] sound", off);
        Assert.DoesNotContain("[game] stage arena", off);
    }
}
