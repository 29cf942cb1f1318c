/*
 * Finds the radio's tracks and decodes MP3s to mono. ScanPackage reads the folder beside the DLL
 * and its Music subfolder, and a legacy folder only when these give no track. It keeps .mp3, .wav
 * and .ogg files, warns about oversize, unreadable and repeated-content files, and sorts the rest
 * by title, then hash. NextIndex steps through that sorted list, and Mp3Decoder turns one file
 * into mono samples, stopping when its token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using NLayer;

namespace TramRadio
{
    internal sealed class Track
    {
        internal string Path = "";
        internal string Title = "";
        /// <summary>SHA-256 of the content, so players match files whatever their names.</summary>
        internal string Hash = "";
    }

    internal sealed class ScanResult
    {
        internal List<Track> Tracks = new List<Track>();
        internal List<string> Warnings = new List<string>();
    }

    internal static class MusicLibrary
    {
        /// <summary>
        /// Runs on a worker thread. The folder beside the DLL and its Music subfolder come first;
        /// the legacy folder is read only when they hold no track.
        /// </summary>
        internal static ScanResult ScanPackage(string folder, string legacyFolder, int maxMb)
        {
            var result = new ScanResult();
            // Maps a content hash to the first file name that had it. It is shared by all folders
            // of one scan, so a copy in Music of a file beside the DLL is skipped.
            var seen = new Dictionary<string, string>();
            Add(result, seen, folder, maxMb);
            Add(result, seen, Path.Combine(folder, "Music"), maxMb);
            // Count holds kept tracks only, so when every file there was skipped the legacy folder
            // is still read.
            if (result.Tracks.Count == 0) Add(result, seen, legacyFolder, maxMb);
            // The hash breaks ties, so every machine lists the same order.
            result.Tracks.Sort((a, b) =>
            {
                // Titles equal apart from case, such as Song and song, are ordered by hash.
                int byTitle = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                return byTitle != 0 ? byTitle : string.CompareOrdinal(a.Hash, b.Hash);
            });
            return result;
        }

        private static void Add(ScanResult result, Dictionary<string, string> seen, string folder, int maxMb)
        {
            if (!Directory.Exists(folder)) return;
            // Only the folder itself is read, not subfolders, in ordinal path order; of two equal
            // files the first in that order is kept and named in the warning.
            foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension != ".mp3" && extension != ".wav" && extension != ".ogg") continue;
                string name = Path.GetFileName(path);
                try
                {
                    // Long arithmetic, so a large limit can't overflow int; with 10 a file of
                    // 10485760 bytes is kept and one byte more is skipped.
                    if (new FileInfo(path).Length > maxMb * 1024L * 1024)
                    {
                        result.Warnings.Add("Skipped " + name + ": larger than " + maxMb + " MB");
                        continue;
                    }
                    string hash;
                    using (var sha = SHA256.Create())
                    using (var stream = File.OpenRead(path))
                        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (seen.TryGetValue(hash, out string first))
                    {
                        result.Warnings.Add("Skipped " + name + ": same content as " + first);
                        continue;
                    }
                    seen[hash] = name;
                    result.Tracks.Add(new Track { Path = path, Title = Path.GetFileNameWithoutExtension(path), Hash = hash });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IO and access errors become warnings; any other exception leaves the
                    // scan.
                    result.Warnings.Add("Cannot read " + name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Steps and wraps; from -1 (nothing selected) forward is the first, back the last.</summary>
        internal static int NextIndex(int index, int delta, int count)
        {
            // Count must be positive once an index is set, since the modulo below divides by it.
            if (index < 0) return delta >= 0 ? 0 : count - 1;
            // The C# remainder keeps the sign, hence adding count: index 0, delta -1, count 3
            // gives (-1 % 3 + 3) % 3 = 2, the last track.
            return ((index + delta) % count + count) % count;
        }
    }

    internal static class Mp3Decoder
    {
        /// <summary>Decodes the whole file to mono, checking the token between blocks.</summary>
        internal static PcmAudio Decode(string path, CancellationToken token)
        {
            using (var file = new MpegFile(path))
            {
                int channels = file.Channels;
                var samples = new List<float>();
                var block = new float[4096 * channels];
                int read;
                while ((read = file.ReadSamples(block, 0, block.Length)) > 0)
                {
                    // Checked once per block of 4096 frames, so a cancel ends decoding with
                    // OperationCanceledException within one block.
                    token.ThrowIfCancellationRequested();
                    // Averages each frame's channels into one sample, so stereo 0.5 and -0.1 give
                    // 0.2; a trailing partial frame is dropped.
                    for (int i = 0; i + channels <= read; i += channels)
                    {
                        float sum = 0;
                        for (int c = 0; c < channels; c++) sum += block[i + c];
                        samples.Add(sum / channels);
                    }
                }
                if (samples.Count == 0) throw new InvalidDataException("No MP3 audio in " + Path.GetFileName(path));
                // Samples holds one value per frame, at the file's own rate.
                return new PcmAudio { Rate = file.SampleRate, Samples = samples.ToArray() };
            }
        }
    }
}
