/*
 * Hosts the plugin outside the game: Load points Paths.ConfigPath at a folder, loads any
 * assemblies from the plugins folder beside it, adds and registers the Plugin component, sets the
 * language, calls Build and runs one frame. Build must keep its order. Item prefabs enter Prefabs
 * first because ZNetScene, ObjectDB and every recipe read them there, and the forge exists before
 * the recipes and the player take it as their station. The other public methods act on the built
 * world through the public fields. Unload destroys everything and clears the static state that
 * Load and Build set.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using QuanoTia;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: sets the loader's config folder, loads the plugin as the loader does, and
    /// builds a small world for it (a local player with skills and an inventory, a forge in reach,
    /// the console, the inventory GUI, the hotbar, the skills dialog, the start menu, and items and
    /// recipes for every job).
    /// </summary>
    public sealed class GameWorld
    {
        public Plugin Plugin;
        public Player Player;
        public CraftingStation Forge;
        public InventoryGui Gui;
        public Console Console;
        public HotkeyBar Hotbar;
        public SkillsDialog SkillsDialog;
        public TextInput TextInput;
        public MessageHud MessageHud;
        public ZNet ZNet;
        public ZoneSystem ZoneSystem;
        /// <summary>
        /// Item prefabs keyed by prefab name, filled by Item; Give, PlaceContainer and Recipe look
        /// names up here, so an unknown name throws KeyNotFoundException.
        /// </summary>
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive parent of every item prefab: components under an inactive object don't get
        /// Awake, so the prefabs' ItemDrop components stay asleep while they serve as templates.
        /// </summary>
        private GameObject _prefabHolder;

        /// <summary>
        /// Loads the plugin (Awake), builds the world, and runs the first frame (the plugin's Start).
        /// The game starts in the player's selected language.
        /// </summary>
        public static GameWorld Load(string configPath, string language = "English")
        {
            // Made absolute so the plugins folder is found beside it even for a relative path,
            // e.g. "run/config" gives <current folder>/run/config with plugins at <current
            // folder>/run/plugins; creating a folder that exists does nothing.
            Paths.ConfigPath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            // As the loader does, other plugins' assemblies in the plugins folder beside the config
            // folder are loaded first (none unless a run puts one there).
            string plugins = Path.Combine(Path.GetDirectoryName(Paths.ConfigPath), "plugins");
            if (Directory.Exists(plugins))
                foreach (string dll in Directory.GetFiles(plugins, "*.dll")) System.Reflection.Assembly.LoadFrom(dll);

            GameWorld world = new GameWorld();
            GameObject loader = new GameObject("BepInEx_Manager");
            // AddComponent on this new, active object runs the plugin's Awake at once, before the
            // language is set and before Build creates the world.
            world.Plugin = loader.AddComponent<Plugin>();
            // Keyed by the constant Plugin.ModGuid, not by Info.Metadata.GUID as LoadPlugin does;
            // a repeated Load overwrites the same entry.
            Chainloader.PluginInfos[Plugin.ModGuid] = world.Plugin.Info;
            Localization.instance.SetupLanguage(language);
            // Build must come before the first frame so that when the plugin's Start runs in it,
            // the player, forge, ObjectDB and GUI already exist.
            world.Build();
            EngineLoop.RunFrame();
            return world;
        }

        /// <summary>Runs one console line, then a frame.</summary>
        public void RunLine(string line)
        {
            // The line is trimmed before it runs, e.g. "  help " runs "help"; a null, empty or
            // blank line runs no command but still advances one frame.
            if (!string.IsNullOrWhiteSpace(line)) Console.TryRunCommand(line.Trim());
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Runs count frames of deltaTime seconds each; a count of zero or less runs none. With the
        /// default step, Frames(120) covers 120 × 1/60 = 2 seconds.
        /// </summary>
        public void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(deltaTime);
        }

        /// <summary>Puts a stack of the item into the player's inventory.</summary>
        public ItemDrop.ItemData Give(string prefab, int amount = 1, int quality = 1)
        {
            // Stack size and quality are set on the result of Clone, not on the prefab's own
            // m_itemData, and are used as given without checking m_maxStackSize or m_maxQuality.
            ItemDrop.ItemData item = Prefabs[prefab].GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            item.m_quality = quality;
            // Returns the added item, or null when the inventory's AddItem returns false.
            return Player.GetInventory().AddItem(item) ? item : null;
        }

        /// <summary>Loads another plugin as the loader does: it wakes and is listed by its GUID.</summary>
        public T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            // The new object is active, so T's Awake runs inside AddComponent; listing by the
            // plugin's own GUID replaces any earlier plugin with the same GUID.
            T plugin = new GameObject(typeof(T).Name).AddComponent<T>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }

        /// <summary>Places a chest at the position holding the given stacks.</summary>
        public Container PlaceContainer(Vector3 position, params (string prefab, int amount)[] stacks)
        {
            // Wake sets the position before activating, so the chest is already in place when its
            // components wake; each stack then keeps the prefab's quality.
            Container chest = Wake<Container>("piece_chest", c => c.transform.position = position);
            foreach ((string prefab, int amount) in stacks)
            {
                ItemDrop.ItemData item = Prefabs[prefab].GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = amount;
                chest.GetInventory().AddItem(item);
            }
            return chest;
        }

        /// <summary>Destroys the plugin (its OnDestroy runs) and the world, and forgets the loaded plugins.</summary>
        public void Unload()
        {
            // Leaving the world closes the inventory first, as the game does.
            if (Gui != null) Gui.Hide();
            if (Plugin != null) Object.Destroy(Plugin.gameObject);
            // The true argument includes inactive objects, so the inactive prefab holder, its
            // prefabs and anything else left in the scene are destroyed as well.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true)) Object.Destroy(go);
            // Clears the static state left by Load, LoadPlugin and Build, so a following Load
            // starts with no listed plugins, no local player and debug mode off.
            Chainloader.PluginInfos.Clear();
            Player.m_localPlayer = null;
            Player.m_debugMode = false;
        }

        private void Build()
        {
            _prefabHolder = new GameObject("Prefabs");
            _prefabHolder.SetActive(false);
            BuildItems();

            ZNet = Wake<ZNet>("ZNet", null);
            ZoneSystem = Wake<ZoneSystem>("ZoneSystem", null);
            // The forge stands at (0, 0, 1.5), which is 1.5 units from the player at the origin
            // and so inside its 3-unit use distance.
            Forge = Wake<CraftingStation>("forge", f =>
            {
                f.m_name = "$piece_forge";
                f.m_useDistance = 3f;
                f.m_upgrader = false;
                f.transform.position = new Vector3(0f, 0f, 1.5f);
            });

            // The scene's prefab list is a new list of the item prefabs with the forge appended
            // after them.
            Wake<ZNetScene>("ZNetScene", s => s.m_prefabs = new List<GameObject>(Prefabs.Values) { Forge.gameObject });
            // ObjectDB gets its own list of the item prefabs; BuildRecipes can run here because
            // Prefabs and Forge are already filled.
            Wake<ObjectDB>("ObjectDB", db =>
            {
                db.m_items = new List<GameObject>(Prefabs.Values);
                db.m_recipes = BuildRecipes();
            });
            MessageHud = Wake<MessageHud>("MessageHud", null);
            TextInput = Wake<TextInput>("TextInput", null);
            Wake<FejdStartup>("FejdStartup", null);
            Console = Wake<Console>("Console", null);

            // The player object stays inactive while its components are added, so when it
            // activates, Humanoid.Awake finds VisEquipment and Player.Awake finds Skills through
            // GetComponent.
            GameObject playerObject = new GameObject("Player");
            playerObject.SetActive(false);
            Skills skills = playerObject.AddComponent<Skills>();
            // Adds one SkillDef for each skill type except None and All, with every other field
            // left at its default.
            foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
                if (type != Skills.SkillType.None && type != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
            playerObject.AddComponent<VisEquipment>();
            Player = playerObject.AddComponent<Player>();
            Player.m_playerID = 1001;
            Player.m_playerName = "Builder";
            playerObject.SetActive(true);
            Player.SetLocalPlayer();
            Player.SetCraftingStation(Forge);
            // Every recipe is known by its item's shared name, the key GetAvailableRecipes checks,
            // e.g. Recipe_SwordIron adds "$item_sword_iron".
            foreach (Recipe recipe in ObjectDB.instance.m_recipes) Player.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

            GameObject gui = new GameObject("InventoryGui");
            // The RectTransform goes on first; the object is active, so InventoryGui's Awake runs
            // inside AddComponent with the RectTransform already present.
            gui.AddComponent<RectTransform>();
            Gui = gui.AddComponent<InventoryGui>();
            Hotbar = Wake<HotkeyBar>("HotkeyBar", null);
            SkillsDialog = Wake<SkillsDialog>("SkillsDialog", null);
        }

        /// <summary>Builds the object inactive, sets it up, then wakes it.</summary>
        private static T Wake<T>(string name, System.Action<T> setup) where T : Component
        {
            // Starting inactive holds Awake back until setup has run, so values such as the
            // forge's range are in place when the component wakes; a null setup is skipped.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// Creates a prefab under the inactive holder with a model child whose renderer bounds have
        /// the given size, centred half its height up so the box rests on the origin: size (0.1, 1,
        /// 0.2) spans y 0 to 1. The description key is the name plus "_description", e.g.
        /// "$item_wood_description", and a repeated prefab name replaces the earlier entry in
        /// Prefabs.
        /// </summary>
        private ItemDrop.ItemData.SharedData Item(string prefab, string name, ItemDrop.ItemData.ItemType type, Vector3 size)
        {
            GameObject go = new GameObject(prefab);
            go.transform.SetParent(_prefabHolder.transform, false);
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, size.y * 0.5f, 0f), size);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_description = name + "_description";
            Prefabs[prefab] = go;
            return drop.m_itemData.m_shared;
        }

        private void BuildItems()
        {
            // Each material's name key is "$item_" plus its lower-cased prefab name, e.g.
            // LeatherScraps gives "$item_leatherscraps", and it stacks to 50.
            foreach (string material in new[] { "Wood", "Iron", "Bronze", "LeatherScraps", "DeerHide" })
            {
                ItemDrop.ItemData.SharedData m = Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, Vector3.one * 0.3f);
                m.m_maxStackSize = 50;
            }
            Item("Upgrader3Weapon", "$item_upgrader3weapon", ItemDrop.ItemData.ItemType.Material, Vector3.one * 0.3f).m_maxStackSize = 10;

            // Weapons get a skill, base damage and a per-level damage value, and the sword and
            // shields also get block power. The sword, sledge, bow, staff and armour go to quality
            // 4 and the two shields to 3.
            ItemDrop.ItemData.SharedData sword = Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Vector3(0.1f, 1f, 0.2f));
            sword.m_skillType = Skills.SkillType.Swords;
            sword.m_damages.m_slash = 55f;
            sword.m_damagesPerLevel.m_slash = 6f;
            sword.m_blockPower = 10f;
            sword.m_blockPowerPerLevel = 5f;
            sword.m_maxDurability = 200f;
            sword.m_maxQuality = 4;

            ItemDrop.ItemData.SharedData sledge = Item("SledgeIron", "$item_sledge_iron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Vector3(0.3f, 1.6f, 0.3f));
            sledge.m_skillType = Skills.SkillType.Clubs;
            sledge.m_damages.m_blunt = 70f;
            sledge.m_damagesPerLevel.m_blunt = 6f;
            sledge.m_maxDurability = 200f;
            sledge.m_maxQuality = 4;
            sledge.m_movementModifier = -0.05f;

            ItemDrop.ItemData.SharedData round = Item("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, new Vector3(0.7f, 0.7f, 0.1f));
            round.m_skillType = Skills.SkillType.Blocking;
            round.m_blockPower = 16f;
            round.m_blockPowerPerLevel = 5f;
            round.m_deflectionForce = 30f;
            round.m_deflectionForcePerLevel = 5f;
            round.m_timedBlockBonus = 1.5f;
            round.m_maxQuality = 3;

            ItemDrop.ItemData.SharedData tower = Item("ShieldIronTower", "$item_shield_irontower", ItemDrop.ItemData.ItemType.Shield, new Vector3(0.8f, 1.4f, 0.1f));
            tower.m_skillType = Skills.SkillType.Blocking;
            tower.m_blockPower = 60f;
            tower.m_blockPowerPerLevel = 6f;
            tower.m_deflectionForce = 60f;
            tower.m_timedBlockBonus = 1f;
            tower.m_movementModifier = -0.1f;
            tower.m_maxQuality = 3;

            // Armour pieces share one shape: the given base armour plus 2 per level, 1000
            // durability plus 200 per level, quality up to 4, and a -0.02 movement modifier on the
            // chest piece only; names follow the prefab, e.g. "$item_armorbronzechest".
            foreach ((string prefab, ItemDrop.ItemData.ItemType type, float armor) in new[]
            {
                ("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, 8f),
                ("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, 10f),
                ("ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs, 10f),
                ("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, 1f)
            })
            {
                ItemDrop.ItemData.SharedData gear = Item(prefab, "$item_" + prefab.ToLowerInvariant(), type, new Vector3(0.5f, 0.6f, 0.4f));
                gear.m_armor = armor;
                gear.m_armorPerLevel = 2f;
                gear.m_maxDurability = 1000f;
                gear.m_durabilityPerLevel = 200f;
                gear.m_maxQuality = 4;
                gear.m_movementModifier = type == ItemDrop.ItemData.ItemType.Chest ? -0.02f : 0f;
            }

            ItemDrop.ItemData.SharedData bow = Item("BowFineWood", "$item_bow_finewood", ItemDrop.ItemData.ItemType.Bow, new Vector3(0.2f, 1.4f, 0.1f));
            bow.m_skillType = Skills.SkillType.Bows;
            bow.m_damages.m_pierce = 32f;
            bow.m_damagesPerLevel.m_pierce = 4f;
            bow.m_maxQuality = 4;

            // The staff's attack costs 25 eitr and no stamina, while the bomb below consumes the
            // item it is thrown from.
            ItemDrop.ItemData.SharedData staff = Item("StaffFireball", "$item_stafffireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, new Vector3(0.2f, 1.8f, 0.2f));
            staff.m_skillType = Skills.SkillType.ElementalMagic;
            staff.m_damages.m_fire = 80f;
            staff.m_attack.m_attackStamina = 0f;
            staff.m_attack.m_attackEitr = 25f;
            staff.m_maxQuality = 4;

            ItemDrop.ItemData.SharedData bomb = Item("BombOoze", "$item_oozebomb", ItemDrop.ItemData.ItemType.OneHandedWeapon, Vector3.one * 0.3f);
            bomb.m_skillType = Skills.SkillType.Spears;
            bomb.m_attack.m_consumeItem = true;
            bomb.m_maxStackSize = 50;
        }

        /// <summary>
        /// Each tuple is (item, amount, amount per level): SwordIron needs 2 Wood and 20 Iron, with
        /// m_amountPerLevel 0 for Wood and 10 for Iron.
        /// </summary>
        private List<Recipe> BuildRecipes()
        {
            return new List<Recipe>
            {
                Recipe("SwordIron", ("Wood", 2, 0), ("Iron", 20, 10)),
                Recipe("SledgeIron", ("Wood", 4, 0), ("Iron", 30, 15), ("Upgrader3Weapon", 1, 0)),
                Recipe("ShieldWood", ("Wood", 10, 5)),
                Recipe("ShieldIronTower", ("Wood", 6, 0), ("Iron", 10, 5)),
                Recipe("HelmetBronze", ("Bronze", 5, 3), ("DeerHide", 2, 1)),
                Recipe("ArmorBronzeChest", ("Bronze", 5, 3), ("DeerHide", 2, 1)),
                Recipe("ArmorBronzeLegs", ("Bronze", 5, 3), ("DeerHide", 2, 1)),
                Recipe("CapeDeerHide", ("DeerHide", 4, 2), ("LeatherScraps", 2, 1)),
                Recipe("BowFineWood", ("Wood", 10, 10), ("Bronze", 2, 1)),
                Recipe("StaffFireball", ("Wood", 10, 5), ("Iron", 5, 2)),
                Recipe("BombOoze", ("LeatherScraps", 1, 0))
            };
        }

        /// <summary>
        /// Each recipe is named "Recipe_" plus the prefab, made at the forge from station level 1,
        /// and keeps its requirements in the order given; a name missing from Prefabs throws
        /// KeyNotFoundException.
        /// </summary>
        private Recipe Recipe(string prefab, params (string item, int amount, int perLevel)[] resources)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab;
            recipe.m_item = Prefabs[prefab].GetComponent<ItemDrop>();
            recipe.m_craftingStation = Forge;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new Piece.Requirement[resources.Length];
            for (int i = 0; i < resources.Length; i++)
            {
                recipe.m_resources[i] = new Piece.Requirement
                {
                    m_resItem = Prefabs[resources[i].item].GetComponent<ItemDrop>(),
                    m_amount = resources[i].amount,
                    m_amountPerLevel = resources[i].perLevel
                };
            }
            return recipe;
        }
    }
}
