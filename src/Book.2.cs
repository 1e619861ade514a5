/*
 * Maps a control's key and kind to a section, a hint and a sort position, and ranks the sections
 * for display. Find scans the pipe-separated Rows table. A listed control takes its row's section
 * and hint and sorts by its row index. Unlisted controls fall to catch-all sections with 1000 plus
 * the caller's walk value, which sorts them after the listed rows in the caller's own order. Order
 * ranks a section by its place in Sections.
 */
using System;
using UnityEngine;

namespace PriteVel
{
    // The settings book: which section each vanilla control belongs to, with an
    // optional hint, and the order the sections are shown in.
    internal static class Book
    {
        /// <summary>
        /// IndexOf gives -1 for an unknown section, which becomes Sections.Length, 14, so unknown
        /// sections sort after More at 13.
        /// </summary>
        internal static int Order(string section) => Array.IndexOf(Sections, section) is int i && i >= 0 ? i : Sections.Length;

        // Returns the section, the hint and the sort order for a control.
        internal static (string label, string sec, int page) Find(string key, object kind, int walk)
        {
            // Rows are checked in declaration order, and the first row whose key matches decides
            // the result.
            foreach (string row in Rows)
            {
                // Each row splits into key, section and hint. A row ending in a pipe, such as
                // Forward|Movement|, yields an empty hint.
                string[] c = row.Split('|');
                // Keys must match exactly, including case and inner spaces, as in Skip intro
                // cinematic.
                if (c[0] != key)
                    continue;
                // A key binding is only placed by a Movement row; any other falls
                // through to the catch-alls below.
                if (kind.ToString() == "Key" && c[1] != "Movement")
                    break;
                // The third item is the row's index, so Forward, the eighteenth row, sorts at 17.
                // ResetControls is forced to 100000 so it lands after the catch-all Actions keys
                // unless a caller's walk reaches 99000.
                return (c[1], c[2], key == "ResetControls" ? 100000 : Array.IndexOf(Rows, row));
            }
            // Reached when no row matched or a key binding left the loop. A QualitySlider key at
            // walk 5 gives Quality with sort 1005, even if its kind is Key, since this check comes
            // first.
            if (key.StartsWith("QualitySlider")) return ("Quality", "", 1000 + walk);
            if (key.StartsWith("QualityToggle")) return ("Effects", "", 1000 + walk);
            if (kind.ToString() == "Key") return ("Actions", "", 1000 + walk); // any unnamed binding: still a key
            // Everything else lands in More, including a non-key control with no row.
            return ("More", "", 1000 + walk);
        }

        /// <summary>
        /// Display order of the sections, and Order returns an index into this array.
        /// </summary>
        static readonly string[] Sections =
        {
            "Hints", "Controls", "Saves & system", "Mouse", "Movement", "Actions",
            "Display", "Quality", "Effects", "Volume", "Music", "Screen", "Camera", "More",
        };

        // key | section | hint
        static readonly string[] Rows =
        {
            // hints
            "Tutorial|Hints|Oden sends his ravens to advise you on your adventures.",
            "Reset|Hints|Show every raven hint again, including the ones you have read.",
            "KeyHints|Hints|Key prompts next to things you can use.",
            "EnableShowBuildPieceAuthor|Hints|Show who placed a piece when you look at it.",
            // controls
            "ToggleSprint|Controls|Press once to run instead of holding.",
            "ToggleAttackTowardsLookDir|Controls|Swing where the camera points instead of where you face.",
            "ToggleBlock|Controls|Press once to raise your shield instead of holding.",
            // saves & system
            "Language|Saves & system|The game needs a restart when you change language.",
            "AutoBackups|Saves & system|How many older saves are kept for you.",
            "ReduceBackgroundUsage|Saves & system|Lower the frame rate while the game is not in focus.",
            "EnableConsole|Saves & system|Opens the developer console with F5.",
            "Skip intro cinematic|Saves & system|",
            "Radial Settings|Saves & system|The radial menu for controllers.",
            "DeletePlayfabAccount|Saves & system|",
            // mouse
            "MouseSensitivity|Mouse|",
            "InvertMouse|Mouse|",
            "QuickPieceSelect|Mouse|Pick build pieces with the right mouse button.",
            // movement
            "Forward|Movement|",                        "Backward|Movement|",
            "Left|Movement|",                           "Right|Movement|",
            "Jump|Movement|",                           "Crouch|Movement|",
            "Run|Movement|",                            "Walk|Movement|",
            "AutoRun|Movement|",                        "Dodge|Movement|",
            "AltDodge|Movement|",                       "Sit|Movement|",
            // actions
            "ResetControls|Actions|Every key back to its default.",
            // display
            "Resolution|Display|",                      "Fullscreen|Display|",
            "Test|Display|",                            "Upscaled 3D resolutions|Display|",
            "Scaling mode|Display|",
            "FPSLimit|Display|",                        "VSync|Display|",
            "GraphicsMode|Display|Change any setting below and this becomes Custom.",
            // volume
            "MasterVolume|Volume|",
            "SfxVolume|Volume|",                        "MusicVolume|Volume|",
            // music
            "ContinuosMusic|Music|Keep music playing instead of only at moments.",
            // screen
            "GuiScaling|Screen|Makes every panel and text larger. Best on 2560 × 1440 or bigger.",
            "ReduceFlashingLights|Screen|Softens lightning and other bright flashes.",
            "ClosedCaptions|Screen|",                   "DirectionalIndicators|Screen|",
            // camera
            "ImmersiveCamera|Camera|When sailing, the camera moves with the waves.",
            "CameraShake|Camera|Shake the camera when you take damage.",
            "MotionBlur|Camera|",                       "DepthOfField|Camera|",
        };
    }
}
