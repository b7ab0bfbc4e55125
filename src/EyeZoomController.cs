using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;
using System.Collections;
using Photon.Pun;

namespace ZoomyEyes
{
    // Controller component that handles eye zooming functionality
    public class EyeZoomController : MonoBehaviour
    {
        private PlayerEyes playerEyes;
        private FieldInfo pupilSizeField;
        private PhotonView photonView;
        private bool maintainPupilSize = false;
        private float originalPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
        private float currentPupilSize;
        private float targetPupilSize;
        private bool isZooming = false;
        
        // FOV transition properties
        private bool isInFOVTransition = false;
        private float fovStartValue = 0f;
        private float fovEndValue = 0f;
        private float fovTransitionStartTime = 0f;
        private float fovTransitionDuration = 0f;
        /// <summary>
        /// 70 matches the last-resort value in GetActualDefaultFOV. It is replaced on the first
        /// zoom and by the periodic check.
        /// </summary>
        private float trueCurrentFOV = 70f; // Our tracked "source of truth" FOV
        private float currentFOVValue;
        
        // Flag to check if we've captured the default FOV at least once
        private bool hasZoomedOnce = false;
        
        // Cooldown to prevent rapid FOV changes
        private float lastFOVChangeTime = 0f;
        /// <summary>
        /// Shared through lastFOVChangeTime by StartFOVTransition, HandleScrollInput and the
        /// release path in SetZooming.
        /// </summary>
        private float minimumFOVChangeInterval = 0.1f; // 100ms minimum between changes
        
        // Zoom state
        public ZoomyEyesPlugin.ZoomState CurrentZoomState => currentZoomState;
        private ZoomyEyesPlugin.ZoomState currentZoomState = ZoomyEyesPlugin.ZoomState.Default;
        private ZoomyEyesPlugin.ZoomState targetZoomState = ZoomyEyesPlugin.ZoomState.Default;
        private ZoomyEyesPlugin.ZoomState previousZoomState = ZoomyEyesPlugin.ZoomState.Default;
        private float lastScrollNetworkUpdate = 0f;
        private bool zoomStateChanged = false;
        
        // Zoom mode (normal vs inverted)
        private bool useInvertedPupils = false;
        
        // Remote player pupil sizes (received via RPC)
        private float remoteDefaultPupilSize;
        private float remoteZoomedInPupilSize;
        private float remoteZoomedOutPupilSize;
        
        // Logging intervals
        private float lastFOVLogTime = 0f;
        private const float FOV_LOG_INTERVAL = 5f; // Log FOV status every 5 seconds
        
        // Tracks when we last checked FOV
        private float lastFOVCheckTime = 0f;
        private const float FOV_CHECK_INTERVAL = 0.5f; // Check FOV every half second
        
        // Menu avatar pupil transition state
        private static float menuTargetPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
        private static float menuCurrentPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
        private static bool isMenuTransitioning = false;
        private static Coroutine menuTransitionCoroutine = null;
        
        void Awake()
        {
            try
            {
                PlayerAvatar player = GetComponent<PlayerAvatar>();
                if (player != null && player.playerAvatarVisuals != null)
                {
                    playerEyes = player.playerAvatarVisuals.playerEyes;
                    pupilSizeField = AccessTools.Field(typeof(PlayerEyes), "pupilSizeMultiplier");
                    photonView = GetComponent<PhotonView>();
                    
                    // Get original pupil size value
                    if (pupilSizeField != null && playerEyes != null)
                    {
                        // The cast needs pupilSizeMultiplier to be a float. Otherwise it throws,
                        // the catch logs it, and the rest of the setup is skipped.
                        originalPupilSize = (float)pupilSizeField.GetValue(playerEyes);
                    }
                    else
                    {
                        originalPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE; // Fallback to default
                    }
                    
                    // Initialize current and target pupil sizes
                    currentPupilSize = originalPupilSize;
                    targetPupilSize = originalPupilSize;
                    
                    // Initialize inverted setting from local player preference
                    if (photonView != null && photonView.IsMine)
                    {
                        // Remote controllers keep false here until SyncEyeZoom passes the owner's
                        // preference.
                        useInvertedPupils = ZoomyEyesPlugin.InvertPupilZoom.Value;
                    }
                    
                    // Apply initial pupil size
                    ApplyPupilSize(currentPupilSize);
                    
                    // Debug which player this controller is attached to
                    string playerId = "unknown";
                    if (photonView != null && photonView.Owner != null)
                    {
                        playerId = photonView.Owner.NickName ?? photonView.Owner.ActorNumber.ToString();
                    }
                    
                    ZoomyEyesPlugin.Log.LogInfo($"EyeZoomController initialized for player: {player.name} (ID: {playerId})");
                    ZoomyEyesPlugin.DebugLog($"Original pupil size captured: {originalPupilSize}");
                }
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error in EyeZoomController.Awake: {ex.Message}");
            }
        }
        
        void Update()
        {
            try
            {
                // Skip custom FOV/pupil handling when in main menu
                if (ZoomyEyesPlugin.IsInMainMenu())
                    return;
                    
                // Periodically check the actual FOV to ensure tracking is accurate
                if (Time.time - lastFOVCheckTime > FOV_CHECK_INTERVAL)
                {
                    // Skipped while zooming or transitioning, because then trueCurrentFOV
                    // deliberately differs from the game default. Resyncing here would pull a
                    // zoomed view back to the default every half second.
                    if (!isZooming && !isInFOVTransition && photonView != null && photonView.IsMine)
                    {
                        float actualFOV = GetActualDefaultFOV();
                        // The 0.5 tolerance ignores small float drift between the tracked value
                        // and the game's default.
                        if (Mathf.Abs(trueCurrentFOV - actualFOV) > 0.5f)
                        {
                            trueCurrentFOV = actualFOV;
                            ZoomyEyesPlugin.DebugLog($"Detected FOV change: updated tracked FOV to {actualFOV:F1}");
                        }
                    }
                    
                    lastFOVCheckTime = Time.time;
                }

                // Handle zoom state transitions if needed
                if (isZooming && currentZoomState != targetZoomState)
                {
                    previousZoomState = currentZoomState;
                    currentZoomState = targetZoomState;
                    targetPupilSize = CalculatePupilSizeFromZoomState(currentZoomState);
                    
                    // Update FOV for the new zoom state (only for local player)
                    if (photonView != null && photonView.IsMine)
                    {
                        float newFOV = CalculateFOVFromZoomState(currentZoomState);
                        StartFOVTransition(newFOV);
                        
                        // Play sound for state transition
                        PlayZoomStateChangeSound(previousZoomState, currentZoomState);
                    }
                    
                    ZoomyEyesPlugin.DebugLog($"Transitioned to zoom state: {currentZoomState}, pupil size: {targetPupilSize:F2}");
                    
                    // Update menu avatar when zoom state changes
                    UpdateMenuAvatarPupils();
                }

                // Handle network synchronization if needed
                if (zoomStateChanged && Time.time - lastScrollNetworkUpdate >= ZoomyEyesPlugin.SCROLL_NETWORK_THROTTLE)
                {
                    if (photonView != null && photonView.IsMine && isZooming)
                    {
                        // SyncZoomState sends currentZoomState. The transition block above has
                        // already copied targetZoomState into it this frame, so keep that block
                        // before this one.
                        SyncZoomState();
                    }
                    // Cleared even when nothing was sent, for example when not zooming. A stale
                    // change is therefore never sent later.
                    zoomStateChanged = false;
                }

                // Always move pupil size toward target
                if (Mathf.Abs(currentPupilSize - targetPupilSize) > 0.01f)
                {
                    // Exponential approach: each frame closes the fraction deltaTime ×
                    // TRANSITION_SPEED of the gap. Example: 0.016 s × 10 closes 16%, so a gap of
                    // 1.0 becomes 0.84. If the product reaches 1, Lerp clamps and the size snaps
                    // to the target.
                    currentPupilSize = Mathf.Lerp(currentPupilSize, targetPupilSize, Time.deltaTime * ZoomyEyesPlugin.TRANSITION_SPEED);
                    ApplyPupilSize(currentPupilSize);
                }
                else if (maintainPupilSize)
                {
                    // After the first SetZooming call maintainPupilSize is never cleared. From
                    // then on the field is rewritten every frame, so it holds the target even if
                    // something else writes pupilSizeMultiplier.
                    ApplyPupilSize(targetPupilSize);
                }
                
                // Handle FOV transition or maintenance
                if (photonView != null && photonView.IsMine)
                {
                    if (isInFOVTransition)
                    {
                        // Continue FOV transition
                        float elapsed = Time.time - fovTransitionStartTime;
                        // EASING_DURATION must be above zero for t to be a number; with zero the
                        // division gives infinity or NaN.
                        float t = Mathf.Clamp01(elapsed / fovTransitionDuration);
                        
                        // Use smooth step for more natural transition
                        float smoothT = Mathf.SmoothStep(0f, 1f, t);
                        
                        // Apply the blended FOV
                        currentFOVValue = Mathf.Lerp(fovStartValue, fovEndValue, smoothT);
                        // Tracked every frame so that an interrupting StartFOVTransition or a
                        // release starts from the value actually shown.
                        trueCurrentFOV = currentFOVValue; // Update tracked FOV
                        ApplyFOVToAllCameras(currentFOVValue); // Apply to all cameras
                        
                        // Check if transition is complete
                        if (t >= 1f)
                        {
                            isInFOVTransition = false;
                            currentFOVValue = fovEndValue;
                            trueCurrentFOV = fovEndValue; // Update tracked FOV
                            ZoomyEyesPlugin.DebugLog($"FOV transition completed: {fovEndValue:F1}");
                        }
                    }
                    else if (isZooming)
                    {
                        // Maintain FOV if not in transition
                        MaintainFOV();
                    }
                }
                
                // Log current FOV status periodically
                bool shouldLog = Time.time - lastFOVLogTime > FOV_LOG_INTERVAL;
                // lastFOVLogTime only advances inside this block. After an idle stretch the first
                // zoomed frame logs at once.
                if (shouldLog && isZooming && photonView != null && photonView.IsMine)
                {
                    // Get actual camera FOV
                    float actualFOV = GetCameraDirectFOV();
                    ZoomyEyesPlugin.DebugLog($"Current FOV: {actualFOV:F1}, Target FOV: {trueCurrentFOV:F1}");
                    lastFOVLogTime = Time.time;
                    
                    // Make sure menu avatar stays in sync if FOV inexplicably changes
                    UpdateMenuAvatarPupils();
                }
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error in EyeZoomController.Update: {ex.Message}");
            }
        }
        
        // This will be called whenever default FOV changes
        public void OnExternalFovChange(float newDefaultFov)
        {
            // Not zooming: the new default is applied at once, without easing.
            if (!isZooming)
            {
                // If not zooming, update to match new default FOV
                trueCurrentFOV = newDefaultFov;
                ApplyFOVToAllCameras(newDefaultFov);
                ZoomyEyesPlugin.DebugLog($"Updated FOV to match external change: {newDefaultFov}");
            }
            else
            {
                // If zooming, do not interrupt current zoom level
                // Instead, calculate appropriate multiplier and apply based on new default
                float zoomFOV = CalculateFOVFromZoomState(currentZoomState, newDefaultFov);
                
                if (isInFOVTransition)
                {
                    // During transition, just update the target value
                    fovEndValue = zoomFOV;
                    ZoomyEyesPlugin.DebugLog($"Updated FOV transition target to: {zoomFOV}");
                }
                else
                {
                    // If not in transition but still zooming, restart transition with new values
                    StartFOVTransition(zoomFOV);
                    ZoomyEyesPlugin.DebugLog($"Starting new FOV transition due to external FOV change: {zoomFOV}");
                }
            }
        }
        
        // Update main menu avatar pupils based on current zoom state
        public static void UpdateMenuAvatarPupils()
        {
            try
            {
                // Find menu avatar
                PlayerAvatarVisuals menuVisuals = null;
                if (PlayerAvatarMenu.instance != null)
                {
                    menuVisuals = PlayerAvatarMenu.instance.GetComponentInChildren<PlayerAvatarVisuals>();
                }
                    
                if (menuVisuals == null || menuVisuals.playerEyes == null)
                    return;
                    
                var pupilField = AccessTools.Field(typeof(PlayerEyes), "pupilSizeMultiplier");
                if (pupilField == null)
                    return;
                    
                // Calculate menu pupil size based on zoom state
                float menuSize = GetCurrentPupilSizeForMenu();
                
                // Set target pupil size
                if (Mathf.Abs(menuTargetPupilSize - menuSize) < 0.01f)
                    return; // Already at target
                    
                // Update target size
                menuTargetPupilSize = menuSize;
                
                // Only reset current size if not already transitioning
                if (!isMenuTransitioning)
                {
                    menuCurrentPupilSize = (float)pupilField.GetValue(menuVisuals.playerEyes);
                }
                
                // Only start a new transition if we're not already transitioning
                if (!isMenuTransitioning && PlayerAvatarMenu.instance != null)
                {
                    var monoBehaviour = PlayerAvatarMenu.instance;
                    if (monoBehaviour != null)
                    {
                        // Stop previous transition if it exists
                        if (menuTransitionCoroutine != null)
                        {
                            monoBehaviour.StopCoroutine(menuTransitionCoroutine);
                        }
                        
                        menuTransitionCoroutine = monoBehaviour.StartCoroutine(
                            TransitionMenuPupils(menuVisuals.playerEyes, pupilField));
                    }
                    else
                    {
                        // Fallback if no MonoBehaviour - direct set
                        pupilField.SetValue(menuVisuals.playerEyes, menuTargetPupilSize);
                        menuCurrentPupilSize = menuTargetPupilSize;
                    }
                }
                
                ZoomyEyesPlugin.DebugLog($"Updated menu avatar pupil target to: {menuTargetPupilSize:F2}");
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error updating menu avatar pupils: {ex.Message}");
            }
        }
        
        // Coroutine to smoothly transition menu avatar pupils
        private static IEnumerator TransitionMenuPupils(PlayerEyes menuEyes, FieldInfo pupilSizeField)
        {
            // Mark as transitioning
            isMenuTransitioning = true;
            
            float startSize = menuCurrentPupilSize;
            float targetSize = menuTargetPupilSize;
            float startTime = Time.time;
            float duration = ZoomyEyesPlugin.EASING_DURATION; // Same as FOV transition duration
            
            while (Time.time - startTime < duration)
            {
                // Check if objects are still valid
                if (menuEyes == null || PlayerAvatarMenu.instance == null)
                {
                    // Clean up and exit
                    isMenuTransitioning = false;
                    menuTransitionCoroutine = null;
                    yield break;
                }
                
                // The loop condition keeps progress in [0, 1).
                float progress = (Time.time - startTime) / duration;
                float easedProgress = Mathf.SmoothStep(0f, 1f, progress);
                
                menuCurrentPupilSize = Mathf.Lerp(startSize, targetSize, easedProgress);
                pupilSizeField.SetValue(menuEyes, menuCurrentPupilSize);
                
                // Check if target has changed during transition
                if (Mathf.Abs(targetSize - menuTargetPupilSize) > 0.01f)
                {
                    // Target changed, restart transition
                    startSize = menuCurrentPupilSize;
                    targetSize = menuTargetPupilSize;
                    startTime = Time.time;
                }
                
                yield return null;
            }
            
            // Ensure final value is exact
            if (menuEyes != null)
            {
                // Uses menuTargetPupilSize, not targetSize, so a change made on the last frame
                // still lands.
                menuCurrentPupilSize = menuTargetPupilSize;
                pupilSizeField.SetValue(menuEyes, menuCurrentPupilSize);
            }
            
            // Mark transition complete
            isMenuTransitioning = false;
            menuTransitionCoroutine = null;
        }
        
        // Get current local player pupil size based on zoom state for menu avatar
        private static float GetCurrentPupilSizeForMenu()
        {
            try
            {
                // Check if Z key is currently pressed - only sync with menu when zoom key is active
                // This uses a static variable from the patch class
                FieldInfo wasZKeyPressedField = typeof(PlayerAvatarPatch).GetField("wasZKeyPressed", 
                    BindingFlags.NonPublic | BindingFlags.Static);
                
                bool wasZKeyPressed = false;
                if (wasZKeyPressedField != null)
                {
                    wasZKeyPressed = (bool)wasZKeyPressedField.GetValue(null);
                }
                
                // If Z key is not pressed, use default pupil size
                if (!wasZKeyPressed)
                {
                    return ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
                }
                
                // Find local player
                PlayerAvatar localPlayer = FindLocalPlayer();
                if (localPlayer != null)
                {
                    EyeZoomController zoomController = localPlayer.GetComponent<EyeZoomController>();
                    if (zoomController != null)
                    {
                        // Use the exact same zoom state logic as the in-game player
                        ZoomyEyesPlugin.ZoomState zoomState = zoomController.CurrentZoomState;
                        // Reads the config on every call. The in-game controller reads the same
                        // setting only at zoom start (see SetZooming).
                        bool inverted = ZoomyEyesPlugin.InvertPupilZoom.Value;
                        
                        // Apply identical zoom state logic
                        if (inverted)
                        {
                            switch (zoomState)
                            {
                                case ZoomyEyesPlugin.ZoomState.ZoomedIn:
                                    return ZoomyEyesPlugin.ZoomedOutPupilSize.Value;
                                case ZoomyEyesPlugin.ZoomState.ZoomedOut:
                                    return ZoomyEyesPlugin.ZoomedInPupilSize.Value;
                                case ZoomyEyesPlugin.ZoomState.Default:
                                default:
                                    return ZoomyEyesPlugin.DefaultPupilSize.Value;
                            }
                        }
                        else
                        {
                            switch (zoomState)
                            {
                                case ZoomyEyesPlugin.ZoomState.ZoomedIn:
                                    return ZoomyEyesPlugin.ZoomedInPupilSize.Value;
                                case ZoomyEyesPlugin.ZoomState.ZoomedOut:
                                    return ZoomyEyesPlugin.ZoomedOutPupilSize.Value;
                                case ZoomyEyesPlugin.ZoomState.Default:
                                default:
                                    return ZoomyEyesPlugin.DefaultPupilSize.Value;
                            }
                        }
                    }
                }
                
                // Fallback to default size
                return ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error getting menu pupil size: {ex.Message}");
                return ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
            }
        }
        
        // Find the local player avatar
        private static PlayerAvatar FindLocalPlayer()
        {
            // Find all player avatars
            PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
            
            // Find the one that belongs to the local player
            foreach (var avatar in avatars)
            {
                if (avatar != null && avatar.photonView != null && avatar.photonView.IsMine)
                {
                    return avatar;
                }
            }
            
            return null;
        }
        
        // FOV transition and maintenance methods
        private void MaintainFOV()
        {
            // Only apply if we have a valid FOV value
            if (trueCurrentFOV <= 0f)
                return;
                
            // Apply to all cameras - no need to check values repeatedly
            ApplyFOVToAllCameras(trueCurrentFOV);
        }
        
        private void ApplyFOVToAllCameras(float fov)
        {
            // Apply to all known cameras
            foreach (Camera camera in ZoomyEyesPlugin.playerCameras)
            {
                if (camera != null)
                {
                    camera.fieldOfView = fov;
                }
            }
            
            // Also check for main camera
            if (Camera.main != null && !ZoomyEyesPlugin.playerCameras.Contains(Camera.main))
            {
                Camera.main.fieldOfView = fov;
            }
        }
        
        // Get the actual default FOV from the game
        private float GetActualDefaultFOV()
        {
            // Try to get it from CameraZoom first (most reliable)
            if (CameraZoom.Instance != null)
            {
                return CameraZoom.Instance.playerZoomDefault;
            }
            
            // Otherwise fall back to the camera FOV
            foreach (Camera camera in ZoomyEyesPlugin.playerCameras)
            {
                if (camera != null && camera.enabled)
                {
                    return camera.fieldOfView;
                }
            }
            
            // Ultimate fallback
            if (Camera.main != null)
            {
                return Camera.main.fieldOfView;
            }
            
            // Hard-coded default as last resort
            return 70f;
        }
        
        // Start a smooth FOV transition, with a cooldown to prevent rapid changes
        private void StartFOVTransition(float targetFOV)
        {
            // Add minimum cooldown between FOV transitions to prevent jitter
            if (Time.time - lastFOVChangeTime < minimumFOVChangeInterval)
            {
                ZoomyEyesPlugin.DebugLog($"Ignoring FOV change request - too soon after previous change");
                return;
            }
            
            // If we're already transitioning to this exact FOV, ignore
            if (Mathf.Approximately(targetFOV, fovEndValue) && isInFOVTransition)
            {
                return;
            }
            
            // Get the most accurate current FOV based on where we are in the process
            float currentFOV = isInFOVTransition ? currentFOVValue : trueCurrentFOV;
            
            // Double check with camera directly
            float actualFOV = GetCameraDirectFOV();
            // The mismatch is only logged; the tracked value stays the start point.
            if (Mathf.Abs(currentFOV - actualFOV) > 1.0f)
            {
                ZoomyEyesPlugin.DebugLog($"FOV discrepancy - tracked: {currentFOV:F1}, camera: {actualFOV:F1}");
            }
            
            // If the difference is very small, just set it directly to avoid excessive transitions
            if (Mathf.Abs(currentFOV - targetFOV) < 0.5f)
            {
                trueCurrentFOV = targetFOV;
                currentFOVValue = targetFOV;
                return;
            }
            
            // Important: interrupt any in-progress transition cleanly
            if (isInFOVTransition)
            {
                // t is computed only for the log line below.
                float elapsed = Time.time - fovTransitionStartTime;
                float t = Mathf.Clamp01(elapsed / fovTransitionDuration);
                
                // Log the interruption for debugging
                ZoomyEyesPlugin.DebugLog($"Interrupting FOV transition at progress {t:P0}, current FOV: {currentFOV:F1}");
            }
            
            // Start fresh transition from current actual FOV
            fovStartValue = currentFOV;
            fovEndValue = targetFOV;
            fovTransitionStartTime = Time.time;
            fovTransitionDuration = ZoomyEyesPlugin.EASING_DURATION; // Duration in seconds
            isInFOVTransition = true;
            lastFOVChangeTime = Time.time;
            
            // Update our tracked FOV immediately to prevent duplicate transitions
            trueCurrentFOV = currentFOV;
            currentFOVValue = currentFOV;
            
            ZoomyEyesPlugin.DebugLog($"Starting FOV transition: {fovStartValue:F1} -> {fovEndValue:F1} over {fovTransitionDuration:F2}s");
        }
        
        // Get FOV directly from the active camera
        private float GetCameraDirectFOV()
        {
            // Find the active player camera with proper error handling
            foreach (Camera camera in ZoomyEyesPlugin.playerCameras)
            {
                if (camera != null && camera.enabled)
                {
                    return camera.fieldOfView;
                }
            }
            
            // Fall back to main camera
            if (Camera.main != null)
            {
                return Camera.main.fieldOfView;
            }
            
            // If no camera found, use the default FOV
            return GetActualDefaultFOV();
        }
        
        // Public method to access current FOV value if needed
        public float GetCurrentFOV()
        {
            // If we're in a transition, return the target FOV instead of the intermediate value
            // This ensures that Z+scroll applied during a transition will use the correct base FOV
            if (isInFOVTransition || isZooming)
            {
                return trueCurrentFOV;
            }
            return GetActualDefaultFOV();
        }
        
        // Play sound effect for zoom state changes
        private void PlayZoomStateChangeSound(ZoomyEyesPlugin.ZoomState fromState, ZoomyEyesPlugin.ZoomState toState)
        {
            if (!ZoomyEyesPlugin.EnableSounds.Value)
                return;
                
            try
            {
                // Get transition parameters
                var transition = ZoomyEyesPlugin.GetSoundTransition(fromState, toState);
                
                // Skip if no clip is set
                if (transition.Clip == null)
                    return;
                
                // Determine position to play sound from
                Vector3 position = transform.position + new Vector3(0f, 1.7f, 0f); // Default to head position
                
                // If it's the local player, try to play from camera position
                if (photonView != null && photonView.IsMine)
                {
                    if (Camera.main != null)
                    {
                        position = Camera.main.transform.position;
                    }
                    else if (ZoomyEyesPlugin.playerCameras.Count > 0)
                    {
                        foreach (Camera camera in ZoomyEyesPlugin.playerCameras)
                        {
                            if (camera != null && camera.enabled)
                            {
                                position = camera.transform.position;
                                break;
                            }
                        }
                    }
                }
                
                // Play the sound at the determined position
                ZoomyEyesPlugin.PlaySoundAtPosition(transition.Clip, position, transition.Pitch, ZoomyEyesPlugin.SoundVolume.Value);
                
                ZoomyEyesPlugin.DebugLog($"Playing transition sound from {fromState} to {toState} with pitch {transition.Pitch:F1}");
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error playing zoom sound: {ex.Message}");
            }
        }
        
        // Called by the RPC method to set zooming state for remote players
        public void SetZoomingWithState(bool zooming, ZoomyEyesPlugin.ZoomState state, bool inverted)
        {
            if (ZoomyEyesPlugin.IsInMainMenu())
                return;
                
            // If this is the local player, ignore RPCs
            if (photonView != null && photonView.IsMine)
                return;
                
            // Store inversion setting
            useInvertedPupils = inverted;
            
            // Store previous state for sound transition
            previousZoomState = currentZoomState;
                
            // Handle state transitions
            if (zooming && !isZooming)
            {
                // Starting zoom
                if (!hasZoomedOnce)
                {
                    // First time zooming - capture default values
                    if (pupilSizeField != null && playerEyes != null)
                    {
                        originalPupilSize = (float)pupilSizeField.GetValue(playerEyes);
                    }
                    else
                    {
                        originalPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
                    }
                    
                    trueCurrentFOV = GetActualDefaultFOV();
                    hasZoomedOnce = true;
                    
                    ZoomyEyesPlugin.DebugLog($"Remote player inversion preference: {useInvertedPupils}");
                    
                    // Play zoom start sound for remote players
                    PlaySoundForRemotePlayer(true);
                }
            }
            else if (!zooming && isZooming)
            {
                // Ending zoom - reset to default
                targetPupilSize = originalPupilSize;
                
                // Play zoom end sound for remote players
                PlaySoundForRemotePlayer(false);
                
                // Don't allow RPC to start FOV transition for remote players
                // Just set the state directly
                state = ZoomyEyesPlugin.ZoomState.Default;
            }
            
            isZooming = zooming;
            // From here the pupil field is rewritten every frame; see Update.
            maintainPupilSize = true;
            
            // Update zoom state if we're zooming - but don't handle FOV for remote players
            if (zooming)
            {
                // Play sound if transitioning between states
                if (currentZoomState != state)
                {
                    PlayZoomStateChangeSound(currentZoomState, state);
                }
                
                currentZoomState = state;
                targetZoomState = state;
                // Relies on SyncEyeZoom having stored the remote sizes just before calling this
                // method.
                targetPupilSize = CalculatePupilSizeFromZoomState(state);
                // Do NOT change FOV for remote players - leave their FOV untouched
            }
            
            ZoomyEyesPlugin.DebugLog($"Remote player zoom state changed: {isZooming}, state: {currentZoomState}, target pupil: {targetPupilSize:F2}, inversion: {useInvertedPupils}");
        }
        
        // Method to play sound for remote player zoom state changes
        private void PlaySoundForRemotePlayer(bool activating)
        {
            if (!ZoomyEyesPlugin.EnableSounds.Value)
                return;
                
            try
            {
                // Use the default sounds for activation/deactivation
                AudioClip clip = activating ? ZoomyEyesPlugin.DefaultZoomSound : ZoomyEyesPlugin.DefaultUnZoomSound;
                
                if (clip == null)
                    return;
                
                // Determine position to play sound from (player's head)
                Vector3 position = transform.position + new Vector3(0f, 1.7f, 0f);
                
                // Play at normal pitch for activation, higher for deactivation with quieter volume
                float pitch = activating ? 1.0f : 1.1f;
                // Pitch and volume match the local release sound in SetZooming, so both sides hear
                // the same cue.
                float volume = activating ? 1.0f : 0.4f; // 40% volume for deactivation
                
                // Play the sound at the player's position
                ZoomyEyesPlugin.PlaySoundAtPosition(clip, position, pitch, volume);
                
                ZoomyEyesPlugin.DebugLog($"Playing remote player {(activating ? "activation" : "deactivation")} sound");
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error playing remote player sound: {ex.Message}");
            }
        }
        
        // Handle scroll input specifically - simpler and more reliable approach
        public void HandleScrollInput()
        {
            // Skip if in main menu
            if (ZoomyEyesPlugin.IsInMainMenu())
                return;
                
            // Get current scroll direction
            float scrollInput = UnityEngine.Input.GetAxis("Mouse ScrollWheel");
            // Any scroll amount counts as one step; only its sign is used.
            if (Mathf.Approximately(scrollInput, 0f))
                return;
                
            // Check cooldown to prevent rapid changes
            if (Time.time - lastFOVChangeTime < minimumFOVChangeInterval)
            {
                ZoomyEyesPlugin.DebugLog($"Ignoring scroll input - too soon after previous change");
                return;
            }
            
            // Calculate the new state based on current state and scroll direction
            ZoomyEyesPlugin.ZoomState newState;
            
            if (scrollInput > 0)
            {
                // Scrolling up - zoom in more or zoom out less
                if (targetZoomState == ZoomyEyesPlugin.ZoomState.Default)
                    newState = ZoomyEyesPlugin.ZoomState.ZoomedIn;
                else if (targetZoomState == ZoomyEyesPlugin.ZoomState.ZoomedOut)
                    newState = ZoomyEyesPlugin.ZoomState.Default;
                else // Already ZoomedIn
                    newState = targetZoomState; // Stay at current state
            }
            else // scrollInput < 0
            {
                // Scrolling down - zoom out more or zoom in less
                if (targetZoomState == ZoomyEyesPlugin.ZoomState.Default)
                    newState = ZoomyEyesPlugin.ZoomState.ZoomedOut;
                else if (targetZoomState == ZoomyEyesPlugin.ZoomState.ZoomedIn)
                    newState = ZoomyEyesPlugin.ZoomState.Default;
                else // Already ZoomedOut
                    newState = targetZoomState; // Stay at current state
            }
            
            // Only take action if the state actually changes
            if (newState == targetZoomState)
                return;
                
            // Only the target changes here. Update applies it on a later frame, and only while
            // isZooming is true.
            targetZoomState = newState;
            zoomStateChanged = true;
            
            ZoomyEyesPlugin.DebugLog($"Switching to zoom state: {targetZoomState}");
            
            // Send network updates for scroll changes
            if (photonView != null && photonView.IsMine && PhotonNetwork.IsConnected && PhotonNetwork.InRoom)
            {
                // Argument order must match the SyncEyeZoom parameters. The state travels as an
                // int and is cast back on receipt. lastScrollNetworkUpdate is not set here, so the
                // throttled sync in Update may send again.
                photonView.RPC("SyncEyeZoom", RpcTarget.Others, 
                    true, (int)newState, useInvertedPupils, 
                    ZoomyEyesPlugin.DefaultPupilSize.Value,
                    ZoomyEyesPlugin.ZoomedInPupilSize.Value,
                    ZoomyEyesPlugin.ZoomedOutPupilSize.Value);
                ZoomyEyesPlugin.DebugLog($"Sent state change to {newState} with inversion: {useInvertedPupils}");
            }
            
            // Update menu avatar when zoom state changes
            UpdateMenuAvatarPupils();
        }
        
        // Helper methods for zoom state handling
        private float CalculatePupilSizeFromZoomState(ZoomyEyesPlugin.ZoomState state)
        {
            // Get current pupil sizes - use either local config or remote values received via RPC
            bool isLocalPlayer = photonView.IsMine;
            
            // For local player, use current config values
            // For remote players, use values received via RPC
            float defaultSize = isLocalPlayer ? ZoomyEyesPlugin.DefaultPupilSize.Value : remoteDefaultPupilSize;
            float zoomedInSize = isLocalPlayer ? ZoomyEyesPlugin.ZoomedInPupilSize.Value : remoteZoomedInPupilSize;
            float zoomedOutSize = isLocalPlayer ? ZoomyEyesPlugin.ZoomedOutPupilSize.Value : remoteZoomedOutPupilSize;
            
            // Apply inversion if needed
            if (useInvertedPupils)
            {
                switch (state)
                {
                    case ZoomyEyesPlugin.ZoomState.ZoomedIn:
                        return zoomedOutSize; // Inverted - larger when zoomed in
                    case ZoomyEyesPlugin.ZoomState.ZoomedOut:
                        return zoomedInSize; // Inverted - smaller when zoomed out
                    case ZoomyEyesPlugin.ZoomState.Default:
                    default:
                        return defaultSize; // Normal - default size
                }
            }
            else
            {
                switch (state)
                {
                    case ZoomyEyesPlugin.ZoomState.ZoomedIn:
                        return zoomedInSize; // Normal - smaller when zoomed in
                    case ZoomyEyesPlugin.ZoomState.ZoomedOut:
                        return zoomedOutSize; // Normal - larger when zoomed out
                    case ZoomyEyesPlugin.ZoomState.Default:
                    default:
                        return defaultSize; // Normal - default size
                }
            }
        }
        
        /// <summary>
        /// A baseFOV of 0 or below means "use the game's current default". Example: a base of 70
        /// with a multiplier of 0.5 gives 35.
        /// </summary>
        private float CalculateFOVFromZoomState(ZoomyEyesPlugin.ZoomState state, float baseFOV = 0f)
        {
            // Without a new default FOV given, start from the game's own
            if (baseFOV <= 0f)
                baseFOV = GetActualDefaultFOV();
            
            // An int received over the network may cast to an undefined state. It falls to the
            // default branch and uses the default multiplier.
            switch (state)
            {
                case ZoomyEyesPlugin.ZoomState.ZoomedIn:
                    return baseFOV * ZoomyEyesPlugin.ZoomedInFOVMultiplier.Value;
                case ZoomyEyesPlugin.ZoomState.ZoomedOut:
                    return baseFOV * ZoomyEyesPlugin.ZoomedOutFOVMultiplier.Value;
                case ZoomyEyesPlugin.ZoomState.Default:
                default:
                    return baseFOV * ZoomyEyesPlugin.DefaultZoomFOVMultiplier.Value; // Use the configurable default zoom multiplier
            }
        }
        
        // Handle the actual network sync of zoom state
        private void SyncZoomState()
        {
            if (!isZooming)
                return;
                
            if (photonView == null || !photonView.IsMine)
                return;
                
            if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom)
                return;
                
            try
            {
                photonView.RPC("SyncEyeZoom", RpcTarget.Others, 
                    true, (int)currentZoomState, useInvertedPupils,
                    ZoomyEyesPlugin.DefaultPupilSize.Value,
                    ZoomyEyesPlugin.ZoomedInPupilSize.Value,
                    ZoomyEyesPlugin.ZoomedOutPupilSize.Value);
                ZoomyEyesPlugin.DebugLog($"Sent zoom state {currentZoomState} with inversion {useInvertedPupils} to other players");
                // Only a sent RPC restarts the throttle window; a throw leaves the old timestamp.
                lastScrollNetworkUpdate = Time.time;
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error sending zoom state: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Without the eyes or the reflected field this does nothing and raises no error.
        /// </summary>
        private void ApplyPupilSize(float size)
        {
            if (playerEyes == null || pupilSizeField == null)
                return;
                
            pupilSizeField.SetValue(playerEyes, size);
        }

        // Start or stop zooming for this player
        public void SetZooming(bool zooming, float currentFOV)
        {
            if (ZoomyEyesPlugin.IsInMainMenu())
                return;
            
            // Get local player pupil setting directly - don't rely on RPC values
            if (zooming && !isZooming && photonView != null && photonView.IsMine)
            {
                // Get the value directly from the config system
                useInvertedPupils = ZoomyEyesPlugin.InvertPupilZoom.Value;
            }
            
            // Handle state transitions
            if (zooming && !isZooming)
            {
                // Starting zoom
                if (!hasZoomedOnce)
                {
                    // First time zooming - capture default values
                    if (pupilSizeField != null && playerEyes != null)
                    {
                        originalPupilSize = (float)pupilSizeField.GetValue(playerEyes);
                    }
                    else
                    {
                        originalPupilSize = ZoomyEyesPlugin.NORMAL_PUPIL_SIZE;
                    }
                    
                    trueCurrentFOV = currentFOV;
                    hasZoomedOnce = true;
                    
                    // Debug info
                    ZoomyEyesPlugin.DebugLog($"**** DEBUG: ZOOM ACTIVATED ****");
                    ZoomyEyesPlugin.DebugLog($"Detected original pupil size: {originalPupilSize}");
                    ZoomyEyesPlugin.DebugLog($"Current default FOV: {GetActualDefaultFOV()}");
                    ZoomyEyesPlugin.DebugLog($"Pupil inversion setting: {useInvertedPupils}");
                    ZoomyEyesPlugin.DebugLog($"--- Camera Details ---");
                    foreach (Camera camera in ZoomyEyesPlugin.playerCameras)
                    {
                        if (camera != null)
                        {
                            ZoomyEyesPlugin.DebugLog($"Camera '{camera.name}': FOV = {camera.fieldOfView}, Enabled = {camera.enabled}");
                        }
                    }
                    ZoomyEyesPlugin.DebugLog($"---------------------");
                }
                
                // Determine initial zoom state (defaults to normal zoom)
                bool zoomedIn = UnityEngine.Input.GetAxis("Mouse ScrollWheel") > 0;
                bool zoomedOut = UnityEngine.Input.GetAxis("Mouse ScrollWheel") < 0;
                
                if (zoomedIn)
                {
                    previousZoomState = currentZoomState;
                    currentZoomState = ZoomyEyesPlugin.ZoomState.ZoomedIn;
                    targetZoomState = ZoomyEyesPlugin.ZoomState.ZoomedIn;
                    targetPupilSize = CalculatePupilSizeFromZoomState(ZoomyEyesPlugin.ZoomState.ZoomedIn);
                }
                else if (zoomedOut)
                {
                    previousZoomState = currentZoomState;
                    currentZoomState = ZoomyEyesPlugin.ZoomState.ZoomedOut;
                    targetZoomState = ZoomyEyesPlugin.ZoomState.ZoomedOut;
                    targetPupilSize = CalculatePupilSizeFromZoomState(ZoomyEyesPlugin.ZoomState.ZoomedOut);
                }
                else
                {
                    previousZoomState = currentZoomState;
                    currentZoomState = ZoomyEyesPlugin.ZoomState.Default;
                    targetZoomState = ZoomyEyesPlugin.ZoomState.Default;
                    targetPupilSize = CalculatePupilSizeFromZoomState(ZoomyEyesPlugin.ZoomState.Default);
                }
                
                // Play activation sound for local player if this is the local player
                if (photonView != null && photonView.IsMine && ZoomyEyesPlugin.DefaultZoomSound != null)
                {
                    Vector3 position = Camera.main != null ? Camera.main.transform.position : transform.position + Vector3.up * 1.7f;
                    ZoomyEyesPlugin.PlaySoundAtPosition(ZoomyEyesPlugin.DefaultZoomSound, position, 1.0f, 1.0f); // 100% volume for activation
                }
            }
            else if (!zooming && isZooming)
            {
                // Ending zoom - reset to default
                targetPupilSize = originalPupilSize;
                
                // Play deactivation sound for local player if this is the local player
                if (photonView != null && photonView.IsMine && ZoomyEyesPlugin.DefaultUnZoomSound != null)
                {
                    Vector3 position = Camera.main != null ? Camera.main.transform.position : transform.position + Vector3.up * 1.7f;
                    ZoomyEyesPlugin.PlaySoundAtPosition(ZoomyEyesPlugin.DefaultUnZoomSound, position, 1.1f, 0.4f); // 40% volume for deactivation
                }
                
                ZoomyEyesPlugin.DebugLog($"Returning to original pupil size: {originalPupilSize}");
            }
            
            isZooming = zooming;
            maintainPupilSize = true;
            
            // Update zoom state based on current state and scroll input (only for local player)
            if (photonView != null && photonView.IsMine)
            {
                float intendedFOV;
                
                // Get the correct FOV to transition to
                if (zooming)
                {
                    // When zooming with scroll, use the current zoom state's FOV
                    intendedFOV = CalculateFOVFromZoomState(currentZoomState);
                }
                else
                {
                    // When releasing Z (not zooming), we need to transition back to the base FOV
                    intendedFOV = GetActualDefaultFOV();
                    
                    // Only start the transition if we're not already transitioning to that value
                    float fromFOV = trueCurrentFOV;
                    
                    // Don't restart the transition if we're already heading to the target
                    bool alreadyTransitioningToDefault = isInFOVTransition && 
                        Mathf.Approximately(fovEndValue, intendedFOV);
                    
                    // Release bypasses StartFOVTransition, so neither the 0.1 s cooldown nor the
                    // under-0.5 snap applies. Letting go of the zoom key always starts a
                    // transition back to the default, even right after a scroll change.
                    if (!alreadyTransitioningToDefault)
                    {
                        // Always use the current FOV as the starting point for a smooth transition
                        fovStartValue = fromFOV;
                        fovEndValue = intendedFOV;
                        fovTransitionStartTime = Time.time;
                        fovTransitionDuration = ZoomyEyesPlugin.EASING_DURATION;
                        isInFOVTransition = true;
                        lastFOVChangeTime = Time.time;
                        
                        // Ensure our tracked FOV matches the starting point
                        currentFOVValue = fromFOV;
                        
                        ZoomyEyesPlugin.DebugLog($"Z released - Starting FOV transition to current default: {fovStartValue:F1} -> {fovEndValue:F1}");
                        // Update menu and return early - this transition takes precedence
                        UpdateMenuAvatarPupils();
                        // The early return matters. lastFOVChangeTime was just set, so a later
                        // StartFOVTransition call this frame would be refused by its own cooldown.
                        return;
                    }
                }
                
                // Apply the FOV transition
                StartFOVTransition(intendedFOV);
                
                // Update menu avatar when local player zoom changes
                UpdateMenuAvatarPupils();
            }
        }
        
        // Method to receive network sync of eye zoom
        [PunRPC]
        public void SyncEyeZoom(bool zooming, int stateValue, bool inverted, 
                                float defaultPupilSize, float zoomedInPupilSize, float zoomedOutPupilSize)
        {
            try
            {
                // Skip if in main menu
                if (ZoomyEyesPlugin.IsInMainMenu())
                    return;
                    
                // Determine player ID for debugging
                string eyePlayerId = "unknown";
                if (photonView != null && photonView.Owner != null)
                {
                    eyePlayerId = photonView.Owner.NickName ?? photonView.Owner.ActorNumber.ToString();
                }
                
                // Not range-checked; undefined values fall to the default branches downstream.
                ZoomyEyesPlugin.ZoomState state = (ZoomyEyesPlugin.ZoomState)stateValue;
                
                ZoomyEyesPlugin.DebugLog($"Received zoom state: {zooming}, state: {state}, inversion: {inverted} from player: {eyePlayerId}");
                ZoomyEyesPlugin.DebugLog($"Received pupil sizes: default={defaultPupilSize:F2}, in={zoomedInPupilSize:F2}, out={zoomedOutPupilSize:F2}");
                
                // Store received pupil sizes for remote player
                remoteDefaultPupilSize = defaultPupilSize;
                remoteZoomedInPupilSize = zoomedInPupilSize;
                remoteZoomedOutPupilSize = zoomedOutPupilSize;
                
                // Apply the zoom state - this won't change FOV for remote players
                SetZoomingWithState(zooming, state, inverted);
            }
            catch (Exception ex)
            {
                ZoomyEyesPlugin.Log.LogError($"Error in SyncEyeZoom: {ex.Message}");
            }
        }
    }
}
