// Stand-in for the game's characters: Character, Humanoid, Player and the parts they use. Each
// method that the mod patches does the one plain thing that the game does, so a run can see
// whether it ran; those methods are not inlined, so the patches take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters add themselves to a shared static list on Awake and leave it on destroy, and
/// GetAllCharacters hands out that same list. Current health is kept on the ZDO under "health",
/// read with max health as the fallback argument. ApplyDamage subtracts the hit from it, writes it
/// back and calls OnDeath whenever the result is zero or below; Player's OnDeath also places a
/// tombstone object at its position. Game's Update runs UpdateRespawn, which clears the local
/// player's dead flag and writes max health back. SEMan adds an effect only once per name hash,
/// cloning the ObjectDB prefab, and returns null when ObjectDB is absent or lacks that effect. The
/// attach calls set a ZSyncAnimation bool, which changes only if that parameter was registered
/// beforehand.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class HitData
{
    public float m_damage;
}

public class TombStone : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = string.Empty;
    /// <summary>Max health; the current health is kept on the ZDO, as every client reads it.</summary>
    public float m_health = 100f;
    public Vector3 m_moveDir;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    internal bool m_dead;
    private SEMan m_seman;
    private BaseAI m_baseAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan();
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
    public bool IsDead() { return m_dead; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_nview.GetZDO().GetFloat("health", GetMaxHealth()); }
    public void SetHealth(float health) { m_nview.GetZDO().Set("health", health); }
    public SEMan GetSEMan() { return m_seman; }
    public BaseAI GetBaseAI() { return m_baseAI; }
    public float GetHoverOffset() { return 2f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        ApplyDamage(hit);
    }

    /// <summary>Lowers health by the hit; at 0 the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        float health = GetHealth() - hit.m_damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
    }

    /// <summary>Shown on the screen when this is the local player.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    private Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_hovering;
    public GameObject m_placementGhost;
    public bool m_radialOpen;
    public Vector2 m_mouseLook;
    public bool m_attached;
    public Transform m_attachPoint;
    public string m_attachAnimation = string.Empty;
    public Vector3 m_detachOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
    }

    /// <summary>Moves the player along its move direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        transform.position += m_moveDir * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        CreateTombStone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        GameObject tombstone = new GameObject(GetPlayerName() + "_tombstone");
        tombstone.transform.position = transform.position;
        tombstone.AddComponent<TombStone>();
    }

    /// <summary>Uses the item in the hotbar slot (1 is the first): one of the stack is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        List<ItemDrop.ItemData> items = GetInventory().GetAllItems();
        if (index >= 1 && index <= items.Count) GetInventory().RemoveItem(items[index - 1], 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRadialInput()
    {
        m_radialOpen = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return GetPlayerName();
    }

    public string GetPlayerName() { return m_name; }
    public GameObject GetHoverObject() { return m_hovering; }

    /// <summary>Hands the interaction to whatever Interactable the object carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        m_zanim.SetBool(attachAnimation, true);
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        m_attachPoint = null;
        m_zanim.SetBool(m_attachAnimation, false);
        transform.position += m_detachOffset;
    }

    public void SetMouseLook(Vector2 mouseLook) { m_mouseLook = mouseLook; }

    public void OnInventoryChanged()
    {
        // The game refreshes its inventory views here; the host shows none.
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>The animator's bool parameters and their values.</summary>
    public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        return type == AnimatorControllerParameterType.Bool && m_bools.ContainsKey(name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_bools.ContainsKey(name)) m_bools[name] = value;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public float m_ttl;
}

/// <summary>A character's active status effects, added by name hash from ObjectDB.</summary>
public class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null) return existing;
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prefab == null) return null;
        StatusEffect effect = Object.Instantiate(prefab);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(se => se.name.GetStableHashCode() == nameHash) > 0;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateRespawn(Time.deltaTime);
    }

    /// <summary>A dead local player is respawned with full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.IsDead()) return;
        player.m_dead = false;
        player.SetHealth(player.GetMaxHealth());
    }
}
