/*
 * Builds the deed list from the game's achievement lists, evaluates each deed's criteria against
 * the current player profile's stats, and keeps a per-character text file of earn dates and
 * tracked ids. Load must run first: it fills All and Categories, reads the record and does a
 * silent Refresh. Later Refresh calls recompute every criterion, raise Earned for deeds newly met,
 * and rewrite the file only when something was added. The record and the Tracked list are reloaded
 * whenever the profile filename changes, and ToggleTrack saves each change at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace PriteVel.Deeds
{
    // The deed book. Achievements come straight off the game's AchievementList (title, text,
    // criteria, steam) so it tracks whatever the game or another mod has. The stats are read
    // from the player profile directly and every criterion gets its own have/need bar.
    // Dates: Steam's own unlock time, plus when the deed was first seen met (kept per character).
    internal static class Model
    {
        /// <summary>
        /// Kept in the order the game's lists yield achievements.
        /// </summary>
        internal static readonly List<Deed> All = new List<Deed>();
        internal static readonly List<string> Categories = new List<string>();
        /// <summary>
        /// Maps an achievement id to its first-met date, or to "earlier" for deeds already met at
        /// load; _recordFor is the profile filename it belongs to.
        /// </summary>
        static Dictionary<string, string> _record = new Dictionary<string, string>();
        static string _recordFor;
        /// <summary>
        /// Raised only by a non-silent Refresh, and once per deed, because the date written
        /// alongside stops it from firing again.
        /// </summary>
        internal static event Action<Deed> Earned;

        /// <summary>
        /// Categories follows this order and keeps only categories that at least one deed falls in.
        /// </summary>
        static readonly string[] CategoryOrder = { "Bosses", "Exploration", "Creatures", "Gathering",
            "Crafting & food", "Building", "Deaths", "Milestones" };

        static readonly Dictionary<string, string> CategoryById = new Dictionary<string, string>
        {
            ["AllBosses"] = "Bosses", ["AllBossesNormal"] = "Bosses", ["AllBuildPieces"] = "Building",
            ["AllFoodCooked"] = "Crafting & food", ["AllFoodEaten"] = "Crafting & food",
            ["AllItemCraft"] = "Crafting & food", ["AllMiniBosses"] = "Bosses",
            ["AllWeaponCraft"] = "Crafting & food", ["Arrived"] = "Exploration", ["BigFish"] = "Gathering",
            ["Boss1Eikthyr"] = "Bosses", ["Boss2Elder"] = "Bosses", ["Boss3Bonemass"] = "Bosses",
            ["Boss4Moder"] = "Bosses", ["Boss5Yagluth"] = "Bosses", ["Boss6Queen"] = "Bosses",
            ["Boss7Fader"] = "Bosses", ["Boss8FrozenKing"] = "Bosses", ["BuildDyrnwyn"] = "Building",
            ["ChildOfOdin"] = "Milestones", ["DeathByAllTypes"] = "Deaths",
            ["DeathByObliterator"] = "Deaths", ["DeathByTree"] = "Deaths", ["DeathByTreeAll"] = "Deaths",
            ["ExploreNSEW"] = "Exploration", ["FindAllTrophies"] = "Creatures", ["FirstDeath"] = "Deaths",
            ["GrindCook"] = "Crafting & food", ["GrindEat"] = "Crafting & food", ["GrindFish"] = "Gathering",
            ["GrindForager"] = "Gathering", ["GrindHarvest"] = "Gathering", ["GrindHoney"] = "Gathering",
            ["GrindLeviathan"] = "Creatures", ["GrindSail"] = "Exploration",
            ["GrindSailHelm"] = "Exploration", ["GrindTreasure"] = "Exploration", ["GrindTrees"] = "Gathering",
            ["KillAllCreatures"] = "Creatures", ["KingsQueens"] = "Milestones",
            ["MultiplayerBoss"] = "Bosses", ["SailEdge"] = "Deaths", ["SoloBoss"] = "Bosses",
        };

        internal static bool Ready => All.Count > 0;

        /// <summary>
        /// The exact table wins; otherwise keyword checks run in order and the first match decides,
        /// so an id like "DeathByBoss" becomes Bosses before Deaths is tried. A null or unmatched
        /// id ends in Milestones.
        /// </summary>
        static string CategoryOf(string id)
        {
            if (CategoryById.TryGetValue(id ?? "", out string c)) return c;
            string k = (id ?? "").ToLowerInvariant();
            if (k.Contains("boss")) return "Bosses";
            if (k.Contains("death") || k.Contains("die")) return "Deaths";
            if (k.Contains("build") || k.Contains("piece")) return "Building";
            if (k.Contains("craft") || k.Contains("cook") || k.Contains("food") || k.Contains("eat"))
                return "Crafting & food";
            if (k.Contains("kill") || k.Contains("trophy") || k.Contains("creature")) return "Creatures";
            if (k.Contains("explore") || k.Contains("sail") || k.Contains("biome") || k.Contains("discover"))
                return "Exploration";
            if (k.Contains("grind") || k.Contains("fish") || k.Contains("harvest") || k.Contains("gather"))
                return "Gathering";
            return "Milestones";
        }

        internal static void Load()
        {
            // Cleared before the game checks, so Ready turns false when the game or achievements
            // are not available.
            All.Clear();
            Categories.Clear();
            var set = Achievements.m_instance;
            if (set == null || Game.instance == null) return;
            foreach (var list in set.m_achievementLists)
            {
                if (list == null) continue;
                foreach (var a in list.m_achievements)
                    if (a != null)
                        All.Add(new Deed { A = a, Category = CategoryOf(a.m_id), Name = Loc(a.m_name), Desc = Loc(a.m_description) });
            }
            // Cleared before the game checks, so Ready turns false when the game or achievements
            // are not available.
            foreach (var c in CategoryOrder) if (All.Any(d => d.Category == c)) Categories.Add(c);
            LoadRecord();
            Refresh(true);
        }

        internal static void Refresh(bool silent = false)
        {
            var p = Game.instance?.GetPlayerProfile();
            if (p == null) return;
            // A different character's profile swaps in that character's record and tracked list
            // before anything is compared.
            if (_recordFor != p.GetFilename()) LoadRecord();
            bool changed = false;
            foreach (var d in All)
            {
                d.Criteria = Unobtainable.Filter(d.A, Evaluate(d.A, p));
                // A deed with no criteria is met only through the game's own unlocked flag.
                d.Met = d.A.m_unlocked || (d.Criteria.Count > 0 && d.Criteria.All(c => c.Met));
                d.Earned = _record.TryGetValue(d.A.m_id, out var when) ? when : "";
                // Looked up once per deed; a failed lookup stores "", which is not null, so it is
                // not retried.
                if (d.SteamEarned == null) d.SteamEarned = SteamDate(d.A);
                if (d.Met && string.IsNullOrEmpty(d.Earned))
                {
                    // On a silent pass, deeds already met are recorded as "earlier" with no event,
                    // so loading never floods the banners.
                    d.Earned = silent ? "earlier" : DateTime.Now.ToString("yyyy-MM-dd");
                    _record[d.A.m_id] = d.Earned;
                    changed = true;
                    if (!silent) Earned?.Invoke(d);
                }
            }
            if (changed) SaveRecord();
        }

        /// <summary>
        /// A stat missing from the player's data never meets, even for LesserEquals against 0; an
        /// unknown operator never meets.
        /// </summary>
        static bool Meets(RequirementOperator op, float v, float need, bool has)
        {
            switch (op)
            {
                case RequirementOperator.GreaterEquals: return has && v >= need;
                case RequirementOperator.LesserEquals: return has && v <= need;
                case RequirementOperator.Equals: return has && v == need;
                case RequirementOperator.NotEqual: return has && v != need;
                default: return false;
            }
        }

        // every requirement broken out into one have/need line with its own bar
        static List<Criterion> Evaluate(Achievement a, PlayerProfile p)
        {
            var list = new List<Criterion>();
            // Adds one line per dictionary requirement; a missing table or key reads as 0 have.
            void Dict(List<Achievement.DictStatRequirement> ts, Dictionary<string, float> t, string verb)
            {
                foreach (var s in ts)
                {
                    float have = t != null && t.TryGetValue(s.m_stat, out var v) ? v : 0f;
                    list.Add(C(verb + Loc(s.m_stat), have, s.m_amount,
                        Meets(s.m_operator, have, s.m_amount, t != null && t.ContainsKey(s.m_stat))));
                }
            }
            // Stats are taken from the profile's entry for the achievement's difficulty
            // requirement.
            var ps = p.m_playerStats[(int)a.m_difficultyRequirement];
            foreach (Achievement.PlayerStatRequirement s in a.m_statTrigger)
            {
                // A missing stat leaves have at 0.
                ps.m_stats.TryGetValue(s.m_stat, out float have);
                list.Add(C(Words(s.m_stat.ToString()), have, s.m_amountAboveEquals,
                    have >= s.m_amountAboveEquals));
            }
            Dict(a.m_knownWorldTriggers, ps.m_knownWorlds, "Visit ");
            Dict(a.m_knownWorldKeysTriggers, ps.m_knownWorldKeys, "");
            Dict(a.m_knownCommandsTriggers, ps.m_knownCommands, "Use ");
            Dict(a.m_itemPickupTriggers, ps.m_itemPickupStats, "Find ");
            Dict(a.m_itemCraftTriggers, ps.m_itemCraftStats, "Craft ");
            Dict(a.m_pickableTriggers, ps.m_pickableStats, "Pick ");
            Dict(a.m_foodEatenTriggers, ps.m_foodEatenStats, "Eat ");
            Dict(a.m_piecePlacedTriggers, ps.m_piecesPlacedStats, "Build ");
            foreach (Achievement.EnemyStatRequirement s in a.m_enemyStatsTriggers)
            {
                // Kill counts come from the table for the requirement's modifier, which is also
                // appended to the label when it is not None.
                var t = ps.m_enemyStats[(int)s.m_modifier];
                float have = t != null && t.TryGetValue(s.m_stat, out var v) ? v : 0f;
                string mod = s.m_modifier != KillModifiers.None ? " (" + s.m_modifier.ToString().ToLowerInvariant() + ")" : "";
                list.Add(C("Kill " + Loc(s.m_stat) + mod, have, s.m_amount,
                    Meets(s.m_operator, have, s.m_amount, t != null && t.ContainsKey(s.m_stat))));
            }
            foreach (var ach in a.m_otherAchievementTriggers)
                if (ach != null)
                {
                    // Earned by the game's flag or by our own record; the count follows the same
                    // answer, so a met prerequisite never reads 0/1.
                    bool got = ach.m_unlocked || All.Any(x => x.A == ach && x.IsEarned);
                    // Prerequisite achievements read as 1/1 or 0/1.
                    list.Add(C(Loc(ach.m_name), got ? 1 : 0, 1, got));
                }
            return list;
        }

        static Criterion C(string label, float have, float need, bool met)
        {
            return new Criterion { Label = label, Have = have, Need = need, Met = met };
        }

        // a missing entry localizes to something in brackets - fall back to readable words
        internal static string Loc(string s)
        {
            // The "$" token is localized first; a result starting with "[" is treated as a missing
            // entry.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.StartsWith("$") && Localization.instance != null)
            {
                string r = Localization.instance.Localize(s);
                if (!r.StartsWith("[")) return r;
            }
            // The fallback turns the raw token into words: "$item_wood" becomes "Item wood".
            return Words(s.TrimStart('$'));
        }

        internal static string Words(string s)
        {
            // A space goes before each capital that follows a lowercase letter, then only the
            // first letter stays upper case: "EnemyKills" becomes "Enemy kills".
            s = Regex.Replace(s.Replace('_', ' '), "(?<=[a-z])([A-Z])", " $1").Trim();
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }

        // Steam's own record of when it unlocked. Only works while Steam is running.
        static string SteamDate(Achievement a)
        {
            // Any exception from the Steam calls is swallowed and read as no date.
            try
            {
                if (!Steamworks.SteamAPI.IsSteamRunning()) return "";
                string id = a.m_platformInternalIds.FirstOrDefault(
                    x => (x.m_platform ?? "").IndexOf("steam", StringComparison.OrdinalIgnoreCase) >= 0)
                    .m_internalPlatformId;
                // Falls back to the achievement's own id when no Steam-specific id is set.
                if (string.IsNullOrEmpty(id)) id = a.m_id;
                if (Steamworks.SteamUserStats.GetAchievementAndUnlockTime(id, out bool got, out uint t) && got)
                    return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("yyyy-MM-dd");
            }
            catch { }
            return "";
        }

        // -- dates per character, kept in the config folder, no game save touched --
        static string Dir => Path.Combine(Paths.ConfigPath, "elrivia.deeds");
        /// <summary>
        /// One file per profile filename, so each character has its own dates and tracked list.
        /// </summary>
        static string File_(string who) => Path.Combine(Dir, who + ".txt");

        /// <summary>
        /// The record and Tracked are reset before reading, so a missing file leaves both empty for
        /// this character.
        /// </summary>
        static void LoadRecord()
        {
            _record = new Dictionary<string, string>();
            Tracked.Clear();
            _recordFor = Game.instance?.GetPlayerProfile()?.GetFilename();
            if (_recordFor == null) return;
            string path = File_(_recordFor);
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // Splits at the first "=" only, so a value may itself contain "="; a "track" line
                // holds comma-separated ids.
                string[] kv = line.Split(new[] { '=' }, 2);
                if (kv.Length == 2)
                {
                    if (kv[0] == "track") Tracked.AddRange(kv[1].Split(',').Where(x => x.Length > 0));
                    else _record[kv[0]] = kv[1];
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file: the track line first, then one id=date line per record entry; a
        /// failure is only logged.
        /// </summary>
        internal static void SaveRecord()
        {
            if (_recordFor == null) return;
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(File_(_recordFor),
                    new[] { "track=" + string.Join(",", Tracked) }
                        .Concat(_record.Select(kv => kv.Key + "=" + kv.Value)));
            }
            catch (Exception e) { Log.Warn("saving deeds: " + e.Message); }
        }

        // the ones you're hunting for - at most five, the oldest drops off when a sixth is added
        internal static readonly List<string> Tracked = new List<string>();

        /// <summary>
        /// Tracking a tracked deed removes it; otherwise, with five already tracked, the oldest is
        /// dropped before the new id is added to the end.
        /// </summary>
        internal static void ToggleTrack(Deed d)
        {
            if (!Tracked.Remove(d.A.m_id))
            {
                if (Tracked.Count >= 5) Tracked.RemoveAt(0);
                Tracked.Add(d.A.m_id);
            }
            SaveRecord();
        }

        internal static bool IsTracked(Deed d) => Tracked.Contains(d.A.m_id);
    }
}
