/*
 * Drives the plugin end to end through the test world: each fact builds a fresh game with
 * World.NewGame, advances time with Frames.Step, and reads back what the plugin put on screen or
 * into its state. The panel, health bar text, tooltips, gold bank, DPS tracking and damage popups
 * are all reached through the game types the plugin patches, not by calling its code directly, so
 * a passing test also shows the patch is attached. World.Plain strips the colour markup before
 * texts are compared.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HeroStats.Tests
{
    /// <summary>
    /// One test for each job, through the plug-in as the loader joins it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Every listed method must report the plugin GUID among its Harmony patch owners. A patch
        /// that failed to apply would otherwise only surface as a missing feature elsewhere.
        /// </summary>
        [Fact]
        public void LoadBindsTheSettingsAppliesThePatchesAndLogsTheVersion()
        {
            Assert.Contains("HeroStats 1.2.0 loaded", World.LoadLog);
            Assert.Equal(KeyCode.F2, HeroStatsPlugin.ToggleKey.Value);
            Assert.Equal(18f, HeroStatsPlugin.FontSize.Value);
            Assert.Equal(0.62f, HeroStatsPlugin.PositionY.Value);
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(HUD), "Awake"),
                AccessTools.Method(typeof(ItemIcon), "SetItemIndex"),
                AccessTools.PropertyGetter(typeof(TooltipProvider), "bodyText"),
                AccessTools.Method(typeof(CharacterMaster), "GiveMoney"),
                AccessTools.Method(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock"),
                AccessTools.PropertySetter(typeof(CharacterMaster), "money"),
                AccessTools.Method(typeof(MoneyText), "Update"),
                AccessTools.Method(typeof(DamageNumberManager), "SpawnDamageNumber"),
            };
            foreach (MethodBase method in patched)
            {
                Assert.Contains(HeroStatsPlugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void PanelListsTheBodysStatsAndRefreshesEveryQuarterSecond()
        {
            Game game = World.NewGame();
            // The first 0.3 s step lets the panel build once. The armor reading 16.67% fits
            // armor/(100+|armor|), which is 20/120.
            Frames.Step(0.3f);
            Assert.Equal("Статистика\nУрон: 12\nСкорость атаки: 1.2\nШанс крита: 5%  (x2)\nЗдоровье: 150 / 160  (+20 щит)\n"
                + "Реген: 2.5/с\nБроня: 20 | 16.67%\nСкорость: 7 м/с\nПрыжки: 1 / 1\nУровень: 1\nЗолото: 0\nУбийства: 42\n"
                + "DPS: 0\nМакс. удар: 0\nПредметы: 4", World.Plain(game.PanelText.text));

            game.body.damage = 20f;
            // After 0.1 s the panel still shows 12, and only after another 0.2 s does it show 20.
            // This proves the text follows a timer rather than refreshing every frame.
            Frames.Step(0.1f);
            Assert.Contains("Урон: 12\n", World.Plain(game.PanelText.text));
            Frames.Step(0.2f);
            Assert.Contains("Урон: 20\n", World.Plain(game.PanelText.text));
        }

        /// <summary>
        /// F2 is the default ToggleKey. The unpressed step between the two presses checks that the
        /// hidden state holds rather than flipping on every frame.
        /// </summary>
        [Fact]
        public void ToggleKeyHidesAndShowsThePanel()
        {
            Game game = World.NewGame();
            Frames.Step(0.3f);
            Frames.Step(0.1f, KeyCode.F2);
            Assert.False(game.PanelText.gameObject.activeSelf);
            Frames.Step(0.1f);
            Assert.False(game.PanelText.gameObject.activeSelf);
            Frames.Step(0.1f, KeyCode.F2);
            Assert.True(game.PanelText.gameObject.activeSelf);
        }

        [Fact]
        public void PanelIsPlacedByItsAnchorAndOffset()
        {
            Game game = World.NewGame();
            HeroStatsPlugin.OffsetX.Value = 10f;
            RectTransform panel = (RectTransform)Game.Find(game.hud.transform, "HeroStatsPanel").transform;
            panel.sizeDelta = new Vector2(200f, 100f);
            Vector3[] corners = new Vector3[4];
            // Corner sets the anchor, steps 0.3 s so the panel is laid out again, and formats one
            // world corner. Unity's GetWorldCorners orders bottom-left, top-left, top-right,
            // bottom-right, so index 1 is top-left and index 2 is top-right.
            string Corner(HeroStatsPlugin.PanelAnchor anchor, int corner)
            {
                HeroStatsPlugin.Anchor.Value = anchor;
                Frames.Step(0.3f);
                panel.GetWorldCorners(corners);
                return corners[corner].x.ToString("0.#") + ", " + corners[corner].y.ToString("0.#");
            }

            // Top-left under the lowest visible counter: the lunar coins end at y 1000.
            Assert.Equal("30, 994", Corner(HeroStatsPlugin.PanelAnchor.Coins, 1));
            // Once the void coin counter is visible it becomes the lowest counter, and the panel
            // moves down 30 units to sit below it.
            game.hud.voidCoinContainer.SetActive(true);
            Assert.Equal("30, 964", Corner(HeroStatsPlugin.PanelAnchor.Coins, 1));
            // Top-right under the lowest visible task, right edges aligned at x 1900.
            Assert.Equal("1910, 944", Corner(HeroStatsPlugin.PanelAnchor.Objectives, 2));
            // Hiding Task2 lifts the panel 40 units to sit under the lowest remaining task. The x
            // stays 1910, which is the 1900 edge plus an OffsetX of 10.
            Game.Find(game.hud.transform, "Task2").SetActive(false);
            Assert.Equal("1910, 984", Corner(HeroStatsPlugin.PanelAnchor.Objectives, 2));
            Assert.Equal("29.2, 663.6", Corner(HeroStatsPlugin.PanelAnchor.Screen, 1));
        }

        [Fact]
        public void DpsAndMaxHitCountThePlayersHitsUntilTheRunStarts()
        {
            Game game = World.NewGame();
            // The 300 and 200 hits from the player's body read as 100 DPS with a 300 max hit. The
            // minion's 900 counts for neither, because IncludeMinions is not set here (compare
            // DirectMinionsCountWhenIncluded).
            Hit(game.body, 300f);
            Hit(game.body, 200f);
            Hit(game.minion, 900f);
            Assert.Equal(100f, HeroStatsPlugin.Instance.Dps());
            Assert.Equal(300f, HeroStatsPlugin.Instance.maxHit);

            // A run start clears both the DPS window and the max hit.
            Run.RaiseRunStart(new Run());
            Assert.Equal(0f, HeroStatsPlugin.Instance.Dps());
            Assert.Equal(0f, HeroStatsPlugin.Instance.maxHit);
        }

        /// <summary>
        /// Raises the client damage notification that the plugin listens to. A null attacker sends
        /// a message with no attacker object, which DpsTests uses to check that such hits are
        /// dropped.
        /// </summary>
        internal static void Hit(CharacterBody attacker, float damage)
        {
            GlobalEventManager.RaiseClientDamageNotified(new DamageDealtMessage { attacker = attacker != null ? attacker.gameObject : null, damage = damage });
        }

        [Fact]
        public void GoldBankHoldsTheWalletAtTheCapAndShowsWalletPlusBank()
        {
            Game game = World.NewGame();
            // Two 1.5e9 gifts arrive, one through each patched money path, and add up to 3e9. The
            // wallet is held at 2e9 and the other 1e9 is kept in the bank.
            game.player.GiveMoney(1500000000, false);
            game.player.GiveMoneyWithOnLevelUpFreeUnlock(1500000000);
            Assert.Equal(2000000000u, game.player.money);
            Assert.Equal(3e9, GoldBank.Total(game.player));
            Frames.Step(0.3f);
            // The HUD money text shows wallet plus bank, shortened to 3.00 млрд.
            Assert.Equal("3.00 млрд", game.hud.moneyText.targetText.text);
            Assert.Contains("Золото: 3.00 млрд", World.Plain(game.PanelText.text));
            // With NetworkServer.active off, the total is read the way a client would read it, and
            // it still includes the local player's bank.
            NetworkServer.active = false;
            Assert.Equal(3e9, GoldBank.Total(game.player));
            NetworkServer.active = true;

            // Dropping the wallet to 8e8, which is under one billion, draws the banked 1e9 back.
            // That gives 800000000 + 1000000000 = 1.8e9 in the wallet and an empty bank.
            game.player.money -= 1200000000;
            Assert.Equal(1800000000u, game.player.money);
            Assert.Equal(1.8e9, GoldBank.Total(game.player));
        }

        [Fact]
        public void TooltipGetsTheTotalsForAllStacksAndIsRebuiltWhenLuckChanges()
        {
            Game game = World.NewGame();
            TooltipProvider tooltip = game.ShowItem(game.strikeTwice, 3);
            // The stack note is totalled for 3 stacks: 10% + 10% × 2 = 30%.
            Assert.StartsWith("10% (+10% per stack) chance on hit to strike again for 300% TOTAL damage.\n\nВсего за 3 шт.:\n"
                + "10% (+10% per stack) = 30% chance", World.Plain(tooltip.bodyText));

            // Luck 1 keeps the better of two rolls, so 30% becomes 1 - 0.7² = 51%. The same
            // tooltip is read again without being reopened, which shows the text is rebuilt when
            // luck changes.
            game.player.luck = 1f;
            Assert.Contains("Всего за 3 шт., удача +1:\n10% (+10% per stack) = 30% (с удачей 51%) chance", World.Plain(tooltip.bodyText));
            Assert.Contains("3-й предмет: 67,56%", World.Plain(game.ShowItem(game.saleStar, 3).bodyText));

            // Switching the icon to another item at one stack starts again from that item's own
            // description.
            tooltip.GetComponent<ItemIcon>().SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = game.bigGun, stackCount = 1 });
            Assert.StartsWith(Language.GetString("ITEM_BIGGUN_DESC") + "\n\n", tooltip.bodyText);
        }

        [Fact]
        public void TooltipShowsCurrentDamageAndIsRebuiltWhenDamageChanges()
        {
            Game game = World.NewGame();
            TooltipProvider tooltip = game.ShowItem(game.strikeTwice, 3);
            // Body damage 12 at 300% gives 36, and the crit figure doubles it to 72. After damage
            // becomes 20, the same tooltip reads 60 and 120.
            Assert.EndsWith("Текущий урон (урон героя 12)\n300%: ~36, крит 72 (от удара на 100% урона)", World.Plain(tooltip.bodyText));

            game.body.damage = 20f;
            Assert.EndsWith("300%: ~60, крит 120 (от удара на 100% урона)", World.Plain(tooltip.bodyText));
        }

        [Fact]
        public void HealthBarTextReplacesTheSpriteDigits()
        {
            Game game = World.NewGame();
            Frames.Step(0.1f);
            // The plugin fills its own health text, and the sprite digit manager's object is
            // switched off.
            Assert.Equal("110 +40 +20 / 110 +50 +25", World.Plain(game.HealthText.text));
            Assert.False(game.hud.healthBar.spriteAsNumberManager.gameObject.activeSelf);
        }

        [Fact]
        public void BigHitsGetThePluginsPopupThatRisesAndFades()
        {
            Game game = World.NewGame();
            Frames.Step(2f);
            // The plugin's popup takes over the 1.5e9 hit, while the 100 hit still reaches the
            // game's own spawner, which records it in spawned.
            game.damageNumbers.SpawnDamageNumber(1500000000f, Vector3.zero, true, TeamIndex.Monster, DamageColorIndex.Default);
            game.damageNumbers.SpawnDamageNumber(100f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Default);
            Assert.Equal(new[] { 100f }, game.damageNumbers.spawned);
            TextMeshPro popup = Assert.Single(World.Popups());
            Assert.Equal("1.50 млрд!", popup.text);

            float start = popup.transform.position.y;
            // After 0.9 s the popup has risen 2.25 units and is half faded. By 0.4 s later it has
            // been removed.
            Frames.Step(0.9f);
            Assert.Equal(2.25, popup.transform.position.y - start, 3);
            Assert.Equal(0.5, popup.color.a, 3);
            Frames.Step(0.4f);
            Assert.Empty(World.Popups());
        }
    }
}
