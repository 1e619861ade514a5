using System.Collections.Generic;
using UnityEngine;

namespace PriteVel;

/// <summary>"Interaction hints": the key/action rows, shown or hidden by the hints setting.</summary>
internal static class HintRows
{
    /// <summary>
    /// With no setting bound yet, hints count as on.
    /// </summary>
    internal static bool On => Cfg.Hints == null || Cfg.Hints.Value;

    private static readonly List<GameObject> _rows = new List<GameObject>();
    /// <summary>
    /// Starts true, matching the default, so the first Tick with the setting on does nothing.
    /// </summary>
    private static bool _shown = true;

    /// <summary>Adds a row, dropping destroyed ones, and applies the current setting to it.</summary>
    internal static void Register(GameObject row)
    {
        // Destroyed rows compare equal to null in Unity and are pruned before use.
        _rows.RemoveAll(g => g == null);
        _rows.Add(row);
        row.SetActive(On);
    }

    internal static void Tick()
    {
        bool on = On;
        // Rows are only touched when the setting flips.
        if (on == _shown) return;
        _shown = on;
        _rows.RemoveAll(g => g == null);
        foreach (var r in _rows) r.SetActive(on);
    }
}
