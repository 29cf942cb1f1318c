/*
 * Plays local music files through a radio model attached to a tram console, and keeps that
 * playback in step across a Steam lobby. OnUpdate drives Tick every frame, which finishes
 * background scans, polls lobby data, reattaches the model when the console changes, reads keys,
 * finishes decoding, then places the model and plays and mixes its source. The player allowed to
 * control playback edits one shared RadioState and publishes it, while other lobby members replace
 * their state with the host's accepted copy and seek their own clip to match. Tracks are matched
 * by hash, and each one loads asynchronously: MP3 on a worker task, other formats through
 * UnityWebRequest, both finished by PollDecode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Networking;

[assembly: MelonInfo(typeof(TramRadio.Mod), "TramRadio", "1.0.1", "Example Modder", null)]

namespace TramRadio
{
    /// <summary>
    /// Holds all runtime state on Unity's main thread, and only the scan and MP3 decode run on
    /// worker tasks, whose results are taken back in CompleteScan and PollDecode.
    /// </summary>
    public sealed class Mod : MelonMod
    {
        private readonly Settings settings = new Settings();
        private readonly LobbyBridge lobby = new LobbyBridge();
        /// <summary>
        /// Keeps the last accepted host payload, which is used to judge whether host data is still
        /// fresh and to supply indoor areas for clients.
        /// </summary>
        private readonly SyncReplica replica = new SyncReplica();
        private string networkStatus = "Starting";
        private string lastDiagnostic = "";
        private readonly RadioModel model = new RadioModel();
        /// <summary>
        /// On the controlling player this is edited locally and published; on lobby clients it is
        /// replaced wholesale by each accepted host payload.
        /// </summary>
        private RadioState state = new RadioState();
        private List<Track> tracks = new List<Track>();
        /// <summary>
        /// Hashes that failed to load; Select and EnsureTrack skip them until a rescan or a lobby
        /// or owner change clears the set.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>(StringComparer.Ordinal);

        private string musicPath = "";
        private string legacyMusicPath = "";
        private string configPath = "";
        private string status = "Starting...";

        /// <summary>
        /// Non-null while a library scan runs, so Scan ignores repeated requests until CompleteScan
        /// takes the result.
        /// </summary>
        private Task<ScanResult> scan;
        /// <summary>
        /// Each load uses one of two paths, either mp3Task with mp3Cancel or request with
        /// operation, and ReleaseClip tears down both.
        /// </summary>
        private UnityWebRequest request;
        private Task<PcmAudio> mp3Task;
        private CancellationTokenSource mp3Cancel;
        private UnityWebRequestAsyncOperation operation;
        private AudioClip clip;
        private Transform anchor;
        private AudioListener listener;
        /// <summary>
        /// loadedHash names the track held in clip, loadingHash the one in flight, and missingHash
        /// stops the missing-file message from repeating; each is empty when unset.
        /// </summary>
        private string loadedHash = "";
        private string loadingHash = "";
        private string missingHash = "";
        private string lastReceived = "";

        /// <summary>
        /// Position of the current track in tracks, or -1 when the current hash is not in the list.
        /// </summary>
        private int index = -1;
        private float nextScanAnchor;
        private float nextNetwork;
        private float nextDiagnostic;
        /// <summary>
        /// Publish deadline; PublishSoon sets it to zero so the next Tick sends state immediately.
        /// </summary>
        private float nextPublish;
        private float nextSeek;
        private float requestStarted;
        private float nextError;
        private ulong previousLobby;
        private ulong previousOwner;
        private bool initialized;
        private bool quit;
        /// <summary>
        /// True when there is neither a Steam lobby nor an active game session, which lets this
        /// player control playback alone.
        /// </summary>
        private bool localOnly;
        /// <summary>
        /// Asks for playback to start as soon as the selected clip finishes loading; F6 toggles it
        /// while a load is in progress.
        /// </summary>
        private bool pendingHostStart;
        /// <summary>
        /// startedClip and wasPlaying tell PlayTick whether the source is already running this
        /// clip, or must be seeked and started again.
        /// </summary>
        private bool wasPlaying;
        private bool startedClip;
        /// <summary>
        /// Null means the player's area is not known yet, and the HUD reports audio as muted in
        /// that case.
        /// </summary>
        private bool? indoors;
        private bool warnedIndoor;

        /// <summary>
        /// The lobby owner controls playback, and so does a player outside any lobby in local mode;
        /// an unavailable bridge blocks both.
        /// </summary>
        private bool CanControl => lobby.Available && (lobby.InLobby ? lobby.IsOwner : localOnly);
        /// <summary>
        /// Clients also need fresh host data, so when host updates stop arriving PlayTick pauses
        /// local audio rather than letting it drift.
        /// </summary>
        private bool PlaybackReady => lobby.Available && (lobby.InLobby
            ? lobby.IsOwner || replica.Fresh(Time.realtimeSinceStartup) : localOnly);

        /// <summary>
        /// Any failure here is logged and leaves initialized false, so OnUpdate and OnGUI then do
        /// nothing for the rest of the session.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // The game root is the parent of the data folder, and the legacy Music folder sits
                // directly inside it.
                string gameRoot = Directory.GetParent(Application.dataPath)!.FullName;
                string assemblyLocation = MelonAssembly.Location;
                // Falls back to the reflected assembly location when the loader reports none, and
                // gives up only when both are empty.
                if (string.IsNullOrWhiteSpace(assemblyLocation))
                    assemblyLocation = typeof(Mod).Assembly.Location;
                if (string.IsNullOrWhiteSpace(assemblyLocation))
                    throw new IOException("Cannot locate TramRadio.dll. Import the ZIP with r2modman.");
                musicPath = Path.GetDirectoryName(Path.GetFullPath(assemblyLocation))!;
                legacyMusicPath = Path.Combine(gameRoot, "Music");
                configPath = Path.Combine(MelonEnvironment.UserDataDirectory, "TramRadio", "config.ini");
                settings.Read(configPath);
                NewState();
                Scan();
                initialized = true;
                LoggerInstance.Msg("TramRadio 1.0.1 | Music beside DLL: " + musicPath);
                LoggerInstance.Msg("Optional Music subfolder; legacy fallback: " + legacyMusicPath);
                LoggerInstance.Msg("F6 play/pause, F7 next, F8 previous, F9 rescan, F10 HUD, -/= personal volume. Host controls near tram.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Initialization failed: " + ex);
            }
        }

        /// <summary>
        /// Builds a fresh state from the configured offset, then overrides that offset with a bench
        /// spot when the console is known, this player controls playback and AutoBench is on.
        /// </summary>
        private void NewState()
        {
            state = new RadioState { Owner = lobby.OwnerId, Stamp = lobby.Now,
                X = settings.X, Y = settings.Y, Z = settings.Z, Yaw = settings.Yaw };
            if (anchor != null && CanControl && settings.AutoBench && Placement.TryBench(anchor, out Vector3 position,
                out float yaw, out _))
            {
                state.X = position.x; state.Y = position.y; state.Z = position.z; state.Yaw = yaw;
            }
        }

        /// <summary>
        /// Copies the settings and paths into locals so the worker task uses the values from the
        /// moment of the call.
        /// </summary>
        private void Scan()
        {
            if (scan != null) return;
            int maxMb = settings.MaxFileMB;
            string folder = musicPath;
            string legacy = legacyMusicPath;
            scan = Task.Run(() => MusicLibrary.ScanPackage(folder, legacy, maxMb));
            status = "Scanning Music...";
        }

        /// <summary>
        /// Runs on the main thread each tick and takes a finished scan exactly once; a faulted scan
        /// keeps the previous track list.
        /// </summary>
        private void CompleteScan()
        {
            if (scan == null || !scan.IsCompleted) return;
            Task<ScanResult> completed = scan;
            scan = null;
            if (completed.IsFaulted)
            {
                Message("Cannot read Music: " + completed.Exception!.GetBaseException().Message);
                return;
            }
            tracks = completed.Result.Tracks;
            foreach (string warning in completed.Result.Warnings) LoggerInstance.Warning(warning);
            // A successful scan clears failure marks and the missing-file mark, so files that were
            // replaced or added get another try.
            failed.Clear(); missingHash = "";
            index = tracks.FindIndex(track => track.Hash == state.Hash);
            status = tracks.Count + " track(s). F6 to play.";
            LoggerInstance.Msg(status);
            // If the controller's current track is gone from the new list, playback is cleared and
            // the empty state is published.
            if (CanControl && state.Hash != "" && index < 0)
            {
                state.Hash = ""; state.Title = ""; state.Playing = false;
                state.Position = 0; state.Revision++;
                ReleaseClip(); PublishSoon();
            }
        }

        /// <summary>
        /// Exceptions from Tick are swallowed so one bad frame does not stop the mod, and they are
        /// logged at most once every 10 seconds.
        /// </summary>
        public override void OnUpdate()
        {
            if (!initialized || quit) return;
            try { Tick(); }
            catch (Exception ex)
            {
                if (Time.realtimeSinceStartup >= nextError)
                {
                    nextError = Time.realtimeSinceStartup + 10;
                    LoggerInstance.Error(ex.ToString());
                    status = "Error: see MelonLoader/Latest.log";
                }
            }
        }

        /// <summary>
        /// The order matters: the scan finishes before keys are read, network state is applied
        /// before loading, and loading is polled before PlayTick uses the clip.
        /// </summary>
        private void Tick()
        {
            float now = Time.realtimeSinceStartup;
            CompleteScan();
            if (now >= nextNetwork)
            {
                // Network and indoor checks run four times a second rather than every frame.
                nextNetwork = now + 0.25f;
                UpdateNetwork();
                indoors = GameBridge.LocalIndoor(lobby.SelfId);
                // A client whose own area is unknown falls back to the areas the host published
                // for this player and scene.
                if (!indoors.HasValue && lobby.InLobby && !lobby.IsOwner)
                    indoors = replica.IndoorFor(state, lobby.SelfId, GameBridge.Scene, now);
                if (!indoors.HasValue && GameBridge.Main != null && !warnedIndoor)
                {
                    warnedIndoor = true;
                    LoggerInstance.Warning("Indoor state unavailable: local audio muted until player state is ready.");
                }
            }
            // Searches for the console once a second and rebuilds the model when the console
            // changes or its objects have been destroyed.
            if (now >= nextScanAnchor)
            {
                nextScanAnchor = now + 1;
                Transform found = GameBridge.FindConsole();
                bool modelBroken = found != null && (model.Root == null || model.Source == null);
                if (found != anchor || (found != null && modelBroken))
                {
                    // Captures the playing position before the old model is disposed, while its
                    // source still reports the real time.
                    CapturePosition();
                    model.Dispose();
                    anchor = found;
                    startedClip = wasPlaying = false;
                    if (anchor != null)
                    {
                        if (CanControl && settings.AutoBench && Placement.TryBench(anchor,
                            out Vector3 position, out float yaw, out string how))
                        {
                            state.X = position.x; state.Y = position.y; state.Z = position.z; state.Yaw = yaw;
                            state.Revision++;
                            PublishSoon();
                            LoggerInstance.Msg("Bench placement: " + how);
                        }
                        else if (CanControl && settings.AutoBench)
                            LoggerInstance.Warning("Bench mesh not found; using console offset. F4 can place the radio manually.");
                        model.Create(anchor);
                        model.Place(state);
                        // Reattaches an already decoded clip when it belongs to the current track,
                        // so a rebuilt model avoids a second decode.
                        if (clip != null && loadedHash == state.Hash) model.Source!.clip = clip;
                        LoggerInstance.Msg("Radio attached to: " + Hierarchy(anchor));
                    }
                }
                // The listener is cached and looked up again only when it is missing or disabled.
                if (listener == null || !listener.isActiveAndEnabled)
                    listener = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)
                        .FirstOrDefault(x => x.isActiveAndEnabled);
            }
            HandleKeys();
            PollDecode();
            // Covers a pending start whose clip loaded while PollDecode could not act on it, for
            // example while this player lacked control.
            if (pendingHostStart && CanControl && clip != null && loadedHash == state.Hash)
            {
                state.Position = 0; state.Stamp = lobby.Now; state.Playing = true; state.Revision++;
                pendingHostStart = false;
                PublishSoon();
            }
            if (anchor != null && model.Source != null)
            {
                model.Place(state);
                EnsureTrack();
                PlayTick();
                float distance = listener != null ? Vector3.Distance(listener.transform.position, model.Root!.transform.position) : 0;
                model.UpdateAcoustics(listener, indoors, settings.Volume * RadioState.DistanceGain(
                    distance, settings.NearDistance, settings.MaxDistance));
                model.Light(model.Source.isPlaying);
            }
            else if (model.Source != null) model.Source.Stop();
            // The owner publishes once a second, or at once after PublishSoon, refreshing
            // position, scene and player areas and bumping the revision each time.
            if (lobby.IsOwner && lobby.Available && now >= nextPublish)
            {
                nextPublish = now + 1;
                CapturePosition();
                state.Scene = GameBridge.Scene; state.Indoor = GameBridge.PlayerAreas();
                state.Revision++;
                networkStatus = lobby.Publish(state) ? "HOST / sending" : "HOST / Steam write failed";
            }
            // Writes a sync line every 5 seconds, but only when its text has changed since the
            // last one.
            if (now >= nextDiagnostic)
            {
                nextDiagnostic = now + 5;
                string statusText = "[SYNC] scene=" + GameBridge.Scene +
                    " lobby=" + lobby.LobbyId + " owner=" + lobby.OwnerId +
                    " self=" + lobby.SelfId + " " + networkStatus + " area=" + AreaStatus() +
                    " track=" + state.Hash + " decoded=" + (loadedHash == state.Hash && clip != null);
                if (statusText != lastDiagnostic) { LoggerInstance.Msg(statusText); lastDiagnostic = statusText; }
            }
        }

        /// <summary>
        /// Only the controller saves a position. It trusts the source's own time when that source
        /// is running this started clip, or is held by a global pause or a paused state; otherwise
        /// it extrapolates from the stamp. The new stamp makes later Expected calls extrapolate
        /// from this point.
        /// </summary>
        private void CapturePosition()
        {
            if (!CanControl) return;
            double expected = state.Expected(lobby.Now);
            if (clip != null && model.Source != null && model.Source.clip == clip && startedClip &&
                (model.Source.isPlaying || AudioListener.pause || !state.Playing)) expected = model.Source.time;
            state.Position = expected; state.Stamp = lobby.Now;
        }

        private string AreaStatus() => indoors == true ? "INDOOR: muted"
            : indoors == false ? "OUTDOOR" : "waiting for player area: muted";

        /// <summary>
        /// Refreshes the lobby view; when the lobby or its owner changes, the clip, state, failure
        /// marks and replica are all reset. Clients then read the host payload, ignore an unchanged
        /// string, and adopt a payload only when the replica accepts it.
        /// </summary>
        private void UpdateNetwork()
        {
            try
            {
                lobby.Refresh();
                localOnly = !lobby.InLobby && !GameBridge.SessionActive;
                if (!lobby.Available) { networkStatus = "Connection unavailable / waiting"; return; }
                if (previousLobby != lobby.LobbyId || previousOwner != lobby.OwnerId)
                {
                    previousLobby = lobby.LobbyId; previousOwner = lobby.OwnerId;
                    ReleaseClip(); NewState(); index = -1; lastReceived = ""; missingHash = "";
                    failed.Clear(); replica.Reset();
                    PublishSoon();
                    status = lobby.IsOwner ? "Host ready. F6 near tram."
                        : lobby.InLobby ? "Waiting for host radio..." : "Local mode (no Steam lobby)";
                }
                if (!lobby.InLobby) { networkStatus = localOnly ? "LOCAL" : "Waiting for Steam session"; return; }
                if (lobby.IsOwner) return;
                string raw = lobby.Read();
                if (raw.Length == 0)
                {
                    // An empty current key together with a filled legacy key means the host runs
                    // the older protocol.
                    networkStatus = lobby.Read(LobbyBridge.LegacyKey).Length > 0
                        ? "Host uses 1.0.0: update ALL players to 1.0.1" : "Waiting for host heartbeat";
                    return;
                }
                if (raw == lastReceived)
                {
                    networkStatus = replica.Fresh(Time.realtimeSinceStartup) ? "SYNC / receiving" : "SYNC timeout / waiting for host";
                    return;
                }
                if (!replica.Accept(raw, lobby.OwnerId, Time.realtimeSinceStartup, lobby.Now, out RadioState parsed))
                {
                    networkStatus = "Waiting for fresh compatible host data"; return;
                }
                bool newToken = state.Token != parsed.Token;
                bool differentTrack = state.Hash != parsed.Hash;
                // A new token or track invalidates the loaded clip, while a payload for the same
                // token and track keeps it and only updates timing.
                if (newToken || differentTrack) { ReleaseClip(); missingHash = ""; }
                state = parsed; lastReceived = raw;
                index = tracks.FindIndex(track => track.Hash == state.Hash);
                networkStatus = "SYNC / receiving";
                if (newToken || differentTrack) status = state.Title;
            }
            catch (Exception ex)
            {
                // Marks the bridge unavailable, which makes CanControl and PlaybackReady false for
                // now.
                lobby.Available = false; networkStatus = "Steam connection error / retrying";
                if (Time.realtimeSinceStartup >= nextError)
                {
                    nextError = Time.realtimeSinceStartup + 15;
                    LoggerInstance.Warning("Steam bridge: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// HUD, rescan and volume keys work for every player. Playback keys need the console,
        /// control rights and distance within ControlDistance, checked in that order.
        /// </summary>
        private void HandleKeys()
        {
            if (Keys.Down(KeyCode.F10)) { settings.ShowHud = !settings.ShowHud; SaveSettings(); }
            if (Keys.Down(KeyCode.F9)) Scan();
            // Volume steps by 0.05 and is clamped to the range 0 to 1, so 0.98 raised once becomes
            // 1.
            if (Keys.Down(KeyCode.Minus)) { settings.Volume = Mathf.Max(0, settings.Volume - 0.05f); SaveSettings(); }
            if (Keys.Down(KeyCode.Equals)) { settings.Volume = Mathf.Min(1, settings.Volume + 0.05f); SaveSettings(); }
            bool toggle = Keys.Down(KeyCode.F6), next = Keys.Down(KeyCode.F7), previous = Keys.Down(KeyCode.F8), place = Keys.Down(KeyCode.F4);
            if (!(toggle || next || previous || place)) return;
            if (anchor == null || model.Root == null) { Message("Tram console not found yet. Enter a playable tram scene."); return; }
            if (!CanControl) { Message("Only the connected Steam lobby owner controls playback."); return; }
            if (listener == null || Vector3.Distance(listener.transform.position, anchor.position) > settings.ControlDistance)
            { Message("Come closer to the tram console (" + settings.ControlDistance + " m)."); return; }
            if (place) { PlaceInFront(); return; }
            if (scan != null) { Message("Music is still being scanned."); return; }
            if (tracks.Count == 0)
            {
                Message("Add MP3 beside TramRadio.dll inside the ZIP, then reimport it with the game closed.");
                return;
            }
            if (next || previous) { Select(previous ? -1 : 1); return; }
            // F6 with no track, or with a track that failed, selects the next playable one instead
            // of toggling.
            if (state.Hash == "" || failed.Contains(state.Hash)) { Select(1); return; }
            if (loadedHash != state.Hash)
            {
                // While the track is still loading, F6 toggles whether it starts automatically
                // once the load finishes.
                pendingHostStart = !pendingHostStart;
                status = pendingHostStart ? "Will play after loading: " + state.Title : "Loading paused: " + state.Title;
                return;
            }
            // Saves the real playing time before pausing, so a later resume continues from where
            // audio stopped.
            if (state.Playing && model.Source != null && model.Source.clip != null)
            { state.Position = model.Source.time; state.Stamp = lobby.Now; }
            state.SetPlaying(!state.Playing, lobby.Now);
            // Resuming within 0.05 seconds of the end restarts the track from zero.
            if (state.Playing && clip != null && state.Position >= clip.length - 0.05) state.Position = 0;
            status = state.Playing ? state.Title : "Paused: " + state.Title;
            PublishSoon();
        }

        /// <summary>
        /// Tries at most tracks.Count candidates in the given direction, skipping failed hashes.
        /// The chosen track is left paused with pendingHostStart set, so it starts once loaded.
        /// When every track has failed, playback stops and that state is published.
        /// </summary>
        private void Select(int delta)
        {
            if (tracks.Count == 0) return;
            for (int checks = 0; checks < tracks.Count; checks++)
            {
                index = MusicLibrary.NextIndex(index, delta, tracks.Count);
                Track chosen = tracks[index];
                if (failed.Contains(chosen.Hash)) continue;
                ReleaseClip();
                state.Hash = chosen.Hash; state.Title = chosen.Title;
                state.Position = 0; state.Stamp = lobby.Now; state.Playing = false;
                state.Revision++; pendingHostStart = true; missingHash = "";
                status = "Loading: " + chosen.Title;
                PublishSoon();
                return;
            }
            state.Playing = false; pendingHostStart = false; state.Revision++;
            Message("No playable tracks. Fix files and press F9.");
            PublishSoon();
        }

        /// <summary>
        /// Starts loading the current track unless it is already loaded, loading, failed or known
        /// missing. A missing hash waits for a running scan before it is reported.
        /// </summary>
        private void EnsureTrack()
        {
            if (state.Hash == "")
            {
                if (clip != null || request != null) ReleaseClip();
                return;
            }
            if (loadedHash == state.Hash && clip != null) return;
            if (loadingHash == state.Hash || failed.Contains(state.Hash) || missingHash == state.Hash) return;
            Track track = tracks.FirstOrDefault(candidate => candidate.Hash == state.Hash);
            if (track == null)
            {
                if (scan != null) return; // scan may still contain the needed file
                missingHash = state.Hash;
                Message("Missing matching file: " + state.Title + ". Import the same ZIP as the host (game closed).");
                return;
            }
            try
            {
                string extension = Path.GetExtension(track.Path).ToLowerInvariant();
                if (extension == ".mp3")
                {
                    mp3Cancel = new CancellationTokenSource();
                    CancellationToken token = mp3Cancel.Token;
                    loadingHash = state.Hash;
                    mp3Task = Task.Run(() => Mp3Decoder.Decode(track.Path, token), token);
                    // Reads the exception of a faulted task so the failure is observed; the
                    // failure itself is handled later in PollDecode.
                    mp3Task.ContinueWith(t => { _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
                // WAV and OGG map to their Unity types, and any other extension is loaded as MPEG.
                AudioType audioType = extension == ".wav" ? AudioType.WAV
                    : extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                string uri = new Uri(Path.GetFullPath(track.Path)).AbsoluteUri;
                request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
                request.timeout = 60;
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = false;
                loadingHash = state.Hash;
                requestStarted = Time.realtimeSinceStartup;
                operation = request.SendWebRequest();
            }
            catch (Exception ex) { DecodeFailed(ex.Message); }
        }

        /// <summary>
        /// Finishes whichever load is active, MP3 task first. A success installs the clip, may
        /// start pending playback and forces PlayTick to seek again; any failure goes to
        /// DecodeFailed.
        /// </summary>
        private void PollDecode()
        {
            if (mp3Task != null)
            {
                if (!mp3Task.IsCompleted) return;
                Task<PcmAudio> completed = mp3Task;
                mp3Task = null;
                mp3Cancel?.Dispose(); mp3Cancel = null;
                if (completed.IsFaulted || completed.IsCanceled)
                {
                    DecodeFailed(completed.Exception?.GetBaseException().Message ?? "Cancelled"); return;
                }
                try
                {
                    PcmAudio pcm = completed.Result;
                    // The PCM samples are built into a single-channel clip at the decoder's rate,
                    // so the sample count equals the clip's frame count.
                    clip = AudioClip.Create(state.Title, pcm.Samples.Length, 1, pcm.Rate, false);
                    if (!clip.SetData(pcm.Samples, 0)) throw new IOException("Unity rejected PCM samples");
                    loadedHash = loadingHash; loadingHash = "";
                    if (model.Source != null) model.Source.clip = clip;
                    if (CanControl && pendingHostStart)
                    {
                        state.Position = 0; state.Stamp = lobby.Now; state.Playing = true; state.Revision++;
                        pendingHostStart = false;
                        PublishSoon();
                    }
                    startedClip = wasPlaying = false;
                    status = state.Title;
                }
                catch (Exception ex) { DecodeFailed(ex.Message); }
                return;
            }
            if (request == null) return;
            // The 65-second limit is slightly longer than the request's own 60-second timeout, to
            // catch a request that never completes.
            if (Time.realtimeSinceStartup - requestStarted > 65) { DecodeFailed("Decode timeout"); return; }
            if (operation == null || !operation.isDone) return;
            try
            {
                if (request.result != UnityWebRequest.Result.Success) { DecodeFailed(request.error); return; }
                AudioClip content = DownloadHandlerAudioClip.GetContent(request);
                if (content == null || content.length < 0.1f) { DecodeFailed("Empty audio clip"); return; }
                // Rejects clips longer than 30 minutes, or larger than 512 MiB at 4 bytes per
                // sample. For example, a 25-minute stereo 48 kHz clip has 72,000,000 frames,
                // giving 576,000,000 bytes, which is over the 536,870,912-byte cap.
                if (content.length > 1800 || (long)content.samples * content.channels * 4 > 512L * 1024 * 1024)
                {
                    UnityEngine.Object.Destroy(content);
                    DecodeFailed("Track exceeds 30 minutes or 512 MB decoded");
                    return;
                }
                clip = content; loadedHash = loadingHash; clip.name = state.Title;
                request.Dispose(); request = null; operation = null; loadingHash = "";
                if (model.Source != null) model.Source.clip = clip;
                if (CanControl && pendingHostStart)
                {
                    state.Position = 0; state.Stamp = lobby.Now; state.Playing = true; state.Revision++;
                    pendingHostStart = false;
                    PublishSoon();
                }
                startedClip = wasPlaying = false;
                status = state.Title;
            }
            catch (Exception ex) { DecodeFailed(ex.Message); }
        }

        /// <summary>
        /// Marks the hash that was loading, or else the current one, as failed. Only the controller
        /// moves on to the next track; a client keeps that track silent until its failure mark is
        /// cleared.
        /// </summary>
        private void DecodeFailed(string reason)
        {
            string hash = loadingHash.Length != 0 ? loadingHash : state.Hash;
            failed.Add(hash);
            ReleaseClip();
            Message("Cannot decode " + state.Title + ": " + reason);
            if (CanControl) Select(1);
        }

        /// <summary>
        /// Keeps the source in step with the shared state. Clients follow Expected time, while the
        /// controller trusts its running source, so its own audio never jumps.
        /// </summary>
        private void PlayTick()
        {
            AudioSource source = model.Source;
            if (source == null || clip == null || loadedHash != state.Hash) return;
            if (source.clip != clip) { source.clip = clip; startedClip = false; }
            if (!PlaybackReady)
            {
                if (source.isPlaying) source.Pause();
                wasPlaying = false;
                return;
            }
            double target = state.Expected(lobby.Now);
            if (CanControl && startedClip && wasPlaying && state.Playing &&
                (source.isPlaying || AudioListener.pause)) target = source.time;
            // Reaching the end makes the controller advance to the next track, while a client
            // stops and waits for the host's next state.
            if (state.Playing && target >= clip.length)
            {
                if (CanControl) Select(1);
                else { source.Stop(); wasPlaying = false; }
                return;
            }
            if (!state.Playing)
            {
                if (source.isPlaying) source.Pause();
                wasPlaying = false;
                return;
            }
            // Starts or restarts the source after a new clip, a pause, or a stop that was not
            // caused by a global pause. The seek is clamped to 0.05 seconds before the end.
            if (!startedClip || !wasPlaying || (!source.isPlaying && !AudioListener.pause))
            {
                source.time = (float)Math.Min(target, Math.Max(0, clip.length - 0.05));
                source.Play();
                startedClip = true; wasPlaying = true; nextSeek = Time.realtimeSinceStartup + 3;
                return;
            }
            // Every 3 seconds the controller republishes its true position, and a client seeks
            // only when drift exceeds 1.5 seconds. For example, a target of 62.0 against a source
            // time of 60.2 is a drift of 1.8 seconds, so the client seeks.
            if (Time.realtimeSinceStartup >= nextSeek)
            {
                nextSeek = Time.realtimeSinceStartup + 3;
                if (CanControl)
                {
                    CapturePosition(); state.Revision++; PublishSoon();
                }
                else if (!AudioListener.pause && Math.Abs(source.time - target) > 1.5)
                {
                    source.time = (float)Math.Min(target, clip.length - 0.05);
                    if (!source.isPlaying) source.Play();
                }
            }
        }

        /// <summary>
        /// Puts the radio 0.8 m in front of the camera and 0.25 m below it, stored relative to the
        /// console. Points more than 10 m away on any axis are ignored.
        /// </summary>
        private void PlaceInFront()
        {
            Camera camera = Camera.main;
            if (camera == null || anchor == null) { Message("Active camera not found"); return; }
            Vector3 position = anchor.InverseTransformPoint(camera.transform.position +
                camera.transform.forward * 0.8f - Vector3.up * 0.25f);
            if (Mathf.Max(Mathf.Abs(position.x), Mathf.Abs(position.y), Mathf.Abs(position.z)) > 10) return;
            Vector3 forward = anchor.InverseTransformDirection(camera.transform.forward);
            state.X = settings.X = position.x; state.Y = settings.Y = position.y; state.Z = settings.Z = position.z;
            // Atan2 of the forward vector's x and z gives the yaw in degrees, so a camera facing
            // the console's +z axis gives 0.
            state.Yaw = settings.Yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Turning off AutoBench keeps later console reattachments from replacing this manual
            // placement.
            settings.AutoBench = false;
            state.Revision++;
            SaveSettings(); PublishSoon();
            Message("Radio position saved (relative to tram console)");
        }

        private void PublishSoon() { nextPublish = 0; }

        private void SaveSettings()
        {
            try { settings.Save(configPath); }
            catch (Exception ex) { LoggerInstance.Warning("Settings not saved: " + ex.Message); }
        }

        private void Message(string text) { status = text; LoggerInstance.Msg(text); }

        /// <summary>
        /// Builds a slash-separated path from the root down to the given transform, for example
        /// Root/Tram/Console.
        /// </summary>
        internal static string Hierarchy(Transform t)
        {
            string value = t.name;
            while (t.parent != null) { t = t.parent; value = t.name + "/" + value; }
            return value;
        }

        /// <summary>
        /// Cancels either load path, stops and detaches the source, and destroys the clip. It also
        /// clears pendingHostStart, so callers such as Select must set it again afterwards.
        /// </summary>
        private void ReleaseClip()
        {
            pendingHostStart = false;
            mp3Cancel?.Cancel(); mp3Cancel?.Dispose(); mp3Cancel = null; mp3Task = null;
            if (request != null) { request.Abort(); request.Dispose(); request = null; }
            operation = null; loadingHash = "";
            if (model.Source != null) { model.Source.Stop(); model.Source.clip = null; }
            if (clip != null) UnityEngine.Object.Destroy(clip);
            clip = null; loadedHash = "";
            startedClip = wasPlaying = false;
        }

        /// <summary>
        /// Draws nothing until initialized, while the HUD is off, or when there is neither a
        /// console nor a lobby.
        /// </summary>
        public override void OnGUI()
        {
            if (!initialized || !settings.ShowHud || (anchor == null && !lobby.InLobby)) return;
            string mode = lobby.InLobby ? lobby.IsOwner ? "HOST" : "SYNC" : "LOCAL";
            string title = (state.Playing ? "PLAY" : "PAUSE") + " | " + mode + " | " +
                Math.Round(settings.Volume * 100) + "%";
            GUI.Box(new Rect(14, 14, 620, 165), "TRAM RADIO  /  " + title);
            var style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
            GUI.Label(new Rect(26, 42, 463, 46), anchor == null
                ? "Waiting for tram console. Enter a playable tram scene. See Latest.log if this persists." : status, style);
            GUI.Label(new Rect(26, 89, 463, 24), "F6 Play/Pause   F7 Next   F8 Prev   F9 Scan", style);
            GUI.Label(new Rect(26, 113, 590, 24), "F10 Hide   -/= Volume   F4 Place radio (host near tram)", style);
            GUI.Label(new Rect(26, 139, 590, 32), networkStatus + " | " + AreaStatus(), style);
        }
        /// <summary>
        /// Setting quit stops OnUpdate; errors from clearing lobby data are ignored so the clip and
        /// model are still released.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            quit = true;
            try { lobby.Clear(); } catch { }
            ReleaseClip();
            model.Dispose();
        }
    }

    /// <summary>
    /// Carries decoded MP3 output to the main thread: Rate is the sample rate passed to
    /// AudioClip.Create, and Samples become one channel.
    /// </summary>
    internal sealed class PcmAudio
    {
        internal int Rate;
        internal float[] Samples = Array.Empty<float>();
    }
}
