/*
 * Tracks the Steam lobby the player is in, its owner and a server-based clock, through reflective
 * calls to static Steamworks methods. Refresh must run before Read, Publish or Clear, because it
 * resolves the methods, sets SelfId, Now and Available, and keeps the lobby handle those calls
 * pass on. The observed lobby and owner go into a SessionBinding, which supplies LobbyId and
 * OwnerId. Only the owner writes or deletes the payload.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TramRadio
{
    /// <summary>
    /// Steam lobby state, reached by reflection on the Steamworks wrapper by name.
    /// The payload is written only by the lobby owner.
    /// </summary>
    internal sealed class LobbyBridge
    {
        internal const string Key = "landenia.tramradio.v2";
        internal const string LegacyKey = "landenia.tramradio.v1";

        internal ulong SelfId;
        internal bool Available;

        private object lobby;
        private MethodInfo getData, setData, getOwner, getSelf, getTime, deleteData;
        private readonly SessionBinding binding = new SessionBinding();
        private readonly SyncClock clock = new SyncClock();

        internal ulong LobbyId => binding.Lobby;
        internal ulong OwnerId => binding.Owner;
        internal bool InLobby => LobbyId != 0;
        internal bool IsOwner => InLobby && OwnerId != 0 && OwnerId == SelfId;
        internal double Now { get; private set; }

        /// <summary>
        /// Returns the first public static method with this name and parameter count, or null when
        /// the type or method is not loaded.
        /// </summary>
        private static MethodInfo Method(string type, string name, int count)
        {
            var t = GameBridge.TypeNamed(type);
            if (t == null) return null;
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == name && m.GetParameters().Length == count) return m;
            return null;
        }

        /// <summary>Resolves the Steam methods, updates the clock and reads the
        /// current lobby and its owner.</summary>
        internal void Refresh()
        {
            getData ??= Method("Steamworks.SteamMatchmaking", "GetLobbyData", 2);
            setData ??= Method("Steamworks.SteamMatchmaking", "SetLobbyData", 3);
            getOwner ??= Method("Steamworks.SteamMatchmaking", "GetLobbyOwner", 1);
            deleteData ??= Method("Steamworks.SteamMatchmaking", "DeleteLobbyData", 2);
            getSelf ??= Method("Steamworks.SteamUser", "GetSteamID", 0);
            getTime ??= Method("Steamworks.SteamUtils", "GetServerRealTime", 0);

            Available = false;
            // DeleteLobbyData is not required here; Clear checks it on its own.
            if (getData == null || setData == null || getOwner == null || getSelf == null || getTime == null) return;

            SelfId = GameBridge.SteamId(getSelf.Invoke(null, null));
            Now = clock.Update(Convert.ToUInt32(getTime.Invoke(null, null)), Time.realtimeSinceStartup);

            var handle = GameBridge.Member(GameBridge.Member(GameBridge.Hub, "steamInviteDispatcher"), "joinedLobbyID");
            var current = GameBridge.SteamId(handle);
            // When the invite dispatcher reports no lobby but a session is still active, the last
            // kept handle is queried again.
            if (current == 0 && GameBridge.SessionActive && lobby != null)
            {
                handle = lobby;
                current = GameBridge.SteamId(lobby);
            }
            var owner = current != 0 ? GameBridge.SteamId(getOwner.Invoke(null, new[] { handle })) : 0UL;
            binding.Observe(current, owner, GameBridge.SessionActive, Time.realtimeSinceStartup);

            // A handle is kept only once Steam reports an owner for it.
            if (current != 0 && owner != 0)
            {
                lobby = handle;
                Available = SelfId != 0;
            }
            else if (!InLobby)
            {
                lobby = null;
                // Outside a lobby, Available only means the local SteamID is known; Read still
                // returns "" because InLobby is false.
                Available = SelfId != 0 && !GameBridge.SessionActive;
            }
        }

        internal string Read(string key = Key)
        {
            if (!InLobby || !Available) return "";
            // A null or non-string result becomes "".
            return getData.Invoke(null, new object[] { lobby, key }) as string ?? "";
        }

        internal bool Publish(RadioState state) =>
            IsOwner && Available && (bool)setData.Invoke(null, new object[] { lobby, Key, state.Encode() });

        /// <summary>Removes the payload on teardown.</summary>
        internal void Clear()
        {
            if (IsOwner && Available && deleteData != null)
                deleteData.Invoke(null, new object[] { lobby, Key });
        }
    }
}
