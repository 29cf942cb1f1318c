// Stand-in for MelonLoader, the loader that creates mods inside the game: the base class a mod
// overrides, the assembly's info attribute, a console logger and the UserData folder.
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>The loader sets MelonAssembly and LoggerInstance, then calls the overrides.</summary>
    public abstract class MelonMod
    {
        public MelonAssembly MelonAssembly { get; set; }
        public MelonLogger LoggerInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public sealed class MelonAssembly
    {
        public string Location { get; set; } = "";
    }

    public sealed class MelonLogger
    {
        private readonly string name;
        public MelonLogger(string name) { this.name = name; }
        public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);
        public void Warning(string text) => Console.WriteLine("[" + name + "] [WARNING] " + text);
        public void Error(string text) => Console.WriteLine("[" + name + "] [ERROR] " + text);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = "UserData";
    }
}
