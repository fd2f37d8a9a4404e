// Stand-in for the game's GUI, input, words and audio: Hud (which brings the in-game GUI),
// MessageHud, Localization, FejdStartup, AudioMan, UnifiedPopup, GameCamera, Menu, Chat and ZInput.
// Each method that the mod patches is not inlined, so the patches take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private GameObject m_ingameGui;

    /// <summary>The in-game GUI appears when the Hud wakes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_ingameGui = GameScene.BuildIngameGui();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        Destroy(m_ingameGui);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>The last message shown, localized.</summary>
    public string m_lastMessage = string.Empty;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyOnce = false, bool localize = true)
    {
        m_lastMessage = localize ? Localization.instance.Localize(text) : text;
    }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null) Initialize();
            return s_instance;
        }
    }

    /// <summary>Starts the words anew in English.</summary>
    public static void Initialize()
    {
        s_instance = new Localization();
        s_instance.SetupLanguage("English");
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }

    /// <summary>Each $word that has a word is replaced, then $KEY_Use by the key bound to Use.</summary>
    public string Localize(string text)
    {
        text = Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        return text.Replace("$KEY_Use", "E");
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        LoadCSV(language);
    }

    /// <summary>The game's own words that the mod and the host's items use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCSV(string language)
    {
        AddWord("msg_toofar", "Too far");
        AddWord("item_mead_hp_minor", "Minor healing mead");
    }
}

public class FejdStartup : MonoBehaviour
{
    /// <summary>The start screen's GUI; the host shows none of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui()
    {
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    /// <summary>The game's own sounds output to the game's mixer group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
    }
}

public class UnifiedPopup : MonoBehaviour
{
    internal Button buttonLeft;
    internal Button buttonCenter;
    internal Button buttonRight;
    internal Button buttonConfirm;
    internal TMP_Text buttonLeftText;
    internal TMP_Text buttonCenterText;
    internal TMP_Text buttonRightText;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();

    /// <summary>The host holds or lets go of a button.</summary>
    public static void SetButton(string name, bool held)
    {
        if (held) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool GetButton(string name)
    {
        return s_held.Contains(name);
    }

    /// <summary>The host plays with buttons only, so the game sees no mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMouseActive()
    {
        return false;
    }
}
