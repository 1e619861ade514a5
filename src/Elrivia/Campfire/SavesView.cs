namespace Elrivia.Campfire;

using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// Worlds and characters with their backups, in one list, in the game's own look.
// Every action goes through SaveSystem, i.e. through the game's own rules.
internal static class SavesView
{
    internal static bool Shown => _win != null && _win.Shown;

    internal static void Hide() { if (_win != null) _win.Show(false); }

    private const float W = 640f;
    private static CampfireUi.Window _win;
    private static RectTransform _tabs, _list, _hint;
    private static SaveDataType _type = SaveDataType.World;
    private static SaveWithBackups _sel;
    /// <summary>
    /// This is set by Pick right before each action. Delete and Move read it to tell a backup apart
    /// from the save itself.
    /// </summary>
    private static int _backup = -1; // -1: the save itself; else a backup to act on
    private static bool _busy;
    /// <summary>
    /// Expanded cards are remembered by save name, so they stay open when the list is repainted or
    /// refreshed.
    /// </summary>
    private static readonly HashSet<string> _open = new HashSet<string>();

    internal static void Open(bool worlds)
    {
        // If the window's root is gone, for example because the game destroyed the UI, the whole
        // window is built again.
        if (_win == null || _win.Root == null) Build();
        _type = worlds ? SaveDataType.World : SaveDataType.Character;
        _sel = null;
        _backup = -1;
        _win.Show(true);
        Reload();
    }

    private static void Build()
    {
        _win = new CampfireUi.Window(CharScreen.Root, "saves", W, 860f,
            () => { _win.Show(false); CharScreen.Show(); });
        _win.SetTitle("Manage saves");
        _win.Buttons("Close", null, null, false, "Refresh", Reload);

        _tabs = CampfireUi.Place(CampfireUi.Node(_win.Body, "tabs"), 0, 0, 280, 30);
        _list = ElriviaLook.Scroll(_win.Body, "list", 0, 42, _win.BodyW, _win.BodyH - 42 - 34);
        _hint = CampfireUi.Place(CampfireUi.Node(_win.Body, "hint"), 0, _win.BodyH - 26, _win.BodyW, 26);
    }

    // The game re-reads its save directory when it shows its own managers, so a
    // folder that appeared since then doesn't show until this is told to look.
    private static void Reload()
    {
        // Refreshing reads the save folders, so it runs off the main thread and
        // the list is painted when it's done.
        Busy("Reading saves…", () => SaveSystem.ForceRefreshCache(), Paint);
    }

    private static void Paint()
    {
        if (_win == null || _win.Root == null) return;

        CampfireUi.Clear(_tabs);
        CampfireUi.Seg(_tabs, 0, 0, 280, new[] { "Worlds", "Characters" },
            _type == SaveDataType.World ? 0 : 1,
            i => { _type = i == 0 ? SaveDataType.World : SaveDataType.Character; _sel = null; _backup = -1; Paint(); }, 13.5f);

        CampfireUi.Clear(_list);
        float w = _win.BodyW;
        float y = 0;
        var saves = SaveSystem.GetSavesByType(_type)
            .OrderByDescending(s => s.IsDeleted ? System.DateTime.MinValue : s.PrimaryFile.LastModified).ToList();
        if (Fejd.ShowOnly != null)
            saves = saves.Where(s => Fejd.ShowOnly.Contains(s.Name.ToLowerInvariant())).ToList();
        foreach (var g in saves)
        {
            bool isOpen = _open.Contains(g.Name);
            var backups = g.BackupFiles;
            // A deleted save takes its cloud or local source from its first backup. With no
            // backups it counts as local.
            var src = g.IsDeleted ? (backups.FirstOrDefault()?.m_source ?? FileHelpers.FileSource.Local)
                                  : g.PrimaryFile.m_source;

            var card = CampfireUi.Box(_list, g.Name, CampfireUi.C("raised"),
                isOpen ? CampfireUi.C("line2") : CampfireUi.LineSoft, 10);
            card.raycastTarget = false;

            var head = CampfireUi.Box(card.transform, "head", CampfireUi.NoColor, CampfireUi.NoColor, 1);
            CampfireUi.Place(head.rectTransform, 0, 0, w, 62);
            CampfireUi.On(head, () => { if (!_open.Remove(g.Name)) _open.Add(g.Name); Paint(); });
            CampfireUi.Text(head.transform, g.IsDeleted ? g.Name + " (deleted)" : g.Name,
                "title", 19, CampfireUi.White, 12, 5, w - 150, 30, TMPro.TextAlignmentOptions.MidlineLeft);
            string meta = g.IsDeleted ? "Deleted · backups only"
                : (FileSourceHelper.IsCloud(src) ? "Cloud" : "Local")
                  + " · " + Size(g.PrimaryFile.Size)
                  + (backups.Length > 0 ? " (" + Size(g.SizeWithBackups) + " with backups)" : "")
                  + " · " + When(g.PrimaryFile.LastModified);
            CampfireUi.Text(head.transform, meta, "lore", 13, CampfireUi.C("mute"), 12, 32, w - 150, 24,
                TMPro.TextAlignmentOptions.MidlineLeft);
            CampfireUi.Text(head.transform, $"{backups.Length} backup{(backups.Length == 1 ? "" : "s")}",
                "mono", 12, CampfireUi.C("dim"), w - 140, 0, 116, 62, TMPro.TextAlignmentOptions.MidlineRight);
            var chev = CampfireUi.Img(head.transform, Glyphs.Triangle, CampfireUi.C("mute"), "open");
            CampfireUi.At(chev.rectTransform, 1, 0.5f, -10, 0, 8, 8);
            chev.rectTransform.localEulerAngles = new Vector3(0, 0, isOpen ? 180 : -90);

            float oy = 62;
            if (isOpen)
            {
                for (int bi = 0; bi < backups.Length; bi++)
                {
                    // This is a per-iteration copy of the index: the button lambdas run after the
                    // loop has moved on, and a for loop's index is shared by every pass.
                    int idx = bi;
                    var br = backups[bi];
                    CampfireUi.Place(CampfireUi.Img(card.transform, null, CampfireUi.C("line2"), "line").rectTransform,
                        12, oy, 2, 32);
                    CampfireUi.Text(card.transform, br.Name, "mono", 12, CampfireUi.C("dim"),
                        24, oy, w - 24 - 290, 32, TMPro.TextAlignmentOptions.MidlineLeft);
                    CampfireUi.Text(card.transform, Size(br.Size) + " · " + When(br.LastModified), "mono", 11, CampfireUi.C("mute"),
                        w - 290 - 4 - 120, oy, 120, 32, TMPro.TextAlignmentOptions.MidlineRight);
                    // The buttons are laid out from the right edge leftward: Delete, then Restore,
                    // then Move if it's allowed.
                    float bx = w - 12;
                    bx -= 60;
                    CampfireUi.Secondary(card.transform, "Delete", bx, oy + 2, 60, 28,
                        () => { Pick(g, idx); Delete(br); }, !_busy, 12); bx -= 74;
                    CampfireUi.Secondary(card.transform, "Restore", bx, oy + 2, 70, 28,
                        () => { Pick(g, idx); Restore(br); }, !_busy, 12);
                    if (CanMove(br))
                    {
                        bx -= 104;
                        CampfireUi.Secondary(card.transform, MoveLabel(br), bx, oy + 2, 100, 28,
                            () => { Pick(g, idx); Move(br); }, !_busy, 12);
                    }
                    oy += 36;
                }
                if (backups.Length == 0) { CampfireUi.Text(card.transform, "No backups yet.", "lore", 13, CampfireUi.C("mute"), 12, oy - 4, w - 24, 24, TMPro.TextAlignmentOptions.MidlineLeft); oy += 26; }

                if (!g.IsDeleted)
                {
                    var f = g.PrimaryFile;
                    var acts = CampfireUi.Place(CampfireUi.Node(card.transform, "acts"), 12, oy + 4, w - 24, 34);
                    var bv = new System.Collections.Generic.List<(string, System.Action, bool)>();
                    if (CanMove(f)) bv.Add((MoveLabel(f), () => { Pick(g, -1); Move(f); }, !_busy));
                    bv.Add(("Open folder", () => OpenFolder(f), true));
                    bv.Add(("Delete", () => { Pick(g, -1); Delete(f); }, !_busy));
                    CampfireUi.Acts(acts, 0, w - 24, false, bv.ToArray());
                    oy += 38;
                }
                oy += 12;
            }
            CampfireUi.Place(card.rectTransform, 0, y, w, oy);
            y += oy + 6;
        }
        if (saves.Count == 0)
            CampfireUi.Para(_list, "No saves here.", "lore", 14, CampfireUi.C("mute"), 2, 4, w, 30);

        // The scroll content height is set to the total of the cards, so the list scrolls exactly
        // as far as the content goes.
        _list.sizeDelta = new Vector2(0, y);
        PaintHint();
    }

    // Which save, and which backup of it if that's what an action is for.
    // -1 acts on the save itself.
    private static void Pick(SaveWithBackups save, int backup) { _sel = save; _backup = backup; }

    // A cloud file can always be moved to local; a local one only while the
    // cloud is supported and enabled.
    private static bool CanMove(SaveFile f)
    {
        return FileHelpers.CloudStorageSupportedAndEnabled || !FileSourceHelper.IsNotCloud(f.m_source);
    }

    private static string MoveLabel(SaveFile f)
    {
        return FileSourceHelper.IsNotCloud(f.m_source) ? "Move to cloud" : "Move to local";
    }

    private static string When(System.DateTime t)
    {
        var now = System.DateTime.Today;
        if (t.Date == now) return $"Today {t:HH:mm}";
        if (t.Date == now.AddDays(-1)) return "Yesterday";
        if (t.Year != now.Year) return t.ToString("yyyy-MM-dd");
        return t.ToString("MMM d", CultureInfo.InvariantCulture);
    }

    private static void PaintHint()
    {
        // The meter is the game's own: the figure it computes for itself on its
        // title screen, read by the call it uses there.
        CampfireUi.Clear(_hint);
        string meter = "Before any delete, move or restore a copy goes to campfire-backups";
        if (FileHelpers.CloudStorageSupportedAndEnabled)
        {
            ulong used = FileHelpers.GetTotalCloudUsage();
            ulong cap = FileHelpers.GetTotalCloudCapacity();
            meter = (cap > 0 ? "Cloud " + Size(used) + " of " + Size(cap) : "Cloud") + " · before any delete, move or restore a copy goes to campfire-backups";
        }
        CampfireUi.Text(_hint, meter, "mono", 11.5f, CampfireUi.C("mute"), 0, 0, _win.BodyW, 26,
            TMPro.TextAlignmentOptions.MidlineLeft);

    }

    private static void OpenFolder(SaveFile f)
    {
        string path = null;
        try
        {
            string w = f.IsChunked ? f.ChunkedDirectory : System.Linq.Enumerable.FirstOrDefault(f.AllPaths);
            if (!string.IsNullOrEmpty(w))
            {
                string full = System.IO.Path.IsPathRooted(w) ? w
                    : System.IO.Path.Combine(SaveBackup.DataDir, w.TrimStart('/', '\\'));
                // Trailing slashes are removed first, so a chunked directory opens its parent
                // folder and not the directory itself.
                path = System.IO.Path.GetDirectoryName(full.TrimEnd('/', '\\'));
            }
        }
        catch (System.Exception e) { Log.Warn("open folder: " + e.Message); }
        // If no usable path can be found, the data directory is opened instead, so the button
        // always opens some folder.
        if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) path = SaveBackup.DataDir;
        Application.OpenURL("file://" + path);
        CharScreen.Toast("Opened " + path);
    }

    private static void Delete(SaveFile f)
    {
        System.Action go = () => Busy("Deleting…", () => SaveSystem.Delete(f), Done);
        // A backup is a copy of a save, which has a proper name worth requiring;
        // a deleted save is only reachable through its backups, so for it the
        // ones still holding it have to be named instead.
        if (_backup >= 0) CharScreen.Confirm("Delete backup",
            "Delete the backup " + f.Name + "? A copy goes to campfire-backups first.",
            "Delete", go, false);
        else CharScreen.ConfirmByName("Delete save", _sel.Name + " will be deleted, its backups stay.", _sel.Name, go);
    }

    private static void Restore(SaveFile backup)
    {
        CharScreen.Confirm("Restore backup",
            _sel.IsDeleted ? "Bring " + _sel.Name + " back from " + backup.Name + "?"
                           : "Replace " + _sel.Name + " with " + backup.Name + "? The current save is copied to campfire-backups first.",
            "Restore", () => Busy("Restoring…", () =>
            {
                var r = SaveSystem.RestoreBackup(backup);
                if (r != SaveSystem.RestoreBackupResult.Success)
                    CharScreen.Toast($"Restore failed: {r}");
            }, Done), false);
    }

    private static void Move(SaveFile f)
    {
        var dest = FileSourceHelper.IsNotCloud(f.m_source) ? FileHelpers.FileSource.Cloud : FileHelpers.FileSource.Local;
        // The game's own refusals: the destination refuses a file that exists,
        // and a corrupt file is never fit to be moved at all.
        if (_sel.AllFiles.Any(o => !ReferenceEquals(o, f) && o.m_source == dest && o.Name == f.Name && o.IsChunked == f.IsChunked))
        { CharScreen.Toast(f.Name + " already exists there"); return; }
        if (SaveSystem.IsCorrupt(f))
        { CharScreen.Toast(f.Name + " is corrupt and can't be moved"); return; }

        Busy("Moving…", () =>
        {
            // The second argument tells the game whether the file being moved is a backup or the
            // primary save.
            if (!SaveSystem.MoveSource(f, _backup >= 0, dest, out var overflow))
                CharScreen.Toast(overflow ? "Not enough Steam cloud space" : "Moving " + f.Name + " failed");
        }, Done);
    }

    private static void Done()
    {
        // The listing is rebuilt from the refreshed files, so a pick left from
        // before never outlives the save it pointed at.
        SaveSystem.ForceRefreshCache();
        _sel = null;
        _backup = -1;
        Paint();
    }

    // Runs the work off the main thread, one action at a time, and calls
    // `after` once it has finished.
    private static void Busy(string what, System.Action work, System.Action after)
    {
        // A second action started while one is still running is silently dropped, not queued. The
        // buttons are also disabled through _busy on the next repaint.
        if (_busy) return;
        _busy = true;
        CharScreen.Toast(what);
        var w = new BackgroundWorker();
        w.DoWork += (_, __) => work();
        // `after` runs even when the work throws, so the list is always repainted and the busy
        // flag is cleared.
        w.RunWorkerCompleted += (_, e) => { _busy = false; if (e.Error != null) { Log.Warn(e.Error.ToString()); CharScreen.Toast("That failed: " + e.Error.Message); } after(); };
        w.RunWorkerAsync();
    }

    private static string Size(ulong b)
    {
        // This uses binary units. For example, 1536 bytes shows as "1.5 KB" and 3145728 bytes
        // shows as "3.0 MB".
        if (b < 1024 * 1024) return (b < 1024) ? b + " B" : $"{b / 1024.0:0.0} KB";
        return $"{b / 1048576.0:0.0} MB";
    }
}
