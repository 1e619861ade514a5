using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// The HUD replacement: the bottom-left dock, gauges, compass, buff strips and key-hint panels.
/// All reads are off vanilla state, so health / stamina / eitr / gauges and status effects still
/// come from the game; only the look is ours.
/// </summary>
internal sealed partial class HudView
{
	/// <summary>Icon size of the top strip (buffs + debuffs); the spacing tracks it.</summary>
	internal const float Size = 48f;
	internal const float Pitch = 54f;
	/// <summary>
	/// Scratch buffer for GetWorldCorners, shared by every call. Corner 0 is bottom-left and 2 is
	/// top-right.
	/// </summary>
	static readonly Vector3[] _c4 = new Vector3[4];

	readonly RectTransform _root;
	readonly ThemeData _t;
	EpicAbilities _abilities;
	readonly RectTransform _buffs;
	readonly RectTransform _debuffs;
	Compass _compass;
	readonly RaidBanner _raid;
	readonly CheatFlags _flags;
	readonly MountFrame _mount;
	readonly MinimapFrame _minimap;
	readonly MinimalDock _min;
	readonly RectTransform _invKeys;
	RectTransform _hintsL;
	RectTransform _hintsR;
	RectTransform _hintsPlace;
	RectTransform _chestKeys;
	/// <summary>The bottom-left, combat and build-mode hint blocks (HudLayout hides them).</summary>
	internal RectTransform HintsLeft => _hintsL;
	internal RectTransform HintsRight => _hintsR;
	internal RectTransform HintsPlace => _hintsPlace;
	readonly RectTransform[] _standIn = new RectTransform[3];
	readonly List<RectTransform> _parts = new List<RectTransform>();
	bool _paused;
	RectTransform _sampleDebuffs;
	bool _sampleOn;
	RectTransform _sampleBuffs;
	readonly Color _emberC;

	internal readonly PriteVel.Deeds.AchHud Ach;
	internal bool RaidShown => _raid != null && _raid.Shown;

	/// <summary>Tracks where the dock's vital bars are — each stand-in takes its bar's
	/// place and size, and shows only while that bar is shown.</summary>
	void DockStandIns()
	{
		if (_min == null) return;

		for (int i = 0; i < 3; i++)
		{
			var bar    = _min.VitalBar(i);
			var  body  = bar != null && bar.gameObject.activeInHierarchy;
			var  stand = _standIn[i];
			if (stand.gameObject.activeSelf != body) stand.gameObject.SetActive(body);
			if (!body) continue;

			bar.GetWorldCorners(_c4);
			// World corners are turned into local size by dividing by the scale. A bar 200 world
			// units wide under a 0.5 scale gives a sizeDelta of 400. The floor keeps a zero scale
			// from dividing by zero.
			float k        = Mathf.Max(0.0001f, stand.lossyScale.x);
			var   size     = new Vector2((_c4[2].x - _c4[0].x) / k, (_c4[2].y - _c4[0].y) / k);

			if (stand.position                  != _c4[0]) stand.position                  = _c4[0];
			if (stand.sizeDelta                 != size)   stand.sizeDelta                 = size;
		}
	}

	static readonly string[] HealthIds = { "vitals", "stamina", "eitr", "gauges" };
	static readonly string[] HotbarIds = { "hotbar", "tools", "food", "meads", "quiver", "pov-arrows" };

	/// <summary>The layout pieces of the vitals group and of the hotbar group.</summary>
	internal List<RectTransform> HealthParts => PartsOf(HealthIds);
	internal List<RectTransform> HotbarParts => PartsOf(HotbarIds);

	List<RectTransform> PartsOf(string[] ids)
	{
		// Both properties hand back this same list, so a caller must finish with one result before
		// asking for the other.
		_parts.Clear();
		foreach (var piece in Layout.Pieces)
			if (piece.Rt != null && System.Array.IndexOf(ids, piece.Id) >= 0)
				_parts.Add(piece.Rt);

		return _parts;
	}

	/// <summary>The cut-out in the dock where the map sits. Null while the HUD is hidden.</summary>
	internal RectTransform MapHole => _root.gameObject.activeSelf ? _minimap.Hole : null;

	internal HudView(Transform canvas, ThemeData t)
	{
		_t     = t;
		_emberC = C(t.ember);
		_root  = Kit.Fill(Kit.Node(canvas, "Hud"), 0);
		_buffs = Kit.Node(_root, "Buffs");
		_buffs.anchorMin = _buffs.anchorMax = _buffs.pivot = Vector2.one;
		_buffs.anchoredPosition = new Vector2(-230, -24);
		_buffs.sizeDelta        = new Vector2(420, 260);
		_debuffs = Kit.Node(_root, "Debuffs");
		_debuffs.anchorMin = _debuffs.anchorMax = _debuffs.pivot = Vector2.one;
		// 188 below the buffs, the same floor the debuff strip is kept to in TickBuffs.
		_debuffs.anchoredPosition = _buffs.anchoredPosition + new Vector2(0, -188);
		_debuffs.sizeDelta        = new Vector2(420, 67);

		_compass = new Compass(_root, t);
		_raid    = new RaidBanner(_root, t);
		_flags   = new CheatFlags(_root, t);
		_minimap = new MinimapFrame(_root, t);

		// The toasts: bottom-left again for the routed achievement toasts.
		Ach = new PriteVel.Deeds.AchHud(_root, t);

		// Key hints: what the vanilla KeyHints bar would show, but ours, in ours.
		_hintsL = Hints(_root, false, t, ("Tab", "Inventory"), ("M", "Map"),
			("" + Short(HotKeys.Tracker?.Value ?? new KeyboardShortcut(KeyCode.U)), "Tracker"));
		_hintsR = Hints(_root, true, t, ("LMB", "Attack"), ("RMB", "Block"),
			("MMB", "Secondary"), ("RMB+Space", "Dodge"));

		// The build mode's keys, shown instead of the combat ones while placing.
		_hintsPlace = Hints(_root, true, t, ("LMB", "Place"), ("MMB", "Remove"), ("RMB", "Menu"),
			("Wheel", "Rotate"), ("Q / E", "Snap"));

		// The inventory's keys: a strip just under the panel instead of vanilla's hotkey bar.
		_invKeys = KeyBar(_root, t,
			("LMB", "Move"), ("RMB", "Use / equip"), ("Shift+LMB", "Split stack"),
			("Alt+LMB", Azu.Favouriting ? "Favourite" : "Lock slot"), ("Del", "Delete"),
			("Shift", "Craft ×5"), ("Ctrl F", "Search"), ("Esc", "Close"));

		// The bottom-left dock, with the mount frame inside it.
		_min = new MinimalDock(_root, t);
		_mount = new MountFrame(_min.Root, t, MinimalDock.MountAt);

		// The strips' defaults; the layout's saved positions are applied over them below.
		_buffs.anchoredPosition = new Vector2(-216, -27);
		_buffs.sizeDelta        = new Vector2(420, 182);
		_debuffs.anchoredPosition = _buffs.anchoredPosition + new Vector2(0, -188);

		// Both strips share one pile of options — the debuff one in its place at default size.
		Layout.Options("buffs", StripOptions(7));
		Layout.Options("debuffs", StripOptions(24));
		Layout.Apply("buffs", _buffs, 1, true, false, null, false);
		Layout.Apply("debuffs", _debuffs, 1, true, false, null, false);
		Layout.SampleFor("buffs", on => _sampleOn = on);

		// The vanilla rows we take over as layout pieces, nothing moved from them.
		void Own(string id, Transform tr)
		{
			if (tr is RectTransform rt) Layout.Apply(id, rt, 1, false, false, null, true);
		}

		Layout.Apply("flags", _flags.Strip, 1, true, false, null, true);

		var hud = Hud.instance;
		if (hud != null)
		{
			Own("stagger", hud.m_staggerProgress ? hud.m_staggerProgress.transform : null);
			Own("piece-health", hud.m_pieceHealthRoot);

			// The hotbar's action row — the charge meter for held abilities — in its place.

			Own("action", hud.m_actionBarRoot ? hud.m_actionBarRoot.transform : null);
			Own("ship", hud.m_shipControlsRoot ? hud.m_shipControlsRoot.transform : null);

			// The game's chat, in its place.

			var win = Chat.instance ? Chat.instance.m_chatWindow : null;
			if (win)
			{
				var  bkg = win.Find("root/bkg") as RectTransform;
				if (bkg != null)
					if (win.Find("root") is RectTransform root)
						Layout.Apply("chat", bkg, 1, false, false, root, true);
			}
		}

		if (Epic.On)
		{
			// Replace, don't stack.
			_abilities?.Restore();
			_abilities = new EpicAbilities(_min.Abilities, t, true);
		}

		// The chest drawer's keys — the same strip on its own text.
		_chestKeys = KeyBar(_root, t,
			("LMB", "Move stack"), ("Shift+LMB", "Split stack"),
			("Alt+LMB", "Lock slot"), ("Ctrl Q", "Put similar"),
			("Ctrl E", "Take everything"), ("Esc", "Close"));

		// The stand-ins of the dock's vital bars: they follow the bars' places (DockStandIns)
		// and show only while the bar does.
		var dock = Kit.Node(_root, "Dock");
		{
			dock.anchorMin = dock.anchorMax = dock.pivot = Vector2.zero;
			dock.anchoredPosition = Vector2.zero;
			dock.sizeDelta        = Vector2.zero;
		}
		string[] names = { "HP", "ST", "EITR" };
		for (int i = 0; i < 3; i++)
		{
			_standIn[i] = Kit.Node(dock, names[i]);
			var s = _standIn[i];
			s.anchorMin = s.anchorMax = s.pivot = Vector2.zero;
		}

		// Each hint panel and the key bar get a "show" switch, off by default.
		foreach (var id in new[] { "hints-left", "hints-right", "key-bar" })
			Layout.Options(id, PieceOption.Switch("show", "Show", false));
		Layout.Apply("hints-left",  _hintsL,    1, true, false, null, true);
		Layout.Apply("hints-right", _hintsR,    1, true, false, null, true);
		// This is done after hints-right is applied, so the build keys follow _hintsR to whatever
		// parent it ends up under.
		_hintsPlace.SetParent(_hintsR.parent, false);   // second to the combat block
		foreach (var bar in new[] { _invKeys, _chestKeys })
			bar.anchoredPosition = new Vector2(0, 150);
		Layout.Apply("key-bar",     _invKeys,   1, true, false, null, true);
		_chestKeys.SetParent(_invKeys.parent, false);   // the other screen of the same strip
	}

	// ---- tick ----------------------------------------------------------------

	void Paused()
	{
		// The game's own HUD goes invisible while Esc's menu or the settings page is open —
		// set, not toggled.

		bool open = Menu.IsVisible() || ConfigPage.Open != null;
		// Only a change is applied. Without a Hud the flag is left alone, so the change is tried
		// again next tick.
		if (open == _paused || Hud.instance == null) return;

		_paused = open;
		// Fading through alpha keeps m_rootObject active. Tick requires that root to be active in
		// the hierarchy, so turning it off would hide this HUD as well.
		var  root = Hud.instance.m_rootObject;
		(root.GetComponent<CanvasGroup>() ?? root.AddComponent<CanvasGroup>())
			.alpha = open ? 0f : 1f;
	}

	internal void Tick()
	{
		Paused();
		var p   = Player.m_localPlayer;

		bool show = p != null && Hud.instance != null && !Hud.IsUserHidden() && !Minimap.IsOpen() &&
			Hud.instance.m_rootObject.activeInHierarchy && !Menu.IsVisible() &&
			ConfigPage.Open == null;   // Esc's menu and the settings page close the frame

		if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
		if (!show) return;

		Presets.Tick();
		var inv = p.GetInventory();

		_min.Tick(p, inv, InventoryGui.IsVisible());

		// The gauges: vanilla's adrenaline bar and the mods' own bars, shown in the dock.
		Gauges();

		if (Pov.Drives) Pov.LevelUnder(_minimap?.Root);

		_abilities?.Tick();

		TickBuffs(p);

		// The compass was built for the other mode: rebuild it in its place.

		if (_compass.MinimalBuilt != Compass.WantMinimal)
		{
			int at = _compass.Root.GetSiblingIndex();
			Object.Destroy(_compass.Root.gameObject);
			_compass = new Compass(_root, _t);
			_compass.Root.SetSiblingIndex(at);
		}

		_compass.Tick();
		_raid.Tick();
		_flags.Tick();
		_mount.Tick(p);
		_minimap.Tick(p);
		Ach.Tick();

		// Inventory open: its key bar shows (the chest's with a chest open), the hint
		// panels hide.
		bool invOnScreen = InventoryGui.IsVisible();
		bool chestOut = invOnScreen && ChestPanel.Open != null;
		DockStandIns();
		HintRows.Tick();   // the inline glyphs of the visible texts
		// [HUD] KeyHints off hides the hint corners and the key strips too.
		bool showHintsL = HintRows.On && Layout.On("hints-left", "show");
		bool showHintsR = HintRows.On && Layout.On("hints-right", "show");
		bool showKeys = HintRows.On && Layout.On("key-bar", "show");
		// With a chest open the chest's strip replaces the inventory's; the two are never on
		// together.
		if (_invKeys.gameObject.activeSelf != (showKeys && invOnScreen && !chestOut))
			_invKeys.gameObject.SetActive(showKeys && invOnScreen && !chestOut);
		if (_chestKeys.gameObject.activeSelf != (showKeys && chestOut))
			_chestKeys.gameObject.SetActive(showKeys && chestOut);
		bool storeOut = invOnScreen || StoreGui.IsVisible();
		if (_hintsL.gameObject.activeSelf != (showHintsL && !storeOut))
			_hintsL.gameObject.SetActive(showHintsL && !storeOut);

		// The detail strips draw nothing with the inventory or the store open — except
		// under the layout editor, so its pieces stay findable.

		bool detail = storeOut && !LayoutMode.On;
		// A strip is toggled only when its state differs from the wanted one: active while detail
		// is false, the compass only while [Compass] Show is on.
		foreach (var r in new[] { _buffs, _debuffs, _compass.Root, _flags.Box })
		{
			bool on = !detail && (r != _compass.Root || Extras.ShowCompass.Value);
			if (r.gameObject.activeSelf != on) r.gameObject.SetActive(on);
		}

		// The dock hides only with the store open.
		var  mp = _min.Root;
		bool showMinimal = !StoreGui.IsVisible();
		if (mp.gameObject.activeSelf != showMinimal) mp.gameObject.SetActive(showMinimal);

		// Placing: the build keys replace the combat ones.

		bool placing = !invOnScreen && p.InPlaceMode();
		if (_hintsR.gameObject.activeSelf != (showHintsR && !storeOut && !placing))
			_hintsR.gameObject.SetActive(showHintsR && !storeOut && !placing);
		// The extra combat block follows the same condition as the combat hints.
		SetHints(showHintsR && !storeOut && !placing);
		if (_hintsPlace.gameObject.activeSelf != (showHintsR && placing))
			_hintsPlace.gameObject.SetActive(showHintsR && placing);
		// The HUD settings' own hint switches and food-timer place, over what was set above.
		HudLayout.AfterHud(this);
	}

	// ---- status effects → buff strip -----------------------------------------

	void TickBuffs(Player p)
	{
		_effects.Clear();
		p.GetSEMan().GetHUDStatusEffects(_effects);

		int used = 0, usedDebuffs = 0;

		// Debuffs into their own strip, the rest into the buff strip.

		foreach (var se in _effects)
			if (se.m_icon != null && IsDebuff(se))
				DebuffPool(usedDebuffs++).Set(se.m_icon,
					se.m_ttl > 0f ? se.GetRemaningTime() : -1f, false, true,
					-1f, se.m_ttl > 0f ? null : se.GetIconText());

		foreach (var se in _effects)
			if (se.m_icon != null && !IsDebuff(se))
				Pool(used++).Set(se.m_icon,
					se.m_ttl > 0f ? se.GetRemaningTime() : -1f, false, false,
					-1f, se.m_ttl > 0f ? null : se.GetIconText());

		// Pools only grow. Tiles past the count in use are switched off, not destroyed.
		for (int i = 0; i < _buffPool.Count; i++)
		{
			bool on = i < used;
			if (_buffPool[i].Root.gameObject.activeSelf != on) _buffPool[i].Root.gameObject.SetActive(on);
		}

		// The debuff strip slides below the buffs' last row, never closer than 188.

		int rows = 0;
		// The row number is zero-based, so rows + 1 below is the count of rows in use.
		for (int i = 0; i < used; i++) rows = Mathf.Max(rows, StripPlace(_buffPool[i].Root, "buffs", i));

		// The debuff strip sits one pitch below the buffs' anchor. A pitch is the rows used times
		// an icon plus its pill room (24 scaled by the icon size), and never less than 188. At
		// size 48 a row takes 48 + 24 = 72, so one or two rows stay at 188 and a third row makes
		// it 3 × 72 = 216. With no buffs at all it stays at 188.
		float sz    = Layout.Opt("buffs", "size"), pitch = Mathf.Max(188f, used > 0 ? (rows + 1) * (sz + 24f * sz / Size) : 0f);
		var   dTop  = _buffs.anchoredPosition + new Vector2(0, -pitch);

		if ((_debuffs.anchoredPosition - dTop).sqrMagnitude > 0.01f) _debuffs.anchoredPosition = dTop;

		for (int i = 0; i < _debuffPool.Count; i++)
		{
			bool on = i < usedDebuffs;
			if (_debuffPool[i].Root.gameObject.activeSelf != on)
				_debuffPool[i].Root.gameObject.SetActive(on);
			if (on) StripPlace(_debuffPool[i].Root, "debuffs", i);
		}

		// Samples show only while the layout sample is on and the real strip is empty. One real
		// effect hides them.
		BuffSample(_sampleOn && used == 0);
		DebuffSample(_sampleOn && usedDebuffs == 0);
	}

	/// <summary>Samples stand in the debuff strip while its layout card is open and nothing
	/// real is on — Wet and Cold, canned.</summary>
	void DebuffSample(bool on)
	{
		if (!on)
		{
			if (_sampleDebuffs != null && _sampleDebuffs.gameObject.activeSelf)
				_sampleDebuffs.gameObject.SetActive(false);
			return;
		}

		// The samples are built once and then only toggled.
		if (_sampleDebuffs == null)
		{
			_sampleDebuffs = Kit.Fill(Kit.Node(_debuffs, "elrivia-sample-debuffs"));
			int col = 0;
			void one(string name, float left)
			{
				var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
				// An effect missing from ObjectDB, or one without an icon, is skipped without
				// taking a column.
				if (se == null || se.m_icon == null) return;

				var icon = new Buff(_sampleDebuffs, _t, false, "debuffs");
				icon.Set(se.m_icon, left, false, true);
				StripPlace(icon.Root, "debuffs", col++);
			}

			one("Wet", 75f);
			one("Cold", -1f);
		}
		if (!_sampleDebuffs.gameObject.activeSelf) _sampleDebuffs.gameObject.SetActive(true);
	}

	// ---- sample ----------------------------------------------------------------

	/// <summary>Samples stand in the buff strip while its layout card is open and nothing
	/// real is on — Rested and Shelter, canned.</summary>
	void BuffSample(bool on)
	{
		if (!on)
		{
			if (_sampleBuffs != null && _sampleBuffs.gameObject.activeSelf)
				_sampleBuffs.gameObject.SetActive(false);
			return;
		}

		if (_sampleBuffs == null)
		{
			_sampleBuffs = Kit.Fill(Kit.Node(_buffs, "elrivia-sample-buffs"));
			int col = 0;
			void one(string name, float left)
			{
				var se = ObjectDB.instance != null
					? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
				if (se == null || se.m_icon == null) return;

				var icon = new Buff(_sampleBuffs, _t, false, "buffs");
				icon.Set(se.m_icon, left, false, false);
				StripPlace(icon.Root, "buffs", col++);
			}

			one("Rested", 420f);
			one("Shelter", -1f);
		}
		if (!_sampleBuffs.gameObject.activeSelf) _sampleBuffs.gameObject.SetActive(true);
	}

	// Name fragments that mark an effect as a debuff.
	static readonly string[] DebuffWords =
	{
		"wet", "burning", "poison", "frost", "lightning", "smoked", "tared", "encumbered",
		"cold", "freezing", "slimed", "spirit", "staggered", "puke", "fall",
	};

	/// <summary>Potion, guardian-power and set effects belong with the buffs outright,
	/// whatever their name sounds like.</summary>
	internal static bool IsDebuff(StatusEffect se)
	{
		string n = se.name.ToLowerInvariant();

		// These prefixes are checked before the word list, so a name that starts with one is a
		// buff even if it holds a debuff word.
		if (n.StartsWith("potion_") || n.StartsWith("gp_") || n.StartsWith("seteffect_")) return false;

		// The match is a substring test on the lower-case name, so "Wet" and any longer name
		// containing "wet" count.
		foreach (string w in DebuffWords)
			if (n.Contains(w)) return true;

		return false;
	}

	readonly List<Buff>  _debuffPool = new List<Buff>();
	readonly List<Buff>  _buffPool   = new List<Buff>();
	readonly List<StatusEffect> _effects = new List<StatusEffect>();

	// ---- hints ---------------------------------------------------------------

	static RectTransform Hints(Transform parent, bool right, ThemeData t, params (string, string)[] items)
	{
		var col = Kit.Node(parent, right ? "HintsRight" : "HintsLeft");

		col.anchorMin = col.anchorMax = col.pivot =
			new Vector2(right ? 1f : 0f, 0f);
		col.anchoredPosition = new Vector2(right ? -28 : 28, 36);

		var cells = new List<(RectTransform key, RectTransform what, float kw, float ww)>();
		foreach (var (k, what) in items)
		{
			var  key = Kit.Box(col, "Key", C(t.raised), C(t.line2), 5).Item1.rectTransform;

			// The key's label inside its box.
			var lk = Kit.Text(key, "K", k, Fonts.Mono, 10.5f, C(t.text));
			lk.alignment = TextAlignmentOptions.Center;
			// Key boxes are at least 20 wide and get 10 units of padding around the label.
			float kw = Mathf.Max(20f, Kit.W(lk) + 10f);
			Kit.Fill(lk.rectTransform, 0);

			var lw = Kit.Text(col, "What", what, Fonts.Medium, 12f, C(t.dim));
			lw.alignment = TextAlignmentOptions.MidlineLeft;
			cells.Add((key, lw.rectTransform, kw, Kit.W(lw) + 2f));
		}

		if (right)
		{
			float kc = 0f;   // the widest row …
			foreach (var c in cells) kc = Mathf.Max(kc, c.kw + 6f + c.ww);
			for (int i = 0; i < cells.Count; i++)
			{
				var (key, what, kw, ww) = cells[i];
				// Rows are right-aligned by shifting each one by the widest row's surplus. With a
				// widest row of 120 and a row of 80, that row starts at 40.
				float extra = kc - (kw + 6f + ww);   // … and the words end together
				Kit.At(key, extra, i * 24f, kw, 20);
				Kit.At(what, extra + kw + 6f, i * 24f, ww, 20);
			}
			// Rows are 20 high on a 24 step, so the block's height drops the last 4. Four rows
			// give 92.
			col.sizeDelta = new Vector2(kc, cells.Count * 24f - 4f);
		}
		else
		{
			// Left block: cell width = key pill + text.
			float cWL = 0f;
			foreach (var c in cells) cWL = Mathf.Max(cWL, c.kw + 6f + c.ww);
			for (int i = 0; i < cells.Count; i++)
			{
				var (key, what, kw, ww) = cells[i];
				Kit.At(key, 0f, i * 24f, kw, 20);
				Kit.At(what, kw + 6f, i * 24f, ww, 20);
			}
			col.sizeDelta = new Vector2(cWL, cells.Count * 24f - 4f);
		}

		var cg = col.gameObject.AddComponent<CanvasGroup>();
		cg.alpha = 0.85f;
		// The panel takes no clicks; they pass through to what lies under it.
		cg.blocksRaycasts = false;
		return col;
	}

	// ---- gauges (adrenaline/charge/etc. from mods) ---------------------------

	readonly List<(GuiBar bar, TMP_Text val, string label)> _gaugeSrc =
		new List<(GuiBar, TMP_Text, string)>();

	/// <summary>
	/// Gives read access to the Humanoid's m_trinketItem field by name.
	/// </summary>
	static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketOf =
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

	/// <summary>The gauges: vanilla's adrenaline bar and its siblings, hidden and read into
	/// the dock, plus the mods' registered bars — at most three in all. The vanilla panels
	/// are rescanned every two seconds.</summary>
	const int MaxGauges = 3;
	float _gaugeScan;
	readonly List<(Look.ModBar b, float value, float max)> _modUp =
		new List<(Look.ModBar, float, float)>();

	void Gauges()
	{
		var hud = Hud.instance;
		if (hud == null) return;

		if (Time.unscaledTime >= _gaugeScan)
		{
			// Unscaled time keeps the rescan going while the game's time scale is zero.
			_gaugeScan = Time.unscaledTime + 2f;
			_gaugeSrc.Clear();
			// The panels are the children of the fast bar's great-grandparent. A child counts only
			// if it has a Stamina/adrenaline_fast bar.
			var owner  = hud.m_adrenalineBarFast ? hud.m_adrenalineBarFast.transform.parent?.parent?.parent : null;
			if (owner != null) foreach (Transform h in owner)
			{
				var fast = h.Find("Stamina/adrenaline_fast")?.GetComponent<GuiBar>();
				if (fast == null) continue;

				// The vanilla bars step aside: the dock draws them instead.
				var cg = h.GetComponent<CanvasGroup>() ?? h.gameObject.AddComponent<CanvasGroup>();
				cg.alpha          = 0f;
				cg.blocksRaycasts = false;

				// Other panels are named from their object name: the "EL_", "Gauge" and "Bar"
				// pieces are removed, camel case is split, and the result is upper-cased.
				// "EL_RageMeterBar" becomes "RAGE METER".
				string label = h.name == "adrenalinepanel" ? "ADRENALINE"
					: Regex.Replace(h.name.Replace("EL_", "").Replace("Gauge", "").Replace("Bar", ""),
						"([a-z])([A-Z])", "$1 $2").ToUpperInvariant();

				_gaugeSrc.Add((fast, h.Find("Stamina/adrenalineText")?.GetComponent<TMP_Text>(), label));
			}
		}

		var  p        = Player.m_localPlayer;
		var  trinket  = p != null && TrinketOf(p) != null;
		System.Func<(GuiBar bar, TMP_Text val, string label), bool> fill = s =>
			s.bar != null && (s.label == "ADRENALINE" ? trinket : s.bar.transform.parent.gameObject.activeInHierarchy);

		int used = 0;
		// Vanilla gauges claim the first places, up to MaxGauges. The mod bars only get what is
		// left.
		foreach (var s in _gaugeSrc) if (fill(s) && used < MaxGauges) used++;

		// The mods' own bars fill the places left (MaxGauges, as everywhere).

		_modUp.Clear();
		for (int i = 0; i < Look.Bars.Count; i++)
		{
			var mod   = Look.Bars[i];
			float max = Look.Read(mod.Id, mod.Max, out bool gone);
			float v   = gone ? 0f : Look.Read(mod.Id, mod.Value, out gone);
			if (gone)
			{
				// A bar whose read reports it gone is dropped from the registry for good. The i--
				// keeps the loop from skipping the next entry.
				Look.Bars.RemoveAt(i--);
				continue;
			}
			// A bar with a max of zero or less stays registered but is not drawn.
			if (max <= 0f || used + _modUp.Count >= MaxGauges) continue;

			_modUp.Add((mod, v, max));
		}
		used += _modUp.Count;

		_minKs.Clear(); _minTints.Clear(); _minNames.Clear(); _minVals.Clear();

		int minUsed = 0;
		foreach (var s in _gaugeSrc)
		{
			if (!fill(s) || minUsed >= MaxGauges) continue;

			// Adrenaline: the value against its max; everything else, the width
			// of the fill the game has drawn.
			float k; int n = -1;
			if (s.label == "ADRENALINE")
			{
				float max = p.GetMaxAdrenaline();
				// 30 adrenaline of 60 draws half the bar and shows 30.
				k = max > 0f ? p.GetAdrenaline() / max : 0f;
				n = Mathf.CeilToInt(p.GetAdrenaline());
			}
			else
			{
				var fill_ = s.bar.transform.Find("bar") as RectTransform;
				var full = (RectTransform)s.bar.transform;
				// The share is the drawn fill's width over the bar's width. A missing fill or a
				// zero-width bar reads as empty, and n stays -1, so no number is shown.
				k = fill_ != null && full.rect.width > 0f ? fill_.rect.width / full.rect.width : 0f;
			}

			_minKs.Add(k);
			_minTints.Add(_emberC);
			_minNames.Add(s.label);
			_minVals.Add(n);
			minUsed++;
		}

		foreach (var (b, v, max) in _modUp)
		{
			_minKs.Add(Mathf.Clamp01(v / max));
			_minTints.Add(b.Colour);
			_minNames.Add(b.Label);
			_minVals.Add(Mathf.CeilToInt(v));
		}

		_min.Gauges(_minKs, _minTints, _minNames, _minVals);
	}

	// The extra combat hints read off the game's key-hint bar.
	RectTransform _setHints;
	static readonly List<(string, string)> _setItems = new List<(string, string)>();

	/// <summary>The extra bindings on the game's combat row: every <c>EL_</c> cell there with
	/// a "Key" text becomes a row of its own hint block, set above the combat hints. Read
	/// twice a second, rebuilt when the contents change.</summary>
	string _setKey = "";
	float _setNext;

	void SetHints(bool show)
	{
		if (Time.unscaledTime >= _setNext)
		{
			_setNext = Time.unscaledTime + 0.5f;
			_setItems.Clear();

			var  kh = KeyHints.instance;
			if (kh != null && kh.m_combatHints != null)
				foreach (Transform cell in kh.m_combatHints.GetComponentsInChildren<Transform>(false))
				{
					// The scan walks all active descendants, not just direct children.
					if (!cell.name.StartsWith("EL_")) continue;   // dynamic cells only

					string key = "", what = "";
					foreach (var txt in cell.GetComponentsInChildren<TMP_Text>(true))
						if (txt.name == "Key") key = txt.text;
						else if (what.Length == 0) what = txt.text;

					// The description, its markup stripped.

					if (key.Length > 0) _setItems.Add((key, Regex.Replace(what, "<[^>]+>", "").Trim()));
				}

			// Rebuilt only when the contents change.

			string key2 = string.Join("|", _setItems);
			if (key2 != _setKey)
			{
				_setKey = key2;
				if (_setHints != null) Object.Destroy(_setHints.gameObject);
				_setHints = null;

				if (_setItems.Count > 0)
				{
					_setHints = Hints(_hintsR.parent, true, _t, _setItems.ToArray());
					// The block sits above the combat hints: their top plus 12. The anchors are at
					// the bottom, so a higher y is further up.
					_setHints.anchoredPosition = new Vector2(_setHints.anchoredPosition.x,
						_hintsR.anchoredPosition.y + _hintsR.sizeDelta.y + 12f);
				}
			}
		}

		if (_setHints != null && _setHints.gameObject.activeSelf != show)
			_setHints.gameObject.SetActive(show);
	}

	/// <summary>The key strip under the inventory panel: words, then their keys in boxes,
	/// a plus between keys of one action. Built hidden.</summary>
	static RectTransform KeyBar(Transform parent, ThemeData t, params (string keys, string what)[] items)
	{
		// The strip's face: the glass tint and its outline.
		var bar = Kit.Box(parent, "InventoryKeys", Theme.C(t.glass), Theme.C(t.glassLine), 10).Item1.rectTransform;
		bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0.5f, 0f);
		bar.anchoredPosition = new Vector2(0, 14);

		// x starts at the 16-unit left padding. Each key adds its width + 6, and each item adds a
		// further 12.
		float x = 16f;
		foreach (var (keys, what) in items)
		{
			var w = Kit.Text(bar, "What", what, Fonts.Medium, 12.5f, Theme.C(t.dim));
			w.alignment = TextAlignmentOptions.MidlineLeft;
			Kit.At(w.rectTransform, x, 0, Kit.W(w) + 2, 38);
			x += Kit.W(w) + 6f;

			var parts = keys.Split('+');
			for (int i = 0; i < parts.Length; i++)
			{
				if (i > 0)
				{
					var plus = Kit.Text(bar, "Plus", "+", Fonts.Medium, 12.5f, Theme.C(t.dim));
					plus.alignment = TextAlignmentOptions.Center;
					Kit.At(plus.rectTransform, x, 0, 10f, 38);
					// The plus is 10 wide; the next key starts 16 further on.
					x += 16f;
				}

				var ch = Kit.Box(bar, "Key", new Color(1, 1, 1, 0.08f), Theme.C(t.line2), 5).Item1.rectTransform;
				var k  = Kit.Text(ch, "K", parts[i], Fonts.Mono, 11f, Theme.C(t.dim));
				k.alignment = TextAlignmentOptions.Center;

				float cw = Kit.W(k) + 12f;
				Kit.At(ch, x, 9.5f, cw, 19f);
				Kit.Fill(k.rectTransform, 0);
				x  += cw + 6f;
			}

			x += 12f;
		}

		// The last key's 6 and the last item's 12 are taken back off, and 16 of right padding is
		// added.
		bar.sizeDelta = new Vector2(x - 18f + 16f, 38);
		bar.gameObject.SetActive(false);
		return bar;
	}

	/// <summary>Hands the quickslot bars their screen back after ours goes away.</summary>
	internal void EsRestore()
	{
		if (Hud.instance == null) return;

		foreach (var name in new[] { "ExtraSlotsQuickSlotsHotBar", "ExtraSlotsAmmoHotBar", "ExtraSlotsFoodHotBar" })
		{
			var cg = Hud.instance.m_rootObject.transform.Find(name)?.GetComponent<CanvasGroup>();
			// Quickslot bars without a CanvasGroup are skipped.
			if (cg == null) continue;

			cg.alpha          = 1f;
			cg.blocksRaycasts = true;
		}
	}

	internal static string Short(KeyboardShortcut k)
	{
		// No main key gives an empty string. "Alpha1" is shortened to "1".
		if (k.MainKey == KeyCode.None) return "";
		var s = k.MainKey.ToString();
		if (s.StartsWith("Alpha")) s = s.Substring(5);
		// Each modifier is put in front of what is already built, so the last one listed ends up
		// first.
		foreach (var m in k.Modifiers)
			s = (m == KeyCode.LeftAlt || m == KeyCode.RightAlt ? "Alt " :
			     m == KeyCode.LeftShift || m == KeyCode.RightShift ? "Shift " :
			     m == KeyCode.LeftControl || m == KeyCode.RightControl ? "Ctrl " : "") + s;
		return s;
	}

	internal static string CapText(string k, ThemeData t)
	{
		int sp = k.LastIndexOf(' ');
		// Only the part after the last space stays full size. "Shift U" becomes a small dim
		// "Shift" and a plain "U". With no space, or only a leading one, the text is left as it
		// is.
		return sp <= 0 ? k :
			"<size=9><color=#" + ColorUtility.ToHtmlStringRGB(C(t.dim)) + ">" + k.Substring(0, sp) + "</color></size> " + k.Substring(sp + 1);
	}

	/// <summary>A slot's shortcut badge: a dark box riding the slot's top edge, the modifier
	/// dimmed and small, sized to its text. Hidden for an empty key.</summary>
	internal static void CapOn(RectTransform cell, string k, ThemeData t)
	{
		var tr = cell.Find("elrivia-kc") as RectTransform;
		TextMeshProUGUI tm;
		if (tr == null)
		{
			tr = Kit.Box(cell, "elrivia-kc", new Color(0.047f, 0.047f, 0.055f, 0.94f), C(t.line2), 5).Item1.rectTransform;
			foreach (var g in tr.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.raycastTarget = false; // clicks fall through the badge

			tm = Kit.Text(tr, "T", "", Fonts.Mono, 10.5f, Color.white);
			tm.alignment = TextAlignmentOptions.Center;
			Kit.Fill(tm.rectTransform, 0);
			tm.raycastTarget = false;
			tm.richText = true;

			tr.anchorMin = tr.anchorMax = tr.pivot = new Vector2(0.5f, 1f);
		}
		else tm = tr.Find("T").GetComponent<TextMeshProUGUI>();

		string want = CapText(k, t);
		// The text is still updated while the badge is hidden, so it is ready when a key appears.
		tr.gameObject.SetActive(k.Length > 0);
		if (tm.text != want)
		{
			tm.text = want;
			// Resized only when the text changes, to the text's width plus 10.
			tr.sizeDelta = new Vector2(Kit.W(tm) + 10, 16);
			tr.anchoredPosition = new Vector2(0, 8);
		}
	}

	// ---- onscreen effect strip ----------------------------------------------

	/// <summary>The two strips' shared options — only the default icons per row differ.</summary>
	internal static PieceOption[] StripOptions(int cols) => new[]
	{
		PieceOption.Slide("size", "Icon size", Size, 24, 80),
		PieceOption.Whole("cols", "Icons per row", cols, 1, 24),
		PieceOption.Slide("gap",  "Spacing", 6, 0, 24),
		PieceOption.Choice("grow", "Grows", 0, "To the left", "To the right"),
		PieceOption.Switch("frame", "Frames", false),   // the chrome: backer, ring, progress veil — off for art
		PieceOption.Slide("text", "Timer text size", 10.5f, 8, 20),
	};

	/// <summary>Places icon <c>i</c> in its strip: the layout options' size, spacing, columns
	/// and direction once the dock exists, the fixed defaults before. Returns the row. The
	/// icon is scaled to the chosen size.</summary>
	int StripPlace(RectTransform icon, string id, int i)
	{
		bool  dock  = _min != null;
		float sz    = dock ? Layout.Opt(id, "size") : Size, gap = dock ? Layout.Opt(id, "gap") : 6f;
		float ratio = sz / Size;
		// The column count is never below 1, so the modulo and division never see zero.
		int   cols  = dock ? System.Math.Max(1, Mathf.RoundToInt(Layout.Opt(id, "cols"))) : (id == "buffs" ? 7 : 24);
		int   col   = i % cols, row = i / cols;
		bool  grow  = dock && Layout.Opt(id, "grow") >= 1;

		// Growing to the left counts from the strip's 420 width. At size 48 and gap 6, column 0
		// sits at x 372 and column 1 at 318. The tile is laid out at base size and scaled by the
		// ratio below, so only the steps between tiles use the chosen size.
		Kit.At(icon, grow ? col * (sz + gap) : (420 - sz - col * (sz + gap)), row * (sz + 24f * ratio), Size, 67);
		if (icon.localScale != new Vector3(ratio, ratio, 1))
			icon.localScale = new Vector3(ratio, ratio, 1);

		return row;
	}

	readonly List<float>   _minKs = new List<float>();
	readonly List<Color> _minTints = new List<Color>();
	readonly List<string>  _minNames = new List<string>();
	readonly List<int>   _minVals = new List<int>();

	Buff DebuffPool(int i)
	{
		while (_debuffPool.Count <= i) _debuffPool.Add(new Buff(_debuffs, _t, false, "debuffs"));
		return _debuffPool[i];
	}

	Buff Pool(int i)
	{
		while (_buffPool.Count <= i) _buffPool.Add(new Buff(_buffs, _t, false, "buffs"));
		return _buffPool[i];
	}

	// ---- teardown / colors ---------------------------------------------------

	internal void Destroy()
	{
		EsRestore();

		// The hidden gauge panels come back.

		foreach (var s in _gaugeSrc)
		{
			// The gauge panel is the bar's grandparent, the same object that was faded in Gauges.
			var cg = s.bar != null ? s.bar.transform.parent.parent.GetComponent<CanvasGroup>() : null;
			if (cg != null) cg.alpha = 1f;
		}

		_abilities?.Restore();
		// The game's own HUD, faded under Esc's menu or the settings page, shows again. The flag
		// can outlast a logout, and the next world's HUD has no CanvasGroup until Paused adds one.
		var hcg = _paused && Hud.instance != null ? Hud.instance.m_rootObject.GetComponent<CanvasGroup>() : null;
		if (hcg != null) hcg.alpha = 1f;
		if (_root != null) Object.Destroy(_root.gameObject);
	}

	internal static Color C(string hex) => Theme.C(hex);

/// <summary>One status-effect tile — icon, optional frame, timer pill.</summary>
	sealed class Buff
	{
		internal readonly RectTransform Root;
		readonly Image _line, _icon, _pill;

		// The progress wash: a tinted bar growing upward, masked to the frame.

		readonly Image _fill;
		readonly Mask _mask;
		readonly RectTransform _left;
		readonly TextMeshProUGUI _time;
		readonly ThemeData _t;
		bool _warn;

		string _text;

		readonly float  _py;
		readonly bool _bare;
		int _framed = -1;
		int _shown = int.MinValue, _leftPct = -2, _frame = -1;

		/// <summary>atTop: the icon sits lower and the pill at the top.</summary>
		internal Buff(Transform parent, ThemeData t, bool atTop = false, string piece = "buffs")
		{
			_t = t;
			// 51 is just below the 48-unit icon. With atTop the icon itself drops by 19 instead
			// (see the frame's place below).
			_py = atTop ? 0f : 51f;   // the pill's place below the icon
			// Read once here. A tile keeps the frame state its piece had when the tile was built,
			// and pooled tiles live on.
			_bare = !Layout.On(piece, "frame");
			Root  = Kit.Node(parent, "Buff");
			(_line, _fill) = Kit.Box(Root, "Frame", Color.clear, Color.clear, 8);
			Kit.At(_line.rectTransform, 0, atTop ? 19 : 0, Size, Size);
			_mask = _fill.gameObject.AddComponent<Mask>();
			_mask.showMaskGraphic = false;
			_left = Kit.Img(_fill.rectTransform, "Left", null, new Color(0.949f, 0.439f, 0.227f, 0.22f), true).rectTransform;
			_left.anchorMin = Vector2.zero;
			_left.anchorMax = new Vector2(1f, 0f);
			_left.offsetMin = _left.offsetMax = Vector2.zero;
			_left.gameObject.SetActive(false);
			_icon = Kit.Img(_line.rectTransform, "Icon");
			Kit.At(_icon.rectTransform, 0, 0, Size, Size);
			_icon.preserveAspect = true;

			// The pill below the icon — the timer in white; ember when two minutes or
			// less remain.
			_pill = Kit.Panel(Root, "Pill", new Color(0.078f, 0.078f, 0.086f, 0.86f), 8);
			Kit.At(_pill.rectTransform, 0, _py, Size, 16);
			_pill.enabled = false;

			// Mono size from the layout options.

			_time = Kit.Text(_pill.rectTransform, "Time", "", Fonts.Mono, Layout.Opt(piece, "text"), Color.white);
			_time.alignment = TextAlignmentOptions.Center;
			Kit.Fill(_time.rectTransform, 0);

			// Bare: the pill carries no backing; the text gets an edged material instead.

			if (_bare)
			{
				_pill.color = Color.clear;
				Mat(_time);
			}
		}

		/// <summary>The edged variant of the mono font, where there is one.</summary>
		static void Mat(TextMeshProUGUI x)
		{
			var m = Fonts.Edged(Fonts.Mono);
			if (m != null) x.fontSharedMaterial = m;
		}

		internal void Set(Sprite icon, float secondsLeft, bool low, bool bad, float left = -1f,
			string text = null)
		{
			if (_icon.sprite != icon) _icon.sprite = icon;

			int   s = secondsLeft < 0 ? -1 : Mathf.CeilToInt(secondsLeft);

			// The pill: the seconds while counted, the game's own text when the effect has
			// one and no timer — everything beyond a minute rounds up into whole minutes.

			int   shown = s < 0 ? -1 : s >= 60 ? 100000 + Mathf.CeilToInt(s / 60f) : s;
			if (s < 0 && !string.IsNullOrEmpty(text))
			{
				// -2 marks the text mode. int.MinValue at start forces the first write whatever
				// comes in.
				if (_shown != -2 || _text != text)
				{
					_shown = -2;
					_text = text;
					_time.text = text;
					_pill.enabled = true;

					// The pill follows the wording's width, so localised text fits.

					float w = Mathf.Ceil(Kit.W(_time)) + 12f;
					// The pill is centred on the icon. A 30-wide text gives w = 42 and x = 24 - 21
					// = 3.
					Kit.At(_pill.rectTransform, Size / 2f - w / 2f, _py, w, 16);
				}
			}
			else if (shown != _shown)
			{
				_shown = shown;
				_time.text = s < 0 ? "" : (s >= 60 ? Mathf.CeilToInt(s / 60f).ToString() + "m" : s.ToString() + "s");
				_pill.enabled = s >= 0;

				// The pill follows the text.

				if (s >= 0)
				{
					float w = Mathf.Ceil(Kit.W(_time)) + 12f;
					Kit.At(_pill.rectTransform, Size / 2f - w / 2f, _py, w, 16);
				}
			}

			// The warning starts at 120 seconds inclusive. A "2m" pill turns ember, while 121
			// seconds still shows a white "3m".
			bool  warnNow = s >= 0 && s <= 120;
			if (warnNow != _warn)
			{
				_warn = warnNow;
				_time.color = warnNow ? HudView.C(_t.ember) : Color.white;
			}

			// The wash: the share still left, only while framed.

			int leftPct = left < 0f ? -1 : Mathf.RoundToInt(Mathf.Clamp01(left) * 100f);
			if (leftPct != _leftPct)
			{
				_leftPct = leftPct;
				_left.gameObject.SetActive(leftPct > 0 && _framed == 1);
				if (leftPct > 0) _left.anchorMax = new Vector2(1f, leftPct / 100f);
				if (leftPct > 0) _left.anchorMax = new Vector2(1f, leftPct / 100f);
			}

			// The chrome toggles with the piece's own switch: bare, the icon gets the whole
			// frame square; framed, the glass comes back and the icon is inset.
			int framed = _bare ? 0 : 1;
			if (framed != _framed)
			{
				_framed = framed;
				// Resetting both caches makes the outline and the wash repaint in this same call,
				// under the new frame state.
				_frame = -1;        // repaint
				_leftPct = -2;
				bool on = framed == 1;
				_fill.color        = on ? HudView.C(_t.glass) : Color.clear;
				_mask.showMaskGraphic = on;
				float inset = on ? 6 : 0;
				// Framed, the 6-unit inset leaves the icon 36 × 36 inside the 48 square.
				Kit.At(_icon.rectTransform, inset, inset, Size - 2 * inset, Size - 2 * inset);
			}

			// Framed: the outline is the health colour for debuffs, ember for low timers,
			// faded ember with a wash, the plain line colour otherwise.
			int f = bad ? 0 : low ? 1 : left >= 0f ? 2 : 3;  // 0 debuff, 1 low, 2 wash, 3 rest
			if (!_bare && f != _frame)
			{
				_frame = f;
				Color c       = HudView.C(_t.ember);
				// The wash state uses ember at 0.55 alpha.
				_line.color = _framed == 1 ? f switch {
					2 => new Color(c.r, c.g, c.b, 0.55f), 1 => c, 0 => HudView.C(_t.health), _ => HudView.C(_t.line2) } : Color.clear;
			}
		}
	}
}
