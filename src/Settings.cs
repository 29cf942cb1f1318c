using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TramRadio
{
    /// <summary>
    /// The player's config.ini: one Key=Value a line, keys named as the fields below.
    /// </summary>
    internal sealed class Settings
    {
        internal float Volume = 0.6f;
        internal bool ShowHud = true;
        // Console-local offset of the radio in metres and degrees: just beside the console.
        internal float X = 0.45f, Y = 0.05f, Z, Yaw;
        internal bool AutoBench = true;
        internal int MaxFileMB = 200;
        // A tram cab: full volume within reach, silent a carriage length away.
        internal float NearDistance = 2, MaxDistance = 15, ControlDistance = 3;

        private static readonly FieldInfo[] Fields =
            typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A missing file keeps the defaults; a bad value keeps that key's default.</summary>
        internal void Read(string path)
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                FieldInfo field = Fields.FirstOrDefault(f => f.Name == line.Substring(0, split).Trim());
                if (field == null) continue;
                try
                {
                    field.SetValue(this, Convert.ChangeType(line.Substring(split + 1).Trim(),
                        field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
            Volume = Math.Max(0, Math.Min(1, Volume));
        }

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, Fields.Select(f =>
                f.Name + "=" + Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)));
        }
    }
}
