/*
 * Checks the rules the radio's shared state, sync and music library rest on, each test driving one
 * type with fixed inputs and exact expected outputs. A RadioState is built, encoded and decoded to
 * prove the text format survives awkward titles and refuses malformed text. SyncReplica,
 * SessionBinding and SyncClock are fed timed observations to pin their acceptance, hold and step
 * rules. MusicLibrary runs against a throwaway temp directory, and Mp3Decoder runs against sample
 * files copied beside the test binary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TramRadio
{
    /// <summary>The rules the jobs rest on: lobby data, sync, the music library and the decoder.</summary>
    public sealed class RuleTests
    {
        /// <summary>
        /// The title mixes the pipe, percent, colon, comma, newline and a non-ASCII letter so the
        /// round trip covers escaping. Z is tiny so float text loses no precision, and
        /// ulong.MaxValue tests the widest indoor key.
        /// </summary>
        private static RadioState State(ulong owner = 9, double stamp = 100) => new RadioState
        {
            Owner = owner, Stamp = stamp, Hash = "ab", Title = "A|b%7C:c,\nd é", Playing = true, Position = 1.25,
            X = 0.1f, Y = -2.5f, Z = 3e-8f, Yaw = 271.3f, Scene = "GamePlayScene",
            Indoor = new Dictionary<ulong, bool> { [1] = true, [ulong.MaxValue] = false }
        };

        [Fact]
        public void StateRoundTripsExactlyAndMalformedTextDecodesToNothing()
        {
            RadioState state = State();
            state.Revision = 41;
            Assert.True(RadioState.TryDecode(state.Encode(), out RadioState back));
            Assert.Equal(state.Encode(), back.Encode());
            Assert.Equal(state.Title, back.Title);
            Assert.Equal(state.Z, back.Z);
            Assert.True(back.Indoor[1]);
            string good = state.Encode();
            // Each bad input breaks one field: empty text, text with no fields, a non-numeric
            // playing flag, a trailing separator, an indoor entry whose flag is not a boolean, and
            // a comma decimal in the stamp.
            foreach (string bad in new[] { "", "old format", good.Replace("|1|", "|yes|"), good + "|",
                good.Substring(0, good.LastIndexOf('|')) + "|1:maybe", good.Replace("|100|", "|1,5|") })
            {
                Assert.False(RadioState.TryDecode(bad, out RadioState none), bad);
                Assert.Null(none);
            }
        }

        [Fact]
        public void PlayheadRunsWhilePlayingAndGainFallsWithDistance()
        {
            RadioState state = State();
            // While playing, the playhead is the position plus elapsed time: 1.25 + (102 - 100) =
            // 3.25.
            Assert.Equal(3.25, state.Expected(102));
            state.SetPlaying(false, 104);
            // Pausing at 104 freezes the playhead at 1.25 + 4 = 5.25, so a later time still reads
            // 5.25.
            Assert.Equal(5.25, state.Expected(200));
            Assert.Equal(1, state.Revision);
            Assert.Equal(1, RadioState.DistanceGain(2, 2, 12));
            // Gain falls linearly between the near and far distances: (12 - 9.5) / (12 - 2) =
            // 0.25.
            Assert.Equal(0.25f, RadioState.DistanceGain(9.5f, 2, 12));
            Assert.Equal(0, RadioState.DistanceGain(12, 2, 12));
        }

        [Fact]
        public void ReplicaRefusesForeignStaleAndOlderStatesAndAnswersTheOwnersArea()
        {
            var replica = new SyncReplica();
            RadioState state = State();
            // Sender 8 is not the owner 9, so the state is refused; the next call is refused
            // because the stamp 100 is six seconds behind server time 106.
            Assert.False(replica.Accept(state.Encode(), 8, 0, 100, out _));
            Assert.False(replica.Accept(state.Encode(), 9, 0, 106, out _));
            Assert.False(replica.Fresh(0));
            state.Revision = 5;
            Assert.True(replica.Accept(state.Encode(), 9, 10, 101, out RadioState accepted));
            state.Revision = 4;
            Assert.False(replica.Accept(state.Encode(), 9, 11, 101, out _));
            // A state with revision 0 is accepted again even after revision 5, whereas revision 4
            // was refused.
            Assert.True(replica.Accept(State().Encode(), 9, 11, 101, out _));
            // Only a player in the map gets an answer, and only for the scene the state names. At
            // local time 16, five seconds after the last accept, the answer goes stale.
            Assert.True(replica.IndoorFor(accepted, 1, "GamePlayScene", 12));
            Assert.Null(replica.IndoorFor(accepted, 2, "GamePlayScene", 12));
            Assert.Null(replica.IndoorFor(accepted, 1, "MaintenanceScene", 12));
            accepted.Scene = "MaintenanceScene";
            Assert.False(replica.IndoorFor(accepted, 1, "MaintenanceScene", 12));
            Assert.Null(replica.IndoorFor(accepted, 1, "MaintenanceScene", 16));
            replica.Reset();
            Assert.False(replica.Fresh(11));
        }

        [Fact]
        public void BindingHoldsThroughGlitchesInASessionAndDropsAtOnceOutsideOne()
        {
            var binding = new SessionBinding();
            binding.Observe(5, 9, true, 0);
            binding.Observe(0, 0, true, 1);
            // An owner of 0 inside a session is held as 9 at 2.5 but dropped by 3.5, so a short
            // glitch keeps the binding.
            binding.Observe(5, 0, true, 2.5f);
            Assert.Equal(9UL, binding.Owner);
            binding.Observe(5, 0, true, 3.5f);
            Assert.Equal((5UL, 0UL), (binding.Lobby, binding.Owner));
            binding.Observe(5, 9, true, 4);
            // Outside a session the lobby clears at once, with no hold.
            binding.Observe(0, 0, false, 4.1f);
            Assert.Equal(0UL, binding.Lobby);
        }

        [Fact]
        public void ClockStepsWithRealtimeWithinTheServerSecond()
        {
            var clock = new SyncClock();
            Assert.Equal(1000, clock.Update(1000, 50));
            Assert.Equal(1000.5, clock.Update(1000, 50.5f));
            // Realtime advances the clock within the current server second: 1000 + 1.25 = 1001.25
            // still lies inside second 1001. At 51.5 the estimate 1001.5 trails server second
            // 1003, so the clock snaps to 1003.
            Assert.Equal(1001.25, clock.Update(1001, 51.25f));
            Assert.Equal(1003, clock.Update(1003, 51.5f));
        }

        [Fact]
        public void LibraryOrdersByTitleRefusesOversizedAndDuplicatesAndFallsBackToLegacy()
        {
            string root = Path.Combine(Path.GetTempPath(), "tramradio-" + Guid.NewGuid().ToString("N"));
            string mods = Path.Combine(root, "Mods"), legacy = Path.Combine(root, "Music");
            Directory.CreateDirectory(mods);
            Directory.CreateDirectory(legacy);
            try
            {
                File.WriteAllText(Path.Combine(legacy, "old.OGG"), "x");
                // The legacy folder is read only while Mods has no tracks. The title is the file
                // name without its extension, matched case-insensitively.
                Assert.Equal("old", MusicLibrary.ScanPackage(mods, legacy, 1).Tracks.Single().Title);
                File.WriteAllText(Path.Combine(mods, "b.Mp3"), "b");
                File.WriteAllText(Path.Combine(mods, "A.wav"), "a");
                File.WriteAllText(Path.Combine(mods, "copy.mp3"), "a");
                File.WriteAllText(Path.Combine(mods, "notes.txt"), "n");
                // One byte over the 1 MB limit given as the third argument.
                File.WriteAllBytes(Path.Combine(mods, "big.ogg"), new byte[1024 * 1024 + 1]);
                ScanResult result = MusicLibrary.ScanPackage(mods, legacy, 1);
                // A sorts before b regardless of case. copy.mp3 has the same bytes as A.wav and is
                // refused as a duplicate, and notes.txt is skipped.
                Assert.Equal(new[] { "A", "b" }, result.Tracks.Select(t => t.Title));
                Assert.Contains(result.Warnings, w => w.Contains("big.ogg") && w.Contains("1 MB"));
                Assert.Contains(result.Warnings, w => w.Contains("copy.mp3"));
                // The track hash is the lowercase hex SHA-256 of the file contents.
                Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("a"u8)).ToLowerInvariant(), result.Tracks[0].Hash);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void IndexWrapsBothWaysAndStartsFromNothing()
        {
            // An index of -1 means no track yet: stepping forward gives the first, stepping back
            // gives the last.
            Assert.Equal(0, MusicLibrary.NextIndex(-1, 1, 3));
            Assert.Equal(2, MusicLibrary.NextIndex(-1, -1, 3));
            Assert.Equal(0, MusicLibrary.NextIndex(2, 1, 3));
            Assert.Equal(2, MusicLibrary.NextIndex(0, -1, 3));
        }

        [Fact]
        public void DecoderGivesMonoAtTheFileRateAndRefusesFilesWithoutAudio()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "data");
            PcmAudio pcm = Mp3Decoder.Decode(Path.Combine(data, "tone.mp3"), CancellationToken.None);
            Assert.Equal(16000, pcm.Rate);
            // A 16 kHz mono tone is expected to last between 1.2 and 1.4 seconds and not be
            // silent.
            Assert.InRange(pcm.Samples.Length / (double)pcm.Rate, 1.2, 1.4);
            Assert.Contains(pcm.Samples, s => Math.Abs(s) > 0.2f);
            Assert.ThrowsAny<Exception>(() => Mp3Decoder.Decode(Path.Combine(data, "tone.ogg"), CancellationToken.None));
            Assert.ThrowsAny<OperationCanceledException>(() => Mp3Decoder.Decode(Path.Combine(data, "tone.mp3"), new CancellationToken(true)));
        }
    }
}
