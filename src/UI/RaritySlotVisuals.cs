using QuanoTia.VFX;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoTia.UI
{
    /// <summary>
    /// Lays a rarity gradient behind a slot's icon and a rarity outline on the icon.
    /// </summary>
    internal static class RaritySlotVisuals
    {
        /// <summary>
        /// Built once and shared by every slot; the Image colour tints it per rarity.
        /// </summary>
        private static Sprite _gradientSprite;

        /// <summary>
        /// Returns null when the slot has no "icon" child with an Image.
        /// </summary>
        internal static Image FindIcon(Transform slot)
        {
            if (slot == null) return null;
            Transform icon = slot.Find("icon");
            return icon == null ? null : icon.GetComponent<Image>();
        }

        /// <summary>
        /// Shows the gradient and outline for an eligible item above Common, and hides both for an
        /// empty slot, a Common or an ineligible item.
        /// </summary>
        internal static void SetSlotVisual(Transform slot, Image icon, ItemDrop.ItemData item, string gradientName)
        {
            if (slot == null || icon == null) return;

            Transform existing = slot.Find(gradientName);
            Outline outline = icon.GetComponent<Outline>();
            if (item == null || !ItemFilters.IsRarityEligible(item) || RarityData.GetRarity(item) <= ItemRarity.Common)
            {
                if (existing != null) existing.gameObject.SetActive(false);
                if (outline != null) outline.enabled = false;
                return;
            }

            ItemRarity rarity = RarityData.GetRarity(item);
            RarityVisualTuning tuning = RarityVisualSettings.GetTuning(rarity);

            Image gradient = existing != null ? existing.GetComponent<Image>() : CreateGradient(slot, icon, gradientName);
            gradient.gameObject.SetActive(true);
            gradient.color = RarityVisualSettings.GetVisualColor(rarity, RarityVisualLayer.UIGradient, tuning.UIGradientAlpha);

            if (outline == null)
                outline = icon.gameObject.AddComponent<Outline>();
            outline.enabled = true;
            outline.effectColor = RarityVisualSettings.GetVisualColor(rarity, RarityVisualLayer.UIOutline, tuning.UIOutlineAlpha);
            outline.effectDistance = tuning.UIOutlineDistance;
            outline.useGraphicAlpha = false;
        }

        /// <summary>
        /// The gradient fills the slot and sits just before the icon in sibling order, so it draws
        /// behind it.
        /// </summary>
        private static Image CreateGradient(Transform slot, Image icon, string gradientName)
        {
            GameObject go = new GameObject(gradientName);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 1f);
            rect.sizeDelta = Vector2.zero;
            go.transform.SetParent(slot, false);
            go.transform.SetSiblingIndex(icon.transform.GetSiblingIndex());

            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = GetGradientSprite();
            return image;
        }

        /// <summary>
        /// A white texture whose alpha follows CalculateUIGradientTextureAlpha from the top row
        /// (t = 0) to the bottom row (t = 1). Texture rows count up from the bottom.
        /// </summary>
        private static Sprite GetGradientSprite()
        {
            if (_gradientSprite != null) return _gradientSprite;

            int width = RarityVisualSettings.UIGradientTextureWidth;
            int height = RarityVisualSettings.UIGradientTextureHeight;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            for (int y = 0; y < height; y++)
            {
                float t = 1f - (float)y / (height - 1);
                Color color = new Color(1f, 1f, 1f, RarityVisualSettings.CalculateUIGradientTextureAlpha(t));
                for (int x = 0; x < width; x++)
                    texture.SetPixel(x, y, color);
            }
            texture.Apply(false, false);

            _gradientSprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), RarityVisualSettings.UIGradientPixelsPerUnit);
            _gradientSprite.name = "Brivovel_RarityGradient";
            return _gradientSprite;
        }
    }
}
