// Stands in for Valheim's Achievements, AchievementList and Achievement: the game's deeds and what each needs from the profile's stats.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;

    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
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

}
