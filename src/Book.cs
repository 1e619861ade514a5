using System;
using UnityEngine;
using Valheim.SettingsGui;

namespace PriteVel
{
    // ─────────────────────────────────────────────────────────────────────
    // The settings list, in order: a feature gets placed with what it is
    // like, instead of falling into a catch-all section.  Anything not
    // listed here ends up in "More".
    internal static class Book
    {
        /// <summary>
        /// The position in this array is the section's sort order. "More" is last among the named
        /// sections.
        /// </summary>
        static readonly string[] Sections = new[]
        {
            "Hints", "Controls", "Saves & system", "Mouse", "Movement", "Actions",
            "Display", "Quality", "Effects",
            "Volume", "Music",
            "Screen", "Camera",
            "More",
        };

        // <key>|<section>|<blurb>
        static readonly string[] Rows =
        {
            "Tutorial|Hints|Oden sends his ravens to advise you on your adventures.",
            "Reset|Hints|Show every raven hint again, including the ones you have read.",
            "KeyHints|Hints|Key prompts next to things you can use.",
            "EnableShowBuildPieceAuthor|Hints|Show who placed a piece when you look at it.",

            "ToggleSprint|Controls|Press once to run instead of holding.",
            "ToggleAttackTowardsLookDir|Controls|Swing where the camera points instead of where you face.",
            "ToggleBlock|Controls|Press once to raise your shield instead of holding.",

            "Language|Saves & system|The game needs a restart when you change language.",
            "AutoBackups|Saves & system|How many older saves are kept for you.",
            "ReduceBackgroundUsage|Saves & system|Lower the frame rate while the game is not in focus.",
            "EnableConsole|Saves & system|Opens the developer console with F5.",
            "Skip intro cinematic|Saves & system|",
            "Radial Settings|Saves & system|The radial menu for controllers.",
            "DeletePlayfabAccount|Saves & system|",

            "MouseSensitivity|Mouse|",
            "InvertMouse|Mouse|",
            "QuickPieceSelect|Mouse|Pick build pieces with the right mouse button.",

            "Forward|Movement|",
            "Backward|Movement|",
            "Left|Movement|",
            "Right|Movement|",
            "Jump|Movement|",
            "Crouch|Movement|",
            "Run|Movement|",
            "Walk|Movement|",
            "AutoRun|Movement|",
            "Dodge|Movement|",
            "AltDodge|Movement|",
            "Sit|Movement|",
            "ResetControls|Actions|Every key back to its default.",

            "Resolution|Display|",
            "Fullscreen|Display|",
            "Test|Display|",
            "Upscaled 3D resolutions|Display|",
            "Scaling mode|Display|",
            "FPSLimit|Display|",
            "VSync|Display|",
            "GraphicsMode|Display|Change any setting below and this becomes Custom.",

            "MasterVolume|Volume|",
            "SfxVolume|Volume|",
            "MusicVolume|Volume|",
            "ContinuosMusic|Music|Keep music playing instead of only at moments.",

            "GuiScaling|Screen|Makes every panel and text larger. Best on 2560 × 1440 or bigger.",
            "ReduceFlashingLights|Screen|Softens lightning and other bright flashes.",
            "ClosedCaptions|Screen|",
            "DirectionalIndicators|Screen|",

            "ImmersiveCamera|Camera|When sailing, the camera moves with the waves.",
            "CameraShake|Camera|Shake the camera when you take damage.",
            "MotionBlur|Camera|",
            "DepthOfField|Camera|",
        };

        internal static int Order(string section)
        {
            // A section not in the list gets Sections.Length (14), so it sorts after "More".
            int i = Array.IndexOf(Sections, section);
            return i < 0 ? (Sections.Length) : i;
        }

        /// <summary>Given the game's key for a setting, what ours calls it.  Walk is the
        /// game's own order down its list, which keeps sections the same shape.</summary>
        internal static (string section, string blurb, int order) Find(string key, object kind, int walk)
        {
            // The index j of the matching row is the entry's order within its section. Every
            // listed row (0 to about 60) therefore sorts ahead of unlisted entries, which get 1000
            // + walk.
            for (int j = 0; j < Rows.Length; j++)
            {
                // Every row has two bars, so f[2] always exists. An empty blurb comes back as "".
                string[] f = Rows[j].Split('|');
                if (f[0] != key) continue;
                // A key binding is only taken from a Movement row. For any other match the search
                // stops and falls through to the fallbacks below. kind must not be null, since
                // ToString is called on it.
                if (kind.ToString() == "Key" && f[1] != "Movement") break;
                // Resetting the controls sits at the bottom of its section.
                return (f[1], f[2], key == "ResetControls" ? 100000 : j);
            }
            // Quality settings are matched by the prefix of their key.
            if (key.StartsWith("QualitySlider")) return ("Quality", "", 1000 + walk);
            // These run after the table, so a listed key with one of these prefixes keeps its row.
            // Adding walk keeps the game's own order inside the section.
            if (key.StartsWith("QualityToggle")) return ("Effects", "", 1000 + walk);
            // Keys from mods and from deeper in the controls list land with the others.
            return (kind.ToString() == "Key" ? "Actions" : "More", "", 1000 + walk);
        }
    }
}
