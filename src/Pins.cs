/*
 * PinKinds maps a pin's rounded ground position to a kind from 1 to 10, where kind n is Names[n-1]
 * and 0 means none. The map is cached for the current local player and saved in its custom data as
 * "x:z:kind" entries joined by ';'. Ensure reloads the cache lazily whenever the local player
 * changes, and Set and Forget rewrite the whole saved string. Paint gives a pin its kind's sprite,
 * or the game's sprite for its type. PinKindPatches repaints kinded pins after each UpdatePins and
 * forgets a kind when its pin is removed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PriteVel;

/// <summary>
/// Custom pin kinds, kept per character in its custom data by rounded position.
/// A kinded pin is an Icon3 pin that wears its kind's icon.
/// </summary>
internal static class PinKinds
{
    private const string Key = "elrivia.pins";
    /// <summary>
    /// The player whose kinds are loaded; Save writes to this player only.
    /// </summary>
    private static Player _for;

    /// <summary>
    /// Icon names come from these, so kind 2 loads "pin-dungeon".
    /// </summary>
    internal static readonly string[] Names = { "Ore", "Dungeon", "Cave", "Ship", "Loot", "Farm", "Berries", "Fish", "Danger", "Waypoint" };
    /// <summary>
    /// Keyed by KeyOf, so two pins that round to the same spot share one kind.
    /// </summary>
    private static readonly Dictionary<long, int> _kind = new Dictionary<long, int>();
    internal static readonly HashSet<int> Hidden = new HashSet<int>();

    internal static Sprite Icon(int kind)
    {
        if (kind <= 0 || kind > Names.Length)
        {
            return null;
        }
        return Kit.Icon("pin-" + Names[kind - 1].ToLowerInvariant());
    }

    /// <summary>
    /// Puts x in the high 32 bits and z, zero-extended through uint, in the low 32. For example, x
    /// 5 and z -1 give 0x00000005FFFFFFFF.
    /// </summary>
    private static long KeyOf(Vector3 position) => (long)Mathf.RoundToInt(position.x) << 32 ^ (uint)Mathf.RoundToInt(position.z);

    /// <summary>
    /// Only Icon3 pins can have a kind; any other type reads as 0.
    /// </summary>
    internal static int Of(Minimap.PinData pin)
    {
        if (pin == null || pin.m_type != Minimap.PinType.Icon3)
        {
            return 0;
        }
        Ensure();
        return _kind.TryGetValue(KeyOf(pin.m_pos), out int kind) ? kind : 0;
    }

    /// <summary>
    /// A positive kind forces the pin to Icon3, and 0 or less removes the kind. Either way the
    /// change is saved and the pin repainted at once.
    /// </summary>
    internal static void Set(Minimap.PinData pin, int kind)
    {
        if (pin == null)
        {
            return;
        }
        Ensure();
        long key = KeyOf(pin.m_pos);
        if (kind > 0)
        {
            pin.m_type = Minimap.PinType.Icon3;
            _kind[key] = kind;
        }
        else
        {
            _kind.Remove(key);
        }
        Save();
        Paint(pin);
    }

    internal static void Forget(Minimap.PinData pin)
    {
        // Only saved Icon3 pins with owner 0 are forgotten.
        if (pin == null || pin.m_type != Minimap.PinType.Icon3 || !pin.m_save || pin.m_ownerID != 0L)
        {
            return;
        }
        Ensure();
        if (_kind.Remove(KeyOf(pin.m_pos)))
        {
            Save();
        }
    }

    internal static void Paint(Minimap.PinData pin)
    {
        // With no kind and no stock sprite, the pin is left as it is.
        Sprite icon = Icon(Of(pin)) ?? Stock(pin);
        if (icon == null)
        {
            return;
        }
        if (pin.m_icon != icon)
        {
            pin.m_icon = icon;
        }
        if (pin.m_iconElement != null && pin.m_iconElement.sprite != icon)
        {
            pin.m_iconElement.sprite = icon;
        }
    }

    /// <summary>The game's own sprite for the pin's type, used when it has no kind.</summary>
    private static Sprite Stock(Minimap.PinData pin)
    {
        // Looks up the private GetSprite by reflection on every call, and gives null while no
        // minimap exists.
        return Minimap.instance == null ? null : (Sprite)AccessTools.Method(typeof(Minimap), "GetSprite").Invoke(Minimap.instance, new object[] { pin.m_type });
    }

    /// <summary>Reloads the kinds whenever the local player changes.</summary>
    private static void Ensure()
    {
        Player player = Player.m_localPlayer;
        if (player == _for)
        {
            return;
        }
        // Any change, including to null, clears the cache before it is reloaded.
        _for = player;
        _kind.Clear();
        if (player == null)
        {
            return;
        }
        if (player.m_customData.TryGetValue(Key, out string data))
        {
            Parse(data);
        }
    }

    private static void Parse(string data)
    {
        foreach (string entry in data.Split(';'))
        {
            string[] parts = entry.Split(':');
            // Entries with fewer than three parts, numbers that do not parse, or a kind out of
            // range are skipped, so an empty string loads nothing.
            if (parts.Length >= 3 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int z) && int.TryParse(parts[2], out int kind) && kind > 0 && kind <= Names.Length)
            {
                _kind[(long)x << 32 ^ (uint)z] = kind;
            }
        }
    }

    private static void Save()
    {
        // With no player loaded, nothing is written.
        if (_for == null)
        {
            return;
        }
        StringBuilder text = new StringBuilder();
        foreach (KeyValuePair<long, int> entry in _kind)
        {
            if (text.Length > 0)
            {
                text.Append(';');
            }
            // Reverses KeyOf: the high half is read back as x, and the low half cast to int gives
            // z again, so 0x00000005FFFFFFFF writes "5:-1".
            text.Append((int)(entry.Key >> 32)).Append(':').Append((int)(entry.Key & 0xFFFFFFFFL)).Append(':').Append(entry.Value);
        }
        _for.m_customData[Key] = text.ToString();
    }
}

[HarmonyPatch(typeof(Minimap))]
internal static class PinKindPatches
{
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins
        = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    [HarmonyPostfix]
    [HarmonyPatch("UpdatePins")]
    private static void AfterPins(Minimap __instance)
    {
        foreach (Minimap.PinData pin in Pins(__instance))
        {
            // Of also reloads kinds if the player has changed.
            if (PinKinds.Of(pin) > 0)
            {
                PinKinds.Paint(pin);
            }
        }
    }

    /// <summary>
    /// Runs after the removal, using the pin's position to drop its saved kind.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
    private static void Removed(Minimap.PinData pin) => PinKinds.Forget(pin);
}
