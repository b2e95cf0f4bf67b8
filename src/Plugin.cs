/*
 * Bootstraps the Brivovel Runeforging plugin under BepInEx. Awake loads translations, starts the
 * ServerSync bridge, and loads the embedded asset bundle. It then binds each setting and registers
 * it for server sync, copies the numeric values into static runtime fields, loads the icon and
 * glow material, initialises the rarity and skill systems, and only then applies the Harmony
 * patches. Start runs later in Unity's lifecycle and handles the compatibility steps. OnDestroy
 * undoes the work in reverse: it stops the resource service, removes this mod's patches and resets
 * the sync bridge.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using System.Reflection;
using QuanoTia.Compatibility;
using QuanoTia.UI;
using QuanoTia.Core;
using QuanoTia.LocalizationSystem;
using QuanoTia.Runeforging;
using QuanoTia.Resources;


namespace QuanoTia
{
    /// <summary>
    /// The three constants feed the BepInEx attribute. They are also passed to
    /// ServerSyncBridge.Initialize, and ModGuid doubles as the Harmony instance id.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "brivovel.beldevio.Runeforging";
        public const string ModName = "Brivovel Runeforging";
        public const string ModVersion = "1.2.0";
        /// <summary>
        /// Assigned first thing in Awake, so static callers can reach the live plugin and its
        /// Logger from then on.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Stays null until late in Awake; OnDestroy checks for null before unpatching.
        /// </summary>
        internal static Harmony Harmony;
		//asset bundles
		public AssetBundle assetBundle;
        /// <summary>
        /// Loaded from the asset bundle near the end of Awake; Unity's LoadAsset yields null if the
        /// bundle has no asset at that path.
        /// </summary>
        public static Material rarityGlowMaterial;
		//setting an icon for the menu
        public static Sprite runeforging_icon;
        // json loader
        internal static readonly JsonLoader TranslationJsonLoader = new JsonLoader();

        /// <summary>
        /// This and the next three plain statics are not bound to any config entry here, so they
        /// keep these initial values unless other code assigns them.
        /// </summary>
        public static bool EnableInventoryIconGlow = true;
        public static bool EnableDecimalArmorTooltip = true;
        /// <summary>
        /// Starts at the same 0.25 as the config default and is overwritten by ApplySyncedConfig
        /// with the bound value.
        /// </summary>
        public static float ImproveMaxDiscount = 0.25f;
        public static int LegendaryNameLimit = 50;
        public static bool AllowTowerShieldParry = false;
        /// <summary>
        /// Registered as the sync bridge's locking entry rather than as an ordinary synced entry.
        /// </summary>
        public static ConfigEntry<bool> LockConfiguration;
        /// <summary>
        /// Unlike the private entries below, the visual toggles are exposed as ConfigEntry objects,
        /// so readers see the current synced value with no copy step.
        /// </summary>
        public static ConfigEntry<bool> EnableLootBeams;
        public static ConfigEntry<bool> EnableEquippedGlow;
        /// <summary>
        /// The private entries below exist only to be copied into static fields by
        /// ApplySyncedConfig.
        /// </summary>
        static ConfigEntry<float> ImproveMaxDiscountEntry;
        /// <summary>
        /// Holds the raw semicolon-separated text, which MaximumRarityRules parses.
        /// </summary>
        internal static ConfigEntry<string> MaximumRarityOverrides;
        static ConfigEntry<float> RuneforgingSkillIncreaseStepEntry;
        static ConfigEntry<float> RuneforgingCraftBaseXPEntry;
        static ConfigEntry<float> RuneforgingCraftBonusXPUncommonEntry;
        static ConfigEntry<float> RuneforgingCraftBonusXPRareEntry;
        static ConfigEntry<float> RuneforgingCraftBonusXPEpicEntry;
        static ConfigEntry<float> RuneforgingCraftBonusXPLegendaryEntry;
        static ConfigEntry<float> RuneforgingImproveXPToUncommonEntry;
        static ConfigEntry<float> RuneforgingImproveXPToRareEntry;
        static ConfigEntry<float> RuneforgingImproveXPToEpicEntry;
        static ConfigEntry<float> RuneforgingImproveXPToLegendaryEntry;

        /// <summary>
        /// Order matters: the sync bridge must be initialised before any entry is registered with
        /// it. Config values must be applied before the systems and patches that use them are set
        /// up.
        /// </summary>
        private void Awake()
        {
            // Shared prefix for asset paths inside the bundle, joined with names when the icon and
            // material load.
            string folderPath = "Assets/Custom/BrivovelRuneforging/";
            string iconExtension = ".png";

            Instance = this;
            // Translations load before anything else in the bootstrap.
            TranslationJsonLoader.LoadJson();

            Logger.LogInfo("[Runeforging bootstrap 1/4] Initializing bundled ServerSync.");
            ServerSyncBridge.Initialize(ModGuid, ModName, ModVersion);

            Logger.LogInfo("[Runeforging bootstrap 2/4] Binding synchronized configuration.");
            // Returns null when no embedded resource name ends with "brivovelrarity".
            assetBundle = GetAssetBundleFromResources("brivovelrarity");
            // Bound directly with Config.Bind instead of BindSyncedConfig, because it must go
            // through AddLockingConfigEntry rather than AddConfigEntry.
            LockConfiguration = Config.Bind(
                "Server",
                "LockConfiguration",
                true,
                new ConfigDescription(
                    "Lock all synchronized Brivovel Runeforging settings to the server/host values.",
                    null,
                    ConfigUi("00 - Server", "Lock Configuration", 1000)));
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);
            EnableLootBeams = BindSyncedConfig(
                "Visuals",
                "EnableLootBeams",
                true,
                "Enable rarity beam and world glow for dropped items.",
                "10 - Visuals",
                "Enable Loot Beams",
                900);
            EnableEquippedGlow = BindSyncedConfig(
                "Visuals",
                "EnableEquippedGlow",
                true,
                "Enable rarity glow for equipped items.",
                "10 - Visuals",
                "Enable Equipped Glow",
                890);
            // Copied into ImproveMaxDiscount exactly as entered; any clamping to 0..1 happens
            // where the value is used.
            ImproveMaxDiscountEntry = BindSyncedConfig(
                "Improve",
                "ImproveMaxDiscount",
                0.25f,
                "Maximum Improve material-cost discount at Runeforging skill 100. Value is clamped to 0..1 by gameplay code.",
                "20 - Improve",
                "Maximum Material Discount",
                800);
            // This entry's UI attributes get a custom drawer and hide the default button, so they
            // are built separately instead of through BindSyncedConfig.
            var maximumRarityOverridesUi = ConfigUi("25 - Rarity Limits", "Maximum rarity for individual items", 795);
            maximumRarityOverridesUi.CustomDrawer = MaximumRarityConfigEditor.Draw;
            maximumRarityOverridesUi.HideDefaultButton = true;
            // An empty default means no per-item limits. A value such as
            // "AxeFlint:Rare;SwordCheat:Epic;" caps those two prefabs.
            MaximumRarityOverrides = Config.Bind(
                "Rarity Limits",
                "MaximumRarityOverrides",
                string.Empty,
                new ConfigDescription(
                    "Optional exact PrefabID:Rarity entries separated by semicolons, e.g. AxeFlint:Rare;SwordCheat:Epic;. Empty means no custom limits.",
                    null,
                    maximumRarityOverridesUi));
            // Registered for sync and handed to the editor before the first parse, so the rules
            // reflect the loaded value before any change event fires.
            ServerSyncBridge.AddConfigEntry(MaximumRarityOverrides);
            MaximumRarityConfigEditor.Bind(MaximumRarityOverrides);
            MaximumRarityRules.Update(MaximumRarityOverrides.Value);
            // On every change, including one pushed from the server, the rules are re-parsed and
            // the cached Improve and upgrade-preview presentations are invalidated. This lets an
            // open inventory redraw with the new limits.
            MaximumRarityOverrides.SettingChanged += delegate
            {
                MaximumRarityRules.Update(MaximumRarityOverrides.Value);
                ImproveUI.InvalidatePresentation(InventoryGui.instance);
                InventoryGuiUpgradeRarityPreviewPatch.Invalidate(InventoryGui.instance);
            };
            // The Order values step down from 700 to 610, so ConfigurationManager, which lists
            // higher Order first, shows the skill settings in binding order.
            RuneforgingSkillIncreaseStepEntry = BindSyncedConfig(
                "Runeforging Skill",
                "SkillIncreaseStep",
                0.75f,
                "Runeforging skill definition increase step. Default preserves the original progression.",
                "30 - Runeforging Skill",
                "Skill Increase Step",
                700);
            RuneforgingCraftBaseXPEntry = BindSyncedConfig(
                "Runeforging Skill",
                "CraftBaseXP",
                0.75f,
                "Base Runeforging XP awarded for crafting an eligible item.",
                "30 - Runeforging Skill",
                "Craft Base XP",
                690);
            RuneforgingCraftBonusXPUncommonEntry = BindSyncedConfig(
                "Runeforging Skill",
                "CraftBonusXPUncommon",
                1.25f,
                "Additional Runeforging XP awarded when a crafted item rolls Uncommon rarity.",
                "30 - Runeforging Skill",
                "Craft Bonus XP - Uncommon",
                680);
            RuneforgingCraftBonusXPRareEntry = BindSyncedConfig(
                "Runeforging Skill",
                "CraftBonusXPRare",
                2.25f,
                "Additional Runeforging XP awarded when a crafted item rolls Rare rarity.",
                "30 - Runeforging Skill",
                "Craft Bonus XP - Rare",
                670);
            RuneforgingCraftBonusXPEpicEntry = BindSyncedConfig(
                "Runeforging Skill",
                "CraftBonusXPEpic",
                3.25f,
                "Additional Runeforging XP awarded when a crafted item rolls Epic rarity.",
                "30 - Runeforging Skill",
                "Craft Bonus XP - Epic",
                660);
            RuneforgingCraftBonusXPLegendaryEntry = BindSyncedConfig(
                "Runeforging Skill",
                "CraftBonusXPLegendary",
                5.25f,
                "Additional Runeforging XP awarded when a crafted item rolls Legendary rarity.",
                "30 - Runeforging Skill",
                "Craft Bonus XP - Legendary",
                650);
            RuneforgingImproveXPToUncommonEntry = BindSyncedConfig(
                "Runeforging Skill",
                "ImproveXPToUncommon",
                1.0f,
                "Runeforging XP awarded for improving an item to Uncommon.",
                "30 - Runeforging Skill",
                "Improve XP - Uncommon",
                640);
            RuneforgingImproveXPToRareEntry = BindSyncedConfig(
                "Runeforging Skill",
                "ImproveXPToRare",
                2.0f,
                "Runeforging XP awarded for improving an item to Rare.",
                "30 - Runeforging Skill",
                "Improve XP - Rare",
                630);
            RuneforgingImproveXPToEpicEntry = BindSyncedConfig(
                "Runeforging Skill",
                "ImproveXPToEpic",
                3.0f,
                "Runeforging XP awarded for improving an item to Epic.",
                "30 - Runeforging Skill",
                "Improve XP - Epic",
                620);
            RuneforgingImproveXPToLegendaryEntry = BindSyncedConfig(
                "Runeforging Skill",
                "ImproveXPToLegendary",
                4.0f,
                "Runeforging XP awarded for improving an item to Legendary.",
                "30 - Runeforging Skill",
                "Improve XP - Legendary",
                610);
            // One initial copy after every entry is bound, so the statics hold loaded or default
            // values before any change handler exists.
            ApplySyncedConfig();
            // Each numeric entry re-runs the whole copy on change; copying all eleven values each
            // time keeps the statics matching every entry.
            ImproveMaxDiscountEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingSkillIncreaseStepEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingCraftBaseXPEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingCraftBonusXPUncommonEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingCraftBonusXPRareEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingCraftBonusXPEpicEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingCraftBonusXPLegendaryEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingImproveXPToUncommonEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingImproveXPToRareEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingImproveXPToEpicEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            RuneforgingImproveXPToLegendaryEntry.SettingChanged += delegate { ApplySyncedConfig(); };
            // loading UI icon for the menu
            runeforging_icon = assetBundle.LoadAsset<Sprite>(folderPath + "runeforging" + iconExtension);
            // The material path adds its own ".mat" suffix rather than reusing iconExtension.
            rarityGlowMaterial = assetBundle.LoadAsset<Material>(folderPath + "rarityglow.mat");

            // rarity system setup
            RarityConfig.Init();

            // Runs after ApplySyncedConfig, so any read of the RarityProgression runtime values
            // here sees the configured numbers.
            RuneforgingSkillSystem.Initialize();

            Logger.LogInfo("[Runeforging bootstrap 3/4] Applying Harmony patches.");
            // Patching comes last in Awake, once config, assets and the rarity and skill systems
            // are in place.
            Harmony = new Harmony(ModGuid);
            Harmony.PatchAll();

            Logger.LogInfo("[Runeforging bootstrap 4/4] " + ModName + " " + ModVersion + " loaded.");
        }

        /// <summary>
        /// Compatibility work is deferred from Awake to Start.
        /// </summary>
        void Start()
        {
            LegacyCompatibilityGuard.Apply();
            // Receives the shared Harmony instance, so any patches it makes carry ModGuid as owner
            // and are removed by UnpatchAll in OnDestroy.
            SkillsReworkedDisplayCompat.Warmup(Harmony);
            Logger.LogInfo("[Runeforging/SkillsReworked] " + SkillsReworkedDisplayCompat.BindingStatus);
        }

        /// <summary>
        /// Each null check lets this run safely before an entry is bound; an unbound entry simply
        /// leaves its target static unchanged.
        /// </summary>
        static void ApplySyncedConfig()
        {
            if (ImproveMaxDiscountEntry != null)
            {
                ImproveMaxDiscount = ImproveMaxDiscountEntry.Value;
            }
            if (RuneforgingSkillIncreaseStepEntry != null)
                RarityProgression.RuntimeSkillIncreaseStep = RuneforgingSkillIncreaseStepEntry.Value;
            if (RuneforgingCraftBaseXPEntry != null)
                RarityProgression.RuntimeCraftBaseXP = RuneforgingCraftBaseXPEntry.Value;
            if (RuneforgingCraftBonusXPUncommonEntry != null)
                RarityProgression.RuntimeCraftBonusXPUncommon = RuneforgingCraftBonusXPUncommonEntry.Value;
            if (RuneforgingCraftBonusXPRareEntry != null)
                RarityProgression.RuntimeCraftBonusXPRare = RuneforgingCraftBonusXPRareEntry.Value;
            if (RuneforgingCraftBonusXPEpicEntry != null)
                RarityProgression.RuntimeCraftBonusXPEpic = RuneforgingCraftBonusXPEpicEntry.Value;
            if (RuneforgingCraftBonusXPLegendaryEntry != null)
                RarityProgression.RuntimeCraftBonusXPLegendary = RuneforgingCraftBonusXPLegendaryEntry.Value;
            if (RuneforgingImproveXPToUncommonEntry != null)
                RarityProgression.RuntimeImproveXPToUncommon = RuneforgingImproveXPToUncommonEntry.Value;
            if (RuneforgingImproveXPToRareEntry != null)
                RarityProgression.RuntimeImproveXPToRare = RuneforgingImproveXPToRareEntry.Value;
            if (RuneforgingImproveXPToEpicEntry != null)
                RarityProgression.RuntimeImproveXPToEpic = RuneforgingImproveXPToEpicEntry.Value;
            if (RuneforgingImproveXPToLegendaryEntry != null)
                RarityProgression.RuntimeImproveXPToLegendary = RuneforgingImproveXPToLegendaryEntry.Value;
        }

        /// <summary>
        /// Wraps the common path for synced settings: it builds the description with
        /// ConfigurationManager attributes, binds the entry, registers it with the sync bridge and
        /// returns it for the caller to store.
        /// </summary>
        ConfigEntry<T> BindSyncedConfig<T>(
            string group,
            string name,
            T value,
            string description,
            string displayCategory,
            string displayName,
            int order,
            bool advanced = false)
        {
            // The advanced flag passes through to IsAdvanced; no call here sets it, so every entry
            // uses false.
            var configDescription = new ConfigDescription(description, null, ConfigUi(displayCategory, displayName, order, advanced));
            var entry = Config.Bind(group, name, value, configDescription);
            ServerSyncBridge.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Builds the ConfigurationManager display attributes (category, display name, sort order,
        /// advanced flag) shared by all entries.
        /// </summary>
        static ConfigurationManagerAttributes ConfigUi(
            string category,
            string displayName,
            int order,
            bool advanced = false)
        {
            return new ConfigurationManagerAttributes
            {
                Category = category,
                DispName = displayName,
                Order = order,
                IsAdvanced = advanced
            };
        }

        /// <summary>
        /// Tear-down runs in reverse dependency order: resource service first, then patches, then
        /// the sync bridge.
        /// </summary>
        private void OnDestroy()
        {
            ImproveResourceService.Shutdown();
            if (Harmony != null)
                Harmony.UnpatchAll(Harmony.Id);
            ServerSyncBridge.Reset();
        }

        /// <summary>
        /// Loads an asset bundle embedded in this assembly, matched by name suffix.
        /// </summary>
        AssetBundle GetAssetBundleFromResources(string filename)
        {
            var execAssembly = Assembly.GetExecutingAssembly();
            // EndsWith matches a full manifest name such as "SomeNamespace.brivovelrarity". If
            // several names share the suffix, the first in the manifest list wins.
            var resourceName = execAssembly.GetManifestResourceNames().FirstOrDefault(str => str.EndsWith(filename));
            if (resourceName == null)
                return null;

            using (var stream = execAssembly.GetManifestResourceStream(resourceName))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }
    }
}
