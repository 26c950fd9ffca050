/*
 * Binds all settings, hooks run, stage and client damage events, and applies Harmony patches to
 * HUD creation, item icons and tooltip text, along with the GoldBank and BigNumbers patches.
 * Damage that the game reports for the local player, and optionally for that player's minions,
 * feeds a timed queue for DPS and a running maximum hit. Item tooltips are rewritten with stack
 * totals and current-damage estimates. A TooltipMark on each tooltip keeps the game's text and the
 * last build, so a rebuild happens when the icon is set or when luck or hero damage changes.
 * StatsPanel draws a HUD panel that repositions and recomposes itself every quarter second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HeroStats
{
    /// <summary>
    /// The GUID constant also names the Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HeroStatsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.herostats";
        public const string PluginName = "HeroStats";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Set in Awake; static patches log through it, and StatsPanel reads DPS and the maximum
        /// hit from it.
        /// </summary>
        internal static HeroStatsPlugin Instance;

        internal static ConfigEntry<bool> ShowPanel;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<bool> English;
        internal static ConfigEntry<float> PositionX;
        internal static ConfigEntry<float> PositionY;
        internal static ConfigEntry<PanelAnchor> Anchor;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> FontSize;
        internal static ConfigEntry<float> DpsWindow;
        internal static ConfigEntry<bool> IncludeMinions;
        internal static ConfigEntry<bool> StackTotals;
        internal static ConfigEntry<bool> SplitHealthBar;
        internal static ConfigEntry<bool> RoundHealthBar;
        internal static ConfigEntry<bool> SplitItemHealth;
        internal static ConfigEntry<bool> ItemDamage;
        internal static ConfigEntry<bool> BigDamageNumbers;

        /// <summary>
        /// Taken from the first TextMeshPro text found under a HUD, and replaced on each HUD Awake.
        /// </summary>
        internal static TMP_FontAsset HudFont;

        /// <summary>
        /// Place looks for the chosen UI element, and when it cannot find it, positions the panel
        /// by screen fractions instead.
        /// </summary>
        internal enum PanelAnchor
        {
            Coins,
            Objectives,
            Screen
        }

        // ключ и подпись в настройках
        private static readonly string[,] LineSettings =
        {
            { "Title",      "Заголовок «Статистика»" },
            { "Damage",     "Урон" },
            { "AttackSpeed","Скорость атаки" },
            { "Crit",       "Шанс и множитель крита" },
            { "Bleed",      "Шанс кровотечения (только если больше 0)" },
            { "Health",     "Здоровье и щит" },
            { "Regen",      "Реген" },
            { "Armor",      "Броня и снижение урона" },
            { "Speed",      "Скорость передвижения" },
            { "Jumps",      "Прыжки" },
            { "Level",      "Уровень" },
            { "Gold",       "Золото (вместе с банком)" },
            { "Luck",       "Удача (только если не 0)" },
            { "Kills",      "Убийства" },
            { "Dps",        "DPS" },
            { "MaxHit",     "Максимальный урон одним ударом" },
            { "ItemCounts", "Общее количество предметов" },
        };

        /// <summary>
        /// Filled in Awake with one entry per LineSettings row plus ItemTiers; keys are line names
        /// such as Damage or Gold.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> lines = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Stacking mode passed to StackText.Totals, looked up by the item's internal name; every
        /// other item uses Linear.
        /// </summary>
        private static readonly Dictionary<string, StackMode> NonLinearItems = new Dictionary<string, StackMode>
        {
            { "Bear", StackMode.Hyperbolic },
            { "ExecuteLowHealthElite", StackMode.Hyperbolic },
            { "StunChanceOnHit", StackMode.Hyperbolic },
            { "AlienHead", StackMode.Exponential },
            { "EquipmentMagazine", StackMode.Exponential },
            { "AutoCastEquipment", StackMode.Exponential },
            { "HalfAttackSpeedHalfCooldowns", StackMode.Exponential },
            { "LunarDagger", StackMode.Compound },
        };

        /// <summary>
        /// A key that was never bound counts as shown, so only lines with a config entry set to
        /// false are hidden.
        /// </summary>
        internal static bool Shown(string key)
        {
            ConfigEntry<bool> entry;
            return !lines.TryGetValue(key, out entry) || entry.Value;
        }

        /// <summary>
        /// Pairs of Time.time and damage in arrival order, so the oldest hit is always at the front
        /// for Dps to drop.
        /// </summary>
        private readonly Queue<KeyValuePair<float, float>> recentDamage = new Queue<KeyValuePair<float, float>>();
        /// <summary>
        /// Kept equal to the sum of the queued damage values: increased on enqueue and reduced on
        /// dequeue.
        /// </summary>
        private float recentDamageSum;
        /// <summary>
        /// Largest single hit since the run started; unlike DPS it has no time window.
        /// </summary>
        internal float maxHit;

        /// <summary>
        /// Settings are bound before the patches are applied because the patched methods read them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ShowPanel = Config.Bind("Panel", "Show", true, "Показывать панель статистики.");
            ToggleKey = Config.Bind("Panel", "ToggleKey", KeyCode.F2, "Клавиша, которая показывает/прячет панель.");
            English = Config.Bind("Panel", "English", false, "Подписи на английском вместо русского.");
            PositionX = Config.Bind("Panel", "PositionX", 0.01f, "При Anchor = Screen: положение верхнего левого угла панели по горизонтали (0 — левый край, 1 — правый).");
            PositionY = Config.Bind("Panel", "PositionY", 0.62f, "При Anchor = Screen: положение верхнего левого угла по вертикали (0 — низ, 1 — верх).");
            FontSize = Config.Bind("Panel", "FontSize", 18f, "Размер шрифта панели.");
            DpsWindow = Config.Bind("Stats", "DpsWindow", 5f, "За сколько последних секунд считать DPS.");
            IncludeMinions = Config.Bind("Stats", "IncludeMinions", false, "Учитывать урон дронов и других миньонов в DPS и максимальном ударе.");

            // Each LineSettings row gives a key that becomes the config name and a label used in
            // its description; every such line defaults to shown.
            for (int i = 0; i < LineSettings.GetLength(0); i++)
            {
                lines[LineSettings[i, 0]] = Config.Bind("Lines", LineSettings[i, 0], true,
                    "Показывать в панели: " + LineSettings[i, 1] + ".");
            }
            // The per-tier breakdown is the only line that defaults to hidden.
            lines["ItemTiers"] = Config.Bind("Lines", "ItemTiers", false, "Показывать в панели количество предметов по каждой редкости (подробно).");
            Anchor = Config.Bind("Panel", "Anchor", PanelAnchor.Coins,
                "К чему привязана панель: Coins — слева под золотом и лунными монетами; Objectives — справа под списком целей (зарядка телепорта и т.д.); Screen — по PositionX/PositionY.");
            OffsetX = Config.Bind("Panel", "OffsetX", 0f, "Сдвиг панели от точки привязки вправо (отрицательное — влево).");
            OffsetY = Config.Bind("Panel", "OffsetY", 6f, "Сдвиг панели от точки привязки вниз (отрицательное — вверх).");
            StackTotals = Config.Bind("Tooltips", "StackTotals", true,
                "Показывать в подсказке полное описание с итоговыми числами за все стаки предмета.");
            SplitHealthBar = Config.Bind("HealthBar", "Split", true,
                "Своя полоска здоровья: показывать здоровье, щит (синим) и барьер (жёлтым) отдельно.");
            ItemDamage = Config.Bind("Tooltips", "CurrentDamage", true,
                "Показывать в подсказке предмета, сколько примерно урона он наносит с вашим текущим уроном (со всеми бонусами).");
            SplitItemHealth = Config.Bind("HealthBar", "SplitItemHealth", true,
                "Своя полоска здоровья и панель: делить здоровье на базовое (от уровня) и дополнительное от предметов (зелёным).");
            RoundHealthBar = Config.Bind("HealthBar", "Round", true,
                "Своя полоска здоровья: округлять числа (1.23 млрд) вместо всех цифр. Числа больше 2,1 млрд показываются в любом случае.");
            BigDamageNumbers = Config.Bind("Numbers", "BigDamageNumbers", true,
                "Цифры урона и лечения больше 998 млн: показывать настоящее число (игра упирается в 998 млн).");

            // A new run clears DPS history, the maximum hit and all gold bank balances.
            Run.onRunStartGlobal += run =>
            {
                ResetRunStats();
                GoldBank.Reset();
            };
            // The bank message handler is registered again on each stage start.
            Stage.onStageStartGlobal += stage => GoldBank.RegisterClientHandler();
            // Client damage notifications are the only source of DPS and maximum-hit data.
            GlobalEventManager.onClientDamageNotified += OnClientDamageNotified;

            var harmony = new Harmony(PluginGuid);
            harmony.Patch(AccessTools.Method(typeof(HUD), "Awake"),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "HudAwakePostfix"));
            harmony.Patch(AccessTools.Method(typeof(ItemIcon), "SetItemIndex", new[] { typeof(ItemIcon.SetItemIndexArgs) }),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "ItemIconPostfix"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(TooltipProvider), "bodyText"),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "BodyTextPostfix"));
            GoldBank.Patch(harmony);
            BigNumbers.Patch(harmony);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void ResetRunStats()
        {
            recentDamage.Clear();
            recentDamageSum = 0f;
            maxHit = 0f;
        }

        private void Update()
        {
            // Flips the config entry itself, which StatsPanel.Update reads every frame.
            if (Input.GetKeyDown(ToggleKey.Value))
            {
                ShowPanel.Value = !ShowPanel.Value;
            }
        }

        private void OnClientDamageNotified(DamageDealtMessage msg)
        {
            // Empty messages, attacker-less hits and zero or negative damage are ignored.
            if (msg == null || msg.attacker == null || msg.damage <= 0f)
            {
                return;
            }
            CharacterMaster local = LocalMaster();
            if (local == null || !IsMine(msg.attacker, local))
            {
                return;
            }
            // Stamped with Time.time, the same clock Dps uses to expire entries.
            recentDamage.Enqueue(new KeyValuePair<float, float>(Time.time, msg.damage));
            recentDamageSum += msg.damage;
            if (msg.damage > maxHit)
            {
                maxHit = msg.damage;
            }
        }

        // свой урон и (если включены миньоны) урон своих дронов
        private static bool IsMine(GameObject attacker, CharacterMaster local)
        {
            // An attacker without a CharacterBody or master never counts. Minions count only when
            // their direct owner is the local master, and only when IncludeMinions is on.
            CharacterBody body = attacker.GetComponent<CharacterBody>();
            if (body == null || body.master == null)
            {
                return false;
            }
            if (body.master == local)
            {
                return true;
            }
            if (!IncludeMinions.Value)
            {
                return false;
            }
            MinionOwnership ownership = body.master.minionOwnership;
            return ownership != null && ownership.ownerMaster == local;
        }

        /// <summary>
        /// Drops hits older than the window and divides the rest by the window length. Example:
        /// window 5, hits of 100 at t=1 and 200 at t=4, now 7; the first hit is dropped because 1
        /// &lt; 2, leaving 200 / 5 = 40.
        /// </summary>
        internal float Dps()
        {
            // At least one second, so a zero or negative setting cannot divide by zero.
            float window = Mathf.Max(1f, DpsWindow.Value);
            float now = Time.time;
            while (recentDamage.Count > 0 && recentDamage.Peek().Key < now - window)
            {
                recentDamageSum -= recentDamage.Dequeue().Value;
            }
            if (recentDamage.Count == 0)
            {
                // An empty queue resets the sum to exactly zero, clearing float error left by
                // repeated adds and subtracts.
                recentDamageSum = 0f;
            }
            return recentDamageSum / window;
        }

        internal static CharacterMaster LocalMaster()
        {
            // Uses the first local user only; returns null until that user has a master.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user == null ? null : user.cachedMaster;
        }

        internal static string Num(double value)
        {
            return StackText.Short(value, English.Value);
        }

        /// <summary>
        /// Reads the language setting at each call, so switching it affects the next panel refresh
        /// and tooltip build.
        /// </summary>
        internal static string L(string ru, string en)
        {
            return English.Value ? en : ru;
        }

        /// <summary>
        /// Known tiers get fixed names in both languages; any other tier falls back to its catalog
        /// definition.
        /// </summary>
        internal static string TierName(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return L("Обычные", "Common");
                case ItemTier.Tier2: return L("Необычные", "Uncommon");
                case ItemTier.Tier3: return L("Легендарные", "Legendary");
                case ItemTier.Boss: return L("Босс", "Boss");
                case ItemTier.Lunar: return L("Лунные", "Lunar");
                case ItemTier.VoidTier1: return L("Пустота: обычные", "Void common");
                case ItemTier.VoidTier2: return L("Пустота: необычные", "Void uncommon");
                case ItemTier.VoidTier3: return L("Пустота: легендарные", "Void legendary");
                case ItemTier.VoidBoss: return L("Пустота: босс", "Void boss");
                case ItemTier.FoodTier: return L("Еда", "Food");
                case ItemTier.Woolie: return L("Проклятые", "Cursed");
                case ItemTier.Page: return L("Страницы", "Pages");
                case ItemTier.Hex: return L("Порча", "Hex");
                case ItemTier.NoTier: return L("Без редкости", "No tier");
            }
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            // Strips TierDef and Def from the definition's name; if nothing is left, or there is
            // no definition, the text becomes Other with the tier number in brackets.
            string name = def != null ? def.name.Replace("TierDef", "").Replace("Def", "").Trim() : "";
            return name.Length > 0 ? name : L("Особые", "Other") + " (" + (int)tier + ")";
        }

        internal static Color TierColor(ItemTier tier)
        {
            // White when the catalog has no definition for the tier.
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            return def != null ? ColorCatalog.GetColor(def.colorIndex) : Color.white;
        }

        /// <summary>
        /// Six hex digits with no alpha and no leading #, for example FFFFFF for white; callers add
        /// the # inside color tags.
        /// </summary>
        internal static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Any exception is caught and logged, so a failure in panel or health-bar setup does not
        /// escape the patched HUD Awake.
        /// </summary>
        private static void HudAwakePostfix(HUD __instance)
        {
            try
            {
                TextMeshProUGUI anyText = __instance.GetComponentInChildren<TextMeshProUGUI>(true);
                if (anyText != null && anyText.font != null)
                {
                    HudFont = anyText.font;
                }
                StatsPanel.Create(__instance);
                HealthBarText.Attach(__instance);
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogError("Не удалось создать панель статистики: " + e);
            }
        }

        /// <summary>
        /// ___itemCount is Harmony's injection of the icon's private itemCount field. Runs each
        /// time an icon is given an item, and does nothing when StackTotals is off or the icon has
        /// no tooltip.
        /// </summary>
        private static void ItemIconPostfix(ItemIcon __instance, int ___itemCount)
        {
            if (!StackTotals.Value || __instance.tooltipProvider == null)
            {
                return;
            }
            ItemDef item = ItemCatalog.GetItemDef(__instance.itemIndex);
            if (item == null)
            {
                return;
            }
            TooltipProvider tooltip = __instance.tooltipProvider;
            TooltipMark mark = tooltip.GetComponent<TooltipMark>();
            // One TooltipMark per tooltip object, created on first use and reused afterwards.
            if (mark == null)
            {
                mark = tooltip.gameObject.AddComponent<TooltipMark>();
            }
            // If the tooltip still carries our own text, bodyText would return it. Using that as
            // the base would nest totals inside totals, so the stored base is kept for the same
            // item, and an icon moved to another item takes that item's description from its token.
            // Otherwise the game has supplied a new description, and that becomes the base.
            bool ours = mark.ours != null && tooltip.overrideBodyText == mark.ours;
            string freshText = ours ? (mark.item == item ? null : Language.GetString(tooltip.bodyToken)) : tooltip.bodyText;
            // If no fresh text exists and nothing was stored yet, the base text is empty rather
            // than null.
            mark.baseText = freshText ?? mark.baseText ?? "";
            mark.item = item;
            mark.count = ___itemCount;
            BuildTooltip(tooltip, mark);
        }

        private static float CurrentLuck()
        {
            CharacterMaster master = LocalMaster();
            return master != null ? master.luck : 0f;
        }

        /// <summary>
        /// Builds the text as base description, then stack totals, then current damage, and writes
        /// it to overrideBodyText. It also records the luck and damage it used so BodyTextPostfix
        /// can tell when they change.
        /// </summary>
        private static void BuildTooltip(TooltipProvider tooltip, TooltipMark mark)
        {
            ItemDef item = mark.item;
            int count = mark.count;
            float luck = CurrentLuck();
            StringBuilder sb = new StringBuilder(mark.baseText);
            // This item gets its own SaleStar text for any count; other items get totals only when
            // count is above 1 or luck is not zero.
            bool saleStar = item.name == "LowerPricedChests";
            string stacked = saleStar
                ? StackText.SaleStar(count, luck, English.Value)
                : (count > 1 || luck != 0)
                    ? StackText.Totals(Language.GetString(item.descriptionToken), count,
                        NonLinearItems.TryGetValue(item.name, out StackMode mode) ? mode : StackMode.Linear, luck, English.Value)
                    : null;
            if (stacked != null)
            {
                // The Russian header adds a unit suffix after the count; the English one adds
                // nothing.
                sb.Append("\n\n<b>").Append(L("Всего за ", "Total for ")).Append(count).Append(L(" шт.", ""));
                if (luck != 0)
                {
                    // Luck is written with an explicit sign and no decimals, for example +1 or -2.
                    sb.Append(L(", удача ", ", luck ")).Append(luck.ToString("+0;-0", CultureInfo.InvariantCulture));
                }
                sb.Append(":</b>\n").Append(stacked);
            }
            if (ItemDamage.Value)
            {
                // A count of zero is raised to 1, so an item still gets damage figures for one
                // stack.
                AppendCurrentDamage(sb, item, Math.Max(1, count));
            }
            mark.luck = luck;
            mark.damage = CurrentDamage();
            mark.ours = sb.ToString();
            tooltip.overrideBodyText = mark.ours;
        }

        private static float CurrentDamage()
        {
            CharacterMaster master = LocalMaster();
            CharacterBody body = master != null ? master.GetBody() : null;
            return body != null ? body.damage : 0f;
        }

        /// <summary>
        /// Nothing is added without a live body, for the two items skipped by name, or when
        /// StackText finds no damage values in the description.
        /// </summary>
        private static void AppendCurrentDamage(StringBuilder sb, ItemDef item, int count)
        {
            CharacterMaster master = LocalMaster();
            CharacterBody body = master != null ? master.GetBody() : null;
            if (body == null || item.name == "Crowbar" || item.name == "CritDamage")
            {
                return;
            }
            List<KeyValuePair<double, bool>> values = StackText.DamageValues(Language.GetString(item.descriptionToken), count);
            if (values.Count == 0)
            {
                return;
            }
            sb.Append("\n\n<b>").Append(L("Текущий урон", "Current damage")).Append("</b> <color=#aaaaaa>(")
              .Append(L("урон героя ", "hero damage ")).Append(Num(body.damage)).Append(")</color>");
            foreach (KeyValuePair<double, bool> v in values)
            {
                // Each value is a percentage of hero damage. Example: damage 24 and 300% give 72,
                // shown with a tilde because it is an estimate.
                double dealt = body.damage * v.Key / 100.0;
                sb.Append("\n").Append(StackText.FullNumber(v.Key, English.Value))
                  .Append("%: <color=#ff6060>~").Append(Num(dealt)).Append("</color>");
                // Crit damage is shown only when crit chance is above zero, for example 72 × 2 =
                // 144.
                if (body.crit > 0f)
                {
                    sb.Append(L(", крит ", ", crit ")).Append("<color=#ff9a40>")
                      .Append(Num(dealt * body.critMultiplier)).Append("</color>");
                }
                if (v.Value)
                {
                    sb.Append(L(" <color=#aaaaaa>(от удара на 100% урона)</color>", " <color=#aaaaaa>(from a 100% damage hit)</color>"));
                }
            }
        }

        /// <summary>
        /// Rebuilds only when the tooltip is still showing the mod's last text and luck or hero
        /// damage differs from the values saved at that build. Otherwise the game's result passes
        /// through unchanged.
        /// </summary>
        private static void BodyTextPostfix(TooltipProvider __instance, ref string __result)
        {
            if (!StackTotals.Value)
            {
                return;
            }
            TooltipMark mark = __instance.GetComponent<TooltipMark>();
            if (mark == null || mark.item == null || __result != mark.ours
                || (mark.luck == CurrentLuck() && mark.damage == CurrentDamage()))
            {
                return;
            }
            BuildTooltip(__instance, mark);
            __result = mark.ours;
        }
    }

    // Хранит исходный текст подсказки, пока мы подменяем его на свой
    internal class TooltipMark : MonoBehaviour
    {
        /// <summary>
        /// The game's description, used as the start of every rebuilt tooltip.
        /// </summary>
        public string baseText;
        /// <summary>
        /// The last text written to overrideBodyText; matching it shows that the tooltip still
        /// holds the mod's text.
        /// </summary>
        public string ours;
        public ItemDef item;
        public int count;
        /// <summary>
        /// Luck and damage at the last build, compared against current values by BodyTextPostfix.
        /// </summary>
        public float luck;
        public float damage;
    }

    // ------------------------------------------------------------------
    //  Панель статистики персонажа
    // ------------------------------------------------------------------

    internal class StatsPanel : MonoBehaviour
    {
        /// <summary>
        /// The panel object is created inactive-free under the HUD and built at once; from then on
        /// StatsPanel.Update keeps it in place and up to date.
        /// </summary>
        public static void Create(HUD hud)
        {
            // если у HUD есть mainContainer — панель кладём туда, иначе прямо на HUD
            Transform parent = hud.mainContainer != null ? hud.mainContainer.transform : hud.transform;

            GameObject go = new GameObject("HeroStatsPanel", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            StatsPanel panel = go.AddComponent<StatsPanel>();
            panel.hud = hud;
            panel.Build();
        }

        /// <summary>
        /// The HUD this panel belongs to; its target body and currency fields drive both content
        /// and placement.
        /// </summary>
        private HUD hud;
        private RectTransform rect;
        private Image background;
        private TextMeshProUGUI text;
        /// <summary>
        /// Unscaled time of the next allowed refresh, so the panel keeps updating while game time
        /// is paused or slowed.
        /// </summary>
        private float nextRefresh;

        // ----- позиция -----

        // под основной валютой, рядом со счётчиками лунных монет и микросхем
        private static readonly FieldInfo LunarCoinField = AccessTools.Field(typeof(HUD), "lunarCoinContainer");
        /// <summary>
        /// Looked up by reflection; null when the field does not exist, and LowestCurrency then
        /// skips that candidate.
        /// </summary>
        private static readonly FieldInfo VoidCoinField  = AccessTools.Field(typeof(HUD), "voidCoinContainer");

        /// <summary>
        /// Objectives that cannot be found, or are inactive, fall through to screen placement
        /// rather than to Coins.
        /// </summary>
        private void Place()
        {
            // Y is negated so that a positive OffsetY moves the panel down, since UI Y grows
            // upward.
            Vector2 offset = new Vector2(HeroStatsPlugin.OffsetX.Value, -HeroStatsPlugin.OffsetY.Value);
            HeroStatsPlugin.PanelAnchor anchor = HeroStatsPlugin.Anchor.Value;

            // The panel's top-right corner is put on the tracker's bottom-right point, and the
            // offset is applied after that.
            if (anchor == HeroStatsPlugin.PanelAnchor.Objectives && ObjectivesBottomRight(out Vector3 bottomRight))
            {
                // прижат верхним правым углом к нижнему правому углу трекера задач
                rect.pivot = new Vector2(1f, 1f);
                rect.position = bottomRight;
                rect.anchoredPosition += offset;
                return;
            }

            if (anchor == HeroStatsPlugin.PanelAnchor.Coins)
            {
                RectTransform currency = LowestCurrency();
                if (currency != null)
                {
                    // под той валютой, что находится ниже всех
                    currency.GetWorldCorners(corners);
                    rect.pivot = new Vector2(0f, 1f);
                    // corners[0] is the bottom-left corner, so the panel's top-left sits directly
                    // under the currency.
                    rect.position = corners[0];
                    rect.anchoredPosition += offset;
                    return;
                }
            }

            // иначе — по заданной позиции на экране
            rect.pivot = new Vector2(0f, 1f);
            // The anchor is set to the configured screen fractions and the offset is measured from
            // there. With defaults 0.01 and 0.62 that point is near the left edge, a little above
            // mid-height.
            rect.anchorMin = rect.anchorMax = new Vector2(HeroStatsPlugin.PositionX.Value, HeroStatsPlugin.PositionY.Value);
            rect.anchoredPosition = offset;
        }

        // Нижний правый угол трекера задач: правый край панели и нижняя точка
        // самой нижней видимой задачи
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Found once by searching the HUD, including inactive children, and cached.
        /// </summary>
        private ObjectivePanelController objectives;

        /// <summary>
        /// Returns false when there is no tracker or it is inactive. The X comes from the tracker
        /// panel's right edge and the Y from its lowest active entry.
        /// </summary>
        private bool ObjectivesBottomRight(out Vector3 point)
        {
            point = Vector3.zero;
            if (objectives == null) objectives = hud.GetComponentInChildren<ObjectivePanelController>(true);
            if (objectives == null || !objectives.gameObject.activeInHierarchy) return false;

            ((RectTransform)objectives.transform).GetWorldCorners(corners);
            // Unity fills world corners as bottom-left, top-left, top-right, bottom-right, so
            // index 3 is the bottom-right corner.
            float right = corners[3].x; // правый край панели задач
            float bottom = float.MaxValue;

            // сами задачи лежат в дочернем контейнере; берём нижнюю точку видимых задач
            RectTransform container = objectives.objectiveTrackerContainer;
            if (container != null)
            {
                for (int i = 0; i < container.childCount; i++)
                {
                    // Inactive entries and non-RectTransform children are skipped, so hidden
                    // objectives do not push the panel down.
                    if (!(container.GetChild(i) is RectTransform child) || !child.gameObject.activeInHierarchy) continue;
                    child.GetWorldCorners(corners);
                    bottom = Mathf.Min(bottom, corners[0].y);
                }
                // With no active entries, the container's own bottom edge is used.
                if (bottom == float.MaxValue) { container.GetWorldCorners(corners); bottom = corners[0].y; }
            }
            else bottom = corners[3].y;

            // Z comes from the most recent corner fill, which is one of the tracker's own
            // elements.
            point = new Vector3(right, bottom, corners[3].z);
            return true;
        }

        /// <summary>
        /// Checks the money text and the two coin containers, when they exist and are active, and
        /// returns the one whose bottom edge is lowest on screen, or null if none qualify.
        /// </summary>
        private RectTransform LowestCurrency()
        {
            RectTransform lowest = null;
            float lowestY = float.MaxValue;

            GameObject[] candidates =
            {
                hud.moneyText != null ? hud.moneyText.gameObject : null,
                LunarCoinField != null ? LunarCoinField.GetValue(hud) as GameObject : null,
                VoidCoinField != null ? VoidCoinField.GetValue(hud) as GameObject : null,
            };
            foreach (GameObject candidate in candidates)
            {
                if (candidate == null || !candidate.activeInHierarchy) continue;
                if (!(candidate.transform is RectTransform currency)) continue;
                currency.GetWorldCorners(corners);
                // A smaller world Y is lower on screen.
                if (corners[0].y < lowestY) { lowestY = corners[0].y; lowest = currency; }
            }
            return lowest;
        }

        /// <summary>
        /// Sets up a semi-transparent black background, a vertical layout and a content-size fitter
        /// around one text child, so the panel grows and shrinks with its text.
        /// </summary>
        private void Build()
        {
            rect = (RectTransform)transform;
            rect.pivot = new Vector2(0f, 1f);

            background = gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.45f);
            // Neither the background nor the text takes raycasts, so the panel does not block
            // clicks on the HUD under it.
            background.raycastTarget = false;

            VerticalLayoutGroup layout = gameObject.AddComponent<VerticalLayoutGroup>();
            // Padding is left 12, right 14, top 8, bottom 10.
            layout.padding = new RectOffset(12, 14, 8, 10);
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            ContentSizeFitter fitter = gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(transform, false);
            text = textGo.AddComponent<TextMeshProUGUI>();

            // шрифт интерфейса игры
            TextMeshProUGUI sample = hud.GetComponentInChildren<TextMeshProUGUI>(true);
            // Uses the font of the first TextMeshPro text found in the HUD, when there is one.
            if (sample != null) text.font = sample.font;

            text.richText = true;
            text.raycastTarget = false;
            // With wrapping off, the fitter makes the panel as wide as its longest line.
            text.enableWordWrapping = false;
            text.alignment = TextAlignmentOptions.TopLeft;
        }

        private void Update()
        {
            // Visibility is checked every frame, but content is refreshed only every 0.25 seconds
            // below.
            bool show = HeroStatsPlugin.ShowPanel.Value && hud.targetBodyObject != null;
            if (text.gameObject.activeSelf != show)
            {
                text.gameObject.SetActive(show);
                background.enabled = show;
            }
            if (!show || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;

            Place();
            text.fontSize = HeroStatsPlugin.FontSize.Value;
            // Without a CharacterBody the previous text is left as it was.
            if (!hud.targetBodyObject.TryGetComponent<CharacterBody>(out CharacterBody body)) return;
            text.text = Compose(body);
            // When every line is turned off the text is empty and the background is hidden as
            // well.
            background.enabled = text.text.Length > 0;
        }

        // ----- состав -----

        private static void Line(StringBuilder sb, string key, string label, string color, string value)
        {
            // Output looks like: label, colon, the value in a color tag, then a newline.
            if (!HeroStatsPlugin.Shown(key)) return;
            sb.Append(label).Append(": <color=#").Append(color).Append(">").Append(value).Append("</color>\n");
        }

        /// <summary>
        /// Each line shows only when its key is enabled. Bleed and Luck also need a non-zero value,
        /// and gold, luck, kills and items need a master.
        /// </summary>
        private static string Compose(CharacterBody body)
        {
            HeroStatsPlugin plugin = HeroStatsPlugin.Instance;
            StringBuilder sb = new StringBuilder();

            if (HeroStatsPlugin.Shown("Title")) sb.Append("<b>").Append(HeroStatsPlugin.L("Статистика", "Stats")).Append("</b>\n");

            Line(sb, "Damage", HeroStatsPlugin.L("Урон", "Damage"), "f2c46b", HeroStatsPlugin.Num(body.damage));
            Line(sb, "AttackSpeed", HeroStatsPlugin.L("Скорость атаки", "Attack speed"), "f2c46b", body.attackSpeed.ToString("0.##", CultureInfo.InvariantCulture));

            Line(sb, "Crit", HeroStatsPlugin.L("Шанс крита", "Crit chance"), "f2c46b",
                body.crit.ToString("0.#", CultureInfo.InvariantCulture) + "%  (x" + body.critMultiplier.ToString("0.##", CultureInfo.InvariantCulture) + ")");

            if (body.bleedChance > 0f)
                Line(sb, "Bleed", HeroStatsPlugin.L("Кровотечение", "Bleed chance"), "e8473a", body.bleedChance.ToString("0.#", CultureInfo.InvariantCulture) + "%");

            if (body.healthComponent != null)
            {
                string value = HeroStatsPlugin.Num(body.healthComponent.health) + " / " + HeroStatsPlugin.Num(body.maxHealth);
                // Shield is added to the health line only when the body has maximum shield.
                if (body.maxShield > 0f) value += "  (+" + HeroStatsPlugin.Num(body.healthComponent.shield) + HeroStatsPlugin.L(" щит", " shield") + ")";
                Line(sb, "Health", HeroStatsPlugin.L("Здоровье", "Health"), "77d14a", value);
            }

            Line(sb, "Regen", HeroStatsPlugin.L("Реген", "Regen"), "77d14a", HeroStatsPlugin.Num(body.regen) + HeroStatsPlugin.L("/с", "/s"));

            float armor = body.armor;
            // Positive armor gives damage taken of 100/(100+armor): 100 armor gives 0.5, shown as
            // 50%. Negative armor gives 2 − 100/(100 − armor): −50 gives about 1.333, shown as
            // −33.33%.
            float damageTaken = armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            Line(sb, "Armor", HeroStatsPlugin.L("Броня", "Armor"), "77d14a",
                HeroStatsPlugin.Num(armor) + " | " + ((1f - damageTaken) * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%");

            Line(sb, "Speed", HeroStatsPlugin.L("Скорость", "Speed"), "6fb4e8", body.moveSpeed.ToString("0.##", CultureInfo.InvariantCulture) + HeroStatsPlugin.L(" м/с", " m/s"));

            if (body.characterMotor != null)
            {
                // Remaining jumps are the maximum minus those already used, never below zero, for
                // example 1 / 2 after one jump of two.
                int jumps = Mathf.Max(0, body.maxJumpCount - body.characterMotor.jumpCount);
                Line(sb, "Jumps", HeroStatsPlugin.L("Прыжки", "Jumps"), "6fb4e8", jumps + " / " + body.maxJumpCount);
            }

            // Level is truncated to a whole number.
            Line(sb, "Level", HeroStatsPlugin.L("Уровень", "Level"), "dddddd", ((int)body.level).ToString());

            CharacterMaster master = body.master;
            if (master != null)
            {
                Line(sb, "Gold", HeroStatsPlugin.L("Золото", "Gold"), "f2d24b", HeroStatsPlugin.Num(GoldBank.Total(master)));
                if (master.luck != 0f) Line(sb, "Luck", HeroStatsPlugin.L("Удача", "Luck"), "6fe8c4", master.luck.ToString("0.##", CultureInfo.InvariantCulture));

                // Kills stay 0 when the master has no player stats, for example a non-player
                // master.
                ulong kills = 0;
                if (master.playerStatsComponent != null && master.playerStatsComponent.currentStats != null)
                    kills = master.playerStatsComponent.currentStats.GetStatValueULong(RoR2.Stats.StatDef.totalKills);
                Line(sb, "Kills", HeroStatsPlugin.L("Убийства", "Kills"), "f2925a", HeroStatsPlugin.Num(kills));
            }

            Line(sb, "Dps", "DPS", "f2c46b", HeroStatsPlugin.Num(plugin.Dps()));
            Line(sb, "MaxHit", HeroStatsPlugin.L("Макс. удар", "Max hit"), "ff6060", HeroStatsPlugin.Num(plugin.maxHit));

            if (HeroStatsPlugin.Shown("ItemCounts") || HeroStatsPlugin.Shown("ItemTiers"))
            {
                if (master != null && master.inventory != null) AppendItemCounts(sb, master.inventory);
            }

            // The trailing newline of the last line is removed so the fitter adds no empty row.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Counts items of visible definitions in acquisition order and groups them by tier. It
        /// adds a bold total when ItemCounts is on and one colored line per tier when ItemTiers is
        /// on; with only ItemTiers on, just the tier lines appear.
        /// </summary>
        private static void AppendItemCounts(StringBuilder sb, Inventory inv)
        {
            Dictionary<ItemTier, int> byTier = new Dictionary<ItemTier, int>();
            List<ItemTier> order = new List<ItemTier>();
            int total = 0;

            foreach (ItemIndex index in inv.itemAcquisitionOrder)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def == null || def.hidden) continue;
                int count = inv.GetItemCount(index);
                if (count <= 0) continue;
                // The first time a tier appears it is added to the order list, so each tier is
                // listed once.
                if (!byTier.ContainsKey(def.tier)) { byTier[def.tier] = 0; order.Add(def.tier); }
                byTier[def.tier] += count;
                total += count;
            }
            // With no visible items, neither the total nor the tier lines are written.
            if (total == 0) return;
            // Tiers are sorted by their enum value, not by the order they were acquired.
            order.Sort();

            if (HeroStatsPlugin.Shown("ItemCounts")) sb.Append("<b>").Append(HeroStatsPlugin.L("Предметы", "Items")).Append(": ").Append(HeroStatsPlugin.Num(total)).Append("</b>\n");
            if (!HeroStatsPlugin.Shown("ItemTiers")) return;

            foreach (ItemTier tier in order)
                sb.Append("  <color=#").Append(HeroStatsPlugin.Hex(HeroStatsPlugin.TierColor(tier))).Append(">")
                  .Append(HeroStatsPlugin.TierName(tier)).Append(": ").Append(HeroStatsPlugin.Num(byTier[tier])).Append("</color>\n");
        }
    }
}
