// Stand-in for the game's own classes (the global namespace of the game's assembly): the world's
// object index and prefabs, the player, the minimap with its fog of war, input, the message hud
// and the text box. The host's part sets them up and drives them; nothing here is the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same text on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>Set by the host while the hammer is out.</summary>
    public bool m_placeMode;

    public bool InPlaceMode() => m_placeMode;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }
}

public class Minimap : MonoBehaviour
{
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;

    // The fog of war: one flag per map pixel, the texture centred on the world origin.
    private bool[] m_explored;
    private bool[] m_exploredOthers;

    public static Minimap instance { get; private set; }

    private void Awake() => instance = this;

    private void Start() => SetupExplored();

    private void SetupExplored()
    {
        m_explored = m_explored ?? new bool[m_textureSize * m_textureSize];
        m_exploredOthers = m_exploredOthers ?? new bool[m_textureSize * m_textureSize];
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Marks the map pixels within radius of a spot explored, by this player or shared by others.</summary>
    public void Explore(Vector3 p, float radius, bool byOthers = false)
    {
        SetupExplored();
        bool[] explored = byOthers ? m_exploredOthers : m_explored;
        int half = m_textureSize / 2;
        float cx = p.x / m_pixelSize + half, cy = p.z / m_pixelSize + half, r = radius / m_pixelSize;
        for (int y = Math.Max(0, (int)(cy - r)); y <= Math.Min(m_textureSize - 1, (int)(cy + r) + 1); y++)
        {
            for (int x = Math.Max(0, (int)(cx - r)); x <= Math.Min(m_textureSize - 1, (int)(cx + r) + 1); x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    explored[y * m_textureSize + x] = true;
                }
            }
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;

    public long GetWorldUID() => m_worldUID;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
}

/// <summary>One object of the world save: prefab, place and named values.</summary>
public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly int m_prefab;

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public ZDOID m_uid { get; }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
    }

    public static MessageHud instance;

    /// <summary>The messages shown, oldest first.</summary>
    public readonly List<string> m_shown = new List<string>();

    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + text);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>Input as the host sets it for one frame: keys held or pressed, mouse buttons pressed, the pointer.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
    public static readonly HashSet<int> s_mousePressed = new HashSet<int>();

    public static Vector2 pointerPosition { get; set; }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key) || s_pressed.Contains(key);
    public static bool GetMouseButtonDown(int button) => s_mousePressed.Contains(button);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text box: it opens for a receiver, and Enter hands its text back.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic;
    /// <summary>What is typed in the box.</summary>
    public string m_text;
    private TextReceiver m_queuedSign;
    private int m_charLimit;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sender.GetText();
        m_visible = true;
    }

    public void OnEnter()
    {
        m_visible = false;
        m_queuedSign.SetText(m_text.Length > m_charLimit ? m_text.Substring(0, m_charLimit) : m_text);
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class Piece : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public bool m_infiniteFuel;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4,
    }

    public Type m_type;
}
