/*
 * Shows a card for the container under the player's pointer. Tick picks the target, builds the
 * root once, fades it in or out, and calls Fill only when a key describing the chest's state
 * changes. Fill clears the root and lays out the icon, name, item grid, action rows and crafting
 * flag. Destroy removes the root, so the next Tick with a target calls Build again.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
	/// <summary>The chest card: shown while a container is hovered, fading in and out. With access it holds the grid
	/// and the crafting flag; without, it says the chest is private.</summary>
	internal static class ChestPeek
	{
		/// <summary>
		/// Bound once by name through Harmony's AccessTools and called with the container and the
		/// local player's ID.
		/// </summary>
		private static readonly System.Func<Container, long, bool> Access = HarmonyLib.AccessTools.MethodDelegate<System.Func<Container, long, bool>>(HarmonyLib.AccessTools.Method(typeof(Container), "CheckAccess"));

		private const float Cell = 42f, Gap = 4f;

		private static RectTransform _root;
		private static CanvasGroup _cg;
		private static Container _for;
		private static string _key;

		internal static bool Showing;

		internal static void Tick()
		{
			var p = Player.m_localPlayer;
			Container target = null;
			if (p != null && Root.Canvas != null && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible())
			{
				GameObject go = p.GetHoverObject();
				target = go != null ? go.GetComponentInParent<Container>() : null;
				// Drops containers with no inventory, and any under a Player object, so the
				// player's own carried inventory never gets a card.
				if (target != null && (target.GetInventory() == null || target.GetComponentInParent<Player>() != null)) target = null;
			}
			Showing = target != null;
			if (_root == null && target != null) Build();
			if (_root == null) return;

			// Unscaled time keeps the fade running while game time is slowed or paused; at 8 per
			// second, a full fade takes about 0.125 s.
			_cg.alpha = Mathf.MoveTowards(_cg.alpha, target != null ? 1f : 0f, Time.unscaledDeltaTime * 8f);
			// Clearing _for makes the next hover of the same chest refill the card even when its
			// key is unchanged.
			if (target == null) { _for = null; return; }

			// Only rebuild when what is in it can have changed - not every frame the hover holds on.
			var inv = target.GetInventory();
			bool open = Access(target, p.GetPlayerID()) && Stock.Ward(target);
			string head = Hud.instance != null && Hud.instance.m_hoverName != null ? Hud.instance.m_hoverName.text : "";
			// The key joins the hover text, instance ID, access, crafting flag, and each item's
			// name, stack and slot, so any change to these triggers a rebuild.
			string key = head + "|" + target.GetInstanceID() + "|" + open + "|" + ChestPanel.NoCraft(target)
				+ "|" + string.Join(",", inv.GetAllItems().ConvertAll(i => i.m_shared.m_name + i.m_stack + "@" + i.m_gridPos.x + "." + i.m_gridPos.y));
			if (target == _for && key == _key) return;
			_for = target; _key = key;
			Fill(target, inv, open);
		}

		private static void Build()
		{
			_root = Kit.Node(Root.Canvas.transform, "elrivia-peek");
			_root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
			_root.pivot = new Vector2(0, 1);
			_root.anchoredPosition = new Vector2(28, -600f);
			Notices.OnTop(_root);
			_cg = _root.gameObject.AddComponent<CanvasGroup>();
			_cg.blocksRaycasts = false;
			_cg.alpha = 0f;
		}

		private static void Fill(Container c, Inventory inv, bool open)
		{
			var th = Plugin.Instance.ThemeData;
			foreach (Transform child in _root) UnityEngine.Object.Destroy(child.gameObject);

			int total = inv.GetWidth() * inv.GetHeight();
			int wide = ChestPanel.Wide(inv.GetWidth(), inv.GetHeight());
			// Rounds up: 30 slots at 8 wide give (30 + 7) / 8 = 4 rows.
			int rows = (total + wide - 1) / wide;
			// Each column takes 46 (the 42 cell plus the 4 gap), minus the trailing gap: 8 columns
			// give 364, so w = max(240, 388) = 388.
			float grid = wide * 46f - 4f;
			float w = Mathf.Max(240f, grid + 24f);

			HoverCard.Parse(Hud.instance != null && Hud.instance.m_hoverName != null ? Hud.instance.m_hoverName.text : "");
			// There is always at least one action row, because a default is added below when none
			// are parsed; with access, one more row holds the crafting flag.
			int actions = Mathf.Max(1, HoverCard.Actions.Count) + (open ? 1 : 0);
			// With access, 4 rows and 3 action rows: 44 + 184 - 4 + 10 + 72 + 8 = 314.
			float h = (open ? 44 + rows * 46 - 4 + 10 : 44) + actions * 24 + 8;
			// The card's top sits 600 below the anchor, raised when needed so its bottom stays
			// within 1064: h = 500 puts it at -564.
			_root.anchoredPosition = new Vector2(28, -Mathf.Min(600f, 1064f - h));
			var _card = Card.Box(_root, "Card", th); var bg = _card.Item1;
			Kit.At(bg.rectTransform, 0, 0, w, h);

			var def = c.GetComponentInParent<Piece>();
			if (def != null && def.m_icon != null)
			{
				var ic = Kit.Img(bg.rectTransform, "Icon", def.m_icon, Color.white, false);
				Kit.At(ic.rectTransform, 12, 12, 24, 24);
				ic.preserveAspect = true;
			}
			var name = Kit.Text(bg.rectTransform, "Name", Localization.instance.Localize(c.m_name), Fonts.Bold, 15, Color.white);
			Kit.At(name.rectTransform, 44, 12, w - 44 - 60, 24);
			name.alignment = TMPro.TextAlignmentOptions.Left;
			name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
			var used = Kit.Text(bg.rectTransform, "Used", open ? inv.GetAllItems().Count + " / " + total : "Private", Fonts.Mono, 10.5f, Theme.C(open ? th.mute : th.ember));
			used.alignment = TMPro.TextAlignmentOptions.Right;
			Kit.At(used.rectTransform, w - 64, 12, 52, 24);

			float y = 44f;
			if (open)
			{
				// The grid, in the chest's own shape - read off the container, never set.
				float x0 = (w - grid) / 2f;
				for (int i = 0; i < total; i++)
				{
					var cell = Kit.Panel(bg.rectTransform, "Cell", new Color(1, 1, 1, 0.05f), 5f);
					Kit.At(cell.rectTransform, x0 + (i % wide) * 46f, y + (i / wide) * 46f, Cell, Cell);
					// Slots are read by the inventory's own width but placed by `wide` columns, so
					// when these differ the items reflow in index order.
					var item = inv.GetItemAt(i % inv.GetWidth(), i / inv.GetWidth());
					if (item == null) continue;
					var icon = Kit.Img(cell.rectTransform, "I", item.GetIcon(), Color.white, false);
					Kit.At(icon.rectTransform, 5, 5, 32, 32);
					icon.preserveAspect = true;
					if (item.m_stack > 1)
					{
						var st = Kit.Text(cell.rectTransform, "N", item.m_stack.ToString(), Fonts.Mono, 10, Color.white);
						st.alignment = TMPro.TextAlignmentOptions.BottomRight;
						Kit.Fill(st.rectTransform, 2.5f);
					}
				}
				y += rows * 46f - 4f + 10f;
			}
			// Adds the default to the list Parse just filled, so it is used for this card only.
			if (HoverCard.Actions.Count == 0) HoverCard.Actions.Add(new ValueTuple<string, string>("E", open ? "Open" : "Open (needs access)"));
			foreach (var a in HoverCard.Actions)
			{
				HoverCard.Row(bg.rectTransform, a.Item1, a.Item2, 12, y, th);
				y += 24;
			}
			if (open)
			{
				// The chest's crafting flag: an accent dot when it is used, a muted one when it is excluded.
				bool on = !ChestPanel.NoCraft(c);
				Kit.At(Kit.Img(bg.rectTransform, "Dot", Kit.Circle(), Theme.C(on ? th.accent : th.mute), false).rectTransform, 18, y + 7, 7, 7);
				var lab = Kit.Text(bg.rectTransform, "Craft", on ? "Used for crafting" : "Excluded from crafting", Fonts.Medium, 12, Theme.C(th.mute));
				lab.alignment = TMPro.TextAlignmentOptions.Left;
				Kit.At(lab.rectTransform, 32, y, w - 44, 21);
			}
		}

		internal static void Destroy()
		{
			if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
			_root = null; _for = null;
		}
	}
}
