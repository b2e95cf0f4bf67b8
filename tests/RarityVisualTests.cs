/*
 * Checks the rarity visuals on the hotbar, tooltip, dropped items and equipped models. Each test
 * gives items through a helper that always writes a rarity, then runs frames so the visuals are
 * built. It reads the created child objects back by name and compares colours through a shared
 * string form. Settings toggled mid-test show that visuals are removed and rebuilt in place.
 * Static colour overrides are cleared in a finally block. The pure helpers, the gradient alpha
 * curve and the bounds pass, are tested directly.
 */
using System.Collections.Generic;
using QuanoTia;
using QuanoTia.VFX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>J16–J19: hotbar rarity, tooltip style, loot beams and the equipped glow.</summary>
    public class RarityVisualTests : WorldTest
    {
        /// <summary>
        /// Parses an HTML colour, replaces its alpha and returns the Color's string. Expected and
        /// actual colours are then compared in the same rounded text form instead of by float
        /// equality.
        /// </summary>
        private static string Rgba(string hex, float alpha)
        {
            ColorUtility.TryParseHtmlString(hex, out Color color);
            color.a = alpha;
            return color.ToString();
        }

        /// <summary>
        /// Unlike World.Give alone, this always writes the rarity, Common included.
        /// </summary>
        private ItemDrop.ItemData Give(string prefab, ItemRarity rarity)
        {
            ItemDrop.ItemData item = World.Give(prefab);
            item.SetRarity(rarity);
            return item;
        }

        [Fact]
        public void J16_HotbarSlotGetsRarityGradientAndOutline()
        {
            Give("SwordIron", ItemRarity.Rare);
            World.Frames(1);

            // The first hotbar slot shows the item just given.
            Transform slot = World.Hotbar.transform.GetChild(0);
            Transform gradient = slot.Find("Brivovel_RarityHotbarGradient");
            Assert.True(gradient.gameObject.activeSelf);
            // Sibling index 0 makes the gradient the first child of the slot, so it is drawn
            // behind the icon.
            Assert.Equal(0, gradient.GetSiblingIndex());
            Image image = gradient.GetComponent<Image>();
            Assert.Equal(Rgba("#4090FF", 0.135f), image.color.ToString());
            // The texture is 4 wide and 32 high. The top row (y 31) has alpha 0.95 and the bottom
            // row (y 0) has 0.10, the two ends of the curve tested further down.
            Assert.Equal(4, image.sprite.texture.width);
            Assert.Equal(32, image.sprite.texture.height);
            Assert.Equal(0.95f, image.sprite.texture.GetPixel(0, 31).a, 4);
            Assert.Equal(0.10f, image.sprite.texture.GetPixel(3, 0).a, 4);
            Outline outline = slot.Find("icon").GetComponent<Outline>();
            Assert.True(outline.enabled);
            Assert.Equal(Rgba("#4090FF", 0.62f), outline.effectColor.ToString());
            Assert.Equal(new Vector2(0.85f, -0.85f), outline.effectDistance);

            // The second slot is empty, so it gets neither a gradient object nor an outline
            // component.
            Transform empty = World.Hotbar.transform.GetChild(1);
            Assert.Null(empty.Find("Brivovel_RarityHotbarGradient"));
            Assert.Null(empty.Find("icon").GetComponent<Outline>());

            // Dropping to Common hides both.
            World.Player.GetInventory().GetItemAt(0, 0).SetRarity(ItemRarity.Common);
            World.Frames(1);
            // The same objects are reused: lowering the item to Common hides them instead of
            // destroying them.
            Assert.False(gradient.gameObject.activeSelf);
            Assert.False(outline.enabled);
        }

        [Fact]
        public void J17_TooltipIsStyledOnce()
        {
            UITooltip hover = World.Gui.m_craftButton.GetComponent<UITooltip>();
            hover.m_topic = "$inventory_craftbutton";
            // Hovering twice must not stack the styling. Exact values after two calls show nothing
            // was added a second time, for example padding stays 15 and does not become 30.
            hover.OnHoverStart(hover.gameObject);
            hover.OnHoverStart(hover.gameObject);

            // The tooltip instance is found by its clone name under the root of the GUI's
            // hierarchy.
            Transform bkg = World.Gui.transform.root.Find("Tooltip(Clone)/Bkg");
            VerticalLayoutGroup layout = bkg.GetComponent<VerticalLayoutGroup>();
            Assert.Equal(new[] { 15, 15, 8, 8 }, new[] { layout.padding.left, layout.padding.right, layout.padding.top, layout.padding.bottom });
            Assert.Equal(4f, layout.spacing);
            TMP_Text topic = bkg.Find("Topic").GetComponent<TMP_Text>();
            TMP_Text text = bkg.Find("Text").GetComponent<TMP_Text>();
            Assert.Equal(21f, topic.fontSize);
            Assert.Equal(16f, text.fontSize);
            Assert.Equal(2f, text.lineSpacing);
            Assert.Equal(TextWrappingModes.Normal, text.textWrappingMode);
            Shadow shadow = text.GetComponent<Shadow>();
            Assert.Equal(new Color(0f, 0f, 0f, 0.8f), shadow.effectColor);
            Assert.Equal(new Vector2(1.1f, -1.1f), shadow.effectDistance);
        }

        [Fact]
        public void J18_DroppedEpicItemGetsBeamFollowingBoundsUntilSwitchedOff()
        {
            ItemDrop.ItemData item = Give("SwordIron", ItemRarity.Epic);
            ItemDrop drop = ItemDrop.DropItem(item, 1, new Vector3(3f, 0f, 0f), Quaternion.identity);
            World.Frames(3, 0.1f);

            Transform root = drop.transform.Find(RarityVisualSettings.WorldRootName);
            LineRenderer beam = root.Find("Beam").GetComponent<LineRenderer>();
            Assert.Equal(Rgba("#FF00FF", 0.33f), beam.startColor.ToString());
            Assert.Equal(Rgba("#FF00FF", 0.33f), beam.sharedMaterial.GetColor("_Color").ToString());
            // The beam length is the model's height plus 4. The model bounds here are 1 high,
            // which gives 5.
            Assert.Equal(1f + 4f, beam.GetPosition(1).y - beam.GetPosition(0).y, 4);
            ParticleSystem glow = root.Find("AmbientGlow").GetComponent<ParticleSystem>();
            Assert.True(glow.gameObject.activeSelf);
            Assert.Equal(Rgba("#FF00FF", 0.72f), glow.main.startColor.color.ToString());

            // A taller model gives a taller beam on the next bounds pass.
            drop.transform.Find("model").GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.up, new Vector3(0.1f, 2f, 0.2f));
            World.Frames(3, 0.1f);
            Assert.Equal(2f + 4f, beam.GetPosition(1).y - beam.GetPosition(0).y, 4);

            // Keeps the beam's material so it can still be checked after the root is gone.
            Material owned = beam.sharedMaterial;
            Plugin.EnableLootBeams.Value = false;
            World.Frames(3, 0.1f);
            Assert.Null(drop.transform.Find(RarityVisualSettings.WorldRootName));
            // Unity's == treats a destroyed object as null, while Assert.Null would not. This
            // shows the material was destroyed along with the beam root.
            Assert.True(owned == null);
        }

        [Fact]
        public void J19_EquippedLegendaryChestGlowsUntilUnequipped()
        {
            ItemDrop.ItemData chest = Give("ArmorBronzeChest", ItemRarity.Legendary);
            World.Player.EquipItem(chest);
            World.Frames(3, 0.1f);

            VisEquipment vis = World.Player.GetComponent<VisEquipment>();
            // The glow is attached to the first chest visual instance.
            GameObject visual = vis.m_chestItemInstances[0];
            Assert.NotNull(visual.GetComponent<RarityAttachedGlow>());
            ParticleSystem glow = visual.transform.Find(RarityVisualSettings.EquippedRootName + "/Glow").GetComponent<ParticleSystem>();
            Assert.Equal(Rgba("#FFC640", 0.76f), glow.main.startColor.color.ToString());
            Assert.Equal(15f, glow.emission.rateOverTime.constant);
            Assert.Equal(ParticleSystemShapeType.Sphere, glow.shape.shapeType);

            // Turning the setting off removes the glow root from the same visual. Turning it back
            // on rebuilds it without re-equipping.
            Plugin.EnableEquippedGlow.Value = false;
            World.Frames(3, 0.1f);
            Assert.Null(visual.transform.Find(RarityVisualSettings.EquippedRootName));
            Plugin.EnableEquippedGlow.Value = true;
            World.Frames(3, 0.1f);
            Assert.NotNull(visual.transform.Find(RarityVisualSettings.EquippedRootName));

            World.Player.UnequipItem(chest);
            World.Frames(3, 0.1f);
            // Unequipping clears the chest instances and must leave no glow component anywhere in
            // the scene.
            Assert.Null(vis.m_chestItemInstances);
            Assert.Empty(Object.FindObjectsOfType<RarityAttachedGlow>());

            // A sheathed rare sword glows on the back.
            World.Player.EquipItem(Give("SwordIron", ItemRarity.Rare));
            // Hiding hand items puts the sword's visual on the back instance, and that instance
            // must carry a glow too.
            World.Player.HideHandItems();
            World.Frames(3, 0.1f);
            Assert.NotNull(vis.m_rightBackItemInstance.transform.Find(RarityVisualSettings.EquippedRootName));
        }

        [Theory]
        [InlineData(-1f, 0.95f)]
        [InlineData(0f, 0.95f)]
        [InlineData(0.25f, 0.8171875f)]
        [InlineData(0.5f, 0.525f)]
        [InlineData(1f, 0.10f)]
        [InlineData(2f, 0.10f)]
        public void GradientAlphaEasesFromTopToBottom(float t, float alpha)
        {
            // The input t is clamped to 0..1, giving 0.95 at the top and 0.10 at the bottom. The
            // values in between fit a smoothstep ease. At t 0.25, 3t² − 2t³ = 0.15625, and 0.95 −
            // 0.85 × 0.15625 = 0.8171875. At t 0.5 the ease is 0.5, which gives 0.525.
            Assert.Equal(alpha, RarityVisualSettings.CalculateUIGradientTextureAlpha(t), 4);
        }

        [Fact]
        public void BoundsPassIgnoresOwnHiddenAndEffectRenderers()
        {
            GameObject owner = new GameObject("owner");
            owner.transform.position = new Vector3(5f, 0f, 0f);
            // With no renderers the call returns false, but it still outputs a box of the fallback
            // size at the owner's position.
            Assert.False(RarityVFXBounds.TryGetVisualBounds(owner.transform, null, Vector3.one, out Bounds fallback));
            Assert.Equal(new Bounds(owner.transform.position, Vector3.one), fallback);

            GameObject model = new GameObject("model");
            model.transform.SetParent(owner.transform, false);
            model.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one);
            GameObject own = new GameObject("own");
            own.transform.SetParent(owner.transform, false);
            GameObject ownPart = new GameObject("part");
            // "own" is passed as the excluded subtree, so its 9-unit renderer must not count even
            // though it sits under the owner.
            ownPart.transform.SetParent(own.transform, false);
            ownPart.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 9f);
            GameObject effects = new GameObject("effects");
            effects.transform.SetParent(owner.transform, false);
            // Line renderers and particle systems count as effects and are skipped.
            effects.AddComponent<LineRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 9f);
            effects.AddComponent<ParticleSystem>();
            GameObject hidden = new GameObject("hidden");
            hidden.transform.SetParent(owner.transform, false);
            hidden.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 9f);
            // The renderer on an inactive object is skipped.
            hidden.SetActive(false);
            GameObject off = new GameObject("off");
            off.transform.SetParent(owner.transform, false);
            MeshRenderer disabled = off.AddComponent<MeshRenderer>();
            disabled.localBounds = new Bounds(Vector3.zero, Vector3.one * 9f);
            // A disabled renderer is skipped even though its object is active.
            disabled.enabled = false;
            GameObject second = new GameObject("second");
            second.transform.SetParent(owner.transform, false);
            second.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 1f, 0f), Vector3.one);

            Assert.True(RarityVFXBounds.TryGetVisualBounds(owner.transform, own.transform, Vector3.one, out Bounds bounds));
            // Only "model" (a unit box at the origin) and "second" (a unit box at y 1) remain.
            // Together they span y −0.5 to 1.5, so the size on y is 2 and the centre y is 0.5,
            // shifted to x 5 by the owner. Any of the 9-unit boxes would have widened this.
            Assert.Equal(new Vector3(5f, 0.5f, 0f), bounds.center);
            Assert.Equal(new Vector3(1f, 2f, 1f), bounds.size);
            Object.Destroy(owner);
        }

        [Fact]
        public void GlowShapeFollowsEachItemTypeProfile()
        {
            Dictionary<string, ItemDrop.ItemData> items = new Dictionary<string, ItemDrop.ItemData>();
            foreach (string prefab in new[] { "SwordIron", "ShieldWood", "HelmetBronze", "ArmorBronzeLegs", "CapeDeerHide" })
                World.Player.EquipItem(items[prefab] = Give(prefab, ItemRarity.Rare));
            World.Frames(3, 0.1f);

            VisEquipment vis = World.Player.GetComponent<VisEquipment>();
            // Reads the shape module of the glow under a visual's equipped root.
            ParticleSystem.ShapeModule Shape(GameObject visual) =>
                visual.transform.Find(RarityVisualSettings.EquippedRootName + "/Glow").GetComponent<ParticleSystem>().shape;

            // Held items: a fixed box along z, whatever the model's bounds.
            Assert.Equal(ParticleSystemShapeType.Box, Shape(vis.m_rightItemInstance).shapeType);
            // The right-hand glow is 0.018 thick and 0.82 × 1.1 = 0.902 long. The shield in the
            // left hand gets a broader box of 0.792 × 0.5 × 0.99.
            Assert.Equal(new Vector3(0.018f, 0.018f, 0.82f * 1.1f), Shape(vis.m_rightItemInstance).scale);
            Assert.Equal(new Vector3(0.72f * 1.1f, 0.5f, 0.9f * 1.1f), Shape(vis.m_leftItemInstance).scale);
            // Armour: a sphere from the bounds (largest extent 0.3), clamped per type.
            Assert.Equal(ParticleSystemShapeType.Sphere, Shape(vis.m_helmetItemInstance).shapeType);
            Assert.Equal(0.3f, Shape(vis.m_helmetItemInstance).radius, 4);
            // The legs come from bounds with the same largest extent as the helmet, but their
            // radius is held to 0.26.
            Assert.Equal(0.26f, Shape(vis.m_legItemInstances[0]).radius, 4);
            // The leg glow root sits at local y −0.02, written here as −0.32 + 0.3.
            Assert.Equal(new Vector3(0f, -0.32f + 0.3f, 0f), vis.m_legItemInstances[0].transform.Find(RarityVisualSettings.EquippedRootName).localPosition);
            // The cape is a flat box: bounds (0.5, 0.6, 0.4) * 0.72 with its thinnest axis set to 0.06.
            Assert.Equal(ParticleSystemShapeType.Box, Shape(vis.m_shoulderItemInstances[0]).shapeType);
            // The numbers are 0.5 × 0.72 = 0.36 and 0.6 × 0.72 = 0.432. The z value of 0.4 × 0.72
            // = 0.288 is the thinnest, so it is replaced by 0.06.
            Assert.Equal(new Vector3(0.36f, 0.432f, 0.06f), Shape(vis.m_shoulderItemInstances[0]).scale);
        }

        [Fact]
        public void ColourOverridesGoRarityLayerThenLayerThenTier()
        {
            Assert.NotNull(World.Plugin);
            try
            {
                // The defaults differ by layer: Epic's beam colour is not its outline colour. The
                // alpha argument always replaces the colour's alpha.
                Assert.Equal(Rgba("#FF00FF", 0.5f), RarityVisualSettings.GetVisualColor(ItemRarity.Epic, RarityVisualLayer.WorldBeam, 0.5f).ToString());
                Assert.Equal(Rgba("#B040FF", 0.62f), RarityVisualSettings.GetVisualColor(ItemRarity.Epic, RarityVisualLayer.UIOutline, 0.62f).ToString());

                RarityVisualSettings.SetLayerColorOverride(RarityVisualLayer.WorldBeam, new Color(0f, 1f, 0f, 1f));
                // A layer override covers rarities without their own override for that layer. Epic
                // keeps its colour, Rare takes the override, and Rare's glow layer is untouched.
                Assert.Equal(Rgba("#FF00FF", 0.3f), RarityVisualSettings.GetVisualColor(ItemRarity.Epic, RarityVisualLayer.WorldBeam, 0.3f).ToString());
                Assert.Equal(Rgba("#00FF00", 0.3f), RarityVisualSettings.GetVisualColor(ItemRarity.Rare, RarityVisualLayer.WorldBeam, 0.3f).ToString());
                Assert.Equal(Rgba("#4090FF", 0.3f), RarityVisualSettings.GetVisualColor(ItemRarity.Rare, RarityVisualLayer.WorldGlow, 0.3f).ToString());

                RarityVisualSettings.ClearLayerColorOverride(RarityVisualLayer.WorldBeam);
                Assert.Equal(Rgba("#4090FF", 0.3f), RarityVisualSettings.GetVisualColor(ItemRarity.Rare, RarityVisualLayer.WorldBeam, 0.3f).ToString());
            }
            finally
            {
                // The override is static state, so it is cleared even when an assertion fails.
                // This keeps it from reaching other tests.
                RarityVisualSettings.ClearLayerColorOverride(RarityVisualLayer.WorldBeam);
            }
        }
    }
}
