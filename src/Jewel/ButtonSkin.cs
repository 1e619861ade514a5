using System;
using HarmonyLib;
using Jewelcrafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel
{
	// A game button rebuilt as this mod likes it. The button's own graphics are hidden and a face of quiet
	// panel and text in their place, so the button keeps the game's own scripts, name, and reference.
	//
	// An ordinary button gets a face that listens to it: the quiet line at rest, the glass line when the mouse
	// is over it, the accent when it is active. A tab gets no fill and no line; what marks the open tab is the
	// underline drawn along its foot.
	internal sealed class ButtonSkin
	{
		/// <summary>
		/// The underline keeps 12 units clear of each end of the tab, so on a tab 100 wide it is 76
		/// long.
		/// </summary>
		private const float UnderlineInset = 12f;
		/// <summary>
		/// The bar reaches this far both below and above the foot, so it is 2 units tall and
		/// centred on the edge.
		/// </summary>
		private const float UnderlineThickness = 1f;
		// A segment laid along the foot of a button, inside its ends a little, so it reads as the edge of the
		// button rather than a mark floating on it.
		private static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
		private static readonly Vector2 BottomRight = new Vector2(1f, 0f);
		private static readonly Vector2 BottomCentre = new Vector2(0.5f, 0f);

		internal Transform Target;

		// Where the button came from, so it can be put back as the game had it.
		private Transform originalParent;
		private int originalSibling;
		private Vector2 originalAnchorMin;
		private Vector2 originalAnchorMax;
		private Vector2 originalPivot;
		private Vector2 originalPosition;
		private Vector2 originalSize;
		private Vector3 originalScale;

		private Image faceLine;
		private Image faceFill;
		internal TextMeshProUGUI FaceText;
		private Image buttonImage;
		private Color buttonColour;
		private TMP_Text originalText;   // the game's own text, compressed to nothing rather than destroyed
		private Behaviour textColour;    // Jewel's TextColor behaviour, switched off so it stops recolouring its text
		private Selectable.Transition originalTransition;

		private bool tab;
		private Image underline;

		internal bool Holds(Transform target, Transform parent)
		{
			// A face that has been destroyed compares as null here, so a lost face or a button
			// moved elsewhere makes this false and the button is taken again.
			return Target != null && Target == target && Target.parent == parent && faceLine != null;
		}

		// Hides the button's graphics and fills it with the face. The game's own text is kept in the tree but
		// scaled to nothing, so anything that reads the button's transform still finds it. Without a label the
		// face shows the game's own text.
		internal void Take(Transform target, Transform parent, string label, float fontSize, bool asTab = false)
		{
			// Any earlier button is put back first, so its saved state is not overwritten and two
			// faces never pile up.
			Release();

			Target = target;
			tab = asTab;

			// The target must be a RectTransform; any other Transform throws here.
			RectTransform c = (RectTransform)target;
			originalParent = target.parent;
			originalSibling = target.GetSiblingIndex();
			originalAnchorMin = c.anchorMin;
			originalAnchorMax = c.anchorMax;
			originalPivot = c.pivot;
			originalPosition = c.anchoredPosition;
			originalSize = c.sizeDelta;
			originalScale = c.localScale;

			// Reparenting with worldPositionStays false keeps the local values, which are set
			// afresh by the caller anyway.
			if (target.parent != parent) target.SetParent(parent, false);
			target.SetAsLastSibling();
			// The face is laid out at unit scale, whatever scale the game gave the button.
			c.localScale = Vector3.one;

			Button button = target.GetComponent<Button>();
			if (button != null)
			{
				originalTransition = button.transition;
				// The button's own tint or sprite swap would fight the face's colours, so it is
				// turned off until release.
				button.transition = Selectable.Transition.None;
			}

			buttonImage = target.GetComponent<Image>();
			if (buttonImage != null)
			{
				buttonColour = buttonImage.color;
				buttonImage.color = Color.clear;
				// The image is invisible but still catches the pointer, so the button stays
				// clickable while the face images ignore raycasts.
				buttonImage.raycastTarget = true;
			}

			textColour = target.GetComponent("ButtonTextColor") as Behaviour;   // typed by name, no reference to Jewel needed
			if (textColour != null) textColour.enabled = false;

			originalText = target.GetComponentInChildren<TMP_Text>(true);
			// With no label and no text of the game's, the face is blank.
			if (label == null) label = originalText != null ? originalText.text : "";
			if (originalText != null) originalText.transform.localScale = Vector3.zero;

			if (tab)
			{
				// A tab gets no fill of its own; it is marked by the underline alone.
				faceLine = new GameObject("JCT_Face", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
				faceLine.transform.SetParent(target, false);
				faceLine.color = Color.clear;
				faceLine.raycastTarget = false;
				faceFill = null;
			}
			else
			{
				faceLine = JewelSupport.Box(target, "JCT_Face", Theme.C(JewelSupport.Colours.raised), Theme.C(JewelSupport.Colours.line2), 8f, out faceFill);
			}

			RectTransform face = faceLine.rectTransform;
			face.anchorMin = Vector2.zero;
			face.anchorMax = Vector2.one;
			face.offsetMin = Vector2.zero;
			face.offsetMax = Vector2.zero;
			face.SetAsFirstSibling();   // above nothing, below the game's text once that is placed

			FaceText = Kit.Text(face, "T", label, Fonts.Medium, fontSize, Theme.C(JewelSupport.Colours.dim));
			FaceText.alignment = TextAlignmentOptions.Center;
			RectTransform textRect = FaceText.rectTransform;
			textRect.anchorMin = Vector2.zero;
			textRect.anchorMax = Vector2.one;
			textRect.offsetMin = Vector2.zero;
			textRect.offsetMax = Vector2.zero;

			if (tab)
			{
				underline = new GameObject("On", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
				underline.transform.SetParent(face, false);
				underline.color = Theme.C(JewelSupport.Colours.accent);
				underline.raycastTarget = false;
				RectTransform bar = underline.rectTransform;
				bar.anchorMin = BottomLeft;
				bar.anchorMax = BottomRight;
				bar.pivot = BottomCentre;
				bar.offsetMin = new Vector2(UnderlineInset, -UnderlineThickness);
				bar.offsetMax = new Vector2(-UnderlineInset, UnderlineThickness);
				// The underline starts hidden; only Update shows it, for the active tab.
				underline.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Does nothing before Take. For ordinary buttons active wins over hover, and hover over
		/// rest.
		/// </summary>
		internal void Update(bool active)
		{
			if (faceLine == null) return;

			if (tab)
			{
				// The underline is switched only when its state differs, not every call.
				if (underline != null && underline.gameObject.activeSelf != active) underline.gameObject.SetActive(active);
				FaceText.color = active ? Color.white : Theme.C(JewelSupport.Colours.dim);
				return;
			}

			Button b = Target != null ? Target.GetComponent<Button>() : null;
			// A button that cannot be clicked never shows as hovered.
			bool hover = b != null && b.interactable && Hovered(Target);

			if (active)
			{
				faceLine.color = Theme.C(JewelSupport.Colours.accent);
			}
			else if (hover)
			{
				faceLine.color = Theme.C(JewelSupport.Colours.glassLine);
			}
			else
			{
				faceLine.color = Theme.C(JewelSupport.Colours.line2);
			}

			if (faceFill != null)
			{
				if (active) faceFill.color = Theme.C(JewelSupport.Colours.accentSoft);
				else if (hover) faceFill.color = Theme.C(JewelSupport.Colours.raised2);
				else faceFill.color = Theme.C(JewelSupport.Colours.raised);
			}

			FaceText.color = active || hover ? Color.white : Theme.C(JewelSupport.Colours.dim);
		}

		private static bool Hovered(Transform target)
		{
			RectTransform rect = target as RectTransform;
			if (rect == null) return false;

			Canvas canvas = rect.GetComponentInParent<Canvas>();
			// Overlay canvases need a null camera for the screen point test; the others use their
			// root canvas's camera.
			Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
				? canvas.rootCanvas.worldCamera : null;

			return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
		}

		/// <summary>
		/// Harmless when nothing is held: the fields are only cleared. The underline lives under
		/// the face and goes with it.
		/// </summary>
		internal void Release()
		{
			underline = null;

			if (Target != null)
			{
				if (faceLine != null)
				{
					// Taken out of the button first, as destruction waits for the end of the frame.
					faceLine.transform.SetParent(null, false);
					UnityEngine.Object.Destroy(faceLine.gameObject);
				}
				if (originalText != null) originalText.transform.localScale = Vector3.one;
				if (textColour != null) textColour.enabled = true;
				if (buttonImage != null) buttonImage.color = buttonColour;

				Button button = Target.GetComponent<Button>();
				if (button != null) button.transition = originalTransition;

				if (originalParent != null)
				{
					RectTransform c = (RectTransform)Target;
					if (Target.parent != originalParent) Target.SetParent(originalParent, false);
					// The old index is clamped because the parent may now have fewer children;
					// with 3 children an old index of 5 becomes 2.
					Target.SetSiblingIndex(Mathf.Min(originalSibling, originalParent.childCount - 1));
					c.anchorMin = originalAnchorMin;
					c.anchorMax = originalAnchorMax;
					c.pivot = originalPivot;
					c.anchoredPosition = originalPosition;
					c.sizeDelta = originalSize;
					c.localScale = originalScale;
				}
			}

			// Clearing these means a second Release restores nothing twice, and Holds is false
			// until the next Take.
			Target = null;
			faceLine = null;
			faceFill = null;
			FaceText = null;
			originalText = null;
			textColour = null;
			buttonImage = null;
			originalParent = null;
		}
	}

	// Jewel adds a "Socket" tab to the crafting window and a socket button to its detail panel. This mod owns
	// that view: the tab is skinned and lined up beside the Upgrade tab, and the socket button is skinned and
	// placed in the detail panel.
	internal static class SocketTab
	{
		private const float Spacing = 4f;
		private const float SmallButton = 34f;

		// The two controls Jewel adds, at the mod's own size and with the family's lettering.
		private const float TabFontSize = 13.5f;
		private const float TabPadding = 34f;
		private const float SocketFontSize = 15f;

		// Where the socket button sits in the detail panel; it moves over when the favourite star is showing.
		private const float SocketButtonRight = 330f;
		private const float SocketButtonGap = 6f;
		private const float SocketButtonTop = 20f;
		private const string SocketButtonLetter = "S";

		private static readonly ButtonSkin tabSkin = new ButtonSkin();
		private static readonly ButtonSkin socketSkin = new ButtonSkin();
		/// <summary>
		/// Once set this is never cleared, so every later Tick only hands back what is held.
		/// </summary>
		private static bool failed;

		internal static void Fail(Exception e)
		{
			if (failed) return;
			failed = true;
			Log.Warn("Moving the socket buttons in the crafting window failed and is turned off: " + e);
			// Errors while handing back are swallowed so Fail itself never throws.
			try { ReleaseAll(); } catch (Exception) { }
		}

		internal static void ReleaseAll()
		{
			tabSkin.Release();
			socketSkin.Release();
		}

		internal static void Tick()
		{
			if (failed || !Extras.JewelSocketButtons.Value)
			{
				if (tabSkin.Target != null || socketSkin.Target != null) ReleaseAll();
				return;
			}

			InventoryGui gui = InventoryGui.instance;
			// A hidden window keeps its skins; they are handed back only when the setting is off
			// or the anchors are gone.
			if (gui == null || gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return;

			RectTransform crafting = gui.m_crafting;
			RectTransform search = crafting.Find("elrivia-search") as RectTransform;
			Transform detail = gui.m_recipeName != null ? gui.m_recipeName.transform.parent : null;
			Transform content = detail != null ? detail.Find("elrivia-detail/Content") : null;
			if (content == null)
			{
				// Otherwise the detail content may sit under the instructions panel.
				Transform instructions = crafting.Find("Decription");
				content = instructions != null ? instructions.Find("elrivia-detail/Content") : null;
				// The button is then parented to the panel its content was found under.
				if (content != null) detail = instructions;
			}
			RectTransform upgrade = gui.m_tabUpgrade != null ? gui.m_tabUpgrade.transform as RectTransform : null;
			// The tab is positioned in the Upgrade tab's anchor space, which only means something
			// when both share the crafting window as parent.
			if (search == null || upgrade == null || upgrade.parent != crafting)
			{
				// Without the search box or the Upgrade tab in place there is nothing to line up against, so
				// hand back anything held and stop.
				if (tabSkin.Target != null || socketSkin.Target != null) ReleaseAll();
				return;
			}

			MoveTab(JewelTab(), crafting, upgrade);
			KeepOtherButtons(gui, crafting);

			// The socket button is Jewel's own control inside its detail panel. If that panel's content is
			// missing, anything held is given back rather than left where it last was.
			if (content != null)
			{
				MoveSocketButton(SocketButton(), detail, content);
			}
			else
			{
				socketSkin.Release();
			}
		}

		private static void MoveTab(Transform jewelTab, RectTransform crafting, RectTransform upgrade)
		{
			if (jewelTab == null || upgrade == null) return;

			if (!tabSkin.Holds(jewelTab, crafting))
			{
				string label = Localization.instance.Localize("$jc_socket_button_text");
				// "SOCKET" becomes "Socket"; a one-letter label is left as it is.
				if (label.Length > 1) label = char.ToUpperInvariant(label[0]) + label.Substring(1).ToLowerInvariant();
				tabSkin.Take(jewelTab, crafting, label, TabFontSize, true);
			}

			// A hidden tab stays held but is not placed.
			if (!jewelTab.gameObject.activeSelf) return;

			// The preferred text width is rounded up and padded, so text 52.3 wide gives a tab 87
			// wide.
			float width = Mathf.Ceil(tabSkin.FaceText.GetPreferredValues(tabSkin.FaceText.text).x) + TabPadding;

			// Beside the Upgrade tab, using the same pivot, so it grows the same way Upgrade's does.
			RectTransform tab = (RectTransform)jewelTab;
			tab.anchorMin = upgrade.anchorMin;
			tab.anchorMax = upgrade.anchorMax;
			tab.pivot = upgrade.pivot;
			tab.sizeDelta = new Vector2(width, upgrade.sizeDelta.y);
			// Offset from Upgrade's pivot to the new tab's pivot. With pivot x 0.5, Upgrade 120
			// wide and the tab 87 wide: 60 + 4 + 43.5 = 107.5; with pivot x 0 it is 124.
			tab.anchoredPosition = upgrade.anchoredPosition + new Vector2((1f - upgrade.pivot.x) * upgrade.sizeDelta.x + Spacing + upgrade.pivot.x * width, 0f);

			Button jewelButton = jewelTab.GetComponent<Button>();
			// The open tab is the one whose button is not interactable.
			tabSkin.Update(jewelButton != null && !jewelButton.interactable);
		}

		private static void MoveSocketButton(Transform socketButton, Transform detail, Transform content)
		{
			if (socketButton == null) return;

			if (!socketSkin.Holds(socketButton, detail))
			{
				socketSkin.Take(socketButton, detail, SocketButtonLetter, SocketFontSize, false);
			}

			if (!socketButton.gameObject.activeSelf) return;

			// Kept clear of the favourite star when that is showing.
			Transform fav = content.Find("Fav");
			// With the star showing the value is 290 rather than 330.
			float right = fav != null && fav.gameObject.activeSelf ? SocketButtonRight - 40f : SocketButtonRight;
			Kit.At((RectTransform)socketButton, right, SocketButtonTop, SmallButton, SmallButton);
			// Drawn last among its siblings, so it sits above them.
			socketButton.SetAsLastSibling();
			// The socket button is never drawn as active, only at rest or hovered.
			socketSkin.Update(false);
		}

		// Jewel hangs a listener on the window's buttons that clears its tab's interactable state. It stays on
		// the Craft and Upgrade tabs and on Jewel's own tab, and is taken off every other button.
		private static UnityEngine.Events.UnityAction clearTab;
		/// <summary>
		/// The lookup runs once, even when it finds nothing; after that a null listener skips the
		/// work every tick.
		/// </summary>
		private static bool clearTabTried;

		private static void KeepOtherButtons(InventoryGui gui, Transform crafting)
		{
			if (!clearTabTried)
			{
				clearTabTried = true;
				// The field is static on a nested type, looked up by name and read with a null
				// instance.
				var field = AccessTools.Field(AccessTools.TypeByName("Jewelcrafting.GemStones+AddSocketAddingTab"), "clearInteractable");
				clearTab = field?.GetValue(null) as UnityEngine.Events.UnityAction;
			}
			if (clearTab == null) return;

			foreach (Transform child in crafting)
			{
				// Jewel's own tab keeps the listener.
				if (child == tabSkin.Target) continue;
				Button button = child.GetComponent<Button>();
				if (button == null || button == gui.m_tabCraft || button == gui.m_tabUpgrade) continue;
				// Removing a listener that is not attached does nothing, so repeating this each
				// tick does no harm.
				button.onClick.RemoveListener(clearTab);
			}
		}

		// Jewel's own references, kept in methods of their own so they are only resolved when called.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static Transform JewelTab()
		{
			return GemStones.AddSocketAddingTab.tab;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static Transform SocketButton()
		{
			UnityEngine.UI.Button socketButton = GemStones.AddSocketIcons.socketingButton;
			return socketButton != null ? socketButton.transform : null;
		}
	}
}
