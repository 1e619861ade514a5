// Stands in for Valheim's Skills, StatusEffect, SEMan and HitData: skill levels, timed effects on a character, and damage with its resistances.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999,
    }

    [Serializable]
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

        /// <summary>Adds experience; a full level's worth raises the level by one.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            float step = m_info.m_increseStep * factor;
            m_accumulator += step;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage()
        {
            if (m_level >= 100f) return 0f;
            return Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var s)) return s;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == skillType);
        if (def == null) return null;
        s = new Skill(def);
        m_skillData[skillType] = s;
        return s;
    }

    /// <summary>
    /// Reads only levels already stored, so a skill never raised gives 0 without being created, and
    /// no status effect changes the result; in Valheim the level also passes through the
    /// character's status effects, which can raise it.
    /// </summary>
    public float GetSkillLevel(SkillType skillType)
    {
        Skill s = m_skillData.TryGetValue(skillType, out var v) ? v : null;
        return s != null ? s.m_level : 0f;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill s = GetSkill(skillType);
        if (s == null) return;
        if (s.Raise(factor) && Player.m_localPlayer != null && GetComponent<Player>() == Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)s.m_level, 0, s.m_info.m_icon);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < n; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float acc = pkg.ReadSingle();
            Skill s = GetSkill(type);
            if (s == null) continue;
            s.m_level = level;
            s.m_accumulator = acc;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public float m_ttl;
    public float m_cooldown;

    [NonSerialized] public float m_time;
    protected Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    /// <summary>
    /// Only stores the character and restarts the clock: m_startMessage is never shown here, while
    /// Valheim's Setup also shows the start message and plays the effect's start effects.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetIconText() => m_ttl > 0f ? StatusEffect.GetTimeString(m_ttl - m_time) : "";

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int m = Mathf.FloorToInt(time / 60f);
        int s = Mathf.Max(0, Mathf.FloorToInt(time - m * 60));
        return m > 0 || alwaysShowMinutes ? m + ":" + s.ToString("00") : s + (sufix ? "s" : "");
    }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }

    public Character GetCharacter() => m_character;
}

public class SEMan
{
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);

    /// <summary>Adds a copy of the effect, or restarts the one already running when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // itemLevel and skillLevel are ignored in this stub, while Valheim hands them on to the
        // new effect's level.
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int worldLevel)
        => AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;

    /// <summary>The effects with an icon, as the HUD lists them.</summary>
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (var s in m_statusEffects)
            if (s.m_icon != null) effects.Add(s);
    }

    /// <summary>
    /// A finished effect is only dropped from the list; Valheim also stops each finished effect as
    /// it removes it, which has no counterpart in this stub.
    /// </summary>
    public void Update(float dt)
    {
        foreach (var s in m_statusEffects.ToList())
        {
            s.UpdateStatusEffect(dt);
            if (s.IsDone()) m_statusEffects.Remove(s);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var s in m_statusEffects) s.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var s in m_statusEffects) s.ModifyDamageMods(ref mods);
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Damage = 1024,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        /// <summary>Takes the stronger modifier of each pair for its damage type.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (var p in modifiers)
            {
                switch (p.m_type)
                {
                    case DamageType.Blunt: ApplyIfBetter(ref m_blunt, p.m_modifier); break;
                    case DamageType.Slash: ApplyIfBetter(ref m_slash, p.m_modifier); break;
                    case DamageType.Pierce: ApplyIfBetter(ref m_pierce, p.m_modifier); break;
                    case DamageType.Chop: ApplyIfBetter(ref m_chop, p.m_modifier); break;
                    case DamageType.Pickaxe: ApplyIfBetter(ref m_pickaxe, p.m_modifier); break;
                    case DamageType.Fire: ApplyIfBetter(ref m_fire, p.m_modifier); break;
                    case DamageType.Frost: ApplyIfBetter(ref m_frost, p.m_modifier); break;
                    case DamageType.Lightning: ApplyIfBetter(ref m_lightning, p.m_modifier); break;
                    case DamageType.Poison: ApplyIfBetter(ref m_poison, p.m_modifier); break;
                    case DamageType.Spirit: ApplyIfBetter(ref m_spirit, p.m_modifier); break;
                }
            }
        }

        private static int Strength(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Immune: return 5;
                case DamageModifier.VeryResistant: return 4;
                case DamageModifier.Resistant: return 3;
                case DamageModifier.SlightlyResistant: return 2;
                case DamageModifier.Normal: return 1;
                default: return 0;
            }
        }

        private static void ApplyIfBetter(ref DamageModifier have, DamageModifier add)
        {
            if (add == DamageModifier.Ignore) return;
            if (have == DamageModifier.Ignore || Strength(add) > Strength(have) || Strength(have) == 0) have = add;
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        /// <summary>One "$inventory_type: value" line per damage type present.</summary>
        public string GetTooltipString()
        {
            var sb = new System.Text.StringBuilder();
            void Line(string token, float v) { if (v != 0f) sb.Append("\n" + token + ": <color=orange>" + v + "</color>"); }
            Line("$inventory_damage", m_damage);
            Line("$inventory_blunt", m_blunt);
            Line("$inventory_slash", m_slash);
            Line("$inventory_pierce", m_pierce);
            Line("$inventory_fire", m_fire);
            Line("$inventory_frost", m_frost);
            Line("$inventory_lightning", m_lightning);
            Line("$inventory_poison", m_poison);
            Line("$inventory_spirit", m_spirit);
            return sb.ToString();
        }
    }

    public DamageTypes m_damage;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public bool m_dodgeable;
    public bool m_blockable;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales each part of the damage by the target's modifier for its type (immune and ignore take it all);
    /// returns the modifier on the largest part.</summary>
    public DamageModifier ApplyResistance(DamageModifiers mods)
    {
        DamageModifier significant = DamageModifier.Normal;
        float largest = 0f;
        float Scale(float v, DamageType type)
        {
            DamageModifier m = mods.GetModifier(type);
            if (v > largest) { largest = v; significant = m; }
            switch (m)
            {
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return v * 0.25f;
                case DamageModifier.Resistant: return v * 0.5f;
                case DamageModifier.SlightlyResistant: return v * 0.75f;
                case DamageModifier.SlightlyWeak: return v * 1.5f;
                case DamageModifier.Weak: return v * 2f;
                case DamageModifier.VeryWeak: return v * 3f;
                default: return v;
            }
        }
        m_damage.m_blunt = Scale(m_damage.m_blunt, DamageType.Blunt);
        m_damage.m_slash = Scale(m_damage.m_slash, DamageType.Slash);
        m_damage.m_pierce = Scale(m_damage.m_pierce, DamageType.Pierce);
        m_damage.m_fire = Scale(m_damage.m_fire, DamageType.Fire);
        m_damage.m_frost = Scale(m_damage.m_frost, DamageType.Frost);
        m_damage.m_lightning = Scale(m_damage.m_lightning, DamageType.Lightning);
        m_damage.m_poison = Scale(m_damage.m_poison, DamageType.Poison);
        m_damage.m_spirit = Scale(m_damage.m_spirit, DamageType.Spirit);
        return significant;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker;
}
