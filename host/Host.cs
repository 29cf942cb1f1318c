/*
 * Runs the mod outside the game as a console program. Start points the engine and Steam classes at
 * a game folder, joins any lobby, builds the tram scene, and creates and initialises the mod named
 * by the MelonInfo of the TramRadio assembly. Main then alternates Do, once per line of standard
 * input, with Frame. Frame advances the shared Time clock, runs OnUpdate and OnGUI, prints a
 * changed HUD and releases the keys. Start must come first, since the other methods use Mod.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MelonLoader;
using MelonLoader.Utils;
using Steamworks;
using UnityEngine;

namespace TramRadio
{
    /// <summary>
    /// Does MelonLoader's and the game's part: builds the tram scene, loads the mod from its
    /// MelonInfo, runs frames and turns each line of standard input into what the player does.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Set by Start; Frame and Stop call into it, so they throw while it is still null.
        /// </summary>
        internal static MelonMod Mod;
        /// <summary>
        /// Lobby id from Start, 0 for none; scene rebuilds reuse it and Stop leaves it.
        /// </summary>
        private static ulong lobby;
        /// <summary>
        /// HUD text last printed, so an unchanged HUD prints only once.
        /// </summary>
        private static string hud = "";

        private static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: GAME_DIR [STEAM_ID] [LOBBY_ID]"); return; }
            // The Steam id defaults to the one SteamUser already holds and the lobby to 0, meaning
            // none; an argument that isn't a whole number makes ulong.Parse throw.
            Start(args[0], args.Length > 1 ? ulong.Parse(args[1]) : SteamUser.Id, args.Length > 2 ? ulong.Parse(args[2]) : 0);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                // End of input becomes quit, so the loop ends and Stop still runs.
                lines.Add("quit");
            }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            // About 60 frames a second; one line of input a frame, so a key is down for one frame.
            while (!lines.TryTake(out string line, 16) || Do(line))
                Frame((float)clock.Elapsed.TotalSeconds - Time.realtimeSinceStartup);
            Stop();
        }

        internal static void Start(string gameDir, ulong steamId, ulong lobbyId)
        {
            // Made absolute so the Game_Data, UserData and Mods paths don't depend on the working
            // directory.
            gameDir = Path.GetFullPath(gameDir);
            Application.dataPath = Path.Combine(gameDir, "Game_Data");
            MelonEnvironment.UserDataDirectory = Path.Combine(gameDir, "UserData");
            SteamUser.Id = steamId;
            lobby = lobbyId;
            if (lobby != 0) SteamMatchmaking.Join(new CSteamID(lobby));
            TramScene.Build(typeof(GamePlayScene), lobby);
            // Name, version, author and mod type come from the MelonInfo attribute of the
            // assembly; without one GetCustomAttribute gives null and the next line throws.
            var info = Assembly.Load("TramRadio").GetCustomAttribute<MelonInfoAttribute>();
            Console.WriteLine("Loading " + info.Name + " " + info.Version + " by " + info.Author);
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.MelonAssembly = new MelonAssembly { Location = Path.Combine(gameDir, "Mods", "TramRadio.dll") };
            Mod.LoggerInstance = new MelonLogger(info.Name);
            Mod.OnInitializeMelon();
        }

        /// <summary>One frame: the mod's update and GUI, then the keys are released.</summary>
        internal static void Frame(float seconds)
        {
            // The clock moves before the callbacks, so the mod and the audio playheads see this
            // frame's time.
            Time.realtimeSinceStartup += seconds;
            Mod.OnUpdate();
            // Cleared right before OnGUI, so Drawn holds only this frame's boxes and labels when
            // it is printed or read by the tests.
            GUI.Drawn.Clear();
            Mod.OnGUI();
            string text = GUI.Drawn.Count == 0 ? "(hidden)" : string.Join(Environment.NewLine + "      ", GUI.Drawn);
            if (text != hud) Console.WriteLine("[HUD] " + (hud = text));
            // Released after both callbacks, so a key set by Do is down for exactly one OnUpdate
            // and one OnGUI.
            Input.Pressed.Clear();
        }

        /// <summary>One thing the player does; false to quit.</summary>
        internal static bool Do(string line)
        {
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float Number(int i) => float.Parse(word[i], System.Globalization.CultureInfo.InvariantCulture);
            // Null while the scene has no enabled camera; move then falls through to the default
            // branch and prints the key help.
            Transform player = Camera.main?.transform;
            if (word.Length == 0) return true;
            switch (word[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "move" when word.Length >= 4 && player != null:
                    player.position = new Vector3(Number(1), Number(2), Number(3));
                    if (word.Length > 4) player.rotation = Quaternion.Euler(0, Number(4), 0);
                    break;
                case "indoor":
                case "outdoor":
                    foreach (SessionContext context in Hub.s.vworld._sessionManager.m_Contexts.Values)
                        context._vPlayer.IsIndoor = word[0] == "indoor";
                    break;
                case "scene" when word.Length == 2:
                    // none rebuilds with the base class. Other names are looked up in the assembly
                    // that defines GameMainBase, and an unknown or unrelated class leaves the
                    // scene as it is.
                    Type scene = word[1] == "none" ? typeof(GameMainBase) : typeof(GameMainBase).Assembly.GetType(word[1]);
                    if (scene == null || !typeof(GameMainBase).IsAssignableFrom(scene)) Console.WriteLine("No scene class " + word[1]);
                    else TramScene.Build(scene, lobby);
                    break;
                case "look":
                    foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                        Console.WriteLine(FormattableString.Invariant($"[look] {source.name} at {source.transform.position}: clip {source.clip?.name ?? "none"}, time {source.time:0.00} s, playing {source.isPlaying}, volume {source.volume:0.00}"));
                    break;
                default:
                    // Any other word naming a KeyCode, in any case, is held down for the next
                    // Frame.
                    if (Enum.TryParse(word[0], true, out KeyCode key) && key != KeyCode.None) Input.Pressed.Add(key);
                    else Console.WriteLine("Keys: F4 F6 F7 F8 F9 F10 Minus Equals; move X Y Z [YAW], indoor, outdoor, scene NAME|none, look, quit");
                    break;
            }
            return true;
        }

        /// <summary>The loader's shutdown, then the player leaves the lobby.</summary>
        internal static void Stop()
        {
            Mod.OnDeinitializeMelon();
            if (lobby != 0) SteamMatchmaking.Leave(new CSteamID(lobby));
        }
    }
}
