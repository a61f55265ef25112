// Stand-in for Kerbal Space Program's own classes (Assembly-CSharp.dll), which no package registry serves: only
// the members that Omicron and its example call. Parts, modules, the flight camera and GameData work on the
// stand-in engine in UnityEngine.cs; flight itself is left to the host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPModule : Attribute
{
    public string guiName;
    public KSPModule(string guiName) { this.guiName = guiName; }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public enum UI_Scene { None, All }

// The control of a field in the part's action window (PAW).
public class UI_Control : Attribute
{
    public UI_Scene scene, affectSymCounterparts;
    public Action<BaseField, object> onFieldChanged;
}

public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue, stepIncrement;
}

public class UI_Toggle : UI_Control { }

public class BaseField
{
    private readonly FieldInfo field;
    private readonly object host;
    public readonly UI_Control uiControlFlight;

    public BaseField(FieldInfo field, object host)
    {
        this.field = field;
        this.host = host;
        uiControlFlight = field.GetCustomAttribute<UI_Control>();
    }

    // The player moves the field's control: the field takes the value, and the control passes on the old one.
    public void SetValue(object value)
    {
        object oldValue = field.GetValue(host);
        field.SetValue(host, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        uiControlFlight?.onFieldChanged?.Invoke(this, oldValue);
    }
}

// A button in the PAW.
public class BaseEvent
{
    private readonly Action action;
    public string guiName;

    public BaseEvent(string guiName, Action action)
    {
        this.guiName = guiName;
        this.action = action;
    }

    public void Invoke() { action(); }
}

public enum StartState { None, Editor, Flying }

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel { get { return part?.vessel; } }
    public readonly Dictionary<string, BaseField> Fields = new Dictionary<string, BaseField>();
    public readonly Dictionary<string, BaseEvent> Events = new Dictionary<string, BaseEvent>();

    public void Awake()
    {
        foreach (FieldInfo f in GetType().GetFields())
            if (f.IsDefined(typeof(KSPField), true)) Fields[f.Name] = new BaseField(f, this);
        foreach (MethodInfo m in GetType().GetMethods())
        {
            KSPEvent e = m.GetCustomAttribute<KSPEvent>();
            if (e != null) Events[m.Name] = new BaseEvent(e.guiName, () => m.Invoke(this, null));
        }
        OnAwake();
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public readonly List<PartModule> Modules = new List<PartModule>();

    public T AddModule<T>() where T : PartModule, new()
    {
        T module = gameObject.AddComponent<T>();
        module.part = this;
        Modules.Add(module);
        return module;
    }

    public List<T> FindModulesImplementing<T>() { return Modules.OfType<T>().ToList(); }

    public Transform FindModelTransform(string childName)
    {
        return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == childName);
    }

    public void Start()
    {
        // Every module starts as Flying whenever the scene is flight. The game instead passes the
        // vessel's actual situation, such as PreLaunch or Landed.
        foreach (PartModule m in Modules) m.OnStart(HighLogic.LoadedSceneIsFlight ? StartState.Flying : StartState.Editor);
    }

    public void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        foreach (PartModule m in Modules) m.OnUpdate();
    }
}

/// <summary>
/// Only None and Brakes exist here; the game's KSPActionGroup also has Gear, Light, RCS, SAS, Abort
/// and custom groups.
/// </summary>
public enum KSPActionGroup { None, Brakes }

public enum KSPActionType { Toggle, Activate, Deactivate }

public class KSPActionParam
{
    public KSPActionType type;
}

public class ActionGroupList
{
    private readonly HashSet<KSPActionGroup> on = new HashSet<KSPActionGroup>();

    public bool this[KSPActionGroup group]
    {
        get { return on.Contains(group); }
        set { if (value) on.Add(group); else on.Remove(group); }
    }
}

public class FlightCtrlState
{
    public float mainThrottle;
}

public class CelestialBody
{
    public bool ocean;
}

public class Vessel : MonoBehaviour
{
    public readonly List<Part> parts = new List<Part>();
    public readonly ActionGroupList ActionGroups = new ActionGroupList();
    public readonly FlightCtrlState ctrlState = new FlightCtrlState();
    public CelestialBody mainBody = new CelestialBody();
    public double altitude, heightFromTerrain, verticalSpeed;
    public bool isActiveVessel;
    private Part referencePart;

    public Part GetReferenceTransformPart() { return referencePart; }

    // The part the vessel is controlled from; nothing here depends on the second argument.
    public void SetReferenceTransform(Part p, bool updateControlPoint = true) { referencePart = p; }
}

public class ModuleLight : PartModule
{
    public string lightName;
    public bool isOn;

    public void LightsOn() { SetLight(true); }
    public void LightsOff() { SetLight(false); }

    private void SetLight(bool on)
    {
        isOn = on;
        part.FindModelTransform(lightName).GetComponent<Light>().enabled = on;
    }
}

/// <summary>
/// Only two scenes exist here; the game also has the main menu, space center, editor and tracking
/// station.
/// </summary>
public enum GameScenes { LOADING, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public class FlightCamera : MonoBehaviour
{
    public enum TargetMode { None, Vessel }

    public static FlightCamera fetch;
    public Camera mainCamera;
    public Transform target;
    public TargetMode targetMode;

    public void SetFoV(float fov) { mainCamera.fieldOfView = fov; }

    public void SetTarget(Transform t, TargetMode mode)
    {
        target = t;
        targetMode = mode;
    }

    public void SetTargetNone() { SetTarget(null, TargetMode.None); }

    // The camera's own steering around its target stops and resumes.
    public void DeactivateUpdate() { enabled = false; }
    public void ActivateUpdate() { enabled = true; }
}

public class GameDatabase
{
    public static GameDatabase Instance;
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    // Reads every *.cfg file under the GameData folder.
    public GameDatabase(string gameDataPath)
    {
        foreach (string file in Directory.GetFiles(gameDataPath, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            nodes.AddRange(ConfigNode.Parse(File.ReadAllText(file)).nodes);
    }

    public ConfigNode[] GetConfigNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }
}

public class ConfigNode
{
    public string name;
    public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string valueName)
    {
        foreach (KeyValuePair<string, string> v in values)
            if (v.Key == valueName) return v.Value;
        return null;
    }

    // cfg text: NAME { key = value  CHILD { ... } }, a value running to the end of its line, // comments.
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        ConfigNode current = root;
        string nextName = null;
        foreach (string line in text.Split('\n'))
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            foreach (string piece in Regex.Split(comment < 0 ? line : line.Substring(0, comment), "([{}])"))
            {
                string s = piece.Trim();
                int eq = s.IndexOf('=');
                if (s == "{")
                {
                    var child = new ConfigNode(nextName);
                    current.nodes.Add(child);
                    open.Push(current);
                    current = child;
                }
                else if (s == "}") current = open.Pop();
                else if (eq >= 0) current.values.Add(new KeyValuePair<string, string>(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()));
                else if (s.Length > 0) nextName = s;
            }
        }
        return root;
    }
}

public static class TimeWarp
{
    public static float fixedDeltaTime;
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}
