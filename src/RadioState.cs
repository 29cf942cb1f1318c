using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TramRadio
{
    /// <summary>
    /// The radio as the owner publishes it. Stamp and Position are in the shared seconds of
    /// SyncClock; X, Y, Z and Yaw are the radio's place relative to the console.
    /// </summary>
    internal sealed class RadioState
    {
        internal ulong Owner;
        /// <summary>New for each state, so members reload when the host starts over.</summary>
        internal string Token = Guid.NewGuid().ToString("N");
        internal long Revision;
        internal double Stamp;
        internal string Hash = "";
        internal string Title = "";
        internal bool Playing;
        internal double Position;
        internal float X, Y, Z, Yaw;
        internal string Scene = "";
        internal Dictionary<ulong, bool> Indoor = new Dictionary<ulong, bool>();

        private const string Version = "2";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal double Expected(double now) => Playing ? Position + (now - Stamp) : Position;

        internal void SetPlaying(bool playing, double now)
        {
            Position = Expected(now); Stamp = now;
            Playing = playing; Revision++;
        }

        /// <summary>1 up to near, 0 from max, linear between.</summary>
        internal static float DistanceGain(float distance, float near, float max) =>
            distance <= near ? 1 : distance >= max ? 0 : (max - distance) / (max - near);

        /// <summary>One line of '|'-separated fields; text is escaped so it never holds a separator.</summary>
        internal string Encode() => string.Join("|", Version, Owner.ToString(Invariant), Uri.EscapeDataString(Token),
            Revision.ToString(Invariant), Stamp.ToString("R", Invariant), Uri.EscapeDataString(Hash),
            Uri.EscapeDataString(Title), Playing ? "1" : "0", Position.ToString("R", Invariant),
            X.ToString("R", Invariant), Y.ToString("R", Invariant), Z.ToString("R", Invariant),
            Yaw.ToString("R", Invariant), Uri.EscapeDataString(Scene),
            string.Join(",", Indoor.Select(p => p.Key.ToString(Invariant) + ":" + (p.Value ? "1" : "0"))));

        /// <summary>Malformed text gives false and no state, never a half-filled one.</summary>
        internal static bool TryDecode(string text, out RadioState state)
        {
            state = null;
            string[] part = (text ?? "").Split('|');
            if (part.Length != 15 || part[0] != Version || (part[7] != "0" && part[7] != "1")) return false;
            const NumberStyles Real = NumberStyles.Float;
            var decoded = new RadioState
            {
                Token = Uri.UnescapeDataString(part[2]), Hash = Uri.UnescapeDataString(part[5]),
                Title = Uri.UnescapeDataString(part[6]), Playing = part[7] == "1",
                Scene = Uri.UnescapeDataString(part[13])
            };
            if (!ulong.TryParse(part[1], NumberStyles.None, Invariant, out decoded.Owner) ||
                !long.TryParse(part[3], NumberStyles.AllowLeadingSign, Invariant, out decoded.Revision) ||
                !double.TryParse(part[4], Real, Invariant, out decoded.Stamp) ||
                !double.TryParse(part[8], Real, Invariant, out decoded.Position) ||
                !float.TryParse(part[9], Real, Invariant, out decoded.X) ||
                !float.TryParse(part[10], Real, Invariant, out decoded.Y) ||
                !float.TryParse(part[11], Real, Invariant, out decoded.Z) ||
                !float.TryParse(part[12], Real, Invariant, out decoded.Yaw)) return false;
            foreach (string entry in part[14].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split(':');
                if (pair.Length != 2 || (pair[1] != "0" && pair[1] != "1") ||
                    !ulong.TryParse(pair[0], NumberStyles.None, Invariant, out ulong id)) return false;
                decoded.Indoor[id] = pair[1] == "1";
            }
            state = decoded;
            return true;
        }
    }

    /// <summary>
    /// The Steam server time (whole seconds, shared by every player) with sub-second steps from
    /// local realtime.
    /// </summary>
    internal sealed class SyncClock
    {
        private double offset;

        internal double Update(uint serverSeconds, float realtime)
        {
            double estimate = realtime + offset;
            if (estimate < serverSeconds || estimate >= serverSeconds + 1.0)
            {
                offset = serverSeconds - (double)realtime;
                estimate = serverSeconds;
            }
            return estimate;
        }
    }

    /// <summary>
    /// The lobby and owner in use. A lobby with a known owner is taken at once; during a session
    /// a missing one is held through brief glitches.
    /// </summary>
    internal sealed class SessionBinding
    {
        private const float Grace = 2;
        private float missingSince = float.NaN;

        internal ulong Lobby { get; private set; }
        internal ulong Owner { get; private set; }

        internal void Observe(ulong lobby, ulong owner, bool sessionActive, float realtime)
        {
            if ((lobby == 0 || owner == 0) && sessionActive && Lobby != 0)
            {
                if (float.IsNaN(missingSince)) missingSince = realtime;
                if (realtime - missingSince < Grace) return;
            }
            Lobby = lobby; Owner = owner; missingSince = float.NaN;
        }
    }

    /// <summary>A member's view of the owner's lobby data.</summary>
    internal sealed class SyncReplica
    {
        // The owner publishes every second; a few seconds allow for a slow frame and clock steps.
        private const double StaleSeconds = 5, FreshSeconds = 4;
        private string token = "";
        private long revision;
        private double accepted = double.NegativeInfinity;

        internal bool Accept(string raw, ulong owner, float realtime, double now, out RadioState state)
        {
            if (!RadioState.TryDecode(raw, out state) || state.Owner != owner || now - state.Stamp > StaleSeconds ||
                (state.Token == token && state.Revision < revision))
            {
                state = null;
                return false;
            }
            token = state.Token; revision = state.Revision; accepted = realtime;
            return true;
        }

        internal bool Fresh(float realtime) => realtime - accepted < FreshSeconds;

        /// <summary>The owner's published area for this player, as GameBridge.LocalIndoor would answer.</summary>
        internal bool? IndoorFor(RadioState state, ulong self, string scene, float realtime)
        {
            if (!Fresh(realtime) || scene == "" || scene != state.Scene) return null;
            if (scene != "GamePlayScene") return false;
            return state.Indoor.TryGetValue(self, out bool indoor) ? indoor : (bool?)null;
        }

        internal void Reset()
        {
            token = ""; revision = 0; accepted = double.NegativeInfinity;
        }
    }
}
