// Stand-in for Valheim's characters (plain game stand-in; the game cannot be had here): Character, Humanoid, Player, HitData, BaseAI, ZSyncAnimation, Skills.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public Character GetAttacker() { return m_attacker; }
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_staggerDamageFactor = 0.5f;
    protected float m_currentHealth = -1f;
    protected bool m_blocking;
    protected SEMan m_seman;
    private float m_staggerDamage;

    protected virtual void Awake() { s_characters.Add(this); m_seman = new SEMan(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor / 5f * dt);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }
    internal static void ClearAll() { s_characters.Clear(); }
    public ZDOID GetZDOID() { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return m_tamed; }
    public Faction GetFaction() { return m_faction; }
    public SEMan GetSEMan() { return m_seman; }
    public string GetHoverName() { return m_name; }

    public float GetHealth() { if (m_currentHealth < 0f) m_currentHealth = GetMaxHealth(); return m_currentHealth; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public virtual float GetMaxHealth() { return m_health; }
    public float GetHealthPercentage() { return GetHealth() / Mathf.Max(0.001f, GetMaxHealth()); }
    public bool IsDead() { return GetHealth() <= 0f; }

    public CapsuleCollider GetCollider() { return GetComponent<CapsuleCollider>(); }
    public float GetHeight() { CapsuleCollider c = GetCollider(); return c == null ? 1.8f : c.height; }
    public float GetRadius() { CapsuleCollider c = GetCollider(); return c == null ? 0.5f : c.radius; }
    public Vector3 GetCenterPoint() { CapsuleCollider c = GetCollider(); return c == null ? transform.position + Vector3.up * 0.9f : c.bounds.center; }
    public Vector3 GetTopPoint() { return GetCenterPoint() + Vector3.up * (GetHeight() * 0.5f); }

    public bool IsStaggering() { ZSyncAnimation anim = GetComponentInChildren<ZSyncAnimation>(); return anim != null && anim.Staggering; }
    public bool IsBlocking() { return m_blocking; }
    public void SetBlocking(bool blocking) { m_blocking = blocking; }

    public void Stagger(Vector3 forceDirection)
    {
        ZSyncAnimation anim = GetComponentInChildren<ZSyncAnimation>();
        if (anim != null) anim.SetTrigger("stagger");
    }

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f || IsDead()) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor) { m_staggerDamage = 0f; Stagger(forceDirection); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The hit is handled at once on this machine with the local UID; the game's Character
        // sends it as an RPC through its network view to the owner of the object.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        Character attacker = hit.GetAttacker();
        // Here a blockable hit taken while blocking is wholly cancelled and the block ends. The
        // game's Humanoid weighs block power against the damage, spends stamina and has a parry
        // window.
        if (m_blocking && hit.m_blockable)
        {
            m_blocking = false;
            hit.m_damage = new HitData.DamageTypes();
            if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, 0f, IsPlayer());
            return;
        }
        float total = hit.GetTotalDamage();
        // The modifier is always Normal here, so neither resistances nor armor reduce the hit; the
        // game applies its damage modifiers and armor before taking health.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        OnDamaged(hit, attacker);
        if (!IsDead()) AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir);
    }

    protected virtual void OnDamaged(HitData hit, Character attacker) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && total > 0f && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() { Destroy(gameObject); }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        RPC_Heal(ZNet.GetUID(), hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Heal(long sender, float hp, bool showText)
    {
        float health = GetHealth();
        if (health <= 0f || IsDead()) return;
        float healed = Mathf.Min(health + hp, GetMaxHealth());
        if (healed <= health) return;
        SetHealth(healed);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), hp, IsPlayer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public virtual void OnTargeted(bool sensed, bool alerted) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_utilityItem, m_trinketItem;
    private ItemDrop.ItemData m_unarmedWeapon;

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return m_rightItem;
        if (m_unarmedWeapon == null) { m_unarmedWeapon = new ItemDrop.ItemData(); m_unarmedWeapon.m_shared.m_name = "Unarmed"; m_unarmedWeapon.m_shared.m_skillType = Skills.SkillType.Unarmed; }
        return m_unarmedWeapon;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            // Every item type not listed here, armor included, goes into the right hand. The
            // game's Humanoid keeps separate helmet, chest, legs, shoulder and ammo slots and
            // handles two-handed weapons.
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        m_inventory.Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        m_inventory.Changed();
    }

    // After a load: the items flagged equipped are equipped again.
    public void EquipInventoryItems()
    {
        m_rightItem = m_leftItem = m_utilityItem = m_trinketItem = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) if (item.m_equipped) EquipItem(item);
    }

    public void UnequipAllItems() { UnequipItem(m_rightItem); UnequipItem(m_leftItem); UnequipItem(m_utilityItem); UnequipItem(m_trinketItem); }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem || item == m_utilityItem || item == m_trinketItem); }

    // Picks up an item drop from the world: into the inventory, the pickup message, the drop gone.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        ShowPickupMessage(item, amount - item.m_stack);
        if (item.m_stack <= 0) Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() { return m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    }

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 2f;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_foodUpdateTimer;
    private float m_foodRegenTimer;
    private float m_stamina = -1f;
    private float m_eitr;
    private float m_adrenaline;
    private float m_staminaRegenTimer;
    private float m_timeSinceTargeted = 100f;
    private float m_timeSinceSensed = 100f;
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private string m_playerName = "";
    private long m_playerID;

    protected override void Awake() { base.Awake(); m_faction = Faction.Players; m_staggerDamageFactor = 0.4f; }

    protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_timeSinceTargeted += dt;
        m_timeSinceSensed += dt;
        if (this != m_localPlayer) return;
        if (IsDead()) { m_respawnTimer -= dt; if (m_respawnTimer <= 0f) Respawn(); return; }
        UpdateFood(dt, false);
        UpdateStats(dt);
    }

    public override bool IsPlayer() { return true; }
    /// <summary>
    /// This is fixed at false here, as InIntro below is. The game's Player reports true during a
    /// teleport or the intro sequence.
    /// </summary>
    public bool IsTeleporting() { return false; }
    public bool InIntro() { return false; }
    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public Skills GetSkills() { return GetComponent<Skills>(); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { Skills skills = GetSkills(); if (skills != null) skills.RaiseSkill(skill, value); }
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public bool InPlaceMode() { return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null; }

    public List<Food> GetFoods() { return m_foods; }
    private void FoodTotals(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }
    public override float GetMaxHealth() { FoodTotals(out float hp, out _, out _); return hp; }
    public float GetMaxStamina() { FoodTotals(out _, out float stamina, out _); return stamina; }
    public float GetMaxEitr() { FoodTotals(out _, out _, out float eitr); return eitr; }
    public float GetStamina() { if (m_stamina < 0f) m_stamina = GetMaxStamina(); return m_stamina; }
    public float GetEitr() { return m_eitr; }
    public float GetMaxAdrenaline() { return m_trinketItem == null ? 0f : m_trinketItem.m_shared.m_maxAdrenaline; }
    public float GetAdrenaline() { return m_adrenaline; }
    public void AddAdrenaline(float v) { m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        bool tick = m_foodUpdateTimer >= 1f;
        if (tick || forceUpdate)
        {
            if (tick) m_foodUpdateTimer -= 1f;
            foreach (Food food in m_foods)
            {
                if (tick) food.m_time -= Game.m_foodRate;
                ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                float left = Mathf.Pow(Mathf.Clamp01(food.m_time / Mathf.Max(0.001f, shared.m_foodBurnTime)), 0.3f);
                food.m_health = shared.m_food * left;
                food.m_stamina = shared.m_foodStamina * left;
                food.m_eitr = shared.m_foodEitr * left;
                if (food.m_time <= 0f)
                {
                    Message(MessageHud.MessageType.Center, "$msg_food_done");
                    m_foods.Remove(food);
                    break;
                }
            }
            SetHealth(GetHealth());
            m_stamina = Mathf.Min(GetStamina(), GetMaxStamina());
            m_eitr = Mathf.Min(m_eitr, GetMaxEitr());
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
            if (regen > 0f)
            {
                float multiplier = 1f;
                m_seman.ModifyHealthRegen(ref multiplier);
                Heal(regen * multiplier, true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (GetStamina() < GetMaxStamina())
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + regen * dt);
        }
        m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eiterRegen * dt);
        m_adrenaline = Mathf.Clamp(m_adrenaline - dt, 0f, GetMaxAdrenaline());
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    public bool HaveStamina(float amount = 0f)
    {
        bool enough = GetStamina() >= amount;
        if (!enough && this == m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
        return enough;
    }

    public void UseStamina(float v) { RPC_UseStamina(ZNet.GetUID(), v); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UseStamina(long sender, float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, GetStamina() - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override void OnTargeted(bool sensed, bool alerted) { RPC_OnTargeted(ZNet.GetUID(), sensed, alerted); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnTargeted(long sender, bool sensed, bool alerted)
    {
        m_timeSinceTargeted = 0f;
        if (sensed) m_timeSinceSensed = 0f;
    }

    public bool IsTargeted() { return m_timeSinceTargeted < 1f; }
    public bool IsSensed() { return m_timeSinceSensed < 1f; }

    protected override void OnDamaged(HitData hit, Character attacker) { AddAdrenaline(2f); }
    // Death: the foods are lost; 10 s later the player rises again with full health and SoftDeath (no skill drain) for 10 min.
    private float m_respawnTimer;
    /// <summary>
    /// Here death only clears the foods and starts the respawn timer. The game's Player also leaves
    /// a tombstone holding the inventory and lowers skill levels.
    /// </summary>
    protected override void OnDeath() { m_foods.Clear(); m_respawnTimer = 10f; }
    private void Respawn()
    {
        // The player rises where it died. The game moves the player to the spawn point or bed on
        // respawn.
        SetHealth(GetMaxHealth()); m_stamina = GetMaxStamina(); m_eitr = 0f;
        StatusEffect softDeath = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect("SoftDeath");
        if (softDeath == null) return;
        softDeath.m_ttl = 600f;
        m_seman.AddStatusEffect(softDeath, true);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
        foreach (Food food in m_foods) if (food.CanEatAgain()) return true;
        if (m_foods.Count >= 3) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull"); return false; }
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (IsDead() || !CanEat(item, true)) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == shared.m_name);
        if (food == null)
        {
            if (m_foods.Count >= 3) m_foods.Remove(m_foods.Find(f => f.CanEatAgain()));
            food = new Food { m_name = shared.m_name, m_item = item };
            m_foods.Add(food);
        }
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food; food.m_stamina = shared.m_foodStamina; food.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_ate " + shared.m_name);
        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
        {
            if (!EatFood(item)) return false;
        }
        if (inventory != null && inventory.GetAllItems().Contains(item))
        {
            item.m_stack--;
            if (item.m_stack <= 0) inventory.RemoveItem(item); else inventory.Changed();
        }
        return true;
    }

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(name);
    }
    public string GetGuardianPowerName() { return m_guardianPower; }
    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown) { se = m_guardianSE; cooldown = m_guardianPowerCooldown; }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f) { Message(MessageHud.MessageType.Center, "$hud_powernotready"); return false; }
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // The game marks the player's network object while it lies in a bed.
    public void SetSleeping(bool sleep) { ZNetView view = GetComponent<ZNetView>(); if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_inBed, sleep); }
    public bool InBed() { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_inBed); }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_targetCreature;
    protected bool m_alerted;

    public static bool IsEnemy(Character a, Character b)
    {
        // Here any two characters of different factions count as enemies, with tamed ones counted
        // as Players. The game's BaseAI.IsEnemy adds further per-faction rules.
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }

    public void SetTarget(Character target) { m_targetCreature = target; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsAlerted() { return m_alerted; }

    protected virtual void Update()
    {
        Character self = GetComponent<Character>();
        if (m_targetCreature == null || self == null || self.IsDead() || m_targetCreature.IsDead()) { m_targetCreature = null; return; }
        m_targetCreature.OnTargeted(true, m_alerted);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private float m_staggerAt = -100f;
    private string m_lastTrigger = "";

    internal bool Staggering { get { return Time.time - m_staggerAt < 1.5f; } }
    public string GetLastTrigger() { return m_lastTrigger; }

    public void SetTrigger(string name) { RPC_SetTrigger(ZNet.GetUID(), name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name)
    {
        m_lastTrigger = name;
        if (name == "stagger") m_staggerAt = Time.time;
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetTrigger(name);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        // Adds increseStep * factor; each time the accumulator reaches the requirement the level rises, keeping the remainder.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool leveled = false;
            for (float need = GetNextLevelRequirement(); m_accumulator >= need && m_level < 100f; need = GetNextLevelRequirement())
            {
                m_accumulator -= need;
                m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
                leveled = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return leveled;
        }

        private float GetNextLevelRequirement() { return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f; }

        public float GetLevelPercentage() { return m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement()); }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All)
                m_skills.Add(new SkillDef { m_skill = type, m_icon = StandInGame.Icon("skill " + type), m_description = "$skill_" + type.ToString().ToLowerInvariant() + "_description" });
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }
    public SkillDef GetSkillDef(SkillType type) { return m_skills.Find(d => d.m_skill == type); }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) { return m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f; }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null) return;
        float level = skill.m_level;
        if (!skill.Raise(factor)) return;
        Character player = GetComponent<Character>();
        if (player != null)
            player.Message((int)level == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + ((int)skill.m_level).ToString(CultureInfo.InvariantCulture), 0, skill.m_info.m_icon);
    }
}
