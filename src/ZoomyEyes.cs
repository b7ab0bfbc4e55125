/*
 * A BepInEx plugin that makes the local player's avatar pupils react while a zoom key is held,
 * tells other players over Photon and plays positional zoom sounds. Awake binds the config
 * entries, loads two WAV clips from the plugin folder, builds a table of clip and pitch for each
 * zoom-state transition, and applies the Harmony patches. The CameraZoom patch adds cameras to a
 * shared static list. The PlayerAvatar patches attach an EyeZoomController to avatars that have
 * eyes. Each frame they turn key presses and releases of the locally owned avatar into SetZooming
 * calls, an RPC and a menu-pupil refresh. All shared state lives in static fields, so the patches
 * depend on Awake having run first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace ZoomyEyes
{
    /// <summary>
    /// Plugin entry point; the patch classes read its static config entries, clips, logger and
    /// camera list directly.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class ZoomyEyesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in the field initializer below.
        /// </summary>
        public const string PLUGIN_GUID = "ZoomyEyes";
        public const string PLUGIN_NAME = "ZoomyEyes";
        public const string PLUGIN_VERSION = "1.0.0";

        /// <summary>
        /// Only the first plugin instance to run Awake is stored here; a later one leaves it
        /// unchanged.
        /// </summary>
        public static ZoomyEyesPlugin Instance;
        /// <summary>
        /// Filled by CameraZoomPatch without nulls or duplicates; HandleEyeZoom reads it only to
        /// print debug FOV values.
        /// </summary>
        internal static List<Camera> playerCameras = new List<Camera>();
        /// <summary>
        /// Assigned in Awake; every patch logs through it, so a patch running before Awake would
        /// hit a null logger.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Core settings
        public const float NORMAL_PUPIL_SIZE = 1.0f;
        public const float TRANSITION_SPEED = 5f;
        public const float EASING_DURATION = 0.3f;
        /// <summary>
        /// Used for the ZoomedOut to Default transition and for any fallback transition classed as
        /// zooming in.
        /// </summary>
        public const float ZOOM_IN_PITCH = 1.2f;
        /// <summary>
        /// Used for the ZoomedIn to Default transition and for any fallback transition classed as
        /// zooming out.
        /// </summary>
        public const float ZOOM_OUT_PITCH = 0.8f;
        public const bool ENABLE_SCROLL_WHEEL = true;

        // Scroll input settings
        public const float SCROLL_NETWORK_THROTTLE = 0.1f;
        public const float SCROLL_SMOOTHING_FACTOR = 0.3f;

        /// <summary>
        /// Read with Input.GetKey, so zooming lasts as long as the key is held rather than
        /// toggling.
        /// </summary>
        public static ConfigEntry<KeyCode> ZoomKey;
        public static ConfigEntry<bool> EnableDebugLogging;
        /// <summary>
        /// The local value is sent with every RPC, so other players apply the sender's setting, not
        /// their own.
        /// </summary>
        public static ConfigEntry<bool> InvertPupilZoom;

        // Zoom state enum
        public enum ZoomState
        {
            /// <summary>
            /// The state is cast to int for the RPC, so reordering these members changes the
            /// numbers other players receive.
            /// </summary>
            Default,    // Normal zoom (ZoomKey pressed)
            ZoomedIn,   // Scrolled up
            ZoomedOut   // Scrolled down
        }

        // Sound settings
        public static ConfigEntry<bool> EnableSounds;
        /// <summary>
        /// Scales every played clip, so the final AudioSource volume is volume times this value.
        /// </summary>
        public static ConfigEntry<float> SoundVolume;
        /// <summary>
        /// Stays null when the WAV file is missing or fails to load; PlaySoundAtPosition silently
        /// skips null clips.
        /// </summary>
        public static AudioClip DefaultZoomSound;
        public static AudioClip DefaultUnZoomSound;
        
        // Sound transition class to define sounds for each transition
        public class SoundTransition
        {
            /// <summary>
            /// Holds whatever clip reference existed when the entry was built, which may be null.
            /// </summary>
            public AudioClip Clip;
            public float Pitch;
        }
        
        // Sound transitions dictionary (from state to state)
        public static Dictionary<(ZoomState From, ZoomState To), SoundTransition> SoundTransitions = 
            new Dictionary<(ZoomState From, ZoomState To), SoundTransition>();

        // Zoom level settings
        public static ConfigEntry<float> DefaultPupilSize;
        /// <summary>
        /// The ranges of the three pupil sizes do not overlap (0.1–0.5, 1.6–2.4, 2.5–4.0), so
        /// zoomed-in is always below default, which is always below zoomed-out.
        /// </summary>
        public static ConfigEntry<float> ZoomedInPupilSize;
        /// <summary>
        /// All three pupil sizes travel in the RPC so remote clients can render them without
        /// sharing this config.
        /// </summary>
        public static ConfigEntry<float> ZoomedOutPupilSize;

        // FOV settings
        public static ConfigEntry<float> DefaultZoomFOVMultiplier;
        /// <summary>
        /// The FOV ranges are also disjoint (0.3–0.7, 0.6–1.0 for default, 1.2–1.8), so any valid
        /// config keeps zoomed-in narrower and zoomed-out wider than default, except where 0.6–0.7
        /// overlaps the default range.
        /// </summary>
        public static ConfigEntry<float> ZoomedInFOVMultiplier;
        public static ConfigEntry<float> ZoomedOutFOVMultiplier;

        /// <summary>
        /// The order matters here: config entries are bound first, then the transition table and
        /// clips are set up, and the patches are applied last.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
                Instance = this;

            Log = base.Logger;

            // Basic settings
            ZoomKey = Config.Bind("General",
                "ZoomKey",
                KeyCode.Z,
                "Key to zoom eyes and FOV");
                
            InvertPupilZoom = Config.Bind("General",
                "InvertPupilZoom",
                true, // Default to enabled
                "If disabled, pupils will grow larger when zoomed out and smaller when zoomed in");

            // Sound settings
            EnableSounds = Config.Bind("Sound",
                "EnableSounds",
                true,
                "Enable zoom sound effects");

            // AcceptableValueRange makes BepInEx clamp out-of-range values from the config file
            // into 0–1.
            SoundVolume = Config.Bind("Sound",
                "SoundVolume",
                0.5f,
                new ConfigDescription(
                    "Volume for zoom sound effects (0.0-1.0)",
                    new AcceptableValueRange<float>(0f, 1f)
                ));

            // Zoom levels
            DefaultPupilSize = Config.Bind("Zoom Levels",
                "DefaultPupilSize",
                2.0f,
                new ConfigDescription(
                    "Default pupil size when the zoom key is pressed",
                    new AcceptableValueRange<float>(1.6f, 2.4f)
                ));

            // Same range clamping as the other sized entries; a file value of 0.05 would become
            // 0.1.
            ZoomedInPupilSize = Config.Bind("Zoom Levels",
                "ZoomedInPupilSize",
                0.2f,
                new ConfigDescription(
                    "Pupil size when zoomed in (scroll up)",
                    new AcceptableValueRange<float>(0.1f, 0.5f)
                ));

            ZoomedOutPupilSize = Config.Bind("Zoom Levels",
                "ZoomedOutPupilSize",
                3.0f,
                new ConfigDescription(
                    "Pupil size when zoomed out (scroll down)",
                    new AcceptableValueRange<float>(2.5f, 4.0f)
                ));

            // FOV settings
            DefaultZoomFOVMultiplier = Config.Bind("Zoom Levels",
                "DefaultZoomFOVMultiplier",
                0.8f,
                new ConfigDescription(
                    "Default FOV multiplier when the zoom key is pressed",
                    new AcceptableValueRange<float>(0.6f, 1.0f)
                ));

            ZoomedInFOVMultiplier = Config.Bind("Zoom Levels",
                "ZoomedInFOVMultiplier",
                0.5f,
                new ConfigDescription(
                    "FOV multiplier when zoomed in",
                    new AcceptableValueRange<float>(0.3f, 0.7f)
                ));

            ZoomedOutFOVMultiplier = Config.Bind("Zoom Levels",
                "ZoomedOutFOVMultiplier",
                1.4f,
                new ConfigDescription(
                    "FOV multiplier when zoomed out",
                    new AcceptableValueRange<float>(1.2f, 1.8f)
                ));

            // Debug logging
            EnableDebugLogging = Config.Bind("Debug",
                "EnableDebugLogging",
                false,
                "Enable additional debug logging");

            // Log is already set above, so logging is safe from this point on.
            Log.LogInfo("Plugin ZoomyEyes is loading...");
            
            // Initialize sound transitions
            InitializeSoundTransitions();
            
            // LoadAudioFiles rebuilds the transition table after loading. The earlier call still
            // matters: it leaves a table with null clips if loading throws before that rebuild.
            LoadAudioFiles();
            harmony.PatchAll(typeof(ZoomyEyesPlugin));
            // Each PatchAll call applies only the patch attributes declared on that one class.
            harmony.PatchAll(typeof(PlayerAvatarPatch));
            harmony.PatchAll(typeof(CameraZoomPatch));
            harmony.PatchAll(typeof(MenuStartPatch));

            Log.LogInfo("Plugin ZoomyEyes is loaded!");

            // If invert zoom is enabled, show a log message
            if (InvertPupilZoom.Value)
            {
                Log.LogInfo("Pupil zoom inversion is enabled - pupils will dilate when zoomed in and contract when zoomed out");
            }
        }
        
        /// <summary>
        /// Each entry copies the current clip reference. Reassigning DefaultZoomSound later does
        /// not update existing entries until this runs again. Pairs not listed here, such as
        /// ZoomedIn to ZoomedOut, fall through to GetSoundTransition's fallback.
        /// </summary>
        private void InitializeSoundTransitions()
        {
            // Default -> ZoomedIn
            SoundTransitions[(ZoomState.Default, ZoomState.ZoomedIn)] = new SoundTransition
            {
                Clip = DefaultZoomSound,
                Pitch = 1.4f // Slightly higher pitch for quick transition
            };
            
            // ZoomedIn -> Default
            SoundTransitions[(ZoomState.ZoomedIn, ZoomState.Default)] = new SoundTransition
            {
                Clip = DefaultUnZoomSound,
                Pitch = ZOOM_OUT_PITCH
            };
            
            // Default -> ZoomedOut
            SoundTransitions[(ZoomState.Default, ZoomState.ZoomedOut)] = new SoundTransition
            {
                Clip = DefaultUnZoomSound,
                Pitch = 0.6f // Lower pitch for larger transitions
            };
            
            // ZoomedOut -> Default
            SoundTransitions[(ZoomState.ZoomedOut, ZoomState.Default)] = new SoundTransition
            {
                Clip = DefaultZoomSound,
                Pitch = ZOOM_IN_PITCH
            };
        }
        
        /// <summary>
        /// Field initializers run before Awake, so this instance already exists when Awake patches
        /// with it.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PLUGIN_GUID);

        /// <summary>
        /// Looks for both WAV files next to the plugin assembly. A missing unzoom file borrows the
        /// zoom clip, and a missing zoom file only logs warnings and leaves the clip null.
        /// </summary>
        private void LoadAudioFiles()
        {
            try
            {
                // Load zoom in sound file from plugin directory
                string pluginPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // Load DefaultZoomSound.wav (in plugin directory)
                string zoomInPath = System.IO.Path.Combine(pluginPath, "DefaultZoomSound.wav");
                // Checking existence first avoids a failed request and gives a clearer warning
                // message.
                if (System.IO.File.Exists(zoomInPath))
                {
                    DefaultZoomSound = LoadWavFileAsAudioClip(zoomInPath, "DefaultZoomSound");
                    Log.LogInfo("Loaded DefaultZoomSound.wav successfully");
                }
                else
                {
                    Log.LogWarning($"Could not find DefaultZoomSound.wav at path: {zoomInPath}");
                    Log.LogWarning("Place the sound file in your BepInEx/plugins/ZoomyEyes folder");
                }

                // Load default zoom out sound (in plugin directory)
                string zoomOutPath = System.IO.Path.Combine(pluginPath, "DefaultUnZoomSound.wav");
                if (System.IO.File.Exists(zoomOutPath))
                {
                    DefaultUnZoomSound = LoadWavFileAsAudioClip(zoomOutPath, "DefaultUnZoomSound");
                    Log.LogInfo("Loaded DefaultUnZoomSound.wav successfully");
                }
                else
                {
                    Log.LogWarning($"Could not find DefaultUnZoomSound.wav at path: {zoomOutPath}");
                    Log.LogWarning("Place the sound file in your BepInEx/plugins/ZoomyEyes folder");
                    
                    // If DefaultUnZoomSound is missing, use DefaultZoomSound as fallback (for backwards compatibility)
                    if (DefaultZoomSound != null)
                    {
                        Log.LogInfo("Using DefaultZoomSound.wav as a fallback for unzoom sound");
                        // Both fields now reference one clip, so every transition plays the same
                        // sound and differs only by pitch.
                        DefaultUnZoomSound = DefaultZoomSound;
                    }
                }

                // Re-initialize sound transitions with new audio clips
                InitializeSoundTransitions();
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error loading audio files: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Loads a WAV synchronously: the request is started and then the calling thread sleeps in
        /// 10 ms steps until it finishes. During Awake this blocks startup until the clip is read.
        /// Failure and exceptions both return null.
        /// </summary>
        private AudioClip LoadWavFileAsAudioClip(string filePath, string clipName)
        {
            try
            {
                // Create a web request for the audio file
                string path = "file://" + filePath;
                UnityEngine.Networking.UnityWebRequest request =
                    UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(path,
                        UnityEngine.AudioType.WAV);

                UnityEngine.Networking.UnityWebRequestAsyncOperation operation = request.SendWebRequest();

                // Wait for the request to complete (not ideal in Unity but simple for plugin initialization)
                while (!operation.isDone)
                {
                    System.Threading.Thread.Sleep(10);
                }

                // Checked before GetContent, which would not yield a usable clip for a failed
                // request.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Log.LogError($"Error loading audio file: {request.error}");
                    return null;
                }

                AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                // The name shows up in PlaySoundAtPosition's debug log.
                clip.name = clipName;
                return clip;
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error loading WAV file {filePath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// With no RunManager yet, the game counts as in the menu, so HandleEyeZoom does nothing
        /// during early startup.
        /// </summary>
        public static bool IsInMainMenu()
        {
            // Check the current level to determine if we're in the main menu
            if (RunManager.instance == null)
                return true;

            return RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;
        }

        public static void DebugLog(string message)
        {
            // The config value is read on every call, so toggling debug logging takes effect
            // without a restart.
            if (EnableDebugLogging.Value)
            {
                Log.LogInfo("[DEBUG] " + message);
            }
        }
        
        // Get a sound transition for the specified states
        public static SoundTransition GetSoundTransition(ZoomState fromState, ZoomState toState)
        {
            // Try to get a specific transition
            if (SoundTransitions.TryGetValue((fromState, toState), out SoundTransition transition))
            {
                return transition;
            }
            
            // Fall back to default transitions
            bool isZoomingIn = IsZoomingIn(fromState, toState);
            
            // A new object is built on each call. For example, ZoomedIn to ZoomedOut is not in the
            // table and IsZoomingIn returns false, so it yields DefaultUnZoomSound at pitch 0.8;
            // Default to Default does the same.
            return new SoundTransition
            {
                Clip = isZoomingIn ? DefaultZoomSound : DefaultUnZoomSound,
                Pitch = isZoomingIn ? ZOOM_IN_PITCH : ZOOM_OUT_PITCH
            };
        }
        
        // Determine if we're zooming in or out based on states
        public static bool IsZoomingIn(ZoomState fromState, ZoomState toState)
        {
            // We're zooming in if moving to a more zoomed-in state
            if ((fromState == ZoomState.ZoomedOut && toState == ZoomState.Default) ||
                (fromState == ZoomState.Default && toState == ZoomState.ZoomedIn))
            {
                // Only these two one-step moves count as zooming in. ZoomedOut to ZoomedIn skips
                // Default and therefore returns false.
                return true;
            }
            
            // Otherwise we're zooming out
            return false;
        }

        /// <summary>
        /// Creates a throwaway GameObject with a 3D AudioSource at the position. The object is
        /// destroyed once the clip has finished at the given pitch. Nothing happens if sounds are
        /// disabled or the clip is null.
        /// </summary>
        public static void PlaySoundAtPosition(AudioClip clip, Vector3 position, float pitch = 1f, float volume = 1f)
        {
            if (!EnableSounds.Value || clip == null)
                return;

            try
            {
                // Create a temporary game object to play the sound
                GameObject tempSound = new GameObject("TempAudio");
                tempSound.transform.position = position;

                AudioSource audioSource = tempSound.AddComponent<AudioSource>();
                audioSource.clip = clip;
                // Example: volume 1 with SoundVolume 0.5 plays at 0.5.
                audioSource.volume = volume * SoundVolume.Value;
                audioSource.pitch = pitch;
                audioSource.spatialBlend = 1.0f; // 3D sound
                audioSource.minDistance = 1f;
                audioSource.maxDistance = 15f;
                // Full volume within 1 unit, falling linearly to silence at 15 units.
                audioSource.rolloffMode = AudioRolloffMode.Linear;

                audioSource.Play();

                // Destroy after playing
                UnityEngine.Object.Destroy(tempSound, clip.length / pitch + 0.1f);

                DebugLog($"Playing sound {clip.name} at position {position} with pitch {pitch}");
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error playing sound: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Postfix on CameraZoom.Awake that collects its cameras into the plugin's shared list.
    /// </summary>
    [HarmonyPatch(typeof(CameraZoom))]
    class CameraZoomPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void CapturePlayerCameras(CameraZoom __instance)
        {
            try
            {
                // The cams field in CameraZoom is the List of cameras we need to modify
                if (__instance.cams != null)
                {
                    ZoomyEyesPlugin.Log.LogInfo($"Found {__instance.cams.Count} cameras in CameraZoom");

                    // Store each camera in our tracking list
                    foreach (Camera cam in __instance.cams)
                    {
                        // The Contains check keeps repeated Awake calls from adding the same
                        // camera twice.
                        if (cam != null && !ZoomyEyesPlugin.playerCameras.Contains(cam))
                        {
                            ZoomyEyesPlugin.playerCameras.Add(cam);
                            ZoomyEyesPlugin.Log.LogInfo("Added camera: " + cam.name + " to tracking list");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError("Error capturing cameras: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar))]
    class PlayerAvatarPatch
    {
        /// <summary>
        /// Static and shared by all PlayerAvatar instances. Only the locally owned avatar gets past
        /// the IsMine check, so in practice it tracks the local key state.
        /// </summary>
        private static bool wasZKeyPressed = false;
        private static float lastLogTime = 0f;
        /// <summary>
        /// Throttles only the RPC debug message, not the RPC itself.
        /// </summary>
        private const float LOG_INTERVAL = 0.5f; // Only log every 0.5 seconds

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void AddEyeZoomController(PlayerAvatar __instance)
        {
            try
            {
                // Avatars without visuals or eyes get no controller, so HandleEyeZoom returns
                // early for them.
                if (__instance == null || __instance.playerAvatarVisuals == null ||
                    __instance.playerAvatarVisuals.playerEyes == null)
                    return;

                // Add EyeZoomController if it doesn't exist
                if (__instance.GetComponent<EyeZoomController>() == null)
                {
                    __instance.gameObject.AddComponent<EyeZoomController>();
                    ZoomyEyesPlugin.Log.LogInfo("Added EyeZoomController to player: " + __instance.name);
                }
            }
            catch (System.Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError("Error in AddEyeZoomController: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after every PlayerAvatar.Update, for every avatar, so the filters below must reject
        /// remote avatars quickly.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        static void HandleEyeZoom(PlayerAvatar __instance)
        {
            try
            {
                // Skip if we're in the main menu
                if (ZoomyEyesPlugin.IsInMainMenu())
                    return;

                // Skip if this is not the local player
                if (__instance == null)
                    return;

                PhotonView photonView = __instance.GetComponent<PhotonView>();
                // Remote avatars fail IsMine, so only the local player's key input drives zoom and
                // RPCs.
                if (photonView == null || !photonView.IsMine)
                    return;

                // Get the eye zoom controller
                EyeZoomController eyeZoom = __instance.GetComponent<EyeZoomController>();

                if (eyeZoom == null)
                    return;

                bool isZoomed = Input.GetKey(ZoomyEyesPlugin.ZoomKey.Value);

                // If the Z key state has changed, log it
                if (isZoomed != wasZKeyPressed)
                {
                    // The FOV is read before SetZooming, so it reflects the camera state before
                    // this change.
                    float fov = eyeZoom.GetCurrentFOV();

                    // Only log key press state changes
                    if (isZoomed)
                    {
                        ZoomyEyesPlugin.DebugLog($"Zoom key pressed. Current FOV detected: {fov}");
                        ZoomyEyesPlugin.DebugLog($"--- Camera FOV Values ---");
                        foreach (Camera cam in ZoomyEyesPlugin.playerCameras)
                        {
                            if (cam != null)
                            {
                                ZoomyEyesPlugin.DebugLog($"Camera {cam.name}: FOV = {cam.fieldOfView}");
                            }
                        }
                        ZoomyEyesPlugin.DebugLog($"-------------------------");
                    }

                    // Updated before the RPC, so an exception in the send does not cause the same
                    // edge to fire again next frame.
                    wasZKeyPressed = isZoomed;

                    // Set up the eye zoom state
                    eyeZoom.SetZooming(isZoomed, fov);

                    // Send RPC so other players see the pupil size change
                    if (PhotonNetwork.IsConnected && PhotonNetwork.InRoom)
                    {
                        try
                        {
                            // Arguments are sent in this order: zoom flag, state as int, inversion
                            // flag, then default, zoomed-in and zoomed-out pupil sizes. The
                            // SyncEyeZoom method on the receiving object must accept them in that
                            // order. CurrentZoomState is read after SetZooming, so the new state
                            // is sent.
                            photonView.RPC("SyncEyeZoom", RpcTarget.Others, isZoomed, (int)eyeZoom.CurrentZoomState, 
                                ZoomyEyesPlugin.InvertPupilZoom.Value,
                                ZoomyEyesPlugin.DefaultPupilSize.Value, 
                                ZoomyEyesPlugin.ZoomedInPupilSize.Value, 
                                ZoomyEyesPlugin.ZoomedOutPupilSize.Value);

                            // Only log occasional RPC sends
                            float currentTime = Time.time;
                            // Example: with LOG_INTERVAL 0.5, presses at t=1.0 and t=1.3 log only
                            // once.
                            if (currentTime - lastLogTime >= LOG_INTERVAL)
                            {
                                ZoomyEyesPlugin.DebugLog($"Sent eye zoom state: {isZoomed}, inversion: {ZoomyEyesPlugin.InvertPupilZoom.Value} to other players");
                                lastLogTime = currentTime;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ZoomyEyesPlugin.Log.LogError($"Error sending RPC: {ex.Message}");
                        }
                    }

                    // Update menu avatar pupils
                    EyeZoomController.UpdateMenuAvatarPupils();
                }

                // Only handle scroll input when zooming is active
                if (isZoomed)
                {
                    // Scroll handling is left to the controller and only runs while the key is
                    // held, so scrolling without the key does not change zoom state.
                    eyeZoom.HandleScrollInput();
                }
            }
            catch (System.Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error in HandleEyeZoom: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Targets MenuManager.Start, so menu avatar pupils are refreshed whenever the menu system
    /// starts.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager))]
    [HarmonyPatch("Start")]
    internal class MenuStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                ZoomyEyesPlugin.DebugLog("Menu manager started, updating menu avatar pupils");
                // Uses the same refresh as a key edge, so the menu avatar matches the current zoom
                // settings.
                EyeZoomController.UpdateMenuAvatarPupils();
            }
            catch (System.Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error updating menu pupils on menu manager start: {ex.Message}");
            }
        }
    }
}
