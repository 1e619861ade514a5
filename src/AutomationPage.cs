/*
 * Builds and refreshes a scrollable page of fuel- and input-driven stations, grouped by category.
 * Tick does nothing until a second has passed since its last run, then asks ServerLink for remote
 * stations, gathers rows from local ZDOs, server entries and Automation.List, and reduces them to
 * a signature string. Only when that signature differs from the last one does Fill destroy the
 * list's children and rebuild it. Header clicks and switch clicks clear _key and _next, so the
 * next Tick rebuilds at once instead of waiting out the throttle.
 */
using System.Collections.Generic;

using System.Linq;

using System.Text;

using HarmonyLib;

using TMPro;

using UnityEngine;

using UnityEngine.UI;



namespace PriteVel;



/// <summary>Page listing every known automatable station, grouped by category, with switches to pause a

///  category and to choose what each type of station may take.</summary>

internal sealed class AutomationPage

{

	/// <summary>
	/// Reflective accessor for ZDOMan's non-public m_objectsByID dictionary, the client's full
	/// table of network objects.
	/// </summary>
	static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> All = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

	static Dictionary<int, string> _kinds;

	/// <summary>
	/// Maps the stable hash of a prefab name to that name, for every prefab that is a buildable
	/// Piece and a station this page tracks.
	/// </summary>
	internal static Dictionary<int, string> Kinds()

	{

		// Returns null while no ZNetScene exists, and nothing is cached in that case, so a later
		// call tries again. Once built, the map is never rebuilt.
		if (_kinds != null || ZNetScene.instance == null) return _kinds;

		_kinds = new Dictionary<int, string>();

		// Fireplaces with infinite fuel or no fuel item, and cooking stations that use no fuel or
		// have no fuel item, are left out because there is nothing to top up.
		foreach (GameObject gameObject in ZNetScene.instance.m_prefabs)

			if (!(gameObject == null) && !(gameObject.GetComponent<Piece>() == null)
				&& (gameObject.GetComponent<Smelter>() != null
					|| (gameObject.GetComponent<Fireplace>() is Fireplace fireplace && !fireplace.m_infiniteFuel && fireplace.m_fuelItem != null)
					|| (gameObject.GetComponent<CookingStation>() is CookingStation cooking && cooking.m_useFuel && cooking.m_fuelItem != null)
					|| gameObject.GetComponent<ShieldGenerator>() != null || gameObject.GetComponent<Turret>() != null
					|| gameObject.GetComponent<Fermenter>() != null))

				_kinds[gameObject.name.GetStableHashCode()] = gameObject.name;

		return _kinds;

	}

	/// <summary>
	/// Yields an empty sequence before ZDOMan exists, so callers can enumerate without a null
	/// check.
	/// </summary>
	internal static IEnumerable<ZDO> AllZdos() => ZDOMan.instance == null ? System.Array.Empty<ZDO>() : All(ZDOMan.instance).Values;

	// category lookups run for every known station, every second - memoised (pure functions of a string)

	static readonly Dictionary<string, string> _cats = new();

	/// <summary>
	/// Fills the cache on first lookup, so Automation.Cat runs once per prefab name.
	/// </summary>
	static string CatOf(string prefab) => _cats.TryGetValue(prefab, out string c) ? c : _cats[prefab] = Automation.Cat(prefab);



	/// <summary>Categories the player has expanded. Sticky for the session.</summary>

	internal static readonly HashSet<string> _open = new(System.StringComparer.OrdinalIgnoreCase);



	/// <summary>
	/// Root node of the page, stretched over the parent.
	/// </summary>
	internal readonly RectTransform Root;

	readonly ThemeData _t;

	/// <summary>
	/// Content rect of the scroll view. Fill destroys its children and sets its height on every
	/// rebuild.
	/// </summary>
	readonly RectTransform _list;

	readonly TextMeshProUGUI _count;

	/// <summary>
	/// Signature of the rows last drawn; null forces the next Tick to rebuild.
	/// </summary>
	string _key;

	/// <summary>
	/// Unscaled time before which Tick returns early; 0 makes the next Tick run.
	/// </summary>
	float _next;



	/// <summary>
	/// Lays out the title, divider, count line, scroll list and hint in fixed coordinates. The list
	/// stays empty until the first Tick.
	/// </summary>
	internal AutomationPage(RectTransform parent, ThemeData t)

	{

		_t = t;

		Root = Kit.Fill(Kit.Node(parent, "Automation"), 0);

		TMP_Text title = Kit.Text(Root, "Title", "Automation", Fonts.Norse, 24f, Theme.C(t.text));

		title.alignment = TextAlignmentOptions.Center; Kit.At(title.rectTransform, 0, 0, 642, 38); Kit.Heading(title, 6, Theme.C(t.accent));

		var line = Kit.Img(Root, "Line", null, Theme.C(t.glassLine), raycast: true);

		Kit.At(line.rectTransform, -14, 44, 670, 1); Knots.Divider(line, shield: false, Theme.C(t.accent));

		_count = Kit.Text(Root, "Count", "", Fonts.Mono, 11f, Theme.C(t.mute));

		_count.characterSpacing = 8; _count.richText = true; Kit.At(_count.rectTransform, 18, 60, 606, 14);

		_list = Pages.Scroll(Root, 18, 84, 606, 640);

		TMP_Text hint = Kit.Text(Root, "Hint", $"Everything is off until you switch it on: a type, then what it may take. A station's own" +

			$" settings (hold {Smelters.Effective} and use it) win over these. Stations on Auto top themselves up from nearby chests" +

			$" while you're within 40 m.", Fonts.Medium, 12f, Theme.C(t.mute));

		hint.textWrappingMode = TextWrappingModes.Normal; Kit.At(hint.rectTransform, 18, 734, 606, 40);

	}



	/// <summary>
	/// One station as shown on the page. Server-sent and Automation.List rows carry no Zdo or Go.
	/// Go is null when the station is not loaded in the scene.
	/// </summary>
	struct Row { public ZDOID Id; public ZDO Zdo; public string Prefab; public Vector3 Pos; public bool Auto, Mine, FromServer, Built; public GameObject Go; }



	/// <summary>
	/// Merges three sources in priority order: local ZDOs, then ServerLink.Remote, then
	/// Automation.List. The seen set makes the first source to report an id win.
	/// </summary>
	static List<Row> Collect(Player p)

	{

		List<Row> list = new();

		var kinds = Kinds(); if (kinds == null || ZDOMan.instance == null) return list;

		HashSet<ZDOID> seen = new();

		long me = p.GetPlayerID();

		foreach (ZDO zdo in All(ZDOMan.instance).Values)

			if (zdo != null && kinds.TryGetValue(zdo.GetPrefab(), out string prefab))

			{

				seen.Add(zdo.m_uid);

				// A mode other than 0 or 1 gives Auto false. Mine is false only for an explicit
				// Auto set by someone else. For example, mode 1 with a different autoby gives Auto
				// true and Mine false, so the station is not counted as on Auto.
				int mode = zdo.GetInt("elrivia.auto", 0); bool catOn = !Automation.CatPaused(CatOf(prefab));

				// mode 1 is an explicit Auto; mode 0 follows the category switch.

				bool auto = mode == 1 || (mode == 0 && catOn);

				list.Add(new Row { Id = zdo.m_uid, Zdo = zdo, Prefab = prefab, Pos = zdo.GetPosition(),

					Auto = auto,

					Mine = mode != 1 || zdo.GetLong("elrivia.autoby", 0L) == me,

					Built = zdo.GetLong(ZDOVars.s_creator, 0L) == me,

					Go = ZNetScene.instance.FindInstance(zdo.m_uid) });

			}

		// Server stations are added only when no local ZDO already supplied that id.
		if (ServerLink.Remote != null) foreach (ServerLink.Station k in ServerLink.Remote)

			if (seen.Add(k.Id)) list.Add(new Row { Id = k.Id, Prefab = k.Prefab, Pos = k.Pos, Auto = k.Auto, Mine = k.By == me, Built = k.Creator == me, FromServer = true });

		// Automation.List entries fill the remaining gaps and are always treated as on Auto and as
		// the player's own.
		foreach (var e in Automation.List(p))

			if (!seen.Contains(e.Id)) list.Add(new Row { Id = e.Id, Prefab = e.Prefab, Pos = e.Pos, Auto = true, Mine = true });

		return list;

	}



	internal void Tick()

	{

		// Throttles to at most one refresh per second of unscaled time, so the throttle keeps
		// running while game time is paused.
		Player p = Player.m_localPlayer; if (p == null || Time.unscaledTime < _next) return; _next = Time.unscaledTime + 1f;

		ServerLink.Ask();

		List<Row> rows = Collect(p);

		Vector3 me = p.transform.position;

		// Cheap signature: when nothing the page shows has changed, rebuilding 50 rows is wasted GC.

		StringBuilder sb = new();

		// Distance goes into the signature in 10 m buckets. For example, 34 m rounds to 3 and 36 m
		// to 4, so walking around only rebuilds the list when a bucket changes. State is read only
		// for loaded stations on Auto.
		foreach (Row r in rows) sb.Append(r.Id).Append(r.Auto).Append(r.Go != null).Append(Mathf.RoundToInt(Utils.DistanceXZ(me, r.Pos) / 10f))

			.Append(r.Go != null && r.Auto ? State(r.Go) : "").Append(';');

		// Includes the paused categories and item choices from the player's custom data, so
		// flipping a switch changes the signature.
		p.m_customData.TryGetValue("elrivia.autopause", out string pausedCats); p.m_customData.TryGetValue("elrivia.autoitems", out string kinds);

		sb.Append(pausedCats).Append(kinds).Append(string.Join(",", _open));

		if (sb.ToString() == _key) return; _key = sb.ToString();

		Fill(rows, me);

	}



	/// <summary>What a station is actually holding - so "why is my smelter idle" has an answer on the page itself.</summary>

	static string State(GameObject go)

	{

		// Yields "" when no station component or no valid network view is found. Each station type
		// then reports its own counters.
		Component station = Smelters.StationOf(go); ZNetView view = station != null ? Smelters.ViewOf(station) : null;

		if (view == null || !view.IsValid()) return "";

		ZDO z = view.GetZDO(); List<string> parts = new();

		if (station is Smelter smelter)

		{

			// Fuel is stored as a float and floored for display, as in "Coal 12/20".
			if (smelter.m_maxOre > 0) parts.Add($"{z.GetInt(ZDOVars.s_queued, 0)}/{smelter.m_maxOre} queued");

			if (smelter.m_fuelItem != null && smelter.m_maxFuel > 0) parts.Add($"{Localization.instance.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name)} {Mathf.FloorToInt(z.GetFloat(ZDOVars.s_fuel, 0))}/{smelter.m_maxFuel}");

		}

		else if (station is Fireplace fire) parts.Add($"{Localization.instance.Localize(fire.m_fuelItem.m_itemData.m_shared.m_name)} {Mathf.FloorToInt(z.GetFloat(ZDOVars.s_fuel, 0))}/{fire.m_maxFuel:0}");

		else if (station is CookingStation oven) parts.Add($"{Localization.instance.Localize(oven.m_fuelItem.m_itemData.m_shared.m_name)} {Mathf.FloorToInt(z.GetFloat(ZDOVars.s_fuel, 0))}/{oven.m_maxFuel}");

		else if (station is ShieldGenerator shield) parts.Add($"fuel {Mathf.FloorToInt(z.GetFloat(ZDOVars.s_fuel, shield.m_defaultFuel))}/{shield.m_maxFuel}");

		else if (station is Turret turret) parts.Add($"ammo {z.GetInt(ZDOVars.s_ammo, 0)}/{turret.m_maxAmmo}");

		else if (station is Fermenter) parts.Add(z.GetInt(ZDOVars.s_content, 0) == 0 ? "empty" : "fermenting / ready");

		return string.Join("  ·  ", parts);

	}



	void Fill(List<Row> rows, Vector3 me)

	{

		ThemeData t = _t; string accent = ColorUtility.ToHtmlStringRGB(Theme.C(t.accent));

		// Removes the previous rows. New rows are positioned by the running y, so they do not
		// depend on the old children being gone.
		foreach (Transform old in _list) Object.Destroy(old.gameObject);

		int armed = rows.Count(r => r.Auto && r.Mine);

		_count.text = rows.Count == 0 ? "NO STATIONS KNOWN" : $"{rows.Count} STATIONS  ·  <color=#{accent}>{armed} ON AUTO</color>";

		float y = 0;

		// Categories with the most of the player's Auto stations come first; ties sort by name.
		foreach (var group in rows.GroupBy(r => Automation.Cat(r.Prefab)).OrderByDescending(g => g.Count(r => r.Auto && r.Mine)).ThenBy(g => g.Key))

		{

			string cat = group.Key; bool catOn = !Automation.CatPaused(cat), open = _open.Contains(cat);

			int auto = group.Count(r => r.Auto && r.Mine);

			// Feeding counts the player's Auto stations that are loaded, within 40 m and in an
			// unpaused category, which matches the range given in the hint text.
			int feeding = catOn ? group.Count(r => r.Auto && r.Mine && r.Go != null && Utils.DistanceXZ(me, r.Pos) <= 40f) : 0;

			// The first station in the group supplies the header icon and the list of inputs.
			string prefab = group.First().Prefab;

			GameObject pf = ZNetScene.instance.GetPrefab(prefab);

			Sprite icon = pf != null ? pf.GetComponent<Piece>()?.m_icon : null;

			Image head = Kit.Box(_list, "Kind", Theme.C(t.raised), feeding > 0 || open ? Theme.C(t.accent) : Theme.C(t.glassLine), 10f).Item1;

			Kit.At(head.rectTransform, 0, y, 606, 56);

			head.raycastTarget = true; // headers are clickable

			head.gameObject.AddComponent<CanvasGroup>().alpha = catOn ? 1f : .6f;

			// Toggles expansion and forces an immediate rebuild.
			head.gameObject.AddComponent<Button>().onClick.AddListener(delegate { if (!_open.Remove(cat)) _open.Add(cat); _key = null; _next = 0; });

			if (icon) { Image im = Kit.Img(head.rectTransform, "I", icon, Color.white); Kit.At(im.rectTransform, 12, 10, 36, 36); im.preserveAspect = true; }

			Kit.At(Kit.Text(head.rectTransform, "N", cat, Fonts.Bold, 15f, Color.white).rectTransform, 60, 9, 380, 20);

			string metaTxt = $"{group.Count()} built  ·  " + (auto == 0 ? "none on Auto" : $"<color=#{accent}>{auto} on Auto</color>")

				+ (catOn ? (feeding > 0 ? $"  ·  {feeding} feeding now" : "") : "  ·  off") + (open ? "" : "  ·  click for what it takes");

			Kit.At(Kit.Text(head.rectTransform, "S", metaTxt, Fonts.Medium, 12f, Theme.C(t.dim)).rectTransform, 60, 30, 470, 18);

			// The delegate captures catOn as it was when this header was built and passes it to
			// PauseCat.
			Switch(head.rectTransform, 550, 17, catOn, delegate { Automation.PauseCat(cat, catOn); }, t);

			// Each header is 56 tall plus a 6 gap.
			y += 62f;

			if (!open) continue;

			foreach ((string tid, Sprite ticon, string tname, Sprite toType, bool fuel) in Automation.Inputs(prefab))

			{

				Image item = Kit.Box(_list, "Item", new Color(0, 0, 0, .2f), Theme.C(t.glassLine), 8f).Item1;

				Kit.At(item.rectTransform, 20, y, 586, 40);

				Image ic = Kit.Img(item.rectTransform, "I", ticon, Color.white); Kit.At(ic.rectTransform, 10, 6, 28, 28); ic.preserveAspect = true;

				float nameAt = 48;

				if (toType != null)

				{

					TMP_Text arrow = Kit.Text(item.rectTransform, "A", "→", Fonts.Medium, 13f, Theme.C(t.mute));

					arrow.alignment = TextAlignmentOptions.Center; Kit.At(arrow.rectTransform, 40, 0, 18, 40);

					Image to = Kit.Img(item.rectTransform, "To", toType, Color.white);

					Kit.At(to.rectTransform, 60, 10, 20, 20); to.preserveAspect = true; nameAt = 90;

				}

				TMP_Text name = Kit.Text(item.rectTransform, "N", tname + (fuel ? "  <size=80%><color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(t.mute)) + ">fuel</color></size>" : ""),

					Fonts.Medium, 13f, Color.white);

				Kit.At(name.rectTransform, nameAt, 0, 380, 40); name.alignment = TextAlignmentOptions.Left;

				// The captured value is inverted when the switch is clicked, so every click sets
				// the opposite of what was drawn.
				bool takes = Automation.TypeTakes(cat, tid);

				Switch(item.rectTransform, 530, 9, takes, delegate { Automation.SetTypeTakes(cat, tid, !takes); }, t);

				// Each input row is 40 tall plus a 4 gap, and an expanded category ends with an
				// extra 8.
				y += 44;

			}

			y += 8;

		}

		// Placeholder row when no source reported any station.
		if (rows.Count == 0) { Kit.At(Kit.Text(_list, "None", "No smelter, kiln, fire, oven, shield, ballista or fermenter known yet.", Fonts.Medium, 14f, Theme.C(t.mute)).rectTransform, 0, 6, 600, 22); y = 34; }

		// Sizes the scroll content to the laid-out height so the scroll range matches the rows.
		_list.sizeDelta = new Vector2(0, y + 10);

	}



	/// <summary>
	/// Draws a 44×22 toggle whose knob sits at x 24 when on and x 3 when off. A click runs flip,
	/// then clears the throttle and signature so the change shows on the next Tick.
	/// </summary>
	void Switch(RectTransform p, float x, float y, bool on, System.Action flip, ThemeData t)

	{

		Image sw = Kit.Panel(p, "Sw", on ? Theme.C(t.accent) : new Color(1, 1, 1, .14f), 11f);

		Kit.At(sw.rectTransform, x, y, 44, 22); sw.raycastTarget = true;

		Image knob = Kit.Img(sw.rectTransform, "K", Kit.Circle(), Color.white); Kit.At(knob.rectTransform, on ? 24 : 3, 3, 16, 16);

		sw.gameObject.AddComponent<Button>().onClick.AddListener(delegate { flip(); _key = null; _next = 0; });

	}

}
