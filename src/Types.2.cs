using System; using System.Collections.Generic; using System.Linq;
using System.IO; using System.Reflection;
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration;
using HarmonyLib; using ServerSync;
using Splatform; using TMPro; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem;
  using UnityEngine.SceneManagement; using UnityEngine.UI;
using PlayerController = global::PlayerController;

namespace PriteVel
{
    // Finds a type by its full name in any loaded assembly, without referencing that assembly.
    internal static class Types
    {
        internal static Type Find(string name)
        {
            // The first loaded assembly holding the name wins; returns null when none does.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType(name, false); }
                catch (Exception) { /* a dynamic assembly can throw on lookup */ }
                if (t != null) return t;
            }
            return null;
        }
    }
}
