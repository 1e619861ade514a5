// Stands in for Valheim's Achievements, AchievementList and Achievement: the game's deeds and what each needs from the profile's stats.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    private float m_checkTimer;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        m_checkTimer += Time.deltaTime;
        if (m_checkTimer < 1f) return;
        m_checkTimer = 0f;
        CheckAchievements();
    }

    /// <summary>Unlocks each achievement whose requirements the local player's profile now meets, and shows its popup.</summary>
    public void CheckAchievements()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null || Player.m_localPlayer == null) return;
        foreach (AchievementList list in m_achievementLists)
        {
            if (list == null) continue;
            foreach (Achievement a in list.m_achievements)
            {
                if (a == null || a.m_unlocked || !a.IsMet(profile)) continue;
                a.m_unlocked = true;
                AchievementUnlockPopup.Show(a);
            }
        }
    }

}

public class AchievementList : ScriptableObject
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public class Achievement : ScriptableObject
{
    public enum Difficulty { Normal, Hard, VeryHard }

    [Serializable]
    public struct PlatformId
    {
        public string m_platform;
        public string m_internalPlatformId;
    }

    [Serializable]
    public class PlayerStatRequirement
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals = 1f;
    }

    [Serializable]
    public class DictStatRequirement
    {
        public string m_stat = "";
        public float m_amount = 1f;
        public RequirementOperator m_operator;
    }

    [Serializable]
    public class EnemyStatRequirement
    {
        public string m_stat = "";
        public float m_amount = 1f;
        public KillModifiers m_modifier;
        public RequirementOperator m_operator;
    }

    public string m_id = "";
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_isSecret;
    public bool m_unlocked;
    public Difficulty m_difficultyRequirement;
    public List<PlatformId> m_platformInternalIds = new List<PlatformId>();
    public List<PlayerStatRequirement> m_statTrigger = new List<PlayerStatRequirement>();
    public List<DictStatRequirement> m_knownWorldTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownWorldKeysTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_knownCommandsTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemPickupTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_itemCraftTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_pickableTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_foodEatenTriggers = new List<DictStatRequirement>();
    public List<DictStatRequirement> m_piecePlacedTriggers = new List<DictStatRequirement>();
    public List<EnemyStatRequirement> m_enemyStatsTriggers = new List<EnemyStatRequirement>();
    public List<Achievement> m_otherAchievementTriggers = new List<Achievement>();

    /// <summary>
    /// Whether the profile's stats (its record for this achievement's difficulty) meet every requirement. A stat the
    /// profile never recorded meets none; an achievement with no requirements is never met.
    /// </summary>
    internal bool IsMet(PlayerProfile profile)
    {
        PlayerStats[] records = profile.m_playerStats;
        if (records == null || records.Length == 0) return false;
        PlayerStats stats = records[Mathf.Clamp((int)m_difficultyRequirement, 0, records.Length - 1)];
        int count = 0;
        foreach (PlayerStatRequirement r in m_statTrigger)
        {
            count++;
            if (stats[r.m_stat] < r.m_amountAboveEquals) return false;
        }
        foreach ((List<DictStatRequirement> reqs, Dictionary<string, float> have) in new[]
        {
            (m_knownWorldTriggers, stats.m_knownWorlds), (m_knownWorldKeysTriggers, stats.m_knownWorldKeys),
            (m_knownCommandsTriggers, stats.m_knownCommands), (m_itemPickupTriggers, stats.m_itemPickupStats),
            (m_itemCraftTriggers, stats.m_itemCraftStats), (m_pickableTriggers, stats.m_pickableStats),
            (m_foodEatenTriggers, stats.m_foodEatenStats), (m_piecePlacedTriggers, stats.m_piecesPlacedStats),
        })
            foreach (DictStatRequirement r in reqs)
            {
                count++;
                if (!Meets(have, r.m_stat, r.m_operator, r.m_amount)) return false;
            }
        foreach (EnemyStatRequirement r in m_enemyStatsTriggers)
        {
            count++;
            if (!Meets(stats.m_enemyStats[(int)r.m_modifier], r.m_stat, r.m_operator, r.m_amount)) return false;
        }
        foreach (Achievement other in m_otherAchievementTriggers)
        {
            count++;
            if (other != null && !other.m_unlocked) return false;
        }
        return count > 0;
    }

    private static bool Meets(Dictionary<string, float> have, string stat, RequirementOperator op, float amount)
    {
        if (have == null || !have.TryGetValue(stat, out float v)) return false;
        switch (op)
        {
            case RequirementOperator.GreaterEquals: return v >= amount;
            case RequirementOperator.LesserEquals: return v <= amount;
            case RequirementOperator.Equals: return v == amount;
            case RequirementOperator.NotEqual: return v != amount;
            default: return false;
        }
    }

}
