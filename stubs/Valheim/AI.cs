// Stand-in for the game's monster AI: a monster and a player are enemies, FindEnemy takes the
// nearest living enemy, and MonsterAI's update picks its target and attacks it in range. Each
// method that the mod patches is not inlined, so the patches take.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public bool m_alerted;
    public ZDOID m_targetInfo = ZDOID.None;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        if (m_nview.IsOwner() && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateAI(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        return a != null && b != null && (a is Player) != (b is Player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character nearest = null;
        float best = float.MaxValue;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == m_character || character.IsDead() || !IsEnemy(m_character, character)) continue;
            float distance = Vector3.Distance(transform.position, character.transform.position);
            if (distance < best)
            {
                best = distance;
                nearest = character;
            }
        }
        return nearest;
    }

    public void SetTargetInfo(ZDOID targetID) { m_targetInfo = targetID; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_updateTargetTimer;
    public float m_attackRange = 2f;
    public float m_attackDamage = 30f;

    /// <summary>Updates the target, then attacks a target in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateAI(float dt)
    {
        UpdateTarget(m_character as Humanoid, dt, out _, out _);
        if (m_targetCreature != null && Vector3.Distance(transform.position, m_targetCreature.transform.position) <= m_attackRange)
            DoAttack(m_targetCreature, false);
    }

    /// <summary>Every 2 s the monster takes FindEnemy's pick as its target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy != null) SetTarget(enemy);
        }
        canHearTarget = canSeeTarget = m_targetCreature != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        SetTargetInfo(target != null ? target.m_nview.GetZDO().m_uid : ZDOID.None);
        SetAlerted(target != null);
    }

    /// <summary>One hit on the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoAttack(Character target, bool isFriend)
    {
        target.Damage(new HitData { m_damage = m_attackDamage });
        return true;
    }
}
