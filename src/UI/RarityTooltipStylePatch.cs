/*
 * Harmony postfix on UITooltip.UpdateTextElements that restyles the shown tooltip once per tooltip
 * GameObject. It reads the tooltip object from the static m_tooltip field by reflection and
 * resolves its background panel with GetBkg. The object is recorded in a ConditionalWeakTable so
 * later updates skip it. The postfix then sets the panel's VerticalLayoutGroup padding and spacing
 * and styles the Topic and Text labels. Each label's first-seen font size is kept on a
 * TooltipTextOriginal component, so size offsets are added to that base instead of accumulating.
 * The file also defines helpers for rarity borders, rarity detection from tooltip text and a flat
 * background colour.
 */
using System.Reflection;
using QuanoTia.VFX;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoTia.UI
{
    [HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
    public static class RarityTooltipStylePatch
    {
        private const bool EnableRarityBorder = true;
        private const float BackgroundR = 0.10f;
        private const float BackgroundG = 0.075f;
        private const float BackgroundB = 0.055f;
        private const float BackgroundAlpha = 0.88f;
        private const float BorderAlpha = 0.95f;
        private const float BorderSize = 2f;
        private const int PaddingLeft = 15;
        private const int PaddingRight = 15;
        private const int PaddingTop = 8;
        private const int PaddingBottom = 8;
        private const float LayoutSpacing = 4f;
        private const float TopicFontSizeAdd = 1f;
        private const float BodyFontSizeAdd = 0f;
        private const float BodyLineSpacing = 2f;
        private const float TextOutlineWidth = 0.18f;

        private static void Postfix(UITooltip __instance)
        {
            if (__instance == null)
                return;

            // GetValue is called with a null target, so m_tooltip is read as a static field; a
            // missing field or value ends the patch.
            GameObject tooltipObject = TooltipField != null ? TooltipField.GetValue(null) as GameObject : null;
            if (tooltipObject == null)
                return;

            // The weak table keys the flag on the GameObject without keeping it alive, so a
            // tooltip object created later gets its own flag and is styled again.
            TooltipOnce styled = Styled.GetOrCreateValue(tooltipObject);
            if (styled.Applied)
                return;

            Transform bkg = GetBkg(tooltipObject);
            if (bkg == null)
                return;

            // Marked only after the panel is found, so a tooltip whose panel can't yet be resolved
            // is tried again on the next update.
            styled.Applied = true;

            ApplyLayout(bkg);
            ApplyTextStyle(bkg);
        }

        private static void ApplyBorder(Transform panel, ItemRarity rarity)
        {
            // Reuses an existing Outline on the panel; effectDistance (2, -2) shifts the outline
            // BorderSize right and down.
            Outline outline = panel.GetComponent<Outline>();
            if (outline == null)
                outline = panel.gameObject.AddComponent<Outline>();

            outline.enabled = true;
            outline.effectColor = RarityVisualSettings.GetVisualColor(rarity, RarityVisualLayer.TooltipBorder, BorderAlpha);
            outline.effectDistance = new Vector2(BorderSize, -BorderSize);
            outline.useGraphicAlpha = false;
        }

        /// <summary>
        /// Search order is a direct child named Bkg, then the parent of a Topic or Text child found
        /// depth-first, then the first child, then the root itself, so the result is null only for
        /// a null root.
        /// </summary>
        private static Transform GetBkg(GameObject tooltipRoot)
        {
            if (tooltipRoot == null)
                return null;

            Transform direct = tooltipRoot.transform.Find("Bkg");
            if (direct != null)
                return direct;

            Transform topic = Utils.FindChild(tooltipRoot.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
            if (topic != null && topic.parent != null)
                return topic.parent;

            Transform text = Utils.FindChild(tooltipRoot.transform, "Text", Utils.IterativeSearchType.DepthFirst);
            if (text != null && text.parent != null)
                return text.parent;

            return tooltipRoot.transform.childCount > 0 ? tooltipRoot.transform.GetChild(0) : tooltipRoot.transform;
        }
        
        /// <summary>
        /// Labels are tested from highest rarity down, so text containing both the Epic and Rare
        /// labels gives Epic; empty text or no match gives Common.
        /// </summary>
        private static ItemRarity GetRarityFromTooltip(UITooltip tooltip)
        {
            if (tooltip == null || string.IsNullOrEmpty(tooltip.m_text))
                return ItemRarity.Common;

            if (tooltip.m_text.Contains(RarityConfig.Get(ItemRarity.Legendary).LocalizedLabel))
                return ItemRarity.Legendary;

            if (tooltip.m_text.Contains(RarityConfig.Get(ItemRarity.Epic).LocalizedLabel))
                return ItemRarity.Epic;

            if (tooltip.m_text.Contains(RarityConfig.Get(ItemRarity.Rare).LocalizedLabel))
                return ItemRarity.Rare;

            if (tooltip.m_text.Contains(RarityConfig.Get(ItemRarity.Uncommon).LocalizedLabel))
                return ItemRarity.Uncommon;

            return ItemRarity.Common;
        }
        
        /// <summary>
        /// Clearing the sprite and using Simple turns the image into a flat tint of the fixed
        /// background colour; without an Image it does nothing.
        /// </summary>
        private static void ApplyBackground(Transform bkg)
        {
            Image bkgImage = bkg.GetComponent<Image>();
            if (bkgImage == null)
                return;

            bkgImage.sprite = null;
            bkgImage.type = Image.Type.Simple;
            bkgImage.color = new Color(BackgroundR, BackgroundG, BackgroundB, BackgroundAlpha);
        }

        /// <summary>
        /// Without a VerticalLayoutGroup on the panel nothing changes; padding is in whole pixels.
        /// </summary>
        private static void ApplyLayout(Transform bkg)
        {
            VerticalLayoutGroup layout = bkg.GetComponent<VerticalLayoutGroup>();
            if (layout == null)
                return;

            layout.padding.left = PaddingLeft;
            layout.padding.right = PaddingRight;
            layout.padding.top = PaddingTop;
            layout.padding.bottom = PaddingBottom;

            layout.spacing = LayoutSpacing;
        }

        /// <summary>
        /// Read in Postfix; if the field can't be found, Postfix returns before styling.
        /// </summary>
        private static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");
        /// <summary>
        /// With the outline flag false and the shadow flag true, ApplyBaseTextStyle skips the
        /// outline branch and always adds the soft shadow.
        /// </summary>
        private static readonly bool EnableTextOutline = false;
        private static readonly bool EnableSoftShadow = true;
        private static readonly Vector2 ShadowDistance = new Vector2(1.1f, -1.1f);
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, TooltipOnce> Styled
            = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, TooltipOnce>();

        private sealed class TooltipOnce
        {
            internal bool Applied;
        }

        /// <summary>
        /// Attached to each styled label to remember its font size from the first styling.
        /// </summary>
        private sealed class TooltipTextOriginal : MonoBehaviour
        {
            public bool Initialized;
            public float FontSize;
        }

        /// <summary>
        /// Draws the border as four thin child images, one per edge, instead of an Outline
        /// component.
        /// </summary>
        private static void ApplyRarityBorder(Transform bkg, ItemRarity rarity)
        {
            Color borderColor = RarityVisualSettings.GetVisualColor(rarity, RarityVisualLayer.TooltipBorder, BorderAlpha);

            SetBorderLine(bkg, "Brivovel_TooltipBorder_Top", borderColor, AnchorTop());
            SetBorderLine(bkg, "Brivovel_TooltipBorder_Bottom", borderColor, AnchorBottom());
            SetBorderLine(bkg, "Brivovel_TooltipBorder_Left", borderColor, AnchorLeft());
            SetBorderLine(bkg, "Brivovel_TooltipBorder_Right", borderColor, AnchorRight());
        }

        /// <summary>
        /// New lines ignore layout so the VerticalLayoutGroup does not place them as rows, and they
        /// are set last so they draw above earlier siblings. An existing line found by name only
        /// gets ignoreLayout, colour and raycast refreshed; its anchors and size stay as they were.
        /// </summary>
        private static void SetBorderLine(Transform parent, string name, Color color, BorderAnchor anchor)
        {
            Transform existing = parent.Find(name);
            GameObject go;

            if (existing == null)
            {
                go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.transform.SetAsLastSibling();

                RectTransform rt = go.AddComponent<RectTransform>();
                LayoutElement layoutElement = go.AddComponent<LayoutElement>();
                layoutElement.ignoreLayout = true;
                rt.anchorMin = anchor.AnchorMin;
                rt.anchorMax = anchor.AnchorMax;
                rt.pivot = anchor.Pivot;
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = anchor.SizeDelta;

                Image image = go.AddComponent<Image>();
                image.raycastTarget = false;
            }
            else
            {
                go = existing.gameObject;
                LayoutElement layoutElement = go.GetComponent<LayoutElement>();
                if (layoutElement == null)
                    layoutElement = go.AddComponent<LayoutElement>();
                layoutElement.ignoreLayout = true;
            }

            Image img = go.GetComponent<Image>();
            if (img != null)
            {
                img.color = color;
                img.raycastTarget = false;
            }
        }

        private struct BorderAnchor
        {
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 SizeDelta;
        }

        /// <summary>
        /// Spans the full width along the top edge with height BorderSize; the other three anchors
        /// follow the same pattern on their edge, with the side lines BorderSize wide.
        /// </summary>
        private static BorderAnchor AnchorTop() => new BorderAnchor
        {
            AnchorMin = new Vector2(0f, 1f),
            AnchorMax = new Vector2(1f, 1f),
            Pivot = new Vector2(0.5f, 1f),
            SizeDelta = new Vector2(0f, BorderSize)
        };

        private static BorderAnchor AnchorBottom() => new BorderAnchor
        {
            AnchorMin = new Vector2(0f, 0f),
            AnchorMax = new Vector2(1f, 0f),
            Pivot = new Vector2(0.5f, 0f),
            SizeDelta = new Vector2(0f, BorderSize)
        };

        private static BorderAnchor AnchorLeft() => new BorderAnchor
        {
            AnchorMin = new Vector2(0f, 0f),
            AnchorMax = new Vector2(0f, 1f),
            Pivot = new Vector2(0f, 0.5f),
            SizeDelta = new Vector2(BorderSize, 0f)
        };

        private static BorderAnchor AnchorRight() => new BorderAnchor
        {
            AnchorMin = new Vector2(1f, 0f),
            AnchorMax = new Vector2(1f, 1f),
            Pivot = new Vector2(1f, 0.5f),
            SizeDelta = new Vector2(BorderSize, 0f)
        };

        
        /// <summary>
        /// Topic takes the left, top and right margins and Text the left, bottom and right, so the
        /// top gap sits above the title and the bottom gap below the body.
        /// </summary>
        private static void ApplyTextStyle(Transform bkg)
        {
            TMP_Text topic = FindText(bkg, "Topic");
            TMP_Text text = FindText(bkg, "Text");

            if (topic != null)
            {
                ApplyBaseTextStyle(topic, TopicFontSizeAdd, lineSpacing: 0f);
                topic.margin = new Vector4(PaddingLeft, PaddingTop, PaddingRight, 0);
            }

            if (text != null)
            {
                ApplyBaseTextStyle(text, BodyFontSizeAdd, lineSpacing: BodyLineSpacing);
                text.margin = new Vector4(PaddingLeft, 0, PaddingRight, PaddingBottom);
            }
        }

        /// <summary>
        /// The base size is taken only on the first call; e.g. a label first seen at 16 becomes 17
        /// with TopicFontSizeAdd 1 and stays 17 on later calls instead of growing.
        /// </summary>
        private static void ApplyBaseTextStyle(TMP_Text text, float fontSizeAdd, float lineSpacing)
        {
            TooltipTextOriginal original = text.GetComponent<TooltipTextOriginal>();
            if (original == null)
                original = text.gameObject.AddComponent<TooltipTextOriginal>();

            if (!original.Initialized)
            {
                original.Initialized = true;
                original.FontSize = text.fontSize;
            }

            text.fontSize = original.FontSize + fontSizeAdd;
            text.lineSpacing = lineSpacing;
            // Wrapping is on and overflow is allowed, so long lines wrap instead of being cut off.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.richText = true;
            text.overflowMode = TextOverflowModes.Overflow;

            if (EnableTextOutline)
            {
                // fontMaterial gives this label its own material instance, so the keyword affects
                // only this label.
                text.fontMaterial.EnableKeyword("OUTLINE_ON");
                text.outlineWidth = TextOutlineWidth;
                text.outlineColor = new Color(0f, 0f, 0f, 0.9f);
            }

            if (EnableSoftShadow)
            {
                Shadow shadow = text.GetComponent<Shadow>();
                if (shadow == null)
                    shadow = text.gameObject.AddComponent<Shadow>();

                Color shadowColor = new Color(0f, 0f, 0f, 0.8f);
                // Shadow's setters mark the graphic for redraw, so values that already match are
                // not written again.
                if (shadow.effectColor != shadowColor)
                    shadow.effectColor = shadowColor;
                if (shadow.effectDistance != ShadowDistance)
                    shadow.effectDistance = ShadowDistance;
                if (shadow.useGraphicAlpha)
                    shadow.useGraphicAlpha = false;
            }
        }

        /// <summary>
        /// The search is depth-first, so nested labels are found; returns null when the child is
        /// missing or has no TMP_Text.
        /// </summary>
        private static TMP_Text FindText(Transform root, string name)
        {
            Transform found = Utils.FindChild(root, name, Utils.IterativeSearchType.DepthFirst);
            return found == null ? null : found.GetComponent<TMP_Text>();
        }
        
    }
}
