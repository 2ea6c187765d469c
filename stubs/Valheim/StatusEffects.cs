// Stand-in for Valheim's status effects (plain game stand-in; the game cannot be had here): StatusEffect, SE_Stats, SE_Cozy, SEMan.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    public bool m_hidden;
    protected float m_time;
    protected Character m_character;

    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    /// <summary>
    /// Stop does nothing in this stub, while the game's StatusEffect.Stop removes the effect's
    /// start visuals and plays its stop effects, so code that ends a status effect here shows none
    /// of that.
    /// </summary>
    public virtual void Stop() { }
    public void ResetTime() { m_time = 0f; }
    public float GetDuration() { return m_time; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual string GetIconText() { return m_ttl > 0f ? GetTimeString(m_ttl - m_time) : ""; }
    public static string GetTimeString(float time)
    {
        if (time <= 0f) return "";
        int s = Mathf.CeilToInt(time);
        return s >= 60 ? (s / 60) + "m" : s + "s";
    }
    public StatusEffect Clone() { StatusEffect copy = (StatusEffect)Instantiate(this); copy.name = name; return copy; }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    private float m_tickTimer;
    private float m_healthOverTimeTimer;
    private float m_healthOverTimeTicks;
    private float m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            if (m_healthOverTimeDuration <= 0f) m_healthOverTimeDuration = m_ttl;
            m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTime / m_healthOverTimeTicks;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
                {
                    if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
                    else if (m_healthPerTick < 0f)
                    {
                        HitData hit = new HitData();
                        if (name == "Poison") hit.m_damage.m_poison = -m_healthPerTick; else hit.m_damage.m_damage = -m_healthPerTick;
                        hit.m_point = m_character.GetCenterPoint();
                        m_character.Damage(hit);
                    }
                }
            }
        }
        if (m_healthOverTimeTicks > 0f)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer > m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer = 0f;
                m_healthOverTimeTicks -= 1f;
                m_character.Heal(m_healthOverTimeTickHP, true);
            }
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
}

// Resting: after m_delay seconds of comfort the character becomes (and stays) Rested.
public class SE_Cozy : SE_Stats
{
    public float m_delay = 20f;
    public string m_statusEffect = "Rested";

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_time > m_delay) m_character.GetSEMan().AddStatusEffect(m_statusEffect, true);
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public StatusEffect GetStatusEffect(string name) { return m_statusEffects.Find(se => se != null && se.name == name); }
    public bool HaveStatusEffect(string name) { return GetStatusEffect(name) != null; }

    public StatusEffect AddStatusEffect(string name, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(name);
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(name);
        return prefab == null ? null : AddStatusEffect(prefab, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.name);
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(string name)
    {
        StatusEffect se = GetStatusEffect(name);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }

    public void Update(float dt)
    {
        for (int i = 0; i < m_statusEffects.Count; i++) m_statusEffects[i].UpdateStatusEffect(dt);
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
            if (m_statusEffects[i].IsDone()) { m_statusEffects[i].Stop(); m_statusEffects.RemoveAt(i); }
    }
}
