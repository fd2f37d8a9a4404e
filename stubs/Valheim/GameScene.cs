// Stand-in-only: the game's own scene parts that the mod's jobs need, shared by the example and
// the tests: the network session, the player prefab, a monster and the in-game GUI.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameScene
{
    /// <summary>One game session: ZNet (with its ZDOMan) and ZNetScene.</summary>
    public static void StartSession()
    {
        GameObject net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
    }

    /// <summary>
    /// The game's item and status effect database, with the items and effects the mod names:
    /// MeadHealthMinor, and SoftDeath, Poison, Burning and Spirit. It wakes once they are in.
    /// </summary>
    public static ObjectDB CreateObjectDB()
    {
        GameObject go = new GameObject("ObjectDB");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        GameObject mead = new GameObject("MeadHealthMinor");
        mead.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_mead_hp_minor";
        db.m_items.Add(mead);
        foreach (string name in new[] { "SoftDeath", "Poison", "Burning", "Spirit" })
            db.m_StatusEffects.Add(new StatusEffect { name = name, m_name = "$se_" + name.ToLowerInvariant() });
        go.SetActive(true);
        return db;
    }

    /// <summary>A player as the game's player prefab makes it, owned by this session.</summary>
    public static Player CreatePlayer(string name, Vector3 position)
    {
        GameObject go = Prefab("Player", position);
        ZSyncAnimation animation = go.AddComponent<ZSyncAnimation>();
        foreach (string parameter in new[] { "emote_sit", "attach_bed", "emote_dance", "emote_headbang" })
            animation.m_bools[parameter] = false;
        go.AddComponent<PlayerController>();
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        go.SetActive(true);
        return player;
    }

    public static MonsterAI CreateMonster(string name, Vector3 position)
    {
        GameObject go = Prefab(name, position);
        go.AddComponent<Humanoid>().m_name = name;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        go.SetActive(true);
        return ai;
    }

    private static GameObject Prefab(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        return go;
    }

    /// <summary>
    /// _GameMain/LoadingGUI/PixelFix/IngameGui with the MessageHud and the UnifiedPopup, whose
    /// PopupBlockingBackground/Popup holds bkg, HeaderText, BodyText, the left, center and right
    /// buttons (placed left to right) and an input field with a confirm button.
    /// </summary>
    internal static GameObject BuildIngameGui()
    {
        GameObject root = new GameObject("_GameMain");
        Transform ingameGui = Child(Child(Child(root.transform, "LoadingGUI"), "PixelFix"), "IngameGui");
        ingameGui.gameObject.AddComponent<MessageHud>();
        Transform popupTransform = Child(ingameGui, "UnifiedPopup");
        UnifiedPopup popup = popupTransform.gameObject.AddComponent<UnifiedPopup>();
        Transform background = Child(popupTransform, "PopupBlockingBackground");
        background.gameObject.SetActive(false);
        Transform panel = Child(background, "Popup");
        Child(panel, "bkg");
        Child(panel, "HeaderText").gameObject.AddComponent<TMP_Text>();
        Child(panel, "BodyText").gameObject.AddComponent<TMP_Text>();
        popup.buttonLeft = PopupButton(panel, "ButtonLeft", -150f, out popup.buttonLeftText);
        popup.buttonCenter = PopupButton(panel, "ButtonCenter", 0f, out popup.buttonCenterText);
        popup.buttonRight = PopupButton(panel, "ButtonRight", 150f, out popup.buttonRightText);
        Transform field = Child(panel, "InputField");
        field.gameObject.AddComponent<TMP_InputField>();
        popup.buttonConfirm = PopupButton(field, "ButtonConfirm", 0f, out _);
        return root;
    }

    private static Transform Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static Button PopupButton(Transform parent, string name, float x, out TMP_Text label)
    {
        Transform button = Child(parent, name);
        button.localPosition = new Vector3(x, -100f, 0f);
        button.gameObject.AddComponent<AudioSource>();
        label = Child(button, "Text").gameObject.AddComponent<TMP_Text>();
        return button.gameObject.AddComponent<Button>();
    }
}
