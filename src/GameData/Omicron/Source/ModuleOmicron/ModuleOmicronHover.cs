/*
 * Holds a chosen height above ground by writing the vessel's main throttle each physics step. It
 * also shows the hover state on six text panels and two LED objects in the part model. A toggle
 * flips autopilotEnabled, resets the PID and seeds the smoothed throttle from the current
 * throttle. While enabled, height error sets a vertical speed target, and a PID on the speed error
 * offsets a baseline throttle. Key bindings are read once from an OMICRON_VTOL_SETTINGS config
 * node and shared by all instances, and a short guard after each toggle puts back the vessel's
 * control point if it changed.
 */
using System;
using UnityEngine;
using TMPro;

namespace Omicron
{
    [KSPModule("ModuleOmicronHover")]
    public class ModuleOmicronHover : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Hover Mode")]
        [UI_Toggle(affectSymCounterparts = UI_Scene.All, scene = UI_Scene.All)]
        public bool autopilotEnabled = false;

        /// <summary>
        /// The altitude keys in Update change this same value within the same 0 to 250 m range.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Hover Altitude (m)")]
        [UI_FloatRange(minValue = 0f, maxValue = 250f, stepIncrement = 0.1f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float targetAGL = 0f;

        /// <summary>
        /// Throttle held when the PID output is zero; the PID output is added to it.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Hover Throttle Baseline")]
        [UI_FloatRange(minValue = 0.2f, maxValue = 0.95f, stepIncrement = 0.01f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float hoverThrottleBaseline = 0.5f;

        /// <summary>
        /// Smoothing rate per second; multiplied by the physics step, it is the fraction of the gap
        /// to the raw target closed each step.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Throttle Response")]
        [UI_FloatRange(minValue = 0.25f, maxValue = 0.85f, stepIncrement = 0.05f, scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public float throttleResponse = 0.5f;

        // Settings
        private readonly String LED_Name_left = "Info_Left_LED";
        private readonly String LED_Name_right = "Info_right_LED";
        
        // LCD panel names
        private readonly String ScreenNameHo = "tmp_Hover_left";
        private readonly String ScreenNameHoR = "tmp_Hover_right";
        private readonly String ScreenNameHoAlt = "tmp_Hover_alt_set_left";
        private readonly String ScreenNameHoAltR = "tmp_Hover_alt_set_right";
        private readonly String ScreenNameHoAltVal = "tmp_Hover_alt_value_left";
        private readonly String ScreenNameHoAltValR = "tmp_Hover_alt_value_right";

        /// <summary>
        /// Seconds left before the "Hover mode off" text is cleared.
        /// </summary>
        private float ScreenTimerHo = 3f;

        // Default keys, overridable via settings
        private static bool settingsLoaded = false;
        private static KeyCode keyToggle = KeyCode.Home;
        private static KeyCode keyAltUp  = KeyCode.PageUp;
        private static KeyCode keyAltDown= KeyCode.PageDown;

        // Variables
        private readonly Color32 HoverColor = new Color32(225, 235, 255, 255);
        private Transform LEDglass_left;
        private Transform LEDglass_right;
        private TextMeshPro LCDTextMeshHo;
        private TextMeshPro LCDTextMeshHoR;
        private TextMeshPro LCDTextMeshHoAlt;
        private TextMeshPro LCDTextMeshHoAltR;
        private TextMeshPro LCDTextMeshHoAltVal;
        private TextMeshPro LCDTextMeshHoAltValR;
        /// <summary>
        /// Set once the "off" texts are written, so they are written only on the first step after
        /// disabling and the timer runs afterwards.
        /// </summary>
        private bool pointerHo = false;
        private TMP_FontAsset[] loadedFonts;
        private const float HoverFontSizeMax = 0.12f;

        // PID Class
        private class PID
        {
            public double Kp, Ki, Kd;
            /// <summary>
            /// NaN marks that there is no previous error, so the first Compute after construction
            /// or Reset gives no derivative kick.
            /// </summary>
            private double integral, lastError = double.NaN;

            public PID(double kp, double ki, double kd) 
            { 
                this.Kp = kp;
                this.Ki = ki;
                this.Kd = kd; 
            }

            /// <summary>
            /// Integral is a running sum of error times dt, and derivative is the change in error
            /// over dt; errors 2.7 then 2.5 with dt 0.02 give a derivative of -10.
            /// </summary>
            public double Compute(double error, double dt)
            {
                integral += error * dt; 
                double derivative = double.IsNaN(lastError) ? 0 : (error - lastError) / dt; 
                lastError = error;
                return (Kp * error) + (Ki * integral) + (Kd * derivative);
            }
        
            public void Reset()
            {
                integral = 0;
                lastError = double.NaN;
            }
        }

        private PID altPID;
        /// <summary>
        /// Smoothed throttle carried between physics steps; this is the value written to the flight
        /// controls.
        /// </summary>
        private float currentThrottle = 0f;

        /// <summary>
        /// Only the first matching node is read; missing or unparseable values keep the defaults
        /// set above.
        /// </summary>
        private void LoadSettings()
        {
            if (settingsLoaded) return;
            ConfigNode[] settings = GameDatabase.Instance.GetConfigNodes("OMICRON_VTOL_SETTINGS");
            if (settings.Length > 0)
            {
                ConfigNode node = settings[0];
                TryParseKey(node, "KeyToggleAutopilot", ref keyToggle);
                TryParseKey(node, "KeyAltUp", ref keyAltUp);
                TryParseKey(node, "KeyAltDown", ref keyAltDown);
            }
            settingsLoaded = true;
        }

        private void TryParseKey(ConfigNode node, string name, ref KeyCode key)
        {
            string val = node.GetValue(name);
            if (!string.IsNullOrEmpty(val))
            {
                // Parsing ignores case, so "pageup" resolves to PageUp; a bad name logs a warning
                // and leaves the key unchanged.
                try { key = (KeyCode)Enum.Parse(typeof(KeyCode), val, true); }
                catch { Debug.LogWarning($"[OmicronHover] Invalid key: {name}"); }
            }
        }

        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Toggle Hover Mode")]
        public void ToggleAutopilot()
        {
            // Remembered so FixedUpdate can undo a control point change that happens right after
            // the toggle.
            preToggleControlPart = vessel != null ? vessel.GetReferenceTransformPart() : null;
            autopilotEnabled = !autopilotEnabled;
            if (autopilotEnabled && altPID != null) altPID.Reset();
            if (autopilotEnabled)
                currentThrottle = vessel.ctrlState.mainThrottle;
            // The guard stays armed for three physics steps.
            controlPointGuardFrames = 3;
        }

        [KSPAction("Toggle Hover Mode")]
        public void ToggleAutopilotAction(KSPActionParam param) { ToggleAutopilot(); }

        // ==========================================
        // DEFENSIVE RESET FIELDS
        // ==========================================
        private Part preToggleControlPart;
        private int controlPointGuardFrames;
        // ==========================================

        public override void OnAwake() 
        {
            // Collected once here; CreatePanelText gives every panel the asset at index 1.
            loadedFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            LoadSettings();
            // These gains match the ones RunAltitudeHold writes every step.
            if (altPID == null) altPID = new PID(0.65f, 0.012f, 0.45f);

            Transform[] allTransforms = part.GetComponentsInChildren<Transform>();
            foreach (Transform t in allTransforms)
            {
                if (t.name.Equals(LED_Name_left, StringComparison.Ordinal) || 
                    t.name.Equals(LED_Name_right, StringComparison.Ordinal))
                {
                    // LED objects start hidden; UpdateHoverDisplay shows them while hover mode is
                    // on.
                    t.gameObject.SetActive(false);
                }
            }
        }

        private TextMeshPro CreatePanelText(string screenName, float fontSizeMax)
        {
            Transform panelTransform = part.FindModelTransform(screenName);
            GameObject textObj = new GameObject(screenName + "_TMP");
            // Passing false keeps the local values, so the text sits at the panel's origin and is
            // then turned to face out of the panel.
            textObj.transform.SetParent(panelTransform, false);
            textObj.transform.localPosition = Vector3.zero;
            textObj.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);

            TextMeshPro tmp = textObj.AddComponent<TextMeshPro>();
            Mesh mesh = panelTransform.GetComponent<MeshFilter>().mesh;
            Vector3 scale = panelTransform.localScale;
            Vector3 worldSize = Vector3.Scale(mesh.bounds.size, scale);
            // The text area is the panel mesh's x and z extent times the panel scale, plus 25
            // percent.
            tmp.gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(worldSize.x * 1.25f, worldSize.z * 1.25f);
            // The inverse scale cancels the panel's own scale on the text. A panel scaled (2, 1,
            // 0.5) gives the text (0.5, 1, 2), and a zero axis is left at 1.
            textObj.transform.localScale = new Vector3(scale.x != 0 ? 1f/scale.x : 1f, scale.y != 0 ? 1f/scale.y : 1f, scale.z != 0 ? 1f/scale.z : 1f);

            tmp.enableAutoSizing = true;
            tmp.fontSizeMax = fontSizeMax;
            tmp.fontSizeMin = 0.01f;
            tmp.color = HoverColor;
            tmp.font = loadedFonts[1];
            tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.text = "";
            return tmp;
        }

        /// <summary>
        /// Builds the six text panels in every scene but looks up the LED transforms only in
        /// flight, the only scene where UpdateHoverDisplay runs.
        /// </summary>
        public void Start()
        {
            if (altPID == null) altPID = new PID(0.65f, 0.012f, 0.45f);

            // Setup LCDs
            LCDTextMeshHo = CreatePanelText(ScreenNameHo, HoverFontSizeMax);
            LCDTextMeshHoR = CreatePanelText(ScreenNameHoR, HoverFontSizeMax);
            LCDTextMeshHoAlt = CreatePanelText(ScreenNameHoAlt, HoverFontSizeMax);
            LCDTextMeshHoAltR = CreatePanelText(ScreenNameHoAltR, HoverFontSizeMax);
            LCDTextMeshHoAltVal = CreatePanelText(ScreenNameHoAltVal, HoverFontSizeMax);
            LCDTextMeshHoAltValR = CreatePanelText(ScreenNameHoAltValR, HoverFontSizeMax);

            if (HighLogic.LoadedSceneIsFlight)
            {
                LEDglass_left = Utils.FindRecursive(part.transform, LED_Name_left);
                LEDglass_right = Utils.FindRecursive(part.transform, LED_Name_right);
            }
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.isActiveVessel) return;

            // Handle Keyboard Inputs
            if (Input.GetKeyDown(keyToggle)) ToggleAutopilot();
            // GetKey repeats every frame while held, so the change rate follows the frame rate:
            // 0.5 m per frame is 30 m/s at 60 frames per second.
            if (Input.GetKey(keyAltUp)) targetAGL = Mathf.Clamp(targetAGL + 0.5f, 0f, 250f);
            if (Input.GetKey(keyAltDown)) targetAGL = Mathf.Clamp(targetAGL - 0.5f, 0f, 250f);
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.isActiveVessel) return;

            // Restore the control point if it changed right after toggling
            if (controlPointGuardFrames > 0)
            {
                // For up to three steps after a toggle, a change of reference part is reverted
                // once and the guard then ends.
                controlPointGuardFrames--;
                if (preToggleControlPart != null && vessel.GetReferenceTransformPart() != preToggleControlPart)
                {
                    vessel.SetReferenceTransform(preToggleControlPart, true);
                    controlPointGuardFrames = 0;
                }
            }

            if (autopilotEnabled)
            {
                RunAltitudeHold();
            }

            // Runs whether or not hover is on, so the "off" text and its timer still update.
            UpdateHoverDisplay();
        }

        private void UpdateHoverDisplay()
        {
            if (autopilotEnabled)
            {
                LEDglass_left.gameObject.SetActive(true);
                LEDglass_right.gameObject.SetActive(true);
                pointerHo = false;
                LCDTextMeshHo.text = "Hover mode on";
                LCDTextMeshHoR.text = "Hover mode on";
                LCDTextMeshHoAlt.text = "Altitude set";
                LCDTextMeshHoAltR.text = "Altitude set";
                string altStr = targetAGL.ToString("0.0") + "m";
                LCDTextMeshHoAltVal.text = altStr;
                LCDTextMeshHoAltValR.text = altStr;
            }
            else
            {
                // First step after disabling writes the "off" state once.
                if (!pointerHo)
                {
                    ScreenTimerHo = 3f;
                    LCDTextMeshHo.text = "Hover mode off";
                    LCDTextMeshHoR.text = "Hover mode off";
                    LCDTextMeshHoAlt.text = "";
                    LCDTextMeshHoAltR.text = "";
                    LCDTextMeshHoAltVal.text = "";
                    LCDTextMeshHoAltValR.text = "";
                    LEDglass_left.gameObject.SetActive(false);
                    LEDglass_right.gameObject.SetActive(false);
                    pointerHo = true;
                }
                else
                {
                    // Inside FixedUpdate, Time.deltaTime gives the fixed step, so this counts down
                    // in game seconds. After 3 s the main texts clear and the timer restarts.
                    ScreenTimerHo -= Time.deltaTime;
                    if (ScreenTimerHo < 0f)
                    {
                        LCDTextMeshHo.text = "";
                        LCDTextMeshHoR.text = "";
                        ScreenTimerHo = 3f;
                    }
                }
            }
        }

        private void RunAltitudeHold()
        {
            // Terrain / Altitude Logic
            double actualHeight;

            // Over a body with an ocean, a terrain height more than 8 m above altitude means the
            // ground is seabed, so the height above sea level is used instead.
            if (vessel.mainBody.ocean && (vessel.heightFromTerrain > vessel.altitude + 8.0))
            {
                actualHeight = vessel.altitude;
            }
            else
            {
                actualHeight = vessel.heightFromTerrain;
                // Non-numeric or negative terrain readings also fall back to altitude.
                if (double.IsNaN(actualHeight) || actualHeight < 0)
                {
                    actualHeight = vessel.altitude;
                }
            }

            // ==========================================
            // VELOCITY-DRIVEN ALTITUDE CONTROL
            // ==========================================
            
            // 1. Calculate Altitude Error (How far off are we?)
            double altError = targetAGL - actualHeight;

            // 2. Velocity Setpoint (Outer Loop)
            // Target descent/ascent speed limited between -7.0 m/s and +7.0 m/s
            double targetVelocity = Mathf.Clamp((float)(altError * 0.45), -7.0f, 7.0f);

            // 3. Real-time Vertical Velocity from vessel
            double currentVelocity = vessel.verticalSpeed;

            // 4. Velocity PID Error (Inner Loop)
            double velocityError = targetVelocity - currentVelocity;

            // 5. Fixed PID Gains
            altPID.Kp = 0.65f;
            // The gains are rewritten every step, so they always hold these values when Compute
            // runs.
            altPID.Ki = 0.012f;
            altPID.Kd = 0.45f;
            
            // 6. PID output drives throttle offset from a fixed baseline
            double pidOutput = altPID.Compute(velocityError, TimeWarp.fixedDeltaTime);
            // Example with target 10 m, height 4 m, vertical speed 0 and a 0.02 s step: the error
            // of 6 gives a speed target of 2.7 m/s. The first PID output is 0.65×2.7 + 0.012×0.054
            // ≈ 1.756, so the raw throttle is 0.5 + 1.756 ≈ 2.256.
            float rawTargetThrottle = hoverThrottleBaseline + (float)pidOutput;
            
            // Smoothed throttle response
            float response = throttleResponse * TimeWarp.fixedDeltaTime;
            
            // Lerp clamps its fraction to 0..1. Continuing the example with response 0.5, the
            // fraction is 0.01, so a throttle of 0.3 moves to about 0.32 this step.
            currentThrottle = Mathf.Lerp(currentThrottle, rawTargetThrottle, response);
            // The raw target can go above 1 or below 0; the clamp keeps the written throttle in
            // range.
            currentThrottle = Mathf.Clamp01(currentThrottle);

            // Overwrites the player's throttle every physics step while hover is on.
            FlightInputHandler.state.mainThrottle = currentThrottle;
        }
    }
}
