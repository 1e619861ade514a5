using System;
using HarmonyLib;
using Jewelcrafting;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel.Jewel
{
	// Jewel's bag window, while Jewel has an item open in it. The window shows the open item's icon, its
	// close button gets this mod's face in the window's top right corner, and the sort tools sit beside it.
	internal static class BagWindow
	{
		private const float Pad = 14f;
		private const float Close = 32f;
		private const float CloseTop = 13f;
		private const float ToolsGap = 8f;
		private const float CloseFontSize = 14f;
		private const string CloseLetter = "X";

		// The window's name under the container panel.
		private const string ChestWindowName = "elrivia-chest";

		// The image in the window that shows the open item's icon.
		private const string IconPath = "IconTile/I";

		private static readonly ButtonSkin closeSkin = new ButtonSkin();
		private static RectTransform frame;
		private static Transform closeHolder;
		private static Vector3 closeHolderScale;
		private static bool failed;

		internal static void Fail(Exception e)
		{
			if (failed) return;
			failed = true;
			Log.Warn("Styling Jewelcrafting's bag window failed and is turned off: " + e);
			try { Release(); } catch (Exception) { }
		}

		// Follows the window while the container panel is showing and Jewel has an item open in it; otherwise
		// hands everything back.
		internal static void Tick()
		{
			InventoryGui gui = InventoryGui.instance;
			// Styled only while enabled, not failed, the container panel is showing and Jewel has
			// both an inventory and an item open.
			RectTransform window = !failed && Extras.JewelBagWindow.Value && gui != null && gui.m_container != null
				&& gui.m_container.gameObject.activeInHierarchy && FakeOpen()
				? gui.m_container.Find(ChestWindowName) as RectTransform : null;

			if (window == null)
			{
				if (frame != null) Release();
				return;
			}

			// A different window instance means the old one's controls are given back before the
			// new one is taken.
			if (window != frame)
			{
				if (frame != null) Release();
				frame = window;
			}

			Assist();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool FakeOpen()
		{
			return GemStones.AddFakeSocketsContainer.openInventory != null && GemStones.AddFakeSocketsContainer.openEquipment != null;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static ItemDrop.ItemData OpenItem()
		{
			return GemStones.AddFakeSocketsContainer.openEquipment?.ItemData;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static GameObject CloseHolder()
		{
			return GemStones.AddSocketIcons.containerCloseContainer;
		}

		// Removes the sort tools, gives the close button back and restores its holder's scale.
		internal static void Release()
		{
			BagTools.Remove();
			closeSkin.Release();
			if (closeHolder != null) closeHolder.localScale = closeHolderScale;
			closeHolder = null;
			frame = null;
		}

		private static void Assist()
		{
			// Shows the open item's icon, hidden when there is none.
			Transform strip = frame.Find(IconPath);
			Image icon = strip != null ? strip.GetComponent<Image>() : null;
			if (icon != null)
			{
				ItemDrop.ItemData item = OpenItem();
				Sprite sprite = item?.GetIcon();
				// Sprite and enabled state are set only when they change.
				if (icon.sprite != sprite) icon.sprite = sprite;
				if (icon.enabled != (sprite != null)) icon.enabled = sprite != null;
			}

			// The close button is placed every tick, so it stays in the corner whatever width the window has.
			PlaceClose(frame.sizeDelta.x);

			// The tools end 8 short of the close button; in a window 500 wide that is at 446.
			BagTools.Place(frame, IsBag(), frame.sizeDelta.x - Pad - Close - ToolsGap, CloseTop);
		}

		// Whether the bag being viewed is a backpack, going by what Jewel itself puts on the item.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool IsBag()
		{
			ItemDataManager.ItemInfo info = GemStones.AddFakeSocketsContainer.openEquipment;
			return info != null && info.Get<Jewelcrafting.ItemBag>() != null;
		}

		// The inventory behind the remembered slot, for sorting to.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static Inventory BagInventory()
		{
			return GemStones.AddFakeSocketsContainer.openInventory;
		}

		// Jewel keeps the close button under a holder of its own. The button is moved into the window and
		// skinned, and the holder is scaled to nothing while the window is styled.
		private static void PlaceClose(float width)
		{
			GameObject holder = CloseHolder();
			Button close = holder != null ? holder.GetComponentInChildren<Button>(true) : null;
			if (close == null) return;

			if (!closeSkin.Holds(close.transform, frame))
			{
				// The holder's scale is recorded only once until Release, so taking the button
				// again never records the zero set below.
				if (closeHolder == null)
				{
					closeHolder = holder.transform;
					closeHolderScale = closeHolder.localScale;
				}
				closeSkin.Take(close.transform, frame, CloseLetter, CloseFontSize, false);
			}

			// Zeroed every tick, while the window is styled.
			closeHolder.localScale = Vector3.zero;
			// The close button's corner is kept 14 in from the window's edge; in a window 500 wide
			// it sits at 454.
			Kit.At((RectTransform)close.transform, width - Pad - Close, CloseTop, Close, Close);
			// The close button is never drawn as active.
			closeSkin.Update(false);
		}
	}
}
