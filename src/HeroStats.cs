/*
 * A BepInEx plugin that adds a player statistics panel, stack totals in item tooltips and a gold
 * bank above the game's wallet cap. Awake binds every config entry, subscribes to run, stage and
 * client damage events, and installs Harmony patches on HUD creation, item icons, tooltip text and
 * money handling. The damage handler fills a timed queue that Dps drains lazily, and maxHit keeps
 * the largest single hit of the run. Tooltip state lives in a TooltipMark component on each
 * TooltipProvider, so the icon postfix and the bodyText getter postfix share it. GoldBank keeps
 * overflow gold per master on the server and pushes each change to the owning client, whose
 * handler is registered again on every run and stage start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace HeroStats
{
    /// <summary>
    /// Plugin entry point; configuration and helpers are static so the static Harmony patch methods
    /// and the other classes can read them without a reference to the instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HeroStatsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid = "com.dranodex.herostats";
        public const string PluginName = "HeroStats";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set in Awake; HudAwakePostfix checks it for null before logging.
        /// </summary>
        internal static HeroStatsPlugin Instance;
        /// <summary>
        /// Flipped by the toggle key in Update, so the key and the config file change the same
        /// value.
        /// </summary>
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

        // раздел Lines: имя параметра и подпись в настройках
        private static readonly string[,] LineSettings =
        {
            { "Title", "Заголовок «Статистика»" },
            { "Damage", "Урон" },
            { "AttackSpeed", "Скорость атаки" },
            { "Crit", "Шанс и множитель крита" },
            { "Bleed", "Шанс кровотечения (только если больше 0)" },
            { "Health", "Здоровье и щит" },
            { "Regen", "Реген" },
            { "Armor", "Броня и снижение урона" },
            { "Speed", "Скорость передвижения" },
            { "Jumps", "Прыжки" },
            { "Level", "Уровень" },
            { "Gold", "Золото (вместе с банком)" },
            { "Luck", "Удача (только если не 0)" },
            { "Kills", "Убийства" },
            { "Dps", "DPS" },
            { "MaxHit", "Максимальный урон одним ударом" },
            { "ItemCounts", "Общее количество предметов" },
        };

        /// <summary>
        /// Keyed by config key name: one entry per LineSettings row plus "ItemTiers", all filled in
        /// Awake.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> lines = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Keys that were never registered count as shown, so Shown("Foo") is true, while
        /// Shown("ItemTiers") is false until enabled in the config.
        /// </summary>
        internal static bool Shown(string key)
        {
            ConfigEntry<bool> entry;
            return !lines.TryGetValue(key, out entry) || entry.Value;
        }

        // суммы урона за последние DpsWindow секунд
        private readonly Queue<KeyValuePair<float, float>> recentDamage = new Queue<KeyValuePair<float, float>>();
        /// <summary>
        /// Running total of the values in recentDamage, kept in step with every Enqueue and Dequeue
        /// so Dps never rescans the queue.
        /// </summary>
        private float recentDamageSum;
        /// <summary>
        /// Cleared only on run start, so it carries across stages.
        /// </summary>
        internal float maxHit; // самый сильный удар за забег

        private void Awake()
        {
            Instance = this;
            ShowPanel = Config.Bind("Panel", "Show", true, "Показывать панель статистики.");
            ToggleKey = Config.Bind("Panel", "ToggleKey", KeyCode.F2, "Клавиша, которая показывает/прячет панель.");
            English = Config.Bind("Panel", "English", false, "Подписи на английском вместо русского.");
            PositionX = Config.Bind("Panel", "PositionX", 0.01f,
                "При Anchor = Screen: положение верхнего левого угла панели по горизонтали (0 — левый край, 1 — правый).");
            PositionY = Config.Bind("Panel", "PositionY", 0.62f,
                "При Anchor = Screen: положение верхнего левого угла по вертикали (0 — низ, 1 — верх).");
            FontSize = Config.Bind("Panel", "FontSize", 18f, "Размер шрифта панели.");
            DpsWindow = Config.Bind("Stats", "DpsWindow", 5f, "За сколько последних секунд считать DPS.");
            IncludeMinions = Config.Bind("Stats", "IncludeMinions", false,
                "Учитывать урон дронов и других миньонов в DPS и максимальном ударе.");
            // Binds one bool per LineSettings row under the Lines section, each defaulting to
            // true.
            for (int i = 0; i < LineSettings.GetLength(0); i++)
            {
                lines[LineSettings[i, 0]] = Config.Bind("Lines", LineSettings[i, 0], true,
                    "Показывать в панели: " + LineSettings[i, 1] + ".");
            }
            // Bound outside the table because it is the only line that defaults to off.
            lines["ItemTiers"] = Config.Bind("Lines", "ItemTiers", false,
                "Показывать в панели количество предметов по каждой редкости (подробно).");
            Anchor = Config.Bind("Panel", "Anchor", PanelAnchor.Coins,
                "К чему привязана панель: Coins — слева под золотом и лунными монетами; Objectives — справа под списком целей (зарядка телепорта и т.д.); Screen — по PositionX/PositionY.");
            OffsetX = Config.Bind("Panel", "OffsetX", 0f,
                "Сдвиг панели от точки привязки вправо (отрицательное — влево).");
            OffsetY = Config.Bind("Panel", "OffsetY", 6f,
                "Сдвиг панели от точки привязки вниз (отрицательное — вверх).");
            StackTotals = Config.Bind("Tooltips", "StackTotals", true,
                "Показывать в подсказке полное описание с итоговыми числами за все стаки предмета.");

            // A new run clears the damage window, the max hit and every bank balance;
            // GoldBank.Reset also registers the client handler.
            Run.onRunStartGlobal += run =>
            {
                ResetRunStats();
                GoldBank.Reset();
            };
            // Registers the bank message handler again at each stage start, using the network
            // client current at that time.
            Stage.onStageStartGlobal += stage => GoldBank.RegisterClientHandler();
            // Every client damage notification goes through OnClientDamageNotified, which keeps
            // only hits from the local player or its minions.
            GlobalEventManager.onClientDamageNotified += OnClientDamageNotified;

            // Methods are looked up by name; the SetItemIndex overload is chosen by its single
            // SetItemIndexArgs parameter, and bodyText is patched on its getter so every read can
            // be checked.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.Patch(
                AccessTools.Method(typeof(HUD), "Awake"),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "HudAwakePostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(RoR2.UI.ItemIcon), "SetItemIndex",
                    new Type[] { typeof(RoR2.UI.ItemIcon.SetItemIndexArgs) }),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "ItemIconPostfix"));
            harmony.Patch(
                AccessTools.PropertyGetter(typeof(TooltipProvider), "bodyText"),
                postfix: new HarmonyMethod(typeof(HeroStatsPlugin), "BodyTextPostfix"));
            GoldBank.Patch(harmony);
            Logger.LogInfo("HeroStats " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Called only from the run start handler.
        /// </summary>
        private void ResetRunStats()
        {
            recentDamage.Clear();
            recentDamageSum = 0f;
            maxHit = 0f;
        }

        /// <summary>
        /// Polls the toggle key once per frame; a single press flips ShowPanel once because
        /// GetKeyDown is true only on the frame the key goes down.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(ToggleKey.Value))
            {
                ShowPanel.Value = !ShowPanel.Value;
            }
        }

        // записывает урон, который нанёс игрок (и, если включено в настройках, его миньоны)
        private void OnClientDamageNotified(DamageDealtMessage msg)
        {
            // Zero and negative damage never enter the queue or maxHit.
            if (msg == null || msg.attacker == null || msg.damage <= 0)
            {
                return;
            }
            // Without a local user or master, such as before a body exists, hits are dropped.
            CharacterMaster local = LocalMaster();
            if (local == null || !IsMine(msg.attacker, local))
            {
                return;
            }
            // Time.time is the same clock Dps uses for its cutoff, so the timestamps stay
            // comparable.
            float now = Time.time;
            recentDamage.Enqueue(new KeyValuePair<float, float>(now, msg.damage));
            recentDamageSum += msg.damage;
            if (msg.damage > maxHit)
            {
                maxHit = msg.damage;
            }
        }

        // удар идёт от игрока или, при включённой настройке, от его миньона
        private static bool IsMine(GameObject attacker, CharacterMaster local)
        {
            // An attacker object without a CharacterBody or without a master is never counted.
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
            // Only direct ownership counts: a minion whose ownerMaster is another minion, not the
            // local master, is ignored.
            MinionOwnership ownership = body.master.minionOwnership;
            return ownership != null && ownership.ownerMaster == local;
        }

        // урон за последние DpsWindow секунд, делённый на это окно
        internal float Dps()
        {
            // The window is at least one second, so a config value of 0 or below cannot divide by
            // zero. With DpsWindow 5 and hits of 300 and 200 inside it, the result is 500 / 5 =
            // 100.
            float window = Mathf.Max(1f, DpsWindow.Value);
            float cutoff = Time.time - window;
            // Entries expire only when Dps is called; the queue is ordered by time because entries
            // are added with a non-decreasing Time.time.
            while (recentDamage.Count > 0 && recentDamage.Peek().Key < cutoff)
            {
                recentDamageSum -= recentDamage.Dequeue().Value;
            }
            // Resetting the empty sum to exactly zero drops rounding drift left by repeated float
            // additions and subtractions.
            if (recentDamage.Count == 0)
            {
                recentDamageSum = 0f;
            }
            return recentDamageSum / window;
        }

        /// <summary>
        /// Null until the first local user exists and has a cached master.
        /// </summary>
        internal static CharacterMaster LocalMaster()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user == null ? null : user.cachedMaster;
        }

        /// <summary>
        /// Number formatting is delegated to StackText.Short with the current language flag.
        /// </summary>
        internal static string Num(double value)
        {
            return StackText.Short(value, English.Value);
        }

        // подпись на выбранном языке
        internal static string L(string ru, string en)
        {
            return English.Value ? en : ru;
        }

        /// <summary>
        /// Known tiers get fixed labels; any other tier uses its catalog def name with "TierDef"
        /// and then "Def" removed, so "FooTierDef" gives "Foo", and falls back to "Other (n)" when
        /// nothing is left.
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
                case ItemTier.CursedTier: return L("Проклятые", "Cursed");
                case ItemTier.PageTier: return L("Страницы", "Pages");
                case ItemTier.HexTier: return L("Порча", "Hex");
                case ItemTier.NoTier: return L("Без редкости", "No tier");
                default:
                    ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
                    string defName = def == null ? "" : def.name.Replace("TierDef", "").Replace("Def", "").Trim();
                    return defName.Length > 0 ? defName : L("Особые", "Other") + " (" + (int)tier + ")";
            }
        }

        /// <summary>
        /// White when the tier has no def in the catalog.
        /// </summary>
        internal static Color TierColor(ItemTier tier)
        {
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            return def != null ? ColorCatalog.GetColor(def.colorIndex) : Color.white;
        }

        /// <summary>
        /// Returns six hex digits with no leading '#', and alpha is dropped.
        /// </summary>
        internal static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Exceptions are caught so a panel failure cannot break HUD.Awake; the error is logged
        /// only once Instance is set.
        /// </summary>
        private static void HudAwakePostfix(HUD __instance)
        {
            try
            {
                StatsPanel.Create(__instance);
            }
            catch (Exception e)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogError("Не удалось создать панель статистики: " + e);
                }
            }
        }

        // предметы с не линейным множителем — итог за всю стопку считается особо
        private static readonly Dictionary<string, StackMode> NonLinearItems =
            new Dictionary<string, StackMode>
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
        /// ___itemCount is Harmony's injection of the icon's itemCount field. Nothing is done when
        /// totals are off, when the icon has no tooltip provider, or when the item index has no
        /// ItemDef.
        /// </summary>
        private static void ItemIconPostfix(RoR2.UI.ItemIcon __instance, int ___itemCount)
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
            TooltipProvider provider = __instance.tooltipProvider;
            TooltipMark mark = provider.GetComponent<TooltipMark>();
            // One TooltipMark is attached lazily per provider and reused on later calls.
            if (mark == null)
            {
                mark = provider.gameObject.AddComponent<TooltipMark>();
            }
            // если в подсказке уже наш текст — исходным остаётся сохранённое описание того же предмета,
            // а для другого предмета берётся его описание по токену
            bool ours = mark.ours != null && provider.overrideBodyText == mark.ours;
            // When the provider's bodyText is null and the override is not ours, the base falls
            // back to the last saved base text, or to an empty string.
            mark.baseText = ours && mark.item != item ? Language.GetString(provider.bodyToken)
                : ours || provider.bodyText == null ? mark.baseText ?? "" : provider.bodyText;
            mark.item = item;
            // The count is stored so BodyTextPostfix can rebuild the text later without the icon.
            mark.count = ___itemCount;

            BuildTooltip(provider, mark);
        }

        // удача локального игрока
        private static float CurrentLuck()
        {
            CharacterMaster master = LocalMaster();
            return master == null ? 0f : master.luck;
        }

        /// <summary>
        /// Rebuilds the override from the saved base text, adding a totals block after a blank line
        /// when one applies. LowerPricedChests always goes to SaleStar; other items get Totals only
        /// when there is more than one or luck is non-zero. Items not in NonLinearItems use Linear
        /// mode.
        /// </summary>
        private static void BuildTooltip(TooltipProvider tooltip, TooltipMark mark)
        {
            ItemDef item = mark.item;
            int count = mark.count;
            float luck = CurrentLuck();

            StringBuilder sb = new StringBuilder(mark.baseText);

            string extra;
            if (item.name == "LowerPricedChests")
            {
                extra = StackText.SaleStar(count, luck, English.Value);
            }
            else if (count > 1 || luck != 0f)
            {
                StackMode mode;
                if (!NonLinearItems.TryGetValue(item.name, out mode))
                {
                    mode = StackMode.Linear;
                }
                extra = StackText.Totals(Language.GetString(item.descriptionToken), count, mode, luck, English.Value);
            }
            else
            {
                extra = null;
            }
            // When no block applies, or SaleStar or Totals returns null, the tooltip is only the
            // base text.
            if (extra != null)
            {
                // The English suffix is empty, so three items read "Total for 3" in English.
                sb.Append("\n\n<b>").Append(L("Всего за ", "Total for ")).Append(count).Append(L(" шт.", ""));
                if (luck != 0f)
                {
                    // Luck is shown with its sign and no decimals, so 1 gives "+1" and -2 gives
                    // "-2".
                    sb.Append(L(", удача ", ", luck ")).Append(luck.ToString("+0;-0", CultureInfo.InvariantCulture));
                }
                sb.Append(":</b>\n").Append(extra);
            }

            // The luck used for this build is stored so a later change of luck can be detected.
            mark.luck = luck;
            mark.ours = sb.ToString();
            tooltip.overrideBodyText = mark.ours;
        }

        // удача изменилась с тех пор, как собран наш текст, — собрать его заново
        private static void BodyTextPostfix(TooltipProvider __instance, ref string __result)
        {
            // Runs on every bodyText read, so this check is the cheap exit when totals are turned
            // off.
            if (!StackTotals.Value)
            {
                return;
            }
            TooltipMark mark = __instance.GetComponent<TooltipMark>();
            // The text is rebuilt only when the value being returned is our own text and the
            // player's luck now differs from the luck it was built with.
            if (mark == null || mark.item == null || __result != mark.ours || mark.luck == CurrentLuck())
            {
                return;
            }
            BuildTooltip(__instance, mark);
            // Replacing the result makes the current read already show the new numbers, not only
            // the next one.
            __result = mark.ours;
        }

        /// <summary>
        /// Coins is the default anchor bound in Awake.
        /// </summary>
        internal enum PanelAnchor
        {
            Coins,
            Objectives,
            Screen
        }
    }

    // Банк игрока — всё золото сверх потолка 2 000 000 000.
    // На сервере: кошелёк дозаправляется из банка, когда падает ниже RefillBelow; зачисление сверх
    // потолка уходит в банк. На клиенте банк только для показа и приходит с сервера.
    internal static class GoldBank
    {
        private const uint MoneyCap = 2000000000u;              // потолок самого игрового кошелька
        private const uint RefillBelow = 1000000000;            // ниже этого кошелёк дозаправляется
        /// <summary>
        /// Network message id that SendBank uses on the server and that RegisterClientHandler
        /// listens for on the client.
        /// </summary>
        private const short MsgBank = 18800;

        /// <summary>
        /// Server-side only; entries are never removed one by one, and the whole map is cleared on
        /// run start.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, double> bank = new Dictionary<CharacterMaster, double>();
        /// <summary>
        /// The local player's bank as last received from the server; it is replaced, not added to,
        /// by each message.
        /// </summary>
        private static double clientBank;
        /// <summary>
        /// Set only inside SetWallet so that our own wallet writes do not run back through the give
        /// and setter patches.
        /// </summary>
        private static bool adjusting; // идёт внутреннее перемещение денег между кошельком и банком

        /// <summary>
        /// Both money-giving methods share one prefix that caps the amount; the setter postfix
        /// refills from the bank, and the MoneyText postfix shows the combined total.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            HarmonyMethod giveMoney = new HarmonyMethod(typeof(GoldBank), "GiveMoneyPrefix");
            harmony.Patch(
                AccessTools.Method(typeof(CharacterMaster), "GiveMoney", new Type[] { typeof(uint), typeof(bool) }),
                prefix: giveMoney);
            harmony.Patch(
                AccessTools.Method(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock", new Type[] { typeof(uint) }),
                prefix: giveMoney);
            harmony.Patch(
                AccessTools.PropertySetter(typeof(CharacterMaster), "money"),
                postfix: new HarmonyMethod(typeof(GoldBank), "SetMoneyPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(MoneyText), "Update"),
                postfix: new HarmonyMethod(typeof(GoldBank), "MoneyTextPostfix"));
        }

        public static void Reset()
        {
            bank.Clear();
            clientBank = 0;
            RegisterClientHandler();
        }

        /// <summary>
        /// When there is no network manager or client, no handler is registered until the next
        /// call.
        /// </summary>
        public static void RegisterClientHandler()
        {
            NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
            if (client != null)
            {
                client.RegisterHandler(MsgBank, OnClientBank);
            }
        }

        // полное золото игрока: кошелёк + банк (на клиенте банк известен только для своего игрока)
        public static double Total(CharacterMaster master)
        {
            if (master == null)
            {
                return 0;
            }
            double stored = 0;
            if (NetworkServer.active)
            {
                bank.TryGetValue(master, out stored);
            }
            else if (master == HeroStatsPlugin.LocalMaster())
            {
                stored = clientBank;
            }
            return master.money + stored;
        }

        /// <summary>
        /// Runs before the original method and can shrink amount by reference.
        /// </summary>
        private static void GiveMoneyPrefix(CharacterMaster __instance, ref uint amount)
        {
            // Clients and internal transfers pass through unchanged.
            if (!NetworkServer.active || adjusting)
            {
                return;
            }
            uint wallet = __instance.money;
            if (wallet > MoneyCap) // на всякий случай: лишнее из кошелька — в банк
            {
                AddBank(__instance, wallet - MoneyCap);
                SetWallet(__instance, MoneyCap);
                wallet = MoneyCap;
            }
            // The sum is done in ulong so that wallet plus amount cannot wrap around a uint.
            ulong after = (ulong)wallet + amount;
            if (after <= MoneyCap)
            {
                return;
            }
            // For example, with a wallet of 1,999,999,000 and an amount of 5,000: after is
            // 2,000,004,000, 4,000 goes to the bank and amount becomes 1,000, which fills the
            // wallet exactly to the cap.
            AddBank(__instance, (double)(after - MoneyCap));
            amount = MoneyCap - wallet;
        }

        // кошелёк упал — добрать из банка, сколько помещается
        private static void SetMoneyPostfix(CharacterMaster __instance)
        {
            // Runs after every set of money on the server, except the sets made by SetWallet.
            if (!NetworkServer.active || adjusting)
            {
                return;
            }
            double stored;
            // A bank holding less than one gold is treated as empty.
            if (!bank.TryGetValue(__instance, out stored) || stored < 1)
            {
                return;
            }
            uint wallet = __instance.money;
            if (wallet >= RefillBelow)
            {
                return;
            }
            // For example, with 3,000,000,000 banked and a wallet of 400,000,000: take is the
            // smaller of 3e9 and 1.6e9, so the wallet becomes 2,000,000,000 and 1,400,000,000
            // stays banked. The cast drops any fraction of the banked value.
            uint take = (uint)Math.Min(stored, (double)(MoneyCap - wallet));
            SetWallet(__instance, wallet + take);
            AddBank(__instance, -(double)take);
        }

        /// <summary>
        /// The finally block clears the flag even if the setter throws, so the patches are not left
        /// disabled.
        /// </summary>
        private static void SetWallet(CharacterMaster master, uint value)
        {
            adjusting = true;
            try
            {
                master.money = value;
            }
            finally
            {
                adjusting = false;
            }
        }

        /// <summary>
        /// The balance is clamped at zero, and every change is sent to the owning client.
        /// </summary>
        private static void AddBank(CharacterMaster master, double delta)
        {
            double value;
            bank.TryGetValue(master, out value);
            value = Math.Max(0, value + delta);
            bank[master] = value;
            SendBank(master, value);
        }

        /// <summary>
        /// Masters without a player controller, network user or client connection get no message;
        /// their balance still changes on the server.
        /// </summary>
        private static void SendBank(CharacterMaster master, double value)
        {
            PlayerCharacterMasterController controller = master.playerCharacterMasterController;
            NetworkUser user = controller != null ? controller.networkUser : null;
            if (user == null || user.connectionToClient == null)
            {
                return;
            }
            BankMessage msg = new BankMessage();
            msg.value = value;
            user.connectionToClient.Send(MsgBank, msg);
        }

        private static void OnClientBank(NetworkMessage netMsg)
        {
            // Only the latest value matters, since every message carries the full balance.
            clientBank = netMsg.ReadMessage<BankMessage>().value;
        }

        // счётчик золота в углу экрана полным числом: кошелёк + банк
        private static void MoneyTextPostfix(MoneyText __instance)
        {
            // Runs after MoneyText.Update, so the full total written here replaces the text the
            // game wrote that frame.
            if (__instance.targetText == null)
            {
                return;
            }
            // The HUD that owns this counter gives the master whose gold it shows; a counter that
            // no HUD claims is left untouched.
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (hud.moneyText != __instance)
                {
                    continue;
                }
                CharacterMaster master = hud.targetMaster;
                if (master == null)
                {
                    return;
                }
                string text = HeroStatsPlugin.Num(Total(master));
                // The text is assigned only when it differs, which avoids a redundant text update
                // every frame.
                if (__instance.targetText.text != text)
                {
                    __instance.targetText.text = text;
                }
                return;
            }
        }
    }

    // что уже подставлено в подсказку значка предмета
    internal class TooltipMark : MonoBehaviour
    {
        /// <summary>
        /// Item description without our totals block, used as the base for every rebuild.
        /// </summary>
        public string baseText;
        /// <summary>
        /// The last full text we built; matching against it tells our override apart from text set
        /// elsewhere.
        /// </summary>
        public string ours;
        public ItemDef item;
        public int count;
        /// <summary>
        /// The luck used in the last build, compared by BodyTextPostfix on each read.
        /// </summary>
        public float luck;
    }

    /// <summary>
    /// Carries the full bank balance of one player from the server to that player's client under
    /// message id MsgBank.
    /// </summary>
    internal class BankMessage : MessageBase
    {
        public double value;

        public override void Serialize(NetworkWriter writer)
        {
            // Writes one double; Deserialize must read exactly the same field in the same order.
            writer.Write(value);
        }

        public override void Deserialize(NetworkReader reader)
        {
            value = reader.ReadDouble();
        }
    }
}
