/*
 * A Harmony postfix on InventoryGrid.UpdateGui. After each grid refresh, it looks up the item
 * under each slot. Food items get a tinted dot image under their icon, and any other slot has its
 * dot hidden. Dots are created once per icon and reused on later refreshes. One shared sprite is
 * built the first time it is needed. Remove destroys every dot under the inventory GUI.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
  [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
  static class FoodDots
  {
    /// <summary>
    /// The child name used both to find an icon's existing dot and to recognise dots in Remove.
    /// </summary>
    const string DotName = "Elrivia_FoodDot";
    const int DotPixels = 32;
    const float PixelCentre = 0.5f;
    const float RimWidth = 3f;
    const float RimBrightness = 0.35f;
    const float DotInset = 2f;
    /// <summary>
    /// Converts the BalancedWithin percent into a fraction.
    /// </summary>
    const float Percent = 100f;

    // A white disc with a darker rim, tinted per item, built once.
    static Sprite dot;

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the grid's private m_elements and
    /// m_inventory fields.
    /// </summary>
    static void Postfix(
        System.Collections.Generic.List<InventoryElement> ___m_elements,
        Inventory ___m_inventory)
    {
      if (___m_elements == null)
        return;
      try
      {
        // When the setting is off, item stays null for every slot. Every existing dot is then
        // hidden rather than destroyed.
        bool on = Extras.FoodDots.Value;
        foreach (InventoryElement el in ___m_elements)
        {
          if (el == null || el.m_icon == null)
            continue;
          Transform existing = el.m_icon.transform.Find(DotName);
          ItemDrop.ItemData item = on && ___m_inventory != null
            ? ___m_inventory.GetItemAt(el.Position.x, el.Position.y)
            : null;
          if (item == null || !IsFood(item.m_shared))
          {
            // Most icons don't have a dot, so only touch the ones that do.
            if (existing != null && existing.gameObject.activeSelf)
              existing.gameObject.SetActive(false);
            continue;
          }
          // Reuses the dot found by name, or creates one the first time a food lands in this slot.
          Image image = existing != null
            ? existing.GetComponent<Image>()
            : Create(el.m_icon.transform);
          if (image == null)
            continue;
          if (!image.gameObject.activeSelf)
            image.gameObject.SetActive(true);
          float size = Extras.FoodDotSize.Value;
          // Size and colour are written only when they differ, so an unchanged dot is not marked
          // dirty on every refresh.
          if (image.rectTransform.sizeDelta.x != size)
            image.rectTransform.sizeDelta = new Vector2(size, size);
          Color colour = ColourFor(item.m_shared);
          if (image.color != colour)
            image.color = colour;
        }
      }
      catch (System.Exception ex)
      {
        Log.Warn("food dots failed: " + ex.Message);
      }
    }

    /// <summary>
    /// Passing true also finds inactive children, so hidden dots are destroyed as well.
    /// Object.Destroy takes effect at the end of the frame.
    /// </summary>
    internal static void Remove()
    {
      if (InventoryGui.instance == null)
        return;
      foreach (Transform t in
          InventoryGui.instance.GetComponentsInChildren<Transform>(true))
      {
        if (t.name == DotName)
          Object.Destroy(t.gameObject);
      }
    }

    static bool IsFood(ItemDrop.ItemData.SharedData shared)
    {
      return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
        && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
    }

    // The colour of the biggest stat, or the balanced colour when the second biggest is close to it.
    static Color ColourFor(ItemDrop.ItemData.SharedData shared)
    {
      float health = Mathf.Max(0f, shared.m_food);
      float stamina = Mathf.Max(0f, shared.m_foodStamina);
      float eitr = Mathf.Max(0f, shared.m_foodEitr);
      float biggest = Mathf.Max(health, Mathf.Max(stamina, eitr));
      float second = health + stamina + eitr - biggest
        - Mathf.Min(health, Mathf.Min(stamina, eitr));
      // Negative stats are clamped to 0 first. When two stats tie for biggest, the food is always
      // balanced.
      if (biggest > 0f
          && second >= biggest * (1f - Extras.FoodDotBalance.Value / Percent))
        return Extras.BalancedDotColor.Value;
      if (biggest == eitr)
        return Extras.EitrDotColor.Value;
      if (biggest == health)
        return Extras.HealthDotColor.Value;
      return Extras.StaminaDotColor.Value;
    }

    /// <summary>
    /// Anchors and pivot sit at the icon's bottom-left corner, offset by DotInset on both axes. The
    /// dot does not block raycasts, so hovering and clicking the slot still work.
    /// </summary>
    static Image Create(Transform icon)
    {
      GameObject go = new GameObject(DotName, typeof(RectTransform), typeof(Image));
      go.transform.SetParent(icon, false);
      RectTransform rect = (RectTransform)go.transform;
      rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
      rect.anchoredPosition = new Vector2(DotInset, DotInset);

      Image image = go.GetComponent<Image>();
      image.sprite = Dot();
      image.raycastTarget = false;
      return image;
    }

    /// <summary>
    /// Builds a 32×32 disc. A pixel's alpha is radius minus its centre's distance from the middle,
    /// clamped to 0–1. Any pixel further than 13 from the centre, which is the outer three pixels,
    /// is greyed to 0.35. For example, a distance of 15.5 gives alpha 0.5 in rim grey.
    /// </summary>
    static Sprite Dot()
    {
      if (dot != null)
        return dot;
      Texture2D texture = new Texture2D(DotPixels, DotPixels, TextureFormat.RGBA32, false);
      float radius = DotPixels / 2f;
      Vector2 centre = new Vector2(radius, radius);
      for (int y = 0; y < DotPixels; y++)
      {
        for (int x = 0; x < DotPixels; x++)
        {
          float distance = Vector2.Distance(new Vector2(x + PixelCentre, y + PixelCentre), centre);
          // One pixel of fade at the edge keeps it from looking jagged.
          float alpha = Mathf.Clamp01(radius - distance);
          float rim = distance > radius - RimWidth ? RimBrightness : 1f;
          texture.SetPixel(x, y, new Color(rim, rim, rim, alpha));
        }
      }
      texture.Apply();
      dot = Sprite.Create(texture,
        new Rect(0f, 0f, DotPixels, DotPixels), new Vector2(0.5f, 0.5f));
      return dot;
    }
  }
}
