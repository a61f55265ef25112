/*
 * Lets a part take over the flight camera. A toggle from the part menu or an action group goes
 * through SetCameraState, which clears any other active camera of this type on the same vessel. It
 * then either parents the FlightCamera to the part's "cam_locator" transform at the chosen field
 * of view, or puts the camera back. The original parent, pose and field of view live in static
 * fields shared by every instance, saved only on the first takeover, so switching between cameras
 * still returns to the original view. OnDestroy restores the camera and removes the slider
 * handler.
 */
using UnityEngine;

namespace Omicron
{
    [KSPModule("ModuleOmicronCamera")]
    public class ModuleOmicronCamera : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Camera FOV"),
         UI_FloatRange(minValue = 20f, maxValue = 120f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float cameraFOV = 80f;
        
        /// <summary>
        /// Falls back to the part's root transform when the model has no "cam_locator".
        /// </summary>
        private Transform cameraLocator; 
        public bool isCameraActive = false;
        
        // Global camera state
        private static bool isGlobalCameraHijacked = false;
        /// <summary>
        /// Static, so any instance can restore what another instance saved.
        /// </summary>
        private static Transform savedParent = null;
        private static Vector3 savedLocalPos;
        private static Quaternion savedLocalRot;
        private static float savedFOV = 60f;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (state == StartState.Editor || !HighLogic.LoadedSceneIsFlight) return;

            cameraLocator = part.FindModelTransform("cam_locator");
            if (cameraLocator == null) 
            {
                Debug.LogWarning("[Omicron] 'cam_locator' transform not found! Defaulting to part root.");
                cameraLocator = part.transform; 
            }

            // Subscribe to KSP's built-in slider event
            UI_FloatRange fovSlider = (UI_FloatRange)Fields["cameraFOV"].uiControlFlight;
            if (fovSlider != null)
            {
                // While this camera is active the handler applies slider moves at once; otherwise
                // the value waits until the next takeover.
                fovSlider.onFieldChanged += OnFovSliderChanged;
            }
        }

        // Triggered instantly by dragging the KSP UI slider
        private void OnFovSliderChanged(BaseField field, object oldFieldValueObj)
        {
            if (isCameraActive && FlightCamera.fetch != null)
            {
                FlightCamera.fetch.SetFoV(cameraFOV);
            }
        }
        
        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Activate Omicron Cam")]
        public void ToggleCameraEvent()
        {
            SetCameraState(!isCameraActive);
        }

        [KSPAction("Toggle Omicron Cam")]
        public void ToggleCameraAction(KSPActionParam param)
        {
            // Activate and Deactivate force a state; any other action type toggles.
            bool activate = isCameraActive;
            if (param.type == KSPActionType.Activate) activate = true;
            else if (param.type == KSPActionType.Deactivate) activate = false;
            else activate = !isCameraActive;

            SetCameraState(activate);
        }
        
        private void SetCameraState(bool activate)
        {
            // Repeated requests for the current state do nothing, so a restore never runs twice.
            if (isCameraActive == activate) return;

            isCameraActive = activate;
            if (isCameraActive)
            {
                // Deactivate any other Omicron camera on this vehicle
                foreach (Part p in vessel.parts)
                {
                    foreach (PartModule m in p.Modules)
                    {
                        if (m is ModuleOmicronCamera other && other != this && other.isCameraActive)
                        {
                            // Only the flag and label change here and RestoreCamera is skipped.
                            // The saved original view stays in place while HijackCamera below
                            // moves the camera off the other locator.
                            other.isCameraActive = false;
                            other.Events["ToggleCameraEvent"].guiName = "Activate Omicron Cam";
                        }
                    }
                }
                HijackCamera();
                Events["ToggleCameraEvent"].guiName = "Deactivate Omicron Cam";
            }
            else
            {
                RestoreCamera();
                Events["ToggleCameraEvent"].guiName = "Activate Omicron Cam";
            }
        }
        
        private void HijackCamera()
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || cameraLocator == null) return;

            // Taking over from one camera to another leaves the first saved view untouched.
            if (!isGlobalCameraHijacked)
            {
                savedParent = fc.transform.parent;
                savedLocalPos = fc.transform.localPosition;
                savedLocalRot = fc.transform.localRotation;
                savedFOV = fc.mainCamera.fieldOfView;
                isGlobalCameraHijacked = true;
            }

            fc.SetTargetNone();
            // Stops the camera's own target following so it does not override the parented pose.
            fc.DeactivateUpdate();

            // Direct transform parenting — real-time frame sync
            fc.transform.parent = cameraLocator;
            // Zero local offset and rotation put the camera exactly on the locator, so it moves
            // with the part each frame.
            fc.transform.localPosition = Vector3.zero;
            fc.transform.localRotation = Quaternion.identity;

            fc.SetFoV(cameraFOV);
        }
        
        private void RestoreCamera()
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || !isGlobalCameraHijacked) return;
            
            fc.transform.parent = savedParent;
            fc.transform.localPosition = savedLocalPos;
            fc.transform.localRotation = savedLocalRot;
            fc.SetFoV(savedFOV);
            
            fc.ActivateUpdate();
            if (vessel != null && HighLogic.LoadedScene == GameScenes.FLIGHT) 
            {
                // The camera is aimed back at this vessel only in the flight scene.
                fc.SetTarget(vessel.transform, FlightCamera.TargetMode.Vessel);
            }
            
            isGlobalCameraHijacked = false;
        }
        
        private void OnDestroy()
        {
            // Returns the camera if the part is destroyed while its view is active.
            if (isCameraActive) RestoreCamera();
            if (HighLogic.LoadedSceneIsFlight)
            {
                UI_FloatRange fovSlider = (UI_FloatRange)Fields["cameraFOV"].uiControlFlight;
                if (fovSlider != null)
                {
                    fovSlider.onFieldChanged -= OnFovSliderChanged;
                }
            }
        }
    }
}
