using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// Shares the icon kind of the player's own saved icon pins through a map table.  Writing to
    /// the table sends the kinds to the table's owner, who merges them into the table's data;
    /// reading from the table gives the matching pins the shared kind.
    /// </summary>
    internal static class SharedPinIcons
    {
        const string RpcName = "ElriviaTweaks_PinIcons";
        const string ZdoKey = "ElriviaTweaks_PinIcons";
        const char EntrySeparator = ';';
        const char PartSeparator = ':';
        const int EntryParts = 3;
        const int NoKind = 0;
        const int ReadParameterCount = 4;
        const int KeyShift = 32;
        const long LowBits = 0xFFFFFFFFL;
        const Minimap.PinType IconPinType = Minimap.PinType.Icon3;

        /// <summary>The owner id of the local player's own pins.</summary>
        const long OwnPin = 0L;

        static readonly AccessTools.FieldRef<MapTable, ZNetView> TableView =
            AccessTools.FieldRefAccess<MapTable, ZNetView>("m_nview");

        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        // Owner only - the sent entries are merged into what the table already holds.
        static void Store(ZNetView view, string entries)
        {
            // Only the owner writes the table's data; any other peer ignores the call.
            if (!view.IsValid() || !view.IsOwner())
            {
                return;
            }

            var zdo = view.GetZDO();
            // Stored kinds are only added, or overwritten by a sent kind for the same spot; Store
            // never removes one.
            var merged = Read(zdo.GetString(ZdoKey, ""));

            foreach (var entry in Read(entries))
            {
                merged[entry.Key] = entry.Value;
            }

            zdo.Set(ZdoKey, Write(merged));
        }

        static long KeyOf(Vector3 position)
        {
            // Pins are rounded to whole metres and height is ignored. Pins within half a metre on
            // both axes share one key, and the later pin's kind wins.
            return Join(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.z));
        }

        /// <summary>
        /// The two whole-metre coordinates as one number: the x in the high word, the z in the low.
        /// </summary>
        static long Join(int x, int z)
        {
            // The cast through uint keeps a negative z from filling the high word. For example, x
            // = 3, z = −2 gives 0x00000003FFFFFFFE.
            return ((long)x << KeyShift) | ((uint)z & LowBits);
        }

        static Dictionary<long, int> Read(string text)
        {
            var entries = new Dictionary<long, int>();

            if (string.IsNullOrEmpty(text))
            {
                return entries;
            }

            foreach (var part in text.Split(EntrySeparator))
            {
                var pieces = part.Split(PartSeparator);

                // An entry is dropped if it has fewer than three parts, a non-number, or a kind of
                // 0 or below. Parts past the third are ignored.
                if (pieces.Length >= EntryParts
                    && int.TryParse(pieces[0], out var x)
                    && int.TryParse(pieces[1], out var z)
                    && int.TryParse(pieces[2], out var kind)
                    && kind > NoKind)
                {
                    entries[Join(x, z)] = kind;
                }
            }

            return entries;
        }

        static string Write(Dictionary<long, int> entries)
        {
            return string.Join(
                EntrySeparator.ToString(),
                entries.Select(entry => $"{(int)(entry.Key >> KeyShift)}{PartSeparator}{(int)(entry.Key & LowBits)}{PartSeparator}{entry.Value}"));
        }

        [HarmonyPatch(typeof(MapTable), "Start")]
        static class ListenForIcons
        {
            static void Postfix(MapTable __instance)
            {
                var view = TableView(__instance);

                if (view == null || !view.IsValid())
                {
                    return;
                }

                // Every peer registers on its copy of the table, so whichever peer owns it can
                // take the call.
                view.Register<string>(RpcName, (_, entries) => Store(view, entries));
            }
        }

        /// <summary>
        /// After a successful write to the table, the player's own icon kinds go to the table's owner.
        /// </summary>
        [HarmonyPatch(typeof(MapTable), "OnWrite")]
        static class SendIcons
        {
            static void Postfix(MapTable __instance, bool __result)
            {
                if (!__result || !Extras.SharePinIcons.Value || Minimap.instance == null)
                {
                    return;
                }

                var view = TableView(__instance);

                if (view == null || !view.IsValid())
                {
                    return;
                }

                var entries = new Dictionary<long, int>();

                foreach (var pin in Pins(Minimap.instance))
                {
                    // Only the local player's own saved pins of the icon type are sent, and only
                    // those that have a kind.
                    if (pin.m_type != IconPinType || !pin.m_save || pin.m_ownerID != OwnPin)
                    {
                        continue;
                    }

                    var kind = PinKinds.Of(pin);

                    if (kind > NoKind)
                    {
                        entries[KeyOf(pin.m_pos)] = kind;
                    }
                }

                if (entries.Count > 0)
                {
                    view.InvokeRPC(RpcName, Write(entries));
                }
            }
        }

        /// <summary>
        /// MapTable.OnRead's overloads differ in parameter count, so the one with four is picked
        /// by count.
        /// </summary>
        [HarmonyPatch]
        static class ReadIcons
        {
            static System.Reflection.MethodBase TargetMethod()
            {
                // Takes the first declared OnRead with exactly four parameters.
                return AccessTools.GetDeclaredMethods(typeof(MapTable))
                    .First(method => method.Name == "OnRead" && method.GetParameters().Length == ReadParameterCount);
            }

            static void Postfix(MapTable __instance)
            {
                if (!Extras.SharePinIcons.Value || Minimap.instance == null)
                {
                    return;
                }

                var view = TableView(__instance);

                if (view == null || !view.IsValid())
                {
                    return;
                }

                var entries = Read(view.GetZDO().GetString(ZdoKey, ""));

                if (entries.Count == 0)
                {
                    return;
                }

                foreach (var pin in Pins(Minimap.instance).ToList())
                {
                    // A pin that already has a kind keeps it. Only kindless icon pins at a stored
                    // spot take the shared kind.
                    if (pin.m_type != IconPinType || PinKinds.Of(pin) > NoKind || !entries.TryGetValue(KeyOf(pin.m_pos), out var kind))
                    {
                        continue;
                    }

                    PinKinds.Set(pin, kind);
                }
            }
        }
    }
}
