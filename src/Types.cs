using System;
using System.Reflection;
using UnityEngine;

namespace PriteVel
{
    // the other mods' classes by name, found in whatever assembly they built.
    internal static class Types
    {
        internal static Type Find(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // An assembly that throws on lookup is skipped and the search goes on; the first
                // match in load order wins.
                try { t = a.GetType(name, false); }
                catch (Exception) { }
                if (t != null) return t;
            }
            return null;
        }
    }
}
