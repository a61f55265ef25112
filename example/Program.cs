// The start of Omicron. It plays the game's part: loads GameData, builds one craft whose part carries the
// Omicron modules, starts them in the flight scene and runs frames, with the player's actions read from
// standard input, one a line, and a line of the craft's state printed after each.
using System;
using System.Linq;
using Omicron;
using TMPro;
using UnityEngine;

public class Game
{
    /// <summary>
    /// Each Frame runs one physics step and one frame of 0.02 s, so "fly 1" runs 50 frames.
    /// </summary>
    public const float Step = 0.02f;
    /// <summary>
    /// Thrust at full throttle is twice gravity. Throttle 0.5 therefore holds the craft still,
    /// throttle 1 climbs at +9.81 m/s² and throttle 0 falls at −9.81 m/s².
    /// </summary>
    private const double Gravity = 9.81, FullThrust = 2 * Gravity;

    public readonly Vessel vessel;
    public readonly Part part;
    public double ground; // altitude of the terrain under the craft; the sea, where the body has one, is at 0 m

    public Game(string gameData)
    {
        // The statics are set before the part is built because AddModule runs each module's Awake
        // at once, and anything Awake reads must already exist.
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        GameDatabase.Instance = new GameDatabase(gameData);
        TimeWarp.fixedDeltaTime = Time.deltaTime = Step;
        FlightInputHandler.state = new FlightCtrlState();
        // Constructing each font is enough: every engine Object adds itself to the live list that
        // Resources.FindObjectsOfTypeAll searches.
        new TMP_FontAsset { name = "LiberationSans SDF" };
        new TMP_FontAsset { name = "Digital SDF" };
        // The camera hangs under a pivot named FlightCameraPivot. State reports the camera's
        // parent name, so "camera on FlightCameraPivot fov 60" is the normal view, with 60 being
        // the Camera default.
        FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
        FlightCamera.fetch.mainCamera = FlightCamera.fetch.gameObject.AddComponent<Camera>();
        FlightCamera.fetch.transform.parent = new GameObject("FlightCameraPivot").transform;
        vessel = new GameObject("Omicron craft").AddComponent<Vessel>();
        vessel.isActiveVessel = true;
        // The craft has this one part, which also becomes the vessel's reference part (its control
        // point).
        part = AddPart();
        vessel.SetReferenceTransform(part);
    }

    // A part as the game loads it: a blank placeholder of its model, then its modules.
    public Part AddPart()
    {
        // The part is a child of the vessel's transform and is listed in vessel.parts, which is
        // the list Send walks.
        Part p = new GameObject("omicronPart").AddComponent<Part>();
        p.transform.SetParent(vessel.transform);
        p.vessel = vessel;
        vessel.parts.Add(p);
        Transform model = Child(p.transform, "model");
        // FindModelTransform searches every descendant of the part, inactive ones included, so
        // these need no fixed depth under "model".
        foreach (string name in new[] { "cam_locator", "Info_Left_LED", "Info_right_LED" }) Child(model, name);
        // Six screen transforms are built: hover, alt_set and alt_value, once for the left side
        // and once for the right. Each gets a mesh 0.2 × 0.01 × 0.05 in size.
        foreach (string side in new[] { "left", "right" })
            foreach (string screen in new[] { "tmp_Hover_", "tmp_Hover_alt_set_", "tmp_Hover_alt_value_" })
                Child(model, screen + side).gameObject.AddComponent<MeshFilter>().mesh = new Mesh { bounds = new Bounds { size = new Vector3(0.2f, 0.01f, 0.05f) } };
        // Lights "light1" and "light2" start disabled, each with a ModuleLight naming it. The
        // modules are added in this order, so "light 1" in Do reaches light1.
        for (int i = 1; i <= 2; i++)
        {
            Child(model, "light" + i).gameObject.AddComponent<Light>().enabled = false;
            p.AddModule<ModuleLight>().lightName = "light" + i;
        }
        // Part.Start and Part.Update visit the modules in the order they were added here.
        p.AddModule<ModuleOmicronBreakLights>();
        p.AddModule<ModuleOmicronCamera>();
        p.AddModule<ModuleOmicronHover>();
        return p;
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent);
        return t;
    }

    /// <summary>
    /// Part.Start reacts to this message by starting each module in the Flying state, because the
    /// constructor set the scene to FLIGHT.
    /// </summary>
    public void Start() { Send("Start"); }

    // One physics step, then one frame, with these keys held.
    public void Frame(params KeyCode[] keys)
    {
        // Keys are set before FixedUpdate. A key counts as newly pressed only on the first of
        // consecutive frames that hold it: "key PageUp 40" presses once and holds for 40 frames.
        Input.SetKeys(keys);
        Send("FixedUpdate");
        // The throttle is copied from the input state only after FixedUpdate, so a value written
        // there during FixedUpdate drives this same step.
        vessel.ctrlState.mainThrottle = FlightInputHandler.state.mainThrottle;
        // This is Euler integration over one step. At throttle 0 the vertical speed drops by 9.81
        // × 0.02 = 0.1962 m/s each frame.
        vessel.verticalSpeed += (FullThrust * vessel.ctrlState.mainThrottle - Gravity) * Step;
        vessel.altitude += vessel.verticalSpeed * Step;
        // With an ocean, the floor is never below sea level. For example, ground −100 gives a
        // floor at 0 m.
        double floor = vessel.mainBody.ocean ? Math.Max(ground, 0) : ground;
        if (vessel.altitude <= floor)
        {
            vessel.altitude = floor;
            // Landing stops any downward speed but keeps upward speed, so the craft can still lift
            // off.
            vessel.verticalSpeed = Math.Max(vessel.verticalSpeed, 0);
        }
        // Height is measured from the ground, not from the floor. Resting on the sea above ground
        // −100 therefore gives a height of 100 m.
        vessel.heightFromTerrain = vessel.altitude - ground;
        // Update runs after the new altitude and speed are in place, so the displays show this
        // step's result.
        Send("Update");
    }

    private void Send(string message)
    {
        // The parts list is copied so that a handler adding or removing parts does not break the
        // loop.
        foreach (Part p in vessel.parts.ToArray()) p.gameObject.SendMessage(message);
    }

    // One of the player's actions, then a frame; false once the part is destroyed.
    public bool Do(string line)
    {
        // An empty line makes the first word null, which falls to the "unknown action" error. A
        // missing second or third word throws IndexOutOfRangeException; Main catches and prints
        // both.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w.FirstOrDefault())
        {
            case "brakes": vessel.ActionGroups[KSPActionGroup.Brakes] = On(w[1]); break;
            case "light":
                // The light number counts from 1 in module order; "light 0" throws.
                ModuleLight light = part.FindModulesImplementing<ModuleLight>()[int.Parse(w[1]) - 1];
                if (On(w[2])) light.LightsOn(); else light.LightsOff();
                break;
            // The first module holding an event of that name runs it, just as its button would.
            case "event": Holding(w[1], m => m.Events.ContainsKey(w[1])).Events[w[1]].Invoke(); break;
            case "action":
                // The method must be public and marked KSPAction. Its mode word is parsed without
                // regard to case, so "toggle", "activate" and "deactivate" all work.
                PartModule module = Holding(w[1], m => m.GetType().GetMethod(w[1])?.IsDefined(typeof(KSPAction), true) == true);
                module.GetType().GetMethod(w[1]).Invoke(module, new object[] { new KSPActionParam { type = Enum.Parse<KSPActionType>(w[2], true) } });
                break;
            // The value stays a string here; BaseField.SetValue converts it to the field's type
            // with the invariant culture.
            case "set": Holding(w[1], m => m.Fields.ContainsKey(w[1])).Fields[w[1]].SetValue(w[2]); break;
            case "key":
                KeyCode key = Enum.Parse<KeyCode>(w[1], true);
                for (int i = w.Length > 2 ? int.Parse(w[2]) : 1; i > 0; i--) Frame(key);
                break;
            case "fly":
                // Seconds are rounded to whole frames: 0.1 / 0.02 gives 5 frames, plus the
                // trailing frame.
                for (int i = (int)Math.Round(double.Parse(w[1]) / Step); i > 0; i--) Frame();
                break;
            case "quit":
                // The part is taken out of vessel.parts first so that it gets no further messages.
                // Destroy then sends OnDestroy to its components. No trailing frame follows.
                vessel.parts.Remove(part);
                UnityEngine.Object.Destroy(part.gameObject);
                return false;
            default: throw new ArgumentException("unknown action: " + line);
        }
        // Every action other than quit ends with a frame that holds no keys, so its effects show
        // in the next State line.
        Frame();
        return true;
    }

    private PartModule Holding(string name, Func<PartModule, bool> holds)
    {
        // When several modules match, the first in module order wins.
        return part.Modules.FirstOrDefault(holds) ?? throw new ArgumentException("no part module has " + name);
    }

    private static bool On(string word)
    {
        // Only the exact words "on" and "off" are accepted; "On" throws.
        return word == "on" || (word == "off" ? false : throw new ArgumentException("on or off, not " + word));
    }

    private static string OnOff(bool on) { return on ? "on" : "off"; }

    public string State()
    {
        FlightCamera camera = FlightCamera.fetch;
        var lights = part.FindModulesImplementing<ModuleLight>().Select((l, i) =>
            $"light {i + 1} {OnOff(l.isOn)} {part.FindModelTransform(l.lightName).GetComponent<Light>().intensity:0.00}");
        var leds = new[] { "Info_Left_LED", "Info_right_LED" }.Select(n => OnOff(part.FindModelTransform(n).gameObject.activeSelf));
        // These are the screen texts found depth first from the part, inactive ones included, in
        // the order the children were added.
        var screens = part.GetComponentsInChildren<TextMeshPro>(true).Select(t => $"\"{t.text}\"");
        // The invariant culture keeps decimal points as dots on any machine, which the tests'
        // string checks rely on.
        return FormattableString.Invariant($"brakes {OnOff(vessel.ActionGroups[KSPActionGroup.Brakes])} | {string.Join(" | ", lights)} | camera on {camera.transform.parent?.name} fov {camera.mainCamera.fieldOfView:0} | altitude {vessel.altitude:0.00} m, vertical speed {vessel.verticalSpeed:0.00} m/s, throttle {vessel.ctrlState.mainThrottle:0.00} | LEDs {string.Join(" ", leds)} | screens {string.Join(" ", screens)}");
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        // Without an argument, the GameData path is taken relative to the working directory.
        var game = new Game(args.Length > 0 ? args[0] : "src/GameData");
        game.Start();
        Console.WriteLine(game.State());
        for (string line; (line = Console.ReadLine()) != null;)
        {
            try
            {
                // State is printed even after quit so that the final state is shown before the
                // loop ends.
                bool flying = game.Do(line);
                Console.WriteLine(game.State());
                if (!flying) break;
            }
            catch (Exception e)
            {
                // Reflection wraps errors thrown inside a module's event or action, so the inner
                // message is the one printed. The failing line prints no state and reading
                // continues.
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
    }
}
