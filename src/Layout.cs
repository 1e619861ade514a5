using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// Every pluggable piece, registered whether or not Layout Mode is open. Pieces go in through
    /// <see cref="Apply"/>, which either wraps their RectTransform inside a holder of its own or
    /// moves a node the piece already owns, and then places it through <see cref="Place"/>.
    /// </summary>
    internal static class Layout
    {
        /// <summary>
        /// Id to piece. Kept in step with _list, which holds the same pieces in the order
        /// ReapplyAll sorts them into.
        /// </summary>
        private static readonly Dictionary<string, LayoutPiece> _byId = new Dictionary<string, LayoutPiece>();
        private static readonly List<LayoutPiece> _list = new List<LayoutPiece>();
        /// <summary>
        /// CanvasGroups this class added to pieces without a holder. Unload destroys these and no
        /// others.
        /// </summary>
        private static readonly List<CanvasGroup> _added = new List<CanvasGroup>();
        /// <summary>Stopwatch ticks spent inside every Apply, summed.</summary>
        internal static long CostTicks;

        /// <summary>
        /// Display names by id. An id missing here shows as itself until Name gives it one.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["vitals"] = "Health and stamina", ["hotbar"] = "Hotbar", ["food"] = "Food slots", ["meads"] = "Meads",
            ["power"] = "Forsaken power", ["abilities"] = "Abilities", ["tools"] = "Tools (Alt)",
            ["buffs"] = "Buffs", ["compass"] = "Compass", ["minimap"] = "Minimap", ["boss"] = "Boss bar",
            ["mount"] = "Mount", ["raid"] = "Raid banner", ["notices"] = "Messages",
            ["tracker"] = "Achievement tracker", ["banners"] = "Achievement banners", ["inventory"] = "Bag",
            ["character"] = "Character", ["crafting"] = "Crafting", ["pages"] = "Pages", ["tabs"] = "Tab row",
            ["chest"] = "Chest", ["build"] = "Build menu", ["pov-level"] = "Level (Path of Valheiman)",
            ["debuffs"] = "Debuffs", ["food-pips"] = "Food buffs", ["nameplates"] = "Nameplates",
            ["hints-left"] = "Key hints, left", ["hints-right"] = "Key hints, right",
            ["key-bar"] = "Inventory keys", ["held"] = "Held item's name", ["save"] = "Saving notice",
            ["hover"] = "Hover text", ["flags"] = "Cheat flags", ["stagger"] = "Stagger bar",
            ["piece-health"] = "Piece health", ["action"] = "Action progress", ["ship"] = "Ship controls",
            ["chat"] = "Chat", ["quiver"] = "Quiver", ["pov-arrows"] = "Arrows (Path of Valheiman)",
        };

        internal static IReadOnlyList<LayoutPiece> Pieces => _list;

        /// <summary>The piece canvas's size. With no canvas, a placeholder in the design size.</summary>
        internal static Vector2 Canvas => Root.Canvas != null ? ((RectTransform)Root.Canvas.transform).rect.size : new Vector2(1920, 1080);

        /// <summary>A piece's box on screen in unscaled points, origin at the canvas's top-left, y down.</summary>
        internal static Rect Design(RectTransform rt)
        {
            // This assumes the canvas's local origin is at its centre. On a 1920x1080 canvas, a
            // top-left corner at local (-960, 540) comes out as (0, 0).
            var c = (RectTransform)Root.Canvas.transform;
            var size = Canvas;
            // Unity fills corners bottom-left, top-left, top-right, bottom-right, so 1 and 3 are
            // the two used. The shared buffer avoids an allocation per call.
            rt.GetWorldCorners(_c);
            Vector3 tl = c.InverseTransformPoint(_c[1]), br = c.InverseTransformPoint(_c[3]);
            // Local y points up, so it is flipped to the y-down space that saved offsets and the
            // mouse use.
            return new Rect(tl.x + size.x / 2, size.y / 2 - tl.y, br.x - tl.x, tl.y - br.y);
        }

        /// <summary>
        /// Applies saved state to piece <paramref name="rt"/>, or, when <paramref name="holder"/>
        /// is false, moves the existing node <paramref name="mover"/> instead — for pieces that
        /// already own a container or a driver. The node keeps its own positioning, so box dragging
        /// shifts the whole thing. <paramref name="baseScale"/> multiplies the stored scale for
        /// pieces whose own size leaves them smaller or larger than their design box.
        ///
        /// A piece placed through a holder gets one of its own, made on its first Apply.
        /// </summary>
        internal static void Apply(string id, RectTransform rt, float baseScale = 1f, bool holder = true, bool ownFade = false, RectTransform mover = null, bool always = false)
        {
            // Without a canvas the piece is not even registered. A later Apply does that.
            if (rt == null || Root.Canvas == null) return;
            var t = System.Diagnostics.Stopwatch.GetTimestamp();
            // First sight of an id registers it, named from Labels or by the id itself.
            if (!_byId.TryGetValue(id, out var piece)) { piece = new LayoutPiece { Id = id, Label = Labels.TryGetValue(id, out var l) ? l : id }; _byId[id] = piece; _list.Add(piece); }
            // A new RectTransform for a known id drops the old holder and group, so the new one
            // gets a holder of its own. The old holder is not destroyed here.
            if (piece.Rt != rt) { piece.Rt = rt; piece.Holder = null; piece.Group = null; }
            // Always only ever turns on: one call with true keeps it set for good.
            piece.BaseScale = baseScale; piece.OwnFade = ownFade; piece.Always |= always;
            // Mover is only used without a holder, and then falls back to the piece.
            piece.Mover = holder ? null : mover ?? rt;
            if (holder && piece.Holder == null) piece.Holder = Wrap(rt);
            Place(piece, true);
            CostTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t;
        }

        /// <summary>Applies saved state to a registered owner piece again, for a host that just rebuilt or relaid its own content.</summary>
        internal static void Reapply(string id)
        {
            // Passing owner = false keeps the default captured at Apply for mover pieces. Such a
            // node may already stand moved, and measuring it now would record the moved place as
            // its default.
            if (_byId.TryGetValue(id, out var piece) && piece.Rt != null && Root.Canvas != null) Place(piece, false);
        }

        /// <summary>Everything again, in saved order, with each piece's node moved to the front or back of its siblings as saved.</summary>
        internal static void ReapplyAll()
        {
            // Pieces without a saved state sort as 0.
            _list.Sort((a, b) => (LayoutStore.Get(a.Id)?.order ?? 0).CompareTo(LayoutStore.Get(b.Id)?.order ?? 0));
            foreach (var piece in _list)
            {
                Reapply(piece.Id);
                var state = LayoutStore.Get(piece.Id);
                var node = Node(piece);
                // Later moves win, so among nodes sent to the same end, the last one processed
                // ends up at that end.
                if (state != null && node != null && state.order != 0)
                    if (state.order > 0) node.SetAsLastSibling(); else node.SetAsFirstSibling();
            }
        }

        /// <summary>The node a piece's box is made of — its holder, else its mover, else the piece itself.</summary>
        internal static RectTransform Node(LayoutPiece p) => p.Holder != null ? p.Holder : p.Mover != null ? p.Mover : p.Rt;

        /// <summary>Pieces whose node shares <paramref name="me"/>'s parent — what a snap line has to clear.</summary>
        internal static IEnumerable<LayoutPiece> Siblings(LayoutPiece me)
        {
            var node = Node(me);
            if (node == null) yield break;
            foreach (var p in _list)
                if (p != me && Node(p) is RectTransform n && n != null && n.parent == node.parent) yield return p;
        }

        /// <summary>Draws a piece's sample content while Layout Mode is open, and takes it away again when the mode closes. Needed only by pieces whose boxes hold nothing of their own.</summary>
        internal static void SampleFor(string id, System.Action<bool> sample) => _samples[id] = sample;
        internal static void Samples(bool on)
        {
            // A failing sample is logged and the rest still run.
            foreach (var s in _samples.Values) { try { s(on); } catch (System.Exception ex) { Log.Warn("layout sample: " + ex.Message); } }
        }
        static readonly Dictionary<string, System.Action<bool>> _samples = new Dictionary<string, System.Action<bool>>();

        /// <summary>A piece's final alpha — 0 while it is hidden from Layout Mode, else its own alpha with the Layout Mode floor on it.</summary>
        internal static float Alpha(string id)
        {
            // Hidden only counts while Layout Mode is open.
            if (LayoutMode.On && LayoutMode.Hidden.Contains(id)) return 0f;
            var s = LayoutStore.Get(id);
            // No state means full alpha. Off means 0, which Ghost lifts to 0.35 while editing.
            return Ghost(s == null ? 1f : s.off ? 0f : s.alpha);
        }

        /// <summary>Seeing while editing: a switched-off piece must still be there to put back.</summary>
        static float Ghost(float a) => LayoutMode.On ? Mathf.Max(a, 0.35f) : a;

        /// <summary>Destroys a piece together with its holder, or the piece alone when it never had one.</summary>
        internal static void Drop(RectTransform rt)
        {
            if (rt == null) return;
            var parent = rt.parent;
            // A holder is recognised only by the name Wrap gave it. If the piece was renamed after
            // wrapping, only the piece is destroyed and the holder stays.
            UnityEngine.Object.Destroy(parent != null && parent.name == "elrivia-place-" + rt.name ? parent.gameObject : rt.gameObject);
        }

        /// <summary>
        /// Puts a holder between the piece and its own parent, so a position change is one write on
        /// the holder while the piece keeps its own stretching and pivot inside it.
        /// </summary>
        private static RectTransform Wrap(RectTransform rt)
        {
            var holder = Kit.Node(rt.parent, "elrivia-place-" + rt.name);
            // Stretched over the whole parent with zero offsets, the holder covers exactly the
            // parent's rect. At scale one and zero position, the piece inside stands where it
            // stood before.
            holder.anchorMin = Vector2.zero; holder.anchorMax = Vector2.one;
            holder.offsetMin = holder.offsetMax = Vector2.zero;
            holder.pivot = new Vector2(0.5f, 0.5f);
            // Taken before the reparent, so the holder inherits the piece's place in draw order.
            holder.SetSiblingIndex(rt.GetSiblingIndex());
            // Passing false keeps the piece's local layout. Since the holder's rect equals the old
            // parent's, the piece lands on the same spot.
            rt.SetParent(holder, false);
            return holder;
        }

        private static void Place(LayoutPiece p, bool owner)
        {
            var s = LayoutStore.Get(p.Id);
            var piece = p.Rt;
            if (p.Holder != null)
            {
                var holder = p.Holder;
                // Reset first, so Design below measures the piece at its unmoved default.
                holder.localScale = new Vector3(p.BaseScale, p.BaseScale, 1); holder.anchoredPosition = Vector2.zero;
                // Holder pieces recapture their default on every Place, owner or not.
                p.Default = Design(piece);
                if (s == null) { Fade(p, holder, null); return; }
                // The holder pivots at its centre, so scaling shifts the piece. Move measures
                // after scaling and corrects for that.
                holder.localScale = new Vector3(p.BaseScale * s.scale, p.BaseScale * s.scale, 1);
                // Target gets the scaled size, so the clamp keeps the scaled box on screen.
                if (s.Placed) Move(holder, piece, Target(s, Design(piece).size));
                else Move(holder, piece, p.Default.position);
                Fade(p, holder, s);
                return;
            }
            var mover = p.Mover ?? piece;
            // Base scale goes on before the default is measured, so the default is the box at base
            // scale only.
            Scale(mover, p.BaseScale);
            if (owner) p.Default = Design(piece);
            if (s == null)
            {
                // With nothing saved, a Reapply brings a moved node back to its captured default.
                if (!owner) Move(mover, piece, p.Default.position);
                Fade(p, mover, null);
                return;
            }
            // The stored scale multiplies the base: base 0.8 and stored 1.5 make 1.2.
            Scale(mover, p.BaseScale * s.scale);
            if (s.Placed) Move(mover, piece, Target(s, Design(piece).size));
            else Move(mover, piece, p.Default.position);
            Fade(p, mover, s);
        }

        private static Vector2 Target(PieceState s, Vector2 size)
        {
            var canvas = Canvas;
            var p = Anchors.TopLeft(s, size, canvas);
            // Max keeps the range valid for a box wider than the screen, which then pins to 0.
            // With a canvas 1920 wide and a box 400 wide, x runs from 0 to 1520.
            p.x = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, canvas.x - size.x));
            p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, canvas.y - size.y));
            return p;
        }

        private static void Scale(RectTransform rt, float k)
        {
            // Writes only on a real change, so repeated reapplies leave the transform untouched.
            if (Mathf.Abs(rt.localScale.x - k) > 0.0001f) rt.localScale = new Vector3(k, k, 1);
        }

        /// <summary>Shifts <paramref name="mover"/> by the design delta; the piece must be in its default place when this is called.</summary>
        private static void Move(RectTransform mover, RectTransform piece, Vector2 topLeft)
        {
            var delta = topLeft - Design(piece).position;
            // Under 0.01 points of travel nothing moves. Otherwise y is flipped back to up, and
            // TransformVector turns canvas units into world units, which takes the canvas's scale
            // into account.
            if (delta.sqrMagnitude >= 0.0001f)
                mover.position += ((RectTransform)Root.Canvas.transform).TransformVector(new Vector3(delta.x, -delta.y, 0f));
        }

        private static void Fade(LayoutPiece p, RectTransform on, PieceState s)
        {
            bool hidden = LayoutMode.On && LayoutMode.Hidden.Contains(p.Id);
            // Pieces that fade themselves are skipped, and so are untouched visible pieces without
            // a group, which then never get one. Once a group exists it keeps being updated, so
            // clearing the state brings alpha back to 1.
            if (p.OwnFade || s == null && p.Group == null && !hidden) return;
            if (p.Group == null)
            {
                p.Group = on.GetComponent<CanvasGroup>();
                // An existing group is reused and never recorded. Groups added to holders are not
                // recorded either.
                if (p.Group == null) { p.Group = on.gameObject.AddComponent<CanvasGroup>(); if (p.Holder == null) _added.Add(p.Group); }
            }
            float want = hidden ? 0f : Ghost(s == null ? 1f : s.off ? 0f : s.alpha);
            if (!Mathf.Approximately(p.Group.alpha, want)) p.Group.alpha = want;
            // A switched-off piece stops taking clicks outside Layout Mode but keeps them inside
            // it, so it can still be picked. A hidden piece never takes them.
            bool canPoint = !hidden && (s == null || !s.off || LayoutMode.On);
            if (p.Group.blocksRaycasts != canPoint) p.Group.blocksRaycasts = canPoint;
        }

        /// <summary>Back to what the game shows: the groups added to pieces without a holder, and all in-memory state.</summary>
        internal static void Unload()
        {
            foreach (var g in _added) if (g != null) UnityEngine.Object.Destroy(g);
            _added.Clear();
            _byId.Clear();
            _list.Clear();
            _samples.Clear();
            _options.Clear();
        }

        /// <summary>Gives a piece its display name, for whenever the settings menu is the thing that knows it.</summary>
        internal static void Name(string id, string label)
        {
            // An empty label leaves the old name, or the id fallback, in place.
            if (string.IsNullOrEmpty(label)) return;
            Labels[id] = label;
            if (_byId.TryGetValue(id, out var p)) p.Label = label;
        }

        /// <summary>True when this build knows a piece's id — named or registered.</summary>
        internal static bool Known(string id) => Labels.ContainsKey(id) || _byId.ContainsKey(id);

        /// <summary>Drops every trace of a piece from memory: what Layout Mode holds for it, its options, its name and registration. The saved record is the caller's to remove.</summary>
        internal static void Forget(string id)
        {
            LayoutMode.Forget(id);
            Labels.Remove(id);
            _options.Remove(id);
            if (_byId.TryGetValue(id, out var p)) { _byId.Remove(id); _list.Remove(p); }
        }

        /// <summary>Declares a piece's options, in display order, or withdraws them all with no argument.</summary>
        internal static void Options(string id, params PieceOption[] options)
        {
            // Null or empty withdraws the options. A new call replaces the whole list.
            if (options == null || options.Length == 0) { _options.Remove(id); return; }
            _options[id] = options;
        }

        /// <summary>One piece's declared options — empty when it has none or is not there.</summary>
        internal static IReadOnlyList<PieceOption> OptionsOf(string id) => _options.TryGetValue(id, out var o) ? o : NoOptions;
        /// <summary>
        /// Keyed by id and kept apart from registration, so options can be declared before a
        /// piece's first Apply.
        /// </summary>
        private static readonly Dictionary<string, PieceOption[]> _options = new Dictionary<string, PieceOption[]>();
        private static readonly PieceOption[] NoOptions = new PieceOption[0];

        private static PieceOption Find(string id, string key)
        {
            var all = OptionsOf(id);
            for (int i = 0; i < all.Count; i++) if (all[i].Key == key) return all[i];
            return null;
        }

        /// <summary>A piece's current value for one option — <see cref="PieceOption.Def"/> when nothing is stored, and 0 when it is not a declared option.</summary>
        internal static float Opt(string id, string key)
        {
            var d = Find(id, key);
            if (d == null) return 0f;
            var s = LayoutStore.Get(id);
            // A stored value goes through the option's Fit before use. A stored key that is no
            // longer declared is never read.
            return s != null && s.opts.TryGetValue(key, out var v) ? d.Fit(v) : d.Def;
        }

        /// <summary>A piece option as a switch: anything but 0 counts as switched on.</summary>
        internal static bool On(string id, string key) => Opt(id, key) != 0f;

        /// <summary>Whether a piece declares this option at all, switched or not.</summary>
        internal static bool Has(string id, string key)
        {
            var all = OptionsOf(id);
            for (int i = 0; i < all.Count; i++) if (all[i].Key == key) return true;
            return false;
        }

        /// <summary>Saves one option. Setting it to its default takes it out of the file, like every other piece state.</summary>
        internal static void SetOpt(string id, string key, float value)
        {
            var d = Find(id, key);
            if (d == null) return;
            value = d.Fit(value);
            var s = LayoutStore.Get(id);
            if (s == null)
            {
                // Setting a default value when there is no record creates nothing.
                if (value == d.Def) return;
                // Anchor -1 keeps the new record at the piece's captured default.
                s = new PieceState { id = id, anchor = -1 };
                // Step comes before the record is created or changed, on both branches.
                LayoutMode.Step();
                LayoutStore.Set(s);
            }
            else LayoutMode.Step();
            // The comparison happens after Fit, so a value that Fit turns into the default is
            // dropped from the file.
            if (value == d.Def) s.opts.Remove(key); else s.opts[key] = value;
            LayoutStore.Save();
            Changed();
        }

        /// <summary>Every option of one piece back to its authored default, dropping the saved values with them.</summary>
        internal static void ResetOpts(string id)
        {
            var s = LayoutStore.Get(id);
            // With nothing saved there is no Step, no Save and no rebuild.
            if (s == null || s.opts.Count == 0) return;
            LayoutMode.Step();
            s.opts.Clear();
            LayoutStore.Save();
            Changed();
        }

        /// <summary>Whether a host rebuild was armed; disarms it either way.</summary>
        internal static bool TakeRebuild()
        {
            bool r = _rebuildAt > 0;
            // -1 marks the rebuild as disarmed. Any positive time means armed.
            _rebuildAt = -1f;
            return r;
        }
        static float _rebuildAt = -1f;

        /// <summary>Arms a host rebuild once the drags settle, so a run of arrow-key taps costs one rebuild and not one per tap.</summary>
        internal static void Changed() { _rebuildAt = Time.unscaledTime + 0.25f; }

        /// <summary>Called from Plugin.Update. Rebuilds the host once the delay is over and no mouse drag is held.</summary>
        internal static void TickRebuild()
        {
            // Each Changed pushes the deadline 0.25 s on: taps at 0.0, 0.1 and 0.2 s rebuild at
            // 0.45 s at the earliest. Unscaled time keeps a paused game from holding it back.
            if (_rebuildAt > 0 && Time.unscaledTime >= _rebuildAt && !Input.GetMouseButton(0))
            {
                // Disarmed before the rebuild, so a Changed during the rebuild arms a new one.
                _rebuildAt = -1f;
                Plugin.Instance.Rebuild();
            }
        }

        static readonly Vector3[] _c = new Vector3[4];
    }

    /// <summary>
    /// One registered piece, as <see cref="Layout.Apply"/> keeps it: its id and shown name, the
    /// piece itself, the holder made for it or the node moved in its place, the group that fades
    /// it, and how it was applied.
    /// </summary>
    internal sealed class LayoutPiece
    {
        internal string Id;
        /// <summary>The name Layout Mode and the Options window show; the id until one is given.</summary>
        internal string Label;
        internal RectTransform Rt;
        /// <summary>The holder wrapped around <see cref="Rt"/>, when the piece has one.</summary>
        internal RectTransform Holder;
        /// <summary>The node moved instead, for a piece placed without a holder.</summary>
        internal RectTransform Mover;
        /// <summary>The group its opacity and pointer blocking are set on.</summary>
        internal CanvasGroup Group;
        /// <summary>Multiplies the stored scale.</summary>
        internal float BaseScale = 1f;
        /// <summary>The piece fades itself, so the layout leaves its group alone.</summary>
        internal bool OwnFade;
        /// <summary>Its box stays pickable in Layout Mode even while the piece is inactive.</summary>
        internal bool Always;
        /// <summary>The design box captured from the piece, in the layout's y-down space.</summary>
        internal Rect Default;
    }
}
