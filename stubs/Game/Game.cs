// Stand-in for the tram game's own types, which the mod finds by name at run time: the hub with
// the player's data, world and lobby, the scene classes, and one call that builds a playable tram.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public sealed class Hub
{
    public static Hub s;
    public PlayerData pdata = new PlayerData();
    public VWorld vworld = new VWorld();
    public SteamInviteDispatcher steamInviteDispatcher = new SteamInviteDispatcher();
}

public sealed class PlayerData
{
    /// <summary>The scene's main object while a session is joined.</summary>
    public GameMainBase main;
    public bool SessionJoined;
}

public sealed class VWorld
{
    public SessionManager _sessionManager = new SessionManager();
}

public sealed class SessionManager
{
    public SessionContext _hostSessionContext;
    public Dictionary<ulong, SessionContext> m_Contexts = new Dictionary<ulong, SessionContext>();
}

public class SessionContext
{
    public CSteamID SteamID;
    public VPlayer _vPlayer = new VPlayer();
}

public sealed class VPlayer
{
    public bool IsIndoor;
}

public sealed class SteamInviteDispatcher
{
    public CSteamID joinedLobbyID;
}

public class GameMainBase : MonoBehaviour
{
    public Component tramConsole;
}

public sealed class GamePlayScene : GameMainBase { }
public sealed class InTramWaitingScene : GameMainBase { }
public sealed class MaintenanceScene : GameMainBase { }

public static class TramScene
{
    /// <summary>
    /// Unloads the scene and builds a tram at the origin facing +Z: the console at (0, 1, 5), two
    /// benches, and the player's camera at (0, 1.6, 3.8) facing the console. With a lobby the
    /// player has joined a session and has a session context (outdoors).
    /// </summary>
    public static GameMainBase Build(System.Type sceneClass, ulong lobby)
    {
        foreach (GameObject old in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) Object.Destroy(old);
        var tram = new GameObject("Tram");
        Transform console = Child("Console", Child("Cab", tram.transform, 0, 0, 0, 0), 0, 1, 5, 0);
        Transform interior = Child("Interior", tram.transform, 0, 0, 0, 0);
        Bench("Bench_Front", interior, -0.8f, 3);
        Bench("Bench_Rear", interior, 0.8f, -4);
        Transform player = Child("Player", null, 0, 1.6f, 3.8f, 0);
        player.gameObject.AddComponent<Camera>();
        player.gameObject.AddComponent<AudioListener>();
        var main = (GameMainBase)new GameObject(sceneClass.Name).AddComponent(sceneClass);
        main.tramConsole = console;

        Hub.s = new Hub();
        Hub.s.steamInviteDispatcher.joinedLobbyID = new CSteamID(lobby);
        if (lobby != 0)
        {
            Hub.s.pdata.main = main;
            Hub.s.pdata.SessionJoined = true;
            Hub.s.vworld._sessionManager.m_Contexts[SteamUser.Id] = new SessionContext { SteamID = SteamUser.GetSteamID() };
        }
        return main;
    }

    private static Transform Child(string name, Transform parent, float x, float y, float z, float yaw)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = new Vector3(x, y, z);
        child.localRotation = Quaternion.Euler(0, yaw, 0);
        return child;
    }

    /// <summary>A bench along the side wall, facing the aisle.</summary>
    private static void Bench(string name, Transform parent, float x, float z)
    {
        Transform bench = Child(name, parent, x, 0.45f, z, x < 0 ? 90 : -90);
        bench.gameObject.AddComponent<Renderer>().size = new Vector3(1.6f, 0.1f, 0.5f);
    }
}
