using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TramRadio
{
    /// <summary>
    /// Every binding to the game is reflective and by name. Members are looked up on
    /// the declaring type and its bases.
    /// </summary>
    internal static class GameBridge
    {
        /// <summary>
        /// Caches successful lookups only. A miss is searched again on every call, so an assembly
        /// loaded later is still found.
        /// </summary>
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        internal static Type TypeNamed(string name)
        {
            if (Types.TryGetValue(name, out var cached)) return cached;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name, throwOnError: false);
                if (type != null) { Types[name] = type; return type; }
            }
            return null;
        }

        internal static object Member(object obj, string name)
        {
            if (obj == null) return null;
            // A Type argument reads static members, so the instance passed to GetValue is null.
            var type = obj is Type t ? t : obj.GetType();
            var instance = obj is Type ? null : obj;
            // DeclaredOnly with the base-type walk reaches private members declared on base
            // classes. At each level a field wins over a property, and the most derived match
            // wins.
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
                                     BindingFlags.Instance | BindingFlags.Static |
                                     BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null) return field.GetValue(instance);
                var prop = type.GetProperty(name, Any);
                // Indexers are skipped because they need arguments.
                if (prop != null && prop.GetIndexParameters().Length == 0)
                    return prop.GetValue(instance, null);
            }
            return null;
        }

        internal static object Hub => Member(TypeNamed("Hub"), "s");
        internal static Component Main => Member(Member(Hub, "pdata"), "main") as Component;

        /// <summary>The cab radio's console. pdata.main wins; otherwise every
        /// GameMainBase in the scene is scanned.</summary>
        internal static Transform FindConsole()
        {
            var main = Main;
            // pdata.main is only trusted in a play scene. Otherwise the scene-wide scan decides.
            if (main != null && IsPlayScene(main))
            {
                var own = Member(main, "tramConsole") as Component;
                if (own != null && own.gameObject.activeInHierarchy)
                    return own.transform;
            }
            var type = TypeNamed("GameMainBase");
            // FindObjectsByType accepts only UnityEngine.Object types.
            if (type == null || !typeof(UnityEngine.Object).IsAssignableFrom(type)) return null;
            var all = UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None);
            foreach (var found in all)
            {
                if (!(found is Component c) || !IsPlayScene(c)) continue;
                var console = Member(c, "tramConsole") as Component;
                if (console != null && console.gameObject.activeInHierarchy)
                    return console.transform;
            }
            return null;
        }

        internal static string Scene
        {
            get
            {
                var main = Main;
                // The empty string stands for "not in a play scene" throughout.
                return main != null && IsPlayScene(main) ? main.GetType().Name : "";
            }
        }

        /// <summary>True while the session is joined or a play scene is loaded.</summary>
        internal static bool SessionActive =>
            Member(Member(Hub, "pdata"), "SessionJoined") is true || Scene != "";

        /// <summary>The game world, under any of its known member names.</summary>
        internal static object World =>
            Member(Hub, "vworld") ??
            Member(Hub, "VWorld") ??
            Member(Hub, "<vworld>k__BackingField") ??
            Member(Hub, "<VWorld>k__BackingField");

        /// <summary>SteamID to IsIndoor for every session context. Empty where the
        /// world or its session manager is missing.</summary>
        internal static Dictionary<ulong, bool> PlayerAreas()
        {
            var result = new Dictionary<ulong, bool>();

            void Read(object context)
            {
                // Contexts without an id or without an IsIndoor value are dropped. A later context
                // with the same id overwrites the host's entry.
                var id = SteamId(Member(context, "SteamID"));
                var indoor = Member(Member(context, "_vPlayer"), "IsIndoor") as bool?;
                if (id != 0 && indoor != null) result[id] = indoor.Value;
            }

            var manager = Member(World, "_sessionManager");
            Read(Member(manager, "_hostSessionContext"));
            var contexts = Member(manager, "m_Contexts");
            // A dictionary is walked through its Values. Any other enumerable is walked as is.
            // Value also unwraps key/value pairs.
            var values = Member(contexts, "Values") ?? contexts;
            try
            {
                if (values is System.Collections.IEnumerable all)
                    foreach (var context in all) Read(Member(context, "Value") ?? context);
            }
            catch (InvalidOperationException) { }
            return result;
        }

        /// <summary>Whether the player is indoors: null outside a play scene or when
        /// unknown, false in any play scene but the game play scene.</summary>
        internal static bool? LocalIndoor(ulong steamId)
        {
            if (Scene == "") return null;
            // Other play scenes always report outdoors.
            if (Scene != "GamePlayScene") return false;
            return PlayerAreas().TryGetValue(steamId, out var indoor) ? indoor : (bool?)null;
        }

        /// <summary>CSteamID to its 64-bit value: a ulong, a positive long, or a
        /// struct with m_SteamID.</summary>
        internal static ulong SteamId(object id)
        {
            if (id is ulong u) return u;
            // Zero or a negative long falls through and yields 0, because long has no m_SteamID.
            if (id is long s && s > 0) return (ulong)s;
            var field = Member(id, "m_SteamID");
            return field != null ? Convert.ToUInt64(field) : 0;
        }

        private static bool IsPlayScene(Component c) =>
            c.GetType().Name is "GamePlayScene" or "InTramWaitingScene" or "MaintenanceScene";
    }
}
