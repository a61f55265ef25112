/*
 * Drives a part's lights from the vessel's Brakes action group. OnStart pairs each matching
 * ModuleLight with the Unity Light under its transform. OnUpdate watches for brake changes and
 * hands each entry to EnterBrakeMode. That method either switches a dark light on (ForcedOn) or
 * marks a lit one for an intensity boost (Boosted). On release, each entry is put back as it was
 * and set to Idle, so the part's own light controls act normally again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Omicron
{
    [KSPModule("ModuleOmicronBreakLights")]
    public class ModuleOmicronBreakLights : PartModule
    {
        /// <summary>
        /// An empty value matches every ModuleLight on the part; otherwise only modules whose
        /// lightName equals this value are used.
        /// </summary>
        [KSPField]
        public string lightName = string.Empty;

        [KSPField]
        public float brightnessBoost = 1.8f;

        /// <summary>
        /// Idle means untouched, ForcedOn means switched on by braking, and Boosted means it was
        /// already on and its intensity is raised.
        /// </summary>
        private enum Mode { Idle, ForcedOn, Boosted }

        private class LightEntry
        {
            public ModuleLight Module;
            public Light Light;
            public Mode Mode;
            /// <summary>
            /// Captured on entering Boosted; it is the base for the boost and also the value
            /// restored on release.
            /// </summary>
            public float PreBoostIntensity;
        }

        private readonly List<LightEntry> lights = new List<LightEntry>();
        private bool initialized;
        private bool lastBrakeState;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (state == StartState.Editor) return;

            lights.Clear();
            foreach (ModuleLight ml in part.FindModulesImplementing<ModuleLight>())
            {
                if (!string.IsNullOrEmpty(lightName) && ml.lightName != lightName)
                    continue;

                Transform t = part.FindModelTransform(ml.lightName);
                // Light stays null if no transform or component is found; boosting and restoring
                // then skip it, but forcing on still works through the module.
                Light l = t != null ? t.GetComponent<Light>() : null;

                lights.Add(new LightEntry { Module = ml, Light = l });
            }

            // With no matching lights, OnUpdate does nothing for the life of the part.
            initialized = lights.Count > 0;
            if (!initialized) return;

            // Seeding from the current brake state keeps the first OnUpdate from seeing a false
            // change.
            lastBrakeState = vessel != null && vessel.ActionGroups[KSPActionGroup.Brakes];

            // Catch the saved state: if brakes are already on, force lights before flight.
            if (lastBrakeState)
            {
                foreach (LightEntry e in lights)
                    EnterBrakeMode(e);
            }
        }

        public override void OnUpdate()
        {
            if (!initialized || !HighLogic.LoadedSceneIsFlight || vessel == null) return;

            bool brakeOn = vessel.ActionGroups[KSPActionGroup.Brakes];

            // Lights change only on a brake transition, so the player can toggle them between
            // transitions.
            if (brakeOn != lastBrakeState)
            {
                lastBrakeState = brakeOn;
                foreach (LightEntry e in lights)
                {
                    if (brakeOn)
                    {
                        EnterBrakeMode(e);
                    }
                    else
                    {
                        // Restore and step aside, letting PAW control resume.
                        if (e.Mode == Mode.ForcedOn)
                        {
                            e.Module.LightsOff();
                        }
                        else if (e.Mode == Mode.Boosted && e.Light != null)
                        {
                            e.Light.intensity = e.PreBoostIntensity;
                        }
                        e.Mode = Mode.Idle;
                    }
                }
            }

            // While braking, re-assert boost every frame so it isn't overwritten.
            if (brakeOn)
            {
                // Multiplying the saved base rather than the current intensity keeps the value
                // from growing each frame.
                foreach (LightEntry e in lights)
                    if (e.Mode == Mode.Boosted && e.Light != null)
                        e.Light.intensity = e.PreBoostIntensity * brightnessBoost;
            }
        }

        private void EnterBrakeMode(LightEntry entry)
        {
            if (entry.Module.isOn)
            {
                entry.Mode = Mode.Boosted;
                entry.PreBoostIntensity = entry.Light != null ? entry.Light.intensity : 0f;
                // Already on — intensity gets raised in OnUpdate.
            }
            else
            {
                entry.Mode = Mode.ForcedOn;
                entry.Module.LightsOn();
            }
        }
    }
}
