/*
 * Drives the mod through Host as a player would and checks the printed log, the drawn HUD, the
 * config file, lobby data and the scene's audio sources. Each test gets a fresh temporary game
 * folder with a Mods folder and a lobby folder for SteamMatchmaking, and Time and the Steam clock
 * are reset to zero. Helpers copy audio fixtures, press a key as Host.Do followed by one Frame,
 * and step 0.05 s frames for a fixed time or until a condition holds. Other players are imitated
 * by switching SteamUser.Id around lobby writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Steamworks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins' state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TramRadio
{
    /// <summary>One test a job, each through the host as a player would use it.</summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Self is this player, Other the lobby owner in the member tests, and Lobby the lobby id.
        /// </summary>
        private const ulong Self = 1, Other = 9, Lobby = 77;
        private readonly string game = Path.Combine(Path.GetTempPath(), "tramradio-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();

        public JobTests()
        {
            Console.SetOut(output);
            Directory.CreateDirectory(Path.Combine(game, "Mods"));
            SteamMatchmaking.Folder = Path.Combine(game, "lobbies");
            // A fixed base plus the engine clock, so Steam time advances only with frames; states
            // built with the same sum carry matching stamps.
            SteamUtils.Clock = () => 1.7e9 + Time.realtimeSinceStartup;
            // Reset because Time is static and earlier tests moved it.
            Time.realtimeSinceStartup = 0;
            SteamUser.Id = Self;
        }

        public void Dispose()
        {
            Host.Stop();
            // The constructor replaced standard output, so it is restored here.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Directory.Delete(game, true);
        }

        private string Log => output.ToString();
        private string Config => File.ReadAllText(Path.Combine(game, "UserData", "TramRadio", "config.ini"));
        private static string Hud => string.Join("\n", GUI.Drawn);
        /// <summary>
        /// Single also asserts that there is exactly one active audio source.
        /// </summary>
        private static AudioSource Radio => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single();
        private int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        private void Music(string name, string data)
        {
            string target = Path.Combine(game, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", data), target);
        }

        private void Start(ulong lobby = 0)
        {
            Host.Start(game, Self, lobby);
            // Waits for the worker-thread scan and for the radio to attach, so each test starts
            // with both done.
            Until(() => Log.Contains("track(s)") && Log.Contains("Radio attached"));
        }

        private static void Run(float seconds)
        {
            // About seconds / 0.05 frames; the short sleep lets worker threads progress between
            // frames.
            for (float t = 0; t < seconds; t += 0.05f) { Host.Frame(0.05f); Thread.Sleep(1); }
        }

        private void Until(Func<bool> done)
        {
            // At most 600 frames, or 30 s of game time; on failure the log becomes the assertion
            // message.
            for (int i = 0; i < 600 && !done(); i++) { Host.Frame(0.05f); Thread.Sleep(5); }
            Assert.True(done(), Log);
        }

        private static void Press(string key, int times = 1)
        {
            // Each press is its own frame, so repeated presses count separately.
            for (int i = 0; i < times; i++) { Host.Do(key); Host.Frame(0.05f); }
        }

        /// <summary>Writes the owner's data as another player's radio would.</summary>
        private static void Publish(string key, string value)
        {
            // Switching ids makes the write come from Other, the owner; Self is then restored for
            // the mod.
            SteamUser.Id = Other;
            SteamMatchmaking.SetLobbyData(new CSteamID(Lobby), key, value);
            SteamUser.Id = Self;
        }

        private static RadioState Published() =>
            RadioState.TryDecode(SteamMatchmaking.GetLobbyData(new CSteamID(Lobby), LobbyBridge.Key), out var s) ? s : null;

        private void JoinAsMember()
        {
            // Other joins first, so it is already in the lobby when Self joins through Start.
            SteamUser.Id = Other;
            SteamMatchmaking.Join(new CSteamID(Lobby));
            Start(Lobby);
        }

        [Fact]
        public void StartReadsConfigScansBesideTheDllAndLogsKeys()
        {
            Directory.CreateDirectory(Path.Combine(game, "UserData", "TramRadio"));
            // MaxFileMB isn't a number, yet loading goes on and Volume still applies, shown as
            // 30%.
            File.WriteAllText(Path.Combine(game, "UserData", "TramRadio", "config.ini"), "Volume=0.3\nMaxFileMB=lots\n");
            Music("Mods/a.mp3", "tone.mp3");
            Music("Mods/Music/b.wav", "tone.wav");
            Music("Music/legacy.ogg", "tone.ogg");
            Start();
            // Two, not three: the Mods folders hold tracks, so the legacy game/Music folder is
            // never read.
            Assert.Contains("2 track(s)", Log);
            Assert.Contains("F6 play/pause, F7 next, F8 previous, F9 rescan, F10 HUD", Log);
            Assert.Contains("30%", Hud);
        }

        [Fact]
        public void RadioSitsOnTheBenchAndAttachesAgainAfterTheSceneReloads()
        {
            Start();
            Assert.Contains("Bench placement: Tram/Interior/Bench_Front", Log);
            Transform radio = Radio.transform;
            Assert.Equal("Console", radio.parent.name);
            // The position is local to the Console parent; a forward x of 1 means the radio faces
            // +x.
            Assert.Equal("(-0.80, -0.50, -2.00)", radio.localPosition.ToString());
            Assert.Equal(1, radio.forward.x, 3);
            Host.Do("scene InTramWaitingScene");
            Until(() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Length == 1);
            // The old radio was destroyed with the scene and now compares equal to null; the new
            // one sits at the same local spot.
            Assert.True(radio == null);
            Assert.Equal("(-0.80, -0.50, -2.00)", Radio.transform.localPosition.ToString());
        }

        [Fact]
        public void F6PlaysOnceLoadedAndF6WhileLoadingTogglesThat()
        {
            Music("Mods/tone.wav", "tone.wav");
            Start();
            // The first F6 starts loading; a second F6 while loading cancels the play, and a third
            // plays it.
            Press("F6");
            Assert.Contains("Loading: tone", Hud);
            Press("F6");
            Run(0.5f);
            Assert.False(Radio.isPlaying);
            Press("F6");
            Run(0.3f);
            Assert.True(Radio.isPlaying);
            Assert.Contains("PLAY | LOCAL", Hud);
            Press("F6");
            Assert.False(Radio.isPlaying);
            Assert.Contains("Paused: tone", Hud);
        }

        [Fact]
        public void NextAndPreviousWrapSkipFailedTracksAndTheEndMovesOn()
        {
            Music("Mods/a.mp3", "tone.mp3");
            // Text, not audio, so b fails to decode; sorted by title, the list is a, b, c.
            File.WriteAllText(Path.Combine(game, "Mods", "b.mp3"), "no audio here");
            Music("Mods/c.ogg", "tone.ogg");
            Start();
            bool Playing(string title) => Radio.isPlaying && Radio.clip.name == title;
            Press("F7");
            Until(() => Playing("a"));
            Press("F7");
            Until(() => Playing("c"));
            Assert.Contains("Cannot decode b:", Log);
            // After c ends, playback wraps on to a.
            Until(() => Playing("a"));
            Press("F8");
            Until(() => Playing("c"));
            Press("F8");
            Until(() => Playing("a"));
            // One failure in all, so b is skipped later without another decode.
            Assert.Single(Regex.Matches(Log, "Cannot decode"));
        }

        [Fact]
        public void RescanSeesAddedAndRemovedFilesAndDropsAGoneSelection()
        {
            Music("Mods/a.ogg", "long.ogg");
            Music("Mods/b.wav", "tone.wav");
            Start();
            Press("F7");
            Until(() => Radio.isPlaying);
            // The playing track goes away. The rescan finds b, c and d, and the lost selection
            // leaves no clip and a paused radio.
            File.Delete(Path.Combine(game, "Mods", "a.ogg"));
            Music("Mods/Music/c.mp3", "tone.mp3");
            Music("Mods/Music/d.ogg", "tone.ogg");
            Press("F9");
            Until(() => Log.Contains("3 track(s)"));
            Run(0.2f);
            Assert.Null(Radio.clip);
            Assert.Contains("PAUSE | LOCAL", Hud);
        }

        [Fact]
        public void HudShowsModeVolumeStatusKeysNetworkAndAreaAndF10TogglesItSaved()
        {
            Start();
            // This is the HUD with no music, the default 60% volume and no player area known yet.
            Assert.Equal("TRAM RADIO  /  PAUSE | LOCAL | 60%\n0 track(s). F6 to play.\nF6 Play/Pause   F7 Next   F8 Prev   F9 Scan\n" +
                "F10 Hide   -/= Volume   F4 Place radio (host near tram)\nLOCAL | waiting for player area: muted", Hud);
            Press("F10");
            Assert.Empty(GUI.Drawn);
            Assert.Contains("ShowHud=False", Config);
            Press("F10");
            Assert.NotEmpty(GUI.Drawn);
        }

        [Fact]
        public void VolumeStepsAreSavedAndFallWithDistanceIndoorsMuteAndTheLampShowsPlay()
        {
            Music("Mods/d.ogg", "long.ogg");
            Start(Lobby);
            bool Lit() => Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Any(r => r.name == "Lamp");
            Assert.False(Lit());
            Press("F6");
            Until(() => Radio.isPlaying);
            Assert.True(Lit());
            Press("Equals");
            // One Equals step moves the default 0.6 by 0.05.
            Assert.Contains("Volume=0.65", Config);
            Assert.Equal(0.65f, Radio.volume, 3);
            // Fourteen steps down and 22 up would pass 0 and 1, so the volume is clamped at both
            // ends.
            Press("Minus", 14);
            Assert.Contains("| 0%", Hud);
            Press("Equals", 22);
            Assert.Contains("| 100%", Hud);
            // Distance falloff: this spot gives half volume, and z 20 gives silence.
            Host.Do("move -0.8 0.5 11.5");
            Run(0.1f);
            Assert.Equal(0.5f, Radio.volume, 2);
            Host.Do("move -0.8 0.5 20");
            Run(0.1f);
            Assert.Equal(0, Radio.volume);
            Host.Do("move 0 1.6 3.8");
            Host.Do("indoor");
            Run(0.3f);
            Assert.Equal(0, Radio.volume);
            Assert.Contains("INDOOR: muted", Hud);
        }

        [Fact]
        public void F4PlacesTheRadioAheadOfTheCameraSavedAndPublished()
        {
            Start(Lobby);
            // The camera is at (0, 1.6, 3.8) facing yaw 90; F4 puts the radio ahead of it, facing
            // the same way.
            Host.Do("move 0 1.6 3.8 90");
            Press("F4");
            Assert.Equal("(0.80, 0.35, -1.20)", Radio.transform.localPosition.ToString());
            Assert.Equal(1, Radio.transform.forward.x, 3);
            // Manual placement turns off bench placement. It is kept in the config, published, and
            // outlasts a scene reload.
            Assert.Contains("AutoBench=False", Config);
            Assert.Contains("Yaw=90", Config);
            Run(0.1f);
            Assert.Equal(0.8f, Published().X, 3);
            Host.Do("scene GamePlayScene");
            Run(1.5f);
            Assert.Equal("(0.80, 0.35, -1.20)", Radio.transform.localPosition.ToString());
        }

        [Fact]
        public void OnlyTheControllerNearTheConsoleControlsButHudScanAndVolumeWorkAnywhere()
        {
            Start();
            // At 30 m from the console, F6 and F4 are refused and the radio stays on the bench,
            // while the volume, scan and HUD keys still act.
            Host.Do("move 0 1.6 30");
            Press("F6");
            Assert.Contains("Come closer to the tram console (3 m).", Hud);
            Press("F4");
            Assert.Equal("(-0.80, -0.50, -2.00)", Radio.transform.localPosition.ToString());
            Press("Equals");
            Assert.Contains("65%", Hud);
            Press("F9");
            Assert.Contains("Scanning Music...", Hud);
            Press("F10");
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void MemberFollowsTheOwnersTrackByHashAndPositionButCannotControl()
        {
            Music("Mods/mine.ogg", "long.ogg");
            JoinAsMember();
            Assert.Contains("SYNC | 60%", Hud);
            Assert.Contains("Waiting for host heartbeat", Hud);
            // Hashed with the library, so it matches the member's file though the names differ;
            // the clip takes the owner's title.
            string hash = MusicLibrary.ScanPackage(Path.Combine(game, "Mods"), "", 10).Tracks[0].Hash;
            var state = new RadioState { Owner = Other, Hash = hash, Title = "Host's name", Playing = true, Position = 2, Stamp = 1.7e9 + Time.realtimeSinceStartup };
            Publish(LobbyBridge.Key, state.Encode());
            Until(() => Radio.isPlaying);
            Assert.Equal("Host's name", Radio.clip.name);
            // Within 0.3 s of where the owner's state says playback should be now.
            Assert.InRange(Radio.time - state.Expected(1.7e9 + Time.realtimeSinceStartup), -0.3, 0.3);
            Press("F6");
            Assert.Contains("Only the connected Steam lobby owner controls playback.", Hud);
            // A raised revision marks a new state. The member doesn't jump to 5 s at once, and
            // only later passes 6 s while still playing.
            state.Position = 5; state.Stamp = 1.7e9 + Time.realtimeSinceStartup; state.Revision++;
            Publish(LobbyBridge.Key, state.Encode());
            Run(0.5f);
            Assert.True(Radio.time < 4);
            Until(() => Radio.time > 6);
            Assert.True(Radio.isPlaying);
        }

        [Fact]
        public void MemberReportsMissingFileTimedOutHostOldHostAndResetsForANewOwner()
        {
            Music("Mods/mine.ogg", "long.ogg");
            JoinAsMember();
            var state = new RadioState { Owner = Other, Hash = "feed", Title = "Theirs", Stamp = 1.7e9 + Time.realtimeSinceStartup };
            Publish(LobbyBridge.Key, state.Encode());
            Until(() => Hud.Contains("Missing matching file: Theirs"));
            // Going 4.5 s with no new stamp counts as a timed-out host.
            Run(4.5f);
            Assert.Contains("SYNC timeout / waiting for host", Hud);
            SteamUser.Id = Other;
            SteamMatchmaking.DeleteLobbyData(new CSteamID(Lobby), LobbyBridge.Key);
            // Only the old key remains, which reads as an owner on an older version.
            Publish(LobbyBridge.LegacyKey, "old format");
            Run(0.5f);
            Assert.Contains("Host uses 1.0.0: update ALL players to 1.0.1", Hud);
            SteamUser.Id = Other;
            SteamMatchmaking.Leave(new CSteamID(Lobby));
            // Other leaves and player 10 joins as the new owner, so the member resets.
            SteamUser.Id = 10;
            SteamMatchmaking.Join(new CSteamID(Lobby));
            SteamUser.Id = Self;
            Run(0.5f);
            Assert.Contains("Waiting for host radio...", Hud);
        }

        /// <summary>A session context whose id can't be read, so every frame fails.</summary>
        private sealed class BrokenContext : SessionContext
        {
            public new CSteamID SteamID => throw new InvalidOperationException("broken context");
        }

        [Fact]
        public void SyncLineOnlyWhenChangedAndAFailingFrameLoggedAtMostEveryTenSeconds()
        {
            Music("Mods/a.wav", "tone.wav");
            Start(Lobby);
            // Twelve unchanged seconds give one SYNC line; the track change gives a second.
            Run(12);
            Assert.Equal(1, Count("[SYNC]"));
            Press("F7");
            Run(6);
            Assert.Equal(2, Count("[SYNC]"));
            // From here every frame fails; 12 s of failures log two errors, at most one per ten
            // seconds.
            Hub.s.vworld._sessionManager.m_Contexts[5] = new BrokenContext();
            Run(12);
            Assert.Equal(2, Count("[ERROR]"));
            Assert.Contains("broken context", Log);
        }

        [Fact]
        public void ShutdownDeletesTheOwnersLobbyDataAndReleasesTheAudio()
        {
            Music("Mods/a.wav", "tone.wav");
            Start(Lobby);
            Press("F6");
            Until(() => Radio.isPlaying);
            Assert.NotNull(Published());
            // Called directly: the owner's lobby data is removed, and no audio source or clip is
            // left.
            Host.Mod.OnDeinitializeMelon();
            Assert.Null(Published());
            Assert.Empty(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None));
            Assert.Empty(Object.FindObjectsByType<AudioClip>(FindObjectsSortMode.None));
        }

        [Fact]
        public void KeysComeThroughTheInputSystemWhenTheLegacyManagerThrows()
        {
            // Legacy input now throws, yet F10 still hides the HUD through the Input System keys;
            // finally resets the static flag for later tests.
            Input.LegacyDisabled = true;
            try
            {
                Start();
                Press("F10");
                Assert.Empty(GUI.Drawn);
            }
            finally { Input.LegacyDisabled = false; }
        }
    }
}
