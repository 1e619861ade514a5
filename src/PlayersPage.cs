/*
 * Replaces the game's current-players panel with a redrawn page on the root canvas. The Harmony
 * prefix on Menu.OnCurrentPlayers toggles the page. Show builds the root and heading and then
 * calls Tick. Every half second, Tick reads the hidden panel's entries and ZNet's player list,
 * builds a key from everything drawn, and calls Fill only when that key has changed. Fill rebuilds
 * every row, then the join code block and the Back link. The _opening flag lets Tick call
 * OnCurrentPlayers to create the panel without the prefix toggling this page shut.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UserManagement;
using Valheim.UI;

namespace PriteVel
{
	// "Current players", redrawn to match. The vanilla SessionPlayerList is
	// kept invisible and this rebuilds its rows from the entries it collects,
	// with every moderation button those entries report.
	static class PlayersPage
	{
		/// <summary>
		/// True while the page root exists; Close sets it false immediately.
		/// </summary>
		internal static bool Open => _root != null;

		/// <summary>
		/// Palette cycled by row position for rows that have no gamer picture.
		/// </summary>
		static readonly Color[] Avatar = {
			Hex("22d67e"), Hex("5aa9ff"), Hex("f2703a"),
			Hex("b48cff"), Hex("e8c547"), Hex("e05c8a"),
		};

		/// <summary>
		/// Accessors for private fields by name: the menu's current-players panel and
		/// SessionPlayerList's entry list.
		/// </summary>
		static readonly AccessTools.FieldRef<Menu, GameObject> Vanilla =
			AccessTools.FieldRefAccess<Menu, GameObject>("m_currentPlayersInstance");
		static readonly AccessTools.FieldRef<SessionPlayerList, List<SessionPlayerListEntry>> Entries =
			AccessTools.FieldRefAccess<SessionPlayerList, List<SessionPlayerListEntry>>("_allPlayers");

		static RectTransform _root, _list;
		/// <summary>
		/// Unscaled time before which Tick does nothing.
		/// </summary>
		static float _next;
		/// <summary>
		/// Key of the last drawn state; null forces the next check to redraw.
		/// </summary>
		static string _key;
		/// <summary>
		/// Set only around Tick's own OnCurrentPlayers call, so the prefix lets the original method
		/// run instead of toggling this page.
		/// </summary>
		internal static bool _opening;

		// "rrggbb" without the '#'.
		static Color Hex(string h)
		{
			ColorUtility.TryParseHtmlString("#" + h, out var color);
			return color;
		}

		internal static void Show()
		{
			// Closing first keeps a second Show from leaving two roots, and it also hides the
			// game's panel.
			Close();
			// Don't stack over the other menus.
			ConfigPage.Open?.Close();
			if (Settings.instance != null) Settings.instance.OnBack();
			var t = Plugin.Instance.ThemeData;

			_root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-players"), 0);
			// Its own canvas with override sorting draws above other UI, and the raycaster lets
			// its buttons receive clicks.
			var canvas = _root.gameObject.AddComponent<Canvas>();
			canvas.overrideSorting = true;
			canvas.sortingOrder = 32000;
			_root.gameObject.AddComponent<GraphicRaycaster>();

			var head = Kit.Text(_root, "Head", "PLAYERS", Fonts.Mono, 12, Theme.C(t.mute)); head.characterSpacing = 8;
			Kit.At(head.rectTransform, 420, 300, 260, 18);
			_list = Kit.At(Kit.Node(_root, "List"), 420, 330, 560, 600);
			// Clearing both makes the Tick below draw at once instead of waiting half a second.
			_key = null;
			_next = 0;
			Tick();
		}

		internal static void Close()
		{
			// Destroy is deferred to the end of the frame, but _root is nulled now so Open reads
			// false immediately.
			if (_root != null) Object.Destroy(_root.gameObject);
			_root = null;
			// And the vanilla panel this page stands in for.
			var menu = Menu.instance;
			var panel = menu != null ? Vanilla(menu) : null;
			if (panel != null && panel.activeSelf) panel.SetActive(false);
		}

		// The vanilla panel's entries, with the panel itself kept invisible.
		internal static List<SessionPlayerListEntry> VanillaEntries()
		{
			var menu = Menu.instance;
			var panel = menu != null ? Vanilla(menu) : null;
			if (panel == null) return null;
			// Alpha zero with raycasts and interaction off keeps the panel active but unseen and
			// unclickable; the check avoids resetting it on every call.
			var cg = panel.GetComponent<CanvasGroup>() ?? panel.AddComponent<CanvasGroup>();
			if (cg.alpha != 0) { cg.alpha = 0; cg.blocksRaycasts = false; cg.interactable = false; }
			// Passing true finds the list even on inactive children; the method returns null when
			// the menu, panel or list is missing.
			var sessions = panel.GetComponentInChildren<SessionPlayerList>(true);
			return sessions != null ? Entries(sessions) : null;
		}

		internal static void Tick()
		{
			if (_root == null) return;
			// Menu gone: close rather than leave a stale copy drawn.
			if (!Menu.IsVisible()) { Close(); return; }
			if (Time.unscaledTime < _next) return;
			// The throttle is set before the ZNet check, so retries without ZNet or entries also
			// wait half a second.
			_next = Time.unscaledTime + .5f;
			if (ZNet.instance == null) return;

			var entries = VanillaEntries();
			var info = ZNet.instance.GetPlayerList();
			var me = Player.m_localPlayer;
			var myPos = me != null ? me.transform.position : Vector3.zero;

			if (entries == null)
			{
				// No entries yet: reopen the vanilla panel, at most every
				// half second.
				var menu = Menu.instance;
				// The _opening bracket makes the prefix pass this call through to the original,
				// which creates the panel.
				if (menu != null) { _opening = true; menu.OnCurrentPlayers(); _opening = false; }
				return;
			}

			// Redraw only when something shown has changed.
			var key = "";
			// Distance is bucketed by 50 m and ping by 10 ms, so small changes don't force a
			// redraw. For example, 130 m gives 3, and 43 ms gives 4.
			foreach (var e in entries)
				if (e != null)
					key += e.CharacterName + e.Gamertag
						+ (e.GamerPic != null && e.GamerPic.sprite != null) + e.HasKick + e.HasMute
						+ e.HasBlock + e.HasReport
						+ MuteList.Instance.Contains(e.User) + BlockList.Instance.Contains(e.User) + ";";
			foreach (var p in info)
				key += p.m_name + (p.m_publicPosition ? Mathf.RoundToInt(Utils.DistanceXZ(myPos, p.m_position) / 50).ToString() : "-") + ";";
			key += Mathf.RoundToInt(Ping() / 10) + ZPlayFabMatchmaking.JoinCode;
			if (key == _key) return;
			_key = key;
			Fill(entries, info, myPos, Plugin.Instance.ThemeData);
		}

		// ZNet's server ping in ms, looked up by reflection.
		static float Ping()
		{
			// Looked up on each call; returns 0 when ZNet or the method is absent. The result is
			// scaled by 1000.
			var m = ZNet.instance != null
				? AccessTools.Method(typeof(ZNet), "GetServerPing") : null;
			return m != null ? (float)m.Invoke(ZNet.instance, null) * 1000f : 0;
		}

		static void Fill(List<SessionPlayerListEntry> entries, List<ZNet.PlayerInfo> players, Vector3 myPos, ThemeData t)
		{
			// Old rows are destroyed at frame end, so for one frame they coexist with the new
			// ones.
			foreach (Transform child in _list) Object.Destroy(child.gameObject);
			const float rowH = 56, avatar = 40;

			float y = 0;
			// Counts every drawn row, pictures included, so colour follows row position: the
			// eighth row gives 7 % 6 = 1, the second colour.
			int named = 0;
			var muteHex = ColorUtility.ToHtmlStringRGB(Theme.C(t.mute));
			foreach (var e in entries)
			{
				if (e == null) continue;
				var you = e.IsOwnPlayer;
				var name = Kit.Plain(e.CharacterName ?? "");

				var row = Kit.At(Kit.Node(_list, "Row"), 0, y, 640, rowH);
				var pic = e.GamerPic != null ? e.GamerPic.sprite : null;
				if (pic != null)
				{
					var bg = Kit.Box(row, "Pic", Theme.C(t.raised), Theme.C(t.line2), 8).Item1;
					Kit.At(bg.rectTransform, 0, (rowH - avatar) / 2, avatar, avatar);
					Kit.At(Kit.Img(bg.rectTransform, "I", pic, Color.white).rectTransform, 2, 2, avatar - 4, avatar - 4);
				}
				else
				{
					// Initials on a colour picked by row order.
					var acol = Avatar[named % Avatar.Length];
					var coin = Kit.Img(row, "Avatar", Kit.Circle(), acol);
					Kit.At(coin.rectTransform, 0, (rowH - avatar) / 2, avatar, avatar);
					// The first two characters, or the whole name if it is shorter; an empty name
					// shows nothing.
					var init = Kit.Text(coin.rectTransform, "I", name.Length >= 2 ? name.Substring(0, 2) : name, Fonts.Bold, 14, new Color(.03f, .05f, .05f));
					init.alignment = TextAlignmentOptions.Center; Kit.Fill(init.rectTransform, 0);
				}
				named++;

				var roles = new List<string>();
				if (e.IsHost) roles.Add("host");
				if (you) roles.Add("you");
				// Roles follow the name in the accent colour at 60% size, for example "HOST ·
				// YOU".
				Kit.At(Kit.Text(row, "Name", name + (roles.Count > 0 ? $"  <size=60%><color=#{ColorUtility.ToHtmlStringRGB(Theme.C(t.accent))}>{string.Join(" · ", roles).ToUpperInvariant()}</color></size>" : ""),
					Fonts.Bold, 22, Color.white).rectTransform, 54, 4, 380, 28);
				var tags = new List<string>();
				if (!string.IsNullOrEmpty(e.Gamertag)) tags.Add(Kit.Plain(e.Gamertag));
				if (!string.IsNullOrEmpty(e.PlatformUserID)) tags.Add(Kit.Plain(e.PlatformUserID));
				// Matched by character name; with no match, Find returns the default value, whose
				// null m_name leads to "position hidden".
				var presence = players.Find(p => p.m_name == e.CharacterName);
				var sub = you ? Biome(myPos)
					: presence.m_name != null && presence.m_publicPosition
						? Biome(presence.m_position) + " · " + Km(Utils.DistanceXZ(myPos, presence.m_position))
						: "position hidden";
				// Ping shows only on the player's own row, and only when not the server.
				var ping = you && !ZNet.instance.IsServer() ? $" · {Ping():0} ms" : "";
				var line = Kit.Text(row, "Sub", string.Join("  ·  ", tags) + $"  <color=#{muteHex}>·  " + sub + ping + "</color>",
					Fonts.Medium, 12.5f, Theme.C(t.dim));
				Kit.At(line.rectTransform, 54, 32, 420, 18);
				line.overflowMode = TextOverflowModes.Ellipsis;

				// Buttons from the right edge; one the entry doesn't offer is
				// skipped.
				float bx = 640;
				// Buttons are laid out leftwards from 640, each as wide as its text plus 22, with
				// a 6 gap. A 50-wide Kick puts bx at 584. Kick ends up rightmost, then Report,
				// Block and Mute.
				void button(bool has, string label, System.Action a)
				{
					if (!has) return;
					var txt = Kit.Text(row, "T", label, Fonts.Medium, 12.5f, Color.white);
					txt.alignment = TextAlignmentOptions.Center;
					var bw = Kit.W(txt) + 22;
					bx -= bw + 6;
					var bg = Kit.Box(row, label, Theme.C(t.raised), Theme.C(t.line2), 7).Item1;
					Kit.At(bg.rectTransform, bx, (rowH - 28) / 2, bw, 28);
					bg.raycastTarget = true;
					// The text, created before the box, is moved inside it so it draws above the
					// background and fills it.
					txt.transform.SetParent(bg.transform, false);
					Kit.Fill(txt.rectTransform, 0);
					// After the action, both values are cleared so the next Tick redraws with
					// updated labels, such as Unmute.
					bg.gameObject.AddComponent<Button>().onClick.AddListener(() => { a(); _key = null; _next = 0; });
				}
				button(e.HasKick, "Kick", e.OnKick);
				button(e.HasReport, "Report", e.OnReport);
				button(e.HasBlock, BlockList.Instance.Contains(e.User) ? "Unblock" : "Block", e.OnBlock);
				button(e.HasMute, MuteList.Instance.Contains(e.User) ? "Unmute" : "Mute", e.OnMute);

				// Rows are 56 high and step by 60, leaving a 4-unit gap.
				y += 60;
			}

			// And the join code, only with a real one: not all zeroes.
			var code = ZPlayFabMatchmaking.JoinCode;
			if (!string.IsNullOrEmpty(code) && code.Trim('0').Length > 0)
			{
				y += 16;
				var label = Kit.Text(_list, "CodeL", "CROSSPLAY JOIN CODE", Fonts.Mono, 10, Theme.C(t.mute));
				label.characterSpacing = 8; Kit.At(label.rectTransform, 0, y, 200, 16);
				var value = Kit.Text(_list, "Code", code, Fonts.Mono, 22, Color.white);
				Kit.At(value.rectTransform, 0, y + 18, 200, 30);
				var copy = Kit.Box(_list, "Copy", Theme.C(t.raised), Theme.C(t.line2), 7).Item1;
				Kit.At(copy.rectTransform, Kit.W(value) + 16, y + 20, 70, 28);
				copy.raycastTarget = true;
				var ct = Kit.Text(copy.rectTransform, "T", "Copy", Fonts.Medium, 12.5f, Color.white);
				ct.alignment = TextAlignmentOptions.Center; Kit.Fill(ct.rectTransform, 0);
				copy.gameObject.AddComponent<Button>().onClick.AddListener(() =>
				{
					// "Copied" stays until the next redraw rebuilds the block.
					GUIUtility.systemCopyBuffer = code;
					ct.text = "Copied";
				});
				y += 60;
			}

			y += 20;
			var back = Kit.Text(_list, "Back", "Back", Fonts.Bold, 20, Theme.C(t.dim));
			Kit.At(back.rectTransform, 0, y, 80, 30);
			back.alignment = TextAlignmentOptions.MidlineLeft;
			back.raycastTarget = true;
			// Back just closes, the same as toggling the menu entry again.
			back.gameObject.AddComponent<Button>().onClick.AddListener(Close);
			// Only a hint label; no key handling is attached here.
			var esc = Kit.Text(_list, "Esc", "Esc", Fonts.Mono, 12, Theme.C(t.mute));
			Kit.At(esc.rectTransform, Kit.W(back) + 12, y, 60, 30);
			esc.alignment = TextAlignmentOptions.MidlineLeft;
		}

		static string Biome(Vector3 p)
			=> WorldGenerator.instance == null ? "" : Localization.instance.Localize("$biome_" + WorldGenerator.instance.GetBiome(p).ToString().ToLowerInvariant());

		/// <summary>
		/// For example, 1530 gives "1.5 km" and 840 gives "840 m".
		/// </summary>
		static string Km(float d) => d >= 1000 ? $"{d / 1000:0.0} km" : $"{d:0} m";
	}

	[HarmonyPatch(typeof(Menu), nameof(Menu.OnCurrentPlayers))]
	static class PlayersInsteadOfVanilla
	{
		/// <summary>
		/// Returning true runs the original. Without a canvas, or during _opening, it passes
		/// through. When the page is open, it closes it and skips the original. Otherwise it shows
		/// the page and lets the original open the panel that Tick reads.
		/// </summary>
		static bool Prefix()
		{
			if (Root.Canvas == null || PlayersPage._opening) return true;
			if (PlayersPage.Open) { PlayersPage.Close(); return false; }
			PlayersPage.Show();
			return true;
		}

		static void Postfix()
		{
			// Keep the vanilla panel hidden once it exists.
			if (PlayersPage.Open) PlayersPage.VanillaEntries();
		}
	}
}
