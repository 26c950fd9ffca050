// Plain stand-in for the game's RoR2 API (RoR2, RoR2.UI, RoR2.Stats), which can't be had here:
// only the members the plug-in uses, written from its callers. Masters, bodies, health,
// inventory, catalogs, language strings, the local user, stats and HUD parts are plain objects
// that the host fills; the Raise methods let the host raise the run start, stage start and client
// damage events. Each method the plug-in patches does the game's part in its plainest form and is
// never inlined, so that Harmony's patch is not bypassed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Stats;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Holds the game-side objects as plain fields that the host fills, with no logic beyond simple
    /// lookups. Catalogs are static lists and dictionaries, and a missing entry yields null, 0,
    /// white or the token itself. Static events fire only through the Raise methods, synchronously,
    /// to whoever subscribed. Money changes only through the money property, to which GiveMoney
    /// adds. On each frame step, HUD.Update copies the target's money into MoneyText, whose Update
    /// prints it.
    /// </summary>
    public class Run
    {
        public static event Action<Run> onRunStartGlobal;

        public static void RaiseRunStart(Run run) => onRunStartGlobal?.Invoke(run);
    }

    public class Stage
    {
        public static event Action<Stage> onStageStartGlobal;

        public static void RaiseStageStart(Stage stage) => onStageStartGlobal?.Invoke(stage);
    }

    public class DamageDealtMessage
    {
        public GameObject attacker;
        public float damage;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        public static void RaiseClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
    }

    public class CharacterMaster
    {
        private uint wallet;

        public CharacterBody body;
        public float luck;
        public Inventory inventory;
        public MinionOwnership minionOwnership;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public PlayerStatsComponent playerStatsComponent;

        public uint money
        {
            get => wallet;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => wallet = value;
        }

        public CharacterBody GetBody() => body;

        // The flag is not used by this stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveMoney(uint amount, bool isBonus)
        {
            money += amount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveMoneyWithOnLevelUpFreeUnlock(uint amount)
        {
            money += amount;
        }
    }

    public class MinionOwnership
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController
    {
        public NetworkUser networkUser;
    }

    public class NetworkUser
    {
        public NetworkConnection connectionToClient;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public HealthComponent healthComponent;
        public CharacterMotor characterMotor;
        public float damage, attackSpeed, crit, critMultiplier, bleedChance;
        public float maxHealth, maxShield, regen, armor, moveSpeed, level;
        public float baseMaxHealth, levelMaxHealth;
        public int maxJumpCount;
    }

    public class CharacterMotor
    {
        public int jumpCount;
    }

    public class HealthComponent
    {
        public CharacterBody body;
        public float health, shield, barrier, fullHealth, fullShield;

        public float combinedHealth => health + shield + barrier;
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
        FoodTier,
        Woolie,
        Page,
        Hex
    }

    public class ItemDef
    {
        public string name;
        public string descriptionToken;
        public ItemTier tier;
        public bool hidden;
    }

    /// <summary>
    /// An item's index is its place in itemDefs.
    /// </summary>
    public static class ItemCatalog
    {
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < itemDefs.Count ? itemDefs[(int)itemIndex] : null;
    }

    public class ItemTierDef
    {
        public string name;
        public ColorCatalog.ColorIndex colorIndex;
    }

    public static class ItemTierCatalog
    {
        public static readonly Dictionary<ItemTier, ItemTierDef> tierDefs = new Dictionary<ItemTier, ItemTierDef>();

        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => tierDefs.TryGetValue(itemTier, out ItemTierDef def) ? def : null;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex
        {
            None,
            Tier1Item
        }

        public static readonly Dictionary<ColorIndex, Color> colors = new Dictionary<ColorIndex, Color>();

        public static Color GetColor(ColorIndex colorIndex) => colors.TryGetValue(colorIndex, out Color color) ? color : Color.white;
    }

    public class Inventory
    {
        private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public int GetItemCount(ItemIndex itemIndex) => stacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public void GiveItem(ItemIndex itemIndex, int count)
        {
            if (!stacks.ContainsKey(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            stacks[itemIndex] = GetItemCount(itemIndex) + count;
        }
    }

    /// <summary>
    /// A token without a string reads as the token itself.
    /// </summary>
    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }

    public enum TeamIndex
    {
        None = -1,
        Monster = 2
    }

    public enum DamageColorIndex
    {
        Default
    }

    public static class DamageColor
    {
        public static readonly Dictionary<DamageColorIndex, Color> colors = new Dictionary<DamageColorIndex, Color>();

        public static Color FindColor(DamageColorIndex colorIndex) => colors.TryGetValue(colorIndex, out Color color) ? color : Color.white;
    }

    public class CameraRigController : MonoBehaviour
    {
        public static readonly List<CameraRigController> readOnlyInstancesList = new List<CameraRigController>();

        public Camera sceneCam;
    }

    /// <summary>
    /// The game's own damage popups: this stand-in records each amount in spawned.
    /// </summary>
    public class DamageNumberManager
    {
        public readonly List<float> spawned = new List<float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDamageNumber(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            spawned.Add(amount);
        }
    }
}

namespace RoR2.Stats
{
    public class StatDef
    {
        public static readonly StatDef totalKills = new StatDef();
    }

    public class StatSheet
    {
        public readonly Dictionary<StatDef, ulong> values = new Dictionary<StatDef, ulong>();

        public ulong GetStatValueULong(StatDef statDef) => values.TryGetValue(statDef, out ulong value) ? value : 0;
    }

    public class PlayerStatsComponent
    {
        public StatSheet currentStats;
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();

        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;

        public GameObject mainContainer;
        public MoneyText moneyText;
        public HealthBar healthBar;
        public GameObject lunarCoinContainer;
        public GameObject voidCoinContainer;
        public CharacterMaster targetMaster;
        public GameObject targetBodyObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instances.Add(this);
        }

        // The money counter shows the target's wallet.
        private void Update()
        {
            if (moneyText != null && targetMaster != null) moneyText.targetValue = targetMaster.money;
        }
    }

    public class MoneyText : MonoBehaviour
    {
        public TextMeshProUGUI targetText;
        public uint targetValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (targetText != null) targetText.text = targetValue.ToString();
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string bodyToken;
        public string overrideBodyText;

        public string bodyText
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
        }
    }

    public class ItemIcon : MonoBehaviour
    {
        public struct SetItemIndexArgs
        {
            public ItemIndex itemIndex;
            public int stackCount;
        }

        public ItemIndex itemIndex;
        public TooltipProvider tooltipProvider;
#pragma warning disable CS0414 // read by the plug-in's patch
        private int itemCount;
#pragma warning restore CS0414

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemIndex(SetItemIndexArgs args)
        {
            itemIndex = args.itemIndex;
            itemCount = args.stackCount;
            tooltipProvider.bodyToken = ItemCatalog.GetItemDef(itemIndex).descriptionToken;
        }
    }

    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public SpriteAsNumberManager spriteAsNumberManager;
        public TextMeshProUGUI currentHealthText;
        public TextMeshProUGUI fullHealthText;
    }

    public class SpriteAsNumberManager : MonoBehaviour
    {
    }

    public class ObjectivePanelController : MonoBehaviour
    {
        public RectTransform objectiveTrackerContainer;
    }
}
