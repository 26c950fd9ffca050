// The game's part for the host and the tests, in place of a run of the real game: a server with
// the player's client connected, an item catalog, the local player with a minion, and a HUD built
// as the game builds it. Everything here is input; what the plug-in makes of it is read back.
using HeroStats;
using RoR2;
using RoR2.Stats;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Builds one complete game state for the plug-in to read, all in the constructor and in a fixed
/// order: network flags and the shared client, the item, language, tier and color catalogs, the
/// player's master, body, health and stats, the local user, a minion owned by the player, the run
/// start event, and last the HUD. Part and Find place and look up rect children by name. PanelText
/// and HealthText look up objects that nothing here creates, so they throw until such objects exist
/// under the HUD. ShowItem builds a loose item icon whose tooltip the caller reads.
/// </summary>
public class Game
{
    /// <summary>
    /// The same client is the NetworkManager's client and the end of the player's connection, so a
    /// message sent on that connection reaches the handlers registered on this object.
    /// </summary>
    public readonly NetworkClient client = new NetworkClient();
    public readonly CharacterMaster player;
    public readonly CharacterBody body;
    public readonly CharacterBody minion;
    public readonly HUD hud;
    public readonly DamageNumberManager damageNumbers = new DamageNumberManager();
    /// <summary>
    /// Set by AddItem from each item's place in the freshly cleared catalog: strikeTwice 0, bigGun
    /// 1, saleStar 2.
    /// </summary>
    public ItemIndex strikeTwice, bigGun, saleStar;

    /// <summary>
    /// Creates the plug-in as the mod loader does, so that its Awake runs.
    /// </summary>
    public static HeroStatsPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<HeroStatsPlugin>();

    public Game()
    {
        NetworkServer.active = true;
        NetworkManager.singleton = new NetworkManager { client = client };

        // Clearing first makes the indexes start at 0 each time a Game is built. Language strings
        // and tier defs are not cleared, but they are overwritten under the same keys.
        ItemCatalog.itemDefs.Clear();
        strikeTwice = AddItem("StrikeTwice", ItemTier.Tier1,
            "<style=cIsDamage>10%</style> <style=cStack>(+10% per stack)</style> chance on hit to strike again for <style=cIsDamage>300%</style> TOTAL damage.");
        bigGun = AddItem("BigGun", ItemTier.Tier3,
            "Fire a shell for <style=cIsDamage>500%</style> <style=cStack>(+250% per stack)</style> damage every <style=cIsUtility>8</style> seconds.");
        saleStar = AddItem("LowerPricedChests", ItemTier.Tier2, "The first chest opened on each stage drops extra items.");
        // Only Tier1 gets a tier def and a color, so GetItemTierDef returns null for the Tier2 and
        // Tier3 items.
        ItemTierCatalog.tierDefs[ItemTier.Tier1] = new ItemTierDef { name = "Tier1Def", colorIndex = ColorCatalog.ColorIndex.Tier1Item };
        ColorCatalog.colors[ColorCatalog.ColorIndex.Tier1Item] = new Color(1f, 1f, 1f);

        body = new GameObject("PlayerBody").AddComponent<CharacterBody>();
        player = new CharacterMaster
        {
            body = body,
            inventory = new Inventory(),
            playerCharacterMasterController = new PlayerCharacterMasterController
            {
                networkUser = new NetworkUser { connectionToClient = new NetworkConnection { client = client } }
            },
            playerStatsComponent = new PlayerStatsComponent { currentStats = new StatSheet() }
        };
        player.playerStatsComponent.currentStats.values[StatDef.totalKills] = 42;
        // Three stacks of strikeTwice and one bigGun. The sale star is never given, so its count
        // stays 0 and itemAcquisitionOrder is strikeTwice, bigGun.
        player.inventory.GiveItem(strikeTwice, 3);
        player.inventory.GiveItem(bigGun, 1);
        body.master = player;
        body.damage = 12f;
        body.attackSpeed = 1.2f;
        body.crit = 5f;
        body.critMultiplier = 2f;
        body.maxHealth = 160f;
        body.maxShield = 25f;
        body.regen = 2.5f;
        body.armor = 20f;
        body.moveSpeed = 7f;
        body.level = 1f;
        body.baseMaxHealth = 110f;
        body.levelMaxHealth = 33f;
        body.maxJumpCount = 1;
        body.characterMotor = new CharacterMotor();
        // Health is 150 of 160 and shield 20 of 25, with no barrier, so combinedHealth is 170.
        body.healthComponent = new HealthComponent { body = body, health = 150f, fullHealth = 160f, shield = 20f, fullShield = 25f };
        LocalUserManager.localUsers.Clear();
        LocalUserManager.localUsers.Add(new LocalUser { cachedMaster = player });

        minion = new GameObject("DroneBody").AddComponent<CharacterBody>();
        // The minion's master has no inventory, stats or player controller. It leads to the player
        // only through minionOwnership.ownerMaster.
        minion.master = new CharacterMaster { body = minion, minionOwnership = new MinionOwnership { ownerMaster = player } };

        // Handlers are invoked at once, so only those subscribed before this line receive the run,
        // and they get it while hud is still null.
        Run.RaiseRunStart(new Run());
        // This comes last because BuildHud copies body.healthComponent, player and body.gameObject
        // into the HUD.
        hud = BuildHud();
    }

    private static ItemIndex AddItem(string name, ItemTier tier, string description)
    {
        // For example, "LowerPricedChests" gives the token ITEM_LOWERPRICEDCHESTS_DESC, and the
        // description is stored under that token.
        string token = "ITEM_" + name.ToUpperInvariant() + "_DESC";
        Language.strings[token] = description;
        ItemCatalog.itemDefs.Add(new ItemDef { name = name, descriptionToken = token, tier = tier });
        return (ItemIndex)(ItemCatalog.itemDefs.Count - 1);
    }

    /// <summary>
    /// A 1920×1080 HUD, filled while inactive as a prefab is, then woken: its Awake runs then.
    /// </summary>
    private HUD BuildHud()
    {
        GameObject root = new GameObject("HUD", typeof(RectTransform));
        // The root is inactive from the start, so every component added below waits for its Awake.
        // The HUD's Awake, which adds it to readOnlyInstanceList, runs only at SetActive(true),
        // after all its fields are filled.
        root.SetActive(false);
        RectTransform screen = (RectTransform)root.transform;
        // With pivot (0,0) and no parent, the root sits at the origin and its rect spans 0 to 1920
        // in x and 0 to 1080 in y. So y grows upward and the screen's top edge is y 1080.
        screen.pivot = new Vector2(0f, 0f);
        screen.sizeDelta = new Vector2(1920f, 1080f);
        HUD made = root.AddComponent<HUD>();

        // Left 20 and top 20 give a world top-left of (20, 1060): the root's top-left (0, 1080)
        // plus the anchored position (20, -20).
        made.moneyText = Part(root, "MoneyText", 20f, 20f, 200f, 30f).AddComponent<MoneyText>();
        made.moneyText.targetText = made.moneyText.gameObject.AddComponent<TextMeshProUGUI>();
        made.moneyText.targetText.font = new TMP_FontAsset { name = "HudFont" };
        // Spans y 1030 down to 1000, so the first free row under it starts at y 1000.
        made.lunarCoinContainer = Part(root, "LunarCoins", 20f, 50f, 200f, 30f);
        made.voidCoinContainer = Part(root, "VoidCoins", 20f, 80f, 200f, 30f);
        made.voidCoinContainer.SetActive(false);

        GameObject objectives = Part(root, "Objectives", 1620f, 20f, 280f, 200f);
        ObjectivePanelController tracker = objectives.AddComponent<ObjectivePanelController>();
        // Nested parts are placed from the parent's own top-left. Objectives sits at (1620, 1060),
        // so Tasks starts at (1620, 1030), with Task1 there and Task2 40 lower at (1620, 990).
        tracker.objectiveTrackerContainer = (RectTransform)Part(objectives, "Tasks", 0f, 30f, 280f, 170f).transform;
        Part(tracker.objectiveTrackerContainer.gameObject, "Task1", 0f, 0f, 280f, 40f);
        Part(tracker.objectiveTrackerContainer.gameObject, "Task2", 0f, 40f, 280f, 40f);

        // Top 1020 and height 30 put the bar between y 60 and y 30; left 760 and width 400 centre
        // it on x 960.
        made.healthBar = Part(root, "HealthBar", 760f, 1020f, 400f, 30f).AddComponent<HealthBar>();
        made.healthBar.source = body.healthComponent;
        made.healthBar.spriteAsNumberManager = Part(made.healthBar.gameObject, "SpriteDigits", 0f, 0f, 400f, 30f).AddComponent<SpriteAsNumberManager>();

        made.targetMaster = player;
        made.targetBodyObject = body.gameObject;
        root.SetActive(true);
        return made;
    }

    /// <summary>
    /// A child rect placed by its top-left corner, in pixels from the parent's top-left.
    /// </summary>
    public static GameObject Part(GameObject parent, string name, float left, float top, float width, float height)
    {
        GameObject part = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)part.transform;
        rect.SetParent(parent.transform, false);
        // Anchor and pivot are both at the top-left, so anchoredPosition is the offset of this
        // rect's top-left from the parent's; top is negated because y grows upward.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
        return part;
    }

    /// <summary>
    /// The first object of that name under root, at any depth.
    /// </summary>
    public static GameObject Find(Transform root, string name)
    {
        // Searches depth first, parent before children and children in order, so among equal names
        // the one met first wins; returns null when none matches.
        if (root.gameObject.name == name) return root.gameObject;
        for (int i = 0; i < root.childCount; i++)
        {
            GameObject found = Find(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Searches inactive objects too, so the text is found while the panel is hidden. Throws a
    /// NullReferenceException if no HeroStatsPanel exists under the HUD.
    /// </summary>
    public TextMeshProUGUI PanelText => Find(hud.transform, "HeroStatsPanel").GetComponentInChildren<TextMeshProUGUI>(true);

    public TextMeshProUGUI HealthText => Find(hud.transform, "HeroStatsHealthText").GetComponent<TextMeshProUGUI>();

    /// <summary>
    /// An item icon with its tooltip, given a stack count as the game's inventory display does.
    /// </summary>
    public TooltipProvider ShowItem(ItemIndex item, int count)
    {
        GameObject icon = new GameObject("ItemIcon", typeof(RectTransform));
        ItemIcon itemIcon = icon.AddComponent<ItemIcon>();
        itemIcon.tooltipProvider = icon.AddComponent<TooltipProvider>();
        // SetItemIndex takes the item def's description token for the tooltip. An index outside
        // the catalog gives a null def and a NullReferenceException there.
        itemIcon.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = item, stackCount = count });
        // bodyText is computed anew on each read, so later changes, such as to the player's luck,
        // show on this same provider.
        return itemIcon.tooltipProvider;
    }
}
