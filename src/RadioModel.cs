using System;
using UnityEngine;

namespace TramRadio
{
    /// <summary>
    /// The radio's objects under the console: a body, a lamp and the AudioSource.
    /// </summary>
    internal sealed class RadioModel
    {
        internal GameObject Root;
        internal AudioSource Source;
        private GameObject lamp;

        internal void Create(Transform anchor)
        {
            Root = new GameObject("TramRadio");
            Root.transform.SetParent(anchor, false);
            // The art is a blank placeholder: a plain box resting on the placement point.
            Part(PrimitiveType.Cube, "Body", new Vector3(0, 0.075f, 0), new Vector3(0.3f, 0.15f, 0.12f));
            lamp = Part(PrimitiveType.Sphere, "Lamp", new Vector3(0.11f, 0.12f, 0.061f), new Vector3(0.02f, 0.02f, 0.02f));
            lamp.SetActive(false);
            Source = Root.AddComponent<AudioSource>();
            // Playback is started by the mod only, once the state says so.
            Source.playOnAwake = false;
            Source.loop = false;
        }

        private GameObject Part(PrimitiveType shape, string name, Vector3 position, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(shape);
            part.name = name;
            part.transform.SetParent(Root.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            return part;
        }

        /// <summary>The state's offset is console-local, as PlaceInFront stores it.</summary>
        internal void Place(RadioState state)
        {
            Root.transform.localPosition = new Vector3(state.X, state.Y, state.Z);
            Root.transform.localRotation = Quaternion.Euler(0, state.Yaw, 0);
        }

        /// <summary>Muted unless the player is known to be outdoors.</summary>
        internal void UpdateAcoustics(AudioListener listener, bool? indoors, float volume)
        {
            Source.volume = indoors == false ? volume : 0;
        }

        internal void Light(bool on) => lamp.SetActive(on);

        internal void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null; Source = null; lamp = null;
        }
    }

    internal static class Placement
    {
        /// <summary>
        /// The top middle of the bench nearest the console in the console's tram, with the bench's
        /// facing, both console-local.
        /// </summary>
        internal static bool TryBench(Transform anchor, out Vector3 position, out float yaw, out string how)
        {
            position = Vector3.zero; yaw = 0; how = "";
            Renderer bench = null;
            float nearest = float.MaxValue;
            foreach (Renderer renderer in anchor.root.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer.name.IndexOf("bench", StringComparison.OrdinalIgnoreCase) < 0) continue;
                float distance = Vector3.Distance(renderer.bounds.center, anchor.position);
                if (distance < nearest) { nearest = distance; bench = renderer; }
            }
            if (bench == null) return false;
            Bounds bounds = bench.bounds;
            position = anchor.InverseTransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
            Vector3 facing = anchor.InverseTransformDirection(bench.transform.forward);
            yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            how = Mod.Hierarchy(bench.transform) + " at " + nearest.ToString("0.0") + " m";
            return true;
        }
    }
}
