// Stand-in for Steamworks, Steam's client API: the player's id, the server clock and lobbies.
// Each lobby is a folder of files (owner, and one file per data key) under Folder, so two
// processes on this machine can be owner and member of one lobby.
using System;
using System.IO;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamUser
    {
        public static ulong Id = 76561197960265729;
        public static CSteamID GetSteamID() => new CSteamID(Id);
    }

    public static class SteamUtils
    {
        /// <summary>Unix seconds; tests may point it at their own clock.</summary>
        public static Func<double> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public static uint GetServerRealTime() => (uint)Clock();
    }

    public static class SteamMatchmaking
    {
        public static string Folder = Environment.GetEnvironmentVariable("STEAM_LOBBY_DIR")
            ?? Path.Combine(Path.GetTempPath(), "steam-lobbies");

        private static string Dir(CSteamID lobby) => Path.Combine(Folder, lobby.m_SteamID.ToString());

        /// <summary>The first to join a lobby owns it.</summary>
        public static void Join(CSteamID lobby)
        {
            string owner = Path.Combine(Dir(lobby), "owner"), mine = owner + "." + SteamUser.Id;
            Directory.CreateDirectory(Dir(lobby));
            File.WriteAllText(mine, SteamUser.Id.ToString());
            try { File.Move(mine, owner); }
            catch (IOException) { File.Delete(mine); }
        }

        /// <summary>An owner leaving closes the lobby.</summary>
        public static void Leave(CSteamID lobby)
        {
            if (GetLobbyOwner(lobby).m_SteamID == SteamUser.Id) Directory.Delete(Dir(lobby), true);
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby) =>
            new CSteamID(ulong.TryParse(Read(lobby, "owner"), out ulong owner) ? owner : 0);

        public static string GetLobbyData(CSteamID lobby, string key) => Read(lobby, "data." + key);

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (GetLobbyOwner(lobby).m_SteamID != SteamUser.Id) return false;
            // Written aside and renamed, so a reader never sees half a value.
            string path = Path.Combine(Dir(lobby), "data." + key), temporary = path + "." + SteamUser.Id;
            File.WriteAllText(temporary, value);
            File.Move(temporary, path, true);
            return true;
        }

        public static bool DeleteLobbyData(CSteamID lobby, string key)
        {
            if (GetLobbyOwner(lobby).m_SteamID != SteamUser.Id) return false;
            File.Delete(Path.Combine(Dir(lobby), "data." + key));
            return true;
        }

        private static string Read(CSteamID lobby, string name)
        {
            try { return File.ReadAllText(Path.Combine(Dir(lobby), name)); }
            catch (IOException) { return ""; }
        }
    }
}
