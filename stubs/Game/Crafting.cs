// Stand-in for the game's crafting (global namespace): crafting stations and the inventory GUI's
// crafting panel with its craft and upgrade tabs, recipe list, recipe details, requirement slots,
// craft button and timed crafting. No scene is loaded, so the GUI builds its widgets in Awake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public Sprite m_icon;
    public float m_useDistance = 2f;
    public int m_level = 1;
    public bool m_craftRequireFire;
    public bool m_haveFire = true;
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public EffectList m_craftItemEffects = new EffectList();
    private float m_lastInUse = -1f;

    public int GetLevel() => m_level;

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (!m_craftRequireFire || m_haveFire) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
        return false;
    }

    public void PokeInUse() => m_lastInUse = Time.time;

    /// <summary>An item used on the station within reach marks it in use; a station takes no items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (player == null || !InUseDistance(player) || !CheckUsable(player, true)) return false;
        PokeInUse();
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the recipe list: the recipe, the item it upgrades (if any) and the row's widget.</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }
    }

    public static InventoryGui instance;

    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public GameObject m_recipeElementPrefab;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Button m_variantButton;
    public Image m_minStationLevelIcon;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    public TMP_Text m_craftingStationLevel;
    public RectTransform m_craftingStationLevelRoot;
    public GameObject[] m_recipeRequirementList;
    public Button m_craftButton;
    public Button m_craftCancelButton;
    public RectTransform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public float m_craftDuration = 1f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    public EffectList m_craftItemEffects = new EffectList();
    public GameObject m_tooltipPrefab;

    private float m_recipeListBaseSize;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_tooltipPrefab = BuildTooltipPrefab();
        RectTransform tabs = Widget<RectTransform>("Tabs", transform);
        m_tabCraft = Tab("TabCraft", tabs, OnTabCraftPressed, 0f);
        m_tabUpgrade = Tab("TabUpgrade", tabs, OnTabUpgradePressed, 107f);
        m_recipeListRoot = Widget<RectTransform>("RecipeList", transform);
        m_recipeListBaseSize = 300f;
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_recipeListBaseSize);
        m_recipeElementPrefab = BuildRecipeElementPrefab();
        RectTransform details = Widget<RectTransform>("Details", transform);
        m_recipeIcon = Widget<Image>("Icon", details);
        m_recipeName = Widget<TextMeshProUGUI>("Name", details);
        m_recipeDecription = Widget<TextMeshProUGUI>("Description", details);
        m_itemCraftType = Widget<TextMeshProUGUI>("CraftType", details);
        m_variantButton = Widget<Button>("VariantButton", details);
        m_minStationLevelIcon = Widget<Image>("MinLevel", details);
        m_craftingStationLevelRoot = Widget<RectTransform>("StationLevel", details);
        m_craftingStationLevel = Widget<TextMeshProUGUI>("Level", m_craftingStationLevelRoot);
        m_craftingStationName = Widget<TextMeshProUGUI>("StationName", details);
        m_craftingStationIcon = Widget<Image>("StationIcon", details);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            RectTransform requirement = Widget<RectTransform>("Requirement" + i, details);
            Widget<Image>("res_icon", requirement);
            Widget<TextMeshProUGUI>("res_name", requirement);
            Widget<TextMeshProUGUI>("res_amount", requirement);
            requirement.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = m_tooltipPrefab;
            m_recipeRequirementList[i] = requirement.gameObject;
        }
        m_craftButton = Widget<Button>("CraftButton", details);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        Widget<TextMeshProUGUI>("Text", m_craftButton.transform).text = "$inventory_craftbutton";
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = m_tooltipPrefab;
        m_craftProgressPanel = Widget<RectTransform>("CraftProgress", details);
        m_craftProgressBar = Widget<GuiBar>("Bar", m_craftProgressPanel);
        m_craftCancelButton = Widget<Button>("CancelButton", m_craftProgressPanel);
        m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        m_craftProgressPanel.gameObject.SetActive(false);
    }

    private static T Widget<T>(string name, Transform parent) where T : Component
    {
        GameObject go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    private static Button Tab(string name, Transform parent, UnityEngine.Events.UnityAction pressed, float x)
    {
        Button tab = Widget<Button>(name, parent);
        ((RectTransform)tab.transform).anchoredPosition = new Vector2(x, 0f);
        Widget<TextMeshProUGUI>("Text", tab.transform).text = name == "TabCraft" ? "$inventory_craftbutton" : "$inventory_upgradebutton";
        tab.onClick.AddListener(pressed);
        return tab;
    }

    /// <summary>Prefabs are kept under an inactive holder, so they never wake.</summary>
    private Transform PrefabHolder()
    {
        Transform holder = transform.Find("Prefabs");
        if (holder != null) return holder;
        GameObject go = new GameObject("Prefabs");
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        return go.transform;
    }

    private GameObject BuildRecipeElementPrefab()
    {
        RectTransform element = Widget<RectTransform>("RecipeElement", PrefabHolder());
        Widget<Image>("icon", element);
        Widget<TextMeshProUGUI>("name", element);
        Widget<Button>("button", element);
        return element.gameObject;
    }

    private GameObject BuildTooltipPrefab()
    {
        RectTransform tooltip = Widget<RectTransform>("Tooltip", PrefabHolder());
        RectTransform bkg = Widget<RectTransform>("Bkg", tooltip);
        bkg.gameObject.AddComponent<Image>();
        bkg.gameObject.AddComponent<VerticalLayoutGroup>();
        Widget<TextMeshProUGUI>("Topic", bkg).fontSize = 20f;
        Widget<TextMeshProUGUI>("Text", bkg).fontSize = 16f;
        return tooltip.gameObject;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    public bool IsVisible() => m_visible;
    public bool InCraftTab() => !m_tabCraft.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        // The container and active group are ignored in this stub. The game's Show also opens the
        // given container's grid beside the player's inventory.
        m_visible = true;
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel(false);
    }

    /// <summary>Lists the known recipes (craft tab) or the items they can upgrade (upgrade tab) and selects the first row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, items);
            foreach (ItemDrop.ItemData item in items)
                if (item.m_quality < item.m_shared.m_maxQuality) AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
        SetRecipe(m_availableRecipes.Count > 0 ? 0 : -1, focusView);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.name = "RecipeElement";
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        ItemDrop.ItemData shown = item ?? recipe.m_item.m_itemData;
        element.transform.Find("icon").GetComponent<Image>().sprite = shown.GetIcon();
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(shown.m_shared.m_name);
        name.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        int index = m_availableRecipes.Count;
        element.transform.Find("button").GetComponent<Button>().onClick.AddListener(() => SetRecipe(index, false));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void SetRecipe(int index, bool center)
    {
        // The center flag is ignored in this stub, which only records the selection. The game
        // scrolls the recipe list so the selected row is centered when the flag is set.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.Find("res_icon").gameObject.SetActive(false);
        elementRoot.Find("res_name").gameObject.SetActive(false);
        elementRoot.Find("res_amount").gameObject.SetActive(false);
    }

    /// <summary>Shows the selected recipe's details and requirements, and runs the craft timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        m_craftingStationIcon.gameObject.SetActive(station != null);
        m_craftingStationLevelRoot.gameObject.SetActive(station != null);
        if (station != null)
        {
            m_craftingStationName.text = Localization.instance.Localize(station.m_name);
            m_craftingStationIcon.sprite = station.m_icon;
            m_craftingStationLevel.text = station.GetLevel().ToString();
        }
        if (m_selectedRecipe == null)
        {
            m_recipeIcon.enabled = false;
            m_recipeName.enabled = false;
            m_recipeDecription.enabled = false;
            m_itemCraftType.gameObject.SetActive(false);
            m_craftButton.interactable = false;
            foreach (GameObject requirement in m_recipeRequirementList) HideRequirement(requirement.transform);
            return;
        }
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        ItemDrop.ItemData shown = item ?? recipe.m_item.m_itemData;
        m_recipeIcon.enabled = true;
        m_recipeName.enabled = true;
        m_recipeDecription.enabled = true;
        m_recipeIcon.sprite = shown.GetIcon();
        m_recipeName.text = Localization.instance.Localize(shown.m_shared.m_name);
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(shown, quality, true, shown.m_worldLevel));
        m_itemCraftType.gameObject.SetActive(item != null);
        m_itemCraftType.text = item != null ? Localization.instance.Localize("$inventory_upgrade " + (quality - 1) + " → " + quality) : string.Empty;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform element = m_recipeRequirementList[i].transform;
            Piece.Requirement requirement = i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            if (requirement == null || requirement.m_resItem == null || requirement.GetAmount(quality) <= 0)
            {
                HideRequirement(element);
                continue;
            }
            string resource = requirement.m_resItem.m_itemData.m_shared.m_name;
            element.Find("res_icon").gameObject.SetActive(true);
            element.Find("res_name").gameObject.SetActive(true);
            element.Find("res_amount").gameObject.SetActive(true);
            element.Find("res_icon").GetComponent<Image>().sprite = requirement.m_resItem.m_itemData.GetIcon();
            element.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(resource);
            TMP_Text amount = element.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = requirement.GetAmount(quality).ToString();
            amount.color = player.GetInventory().CountItems(resource) >= requirement.GetAmount(quality) || player.NoCostCheat() ? Color.white : Color.red;
            element.GetComponent<UITooltip>().m_text = resource;
        }
        bool canCraft = player.HaveRequirements(recipe, false, quality) && (station == null || station.CheckUsable(player, false));
        m_craftButton.interactable = canCraft;
        m_craftButton.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(item != null ? "$inventory_upgradebutton" : "$inventory_craftbutton");
        m_craftButton.GetComponent<UITooltip>().m_text = canCraft ? string.Empty : Localization.instance.Localize("$msg_missingrequirement");
        if (m_craftTimer < 0f)
        {
            m_craftProgressPanel.gameObject.SetActive(false);
            m_craftButton.gameObject.SetActive(true);
            return;
        }
        m_craftButton.gameObject.SetActive(false);
        m_craftProgressPanel.gameObject.SetActive(true);
        m_craftProgressBar.SetMaxValue(m_craftDuration);
        m_craftProgressBar.SetValue(m_craftTimer);
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel(false);
    }

    /// <summary>Starts the craft timer for the selected row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
        CraftingStation station = player.GetCurrentCraftingStation();
        (station != null ? station.m_craftItemEffects : m_craftItemEffects).Create(player.transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
        m_craftProgressPanel.gameObject.SetActive(false);
        m_craftButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Crafts m_craftRecipe: takes its resources and adds the new item with the player as crafter.
    /// With m_craftUpgradeItem set, that item is removed and one of the next quality is added at
    /// its grid position instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (upgrade != null && !inventory.ContainsItem(upgrade)) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality);
        string name = m_craftRecipe.m_item.gameObject.name;
        if (upgrade != null)
        {
            bool equipped = upgrade.m_equipped;
            player.UnequipItem(upgrade);
            inventory.RemoveItem(upgrade);
            ItemDrop.ItemData upgraded = inventory.AddItem(name, upgrade.m_stack, quality, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, upgrade.m_gridPos, false, false, false);
            if (upgraded != null && equipped) player.EquipItem(upgraded);
            return;
        }
        inventory.AddItem(name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), inventory.FindEmptySlot(true), false, false, false);
    }
}
