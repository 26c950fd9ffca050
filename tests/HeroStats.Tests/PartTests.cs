/*
 * Checks the plugin's features one at a time, grouped per feature: the gold bank's cap and refill
 * rules and who can read the bank, the DPS window and hit filters, panel lines and their switches,
 * health bar text, the big-number popup setting alongside other Harmony patches, and tooltip
 * additions. Each fact starts from World.NewGame, changes one setting or game value, and reads the
 * result as the end-to-end tests do. Frames.Step is used wherever the plugin updates on a timer,
 * and JobTests.Hit is reused to feed damage notifications.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace HeroStats.Tests
{
    public class GoldBankTests
    {
        [Fact]
        public void WalletAlreadyOverTheCapIsBankedBeforeAGift()
        {
            Game game = World.NewGame();
            // A wallet set straight to 2.5e9 is cut back to 2e9 when the gift arrives. The total
            // keeps every unit: 2e9 + 5e8 + 100 = 2500000100.
            game.player.money = 2500000000;
            game.player.GiveMoney(100, false);
            Assert.Equal(2000000000u, game.player.money);
            Assert.Equal(2500000100d, GoldBank.Total(game.player));
        }

        [Fact]
        public void RefillWaitsForAWalletUnderOneBillion()
        {
            Game game = World.NewGame();
            game.player.GiveMoney(3000000000, false);
            // After the 3e9 gift the wallet is 2e9 with 1e9 banked. Setting exactly 1e9 triggers
            // no refill, but 999999999 pulls the whole 1e9 back, and the total then equals the
            // wallet because the bank is empty.
            game.player.money = 1000000000;
            Assert.Equal(1000000000u, game.player.money);
            game.player.money = 999999999;
            Assert.Equal(1999999999u, game.player.money);
            Assert.Equal(1999999999d, GoldBank.Total(game.player));
        }

        [Fact]
        public void ClientKnowsTheBankOfItsOwnPlayerOnly()
        {
            Game game = World.NewGame();
            game.player.GiveMoney(3000000000, false);
            game.minion.master.GiveMoney(3000000000, false);
            Assert.Equal(3e9, GoldBank.Total(game.minion.master));
            // On the server, any master's bank is counted. As a client, only the local player's
            // bank is added, so the minion's master reads just its 2e9 wallet.
            NetworkServer.active = false;
            Assert.Equal(3e9, GoldBank.Total(game.player));
            Assert.Equal(2e9, GoldBank.Total(game.minion.master));
            NetworkServer.active = true;
        }

        [Fact]
        public void StageStartRegistersTheHandlerOnALaterClient()
        {
            Game game = World.NewGame();
            NetworkClient later = new NetworkClient();
            NetworkManager.singleton.client = later;
            game.player.playerCharacterMasterController.networkUser.connectionToClient.client = later;
            // The client is swapped in after the game has started, and the stage start is what
            // lets it learn the bank. The client-side read afterwards must still see the full 3e9.
            Stage.RaiseStageStart(new Stage());
            game.player.GiveMoney(3000000000, false);
            NetworkServer.active = false;
            Assert.Equal(3e9, GoldBank.Total(game.player));
            NetworkServer.active = true;
        }
    }

    public class DpsTests
    {
        [Fact]
        public void HitsLeaveTheWindowButNotTheMaxHit()
        {
            Game game = World.NewGame();
            JobTests.Hit(game.body, 500f);
            // After 5.1 s the 500 hit has left the DPS window, but the max hit still holds it.
            Frames.Step(5.1f);
            Assert.Equal(0f, HeroStatsPlugin.Instance.Dps());
            Assert.Equal(500f, HeroStatsPlugin.Instance.maxHit);
        }

        [Fact]
        public void WindowIsAtLeastOneSecond()
        {
            Game game = World.NewGame();
            // A window setting of 0 is raised to one second, so a single 100 hit reads as 100 DPS.
            HeroStatsPlugin.DpsWindow.Value = 0f;
            JobTests.Hit(game.body, 100f);
            Assert.Equal(100f, HeroStatsPlugin.Instance.Dps());
        }

        [Fact]
        public void HitsWithoutAttackerOrPositiveDamageAreIgnored()
        {
            Game game = World.NewGame();
            // Zero damage, negative damage and a null attacker change neither DPS nor the max hit.
            JobTests.Hit(game.body, 0f);
            JobTests.Hit(game.body, -50f);
            JobTests.Hit(null, 70f);
            Assert.Equal(0f, HeroStatsPlugin.Instance.Dps());
            Assert.Equal(0f, HeroStatsPlugin.Instance.maxHit);
        }

        [Fact]
        public void DirectMinionsCountWhenIncluded()
        {
            Game game = World.NewGame();
            HeroStatsPlugin.IncludeMinions.Value = true;
            CharacterBody grandMinion = new GameObject("MinionOfMinion").AddComponent<CharacterBody>();
            grandMinion.master = new CharacterMaster { body = grandMinion, minionOwnership = new MinionOwnership { ownerMaster = game.minion.master } };
            // With IncludeMinions on, the player's direct minion counts, so 900 becomes the max
            // hit. A minion owned by that minion does not count, otherwise 2000 would be the max.
            JobTests.Hit(game.minion, 900f);
            JobTests.Hit(grandMinion, 2000f);
            Assert.Equal(900f, HeroStatsPlugin.Instance.maxHit);
        }
    }

    public class PanelTests
    {
        /// <summary>
        /// Steps 0.3 s so the timed refresh has run, then returns the panel text without markup.
        /// </summary>
        private static string Panel(Game game)
        {
            Frames.Step(0.3f);
            return World.Plain(game.PanelText.text);
        }

        [Fact]
        public void SwitchedOffLineIsLeftOutAndEnglishReplacesTheLabels()
        {
            Game game = World.NewGame();
            // World.Lines holds the per-line switches by key. Turning Dps off drops that line, and
            // English swaps every label, including the m/s unit.
            World.Lines["Dps"].Value = false;
            HeroStatsPlugin.English.Value = true;
            string panel = Panel(game);
            Assert.DoesNotContain("DPS", panel);
            Assert.StartsWith("Stats\nDamage: 12\nAttack speed: 1.2\n", panel);
            Assert.Contains("Speed: 7 m/s", panel);
        }

        [Fact]
        public void BleedAndLuckShowOnlyWhenNotZero()
        {
            Game game = World.NewGame();
            Assert.DoesNotContain("Кровотечение", Panel(game));
            Assert.DoesNotContain("Удача", Panel(game));
            // The bleed and luck lines appear only once their values are not zero, and negative
            // luck is shown with its sign.
            game.body.bleedChance = 5f;
            game.player.luck = -1f;
            Assert.Contains("Кровотечение: 5%", Panel(game));
            Assert.Contains("Удача: -1", Panel(game));
        }

        [Fact]
        public void NegativeArmorShowsMoreDamageTaken()
        {
            Game game = World.NewGame();
            // Armor of -100 reads -50%, meaning more damage is taken. This matches -100/(100+100).
            game.body.armor = -100f;
            Assert.Contains("Броня: -100 | -50%", Panel(game));
        }

        [Fact]
        public void ItemTiersListCountsPerTierInTierOrderAndColor()
        {
            Game game = World.NewGame();
            World.Lines["ItemTiers"].Value = true;
            // Setting Tier1Item to pure red checks that each tier row takes its colour from
            // ColorCatalog, written as #FF0000.
            ColorCatalog.colors[ColorCatalog.ColorIndex.Tier1Item] = new Color(1f, 0f, 0f);
            // Two more sale stars raise the item count from 4 to 6. The tier rows follow tier
            // order, indented under the count.
            game.player.inventory.GiveItem(game.saleStar, 2);
            Assert.EndsWith("Предметы: 6\n  Обычные: 3\n  Необычные: 2\n  Легендарные: 1", Panel(game));
            Assert.Contains("<color=#FF0000>Обычные: 3</color>", game.PanelText.text);
        }

        [Fact]
        public void TierWithoutFixedLabelIsNamedByItsDef()
        {
            World.NewGame();
            // A tier that has a def but no fixed label takes the def name without its TierDef
            // suffix. A tier with no def at all falls back to Особые plus its number.
            ItemTierCatalog.tierDefs[(ItemTier)42] = new ItemTierDef { name = "FooTierDef" };
            Assert.Equal("Foo", HeroStatsPlugin.TierName((ItemTier)42));
            Assert.Equal("Особые (43)", HeroStatsPlugin.TierName((ItemTier)43));
        }

        [Fact]
        public void PanelHidesWhileTheHudHasNoBody()
        {
            Game game = World.NewGame();
            Panel(game);
            // Clearing the HUD's target body hides both the text and the panel's background Image
            // within a single step.
            game.hud.targetBodyObject = null;
            Frames.Step(0.1f);
            Assert.False(game.PanelText.gameObject.activeSelf);
            Assert.False(Game.Find(game.hud.transform, "HeroStatsPanel").GetComponent<Image>().enabled);
        }
    }

    public class HealthBarTests
    {
        /// <summary>
        /// Steps 0.1 s so the health text has updated, then returns it without markup.
        /// </summary>
        private static string Bar(Game game)
        {
            Frames.Step(0.1f);
            return World.Plain(game.HealthText.text);
        }

        [Fact]
        public void BarrierIsShownApart()
        {
            Game game = World.NewGame();
            // Barrier is appended as its own +30 term after the shield terms.
            game.body.healthComponent.barrier = 30f;
            Assert.Equal("110 +40 +20 +30 / 110 +50 +25", Bar(game));
        }

        [Fact]
        public void ItemHealthWithinOneIsNotSplit()
        {
            Game game = World.NewGame();
            // Health of 100 against a full 110.5 leaves no separate item-health term, and the full
            // figure is rounded to 111.
            game.body.healthComponent.health = 100f;
            game.body.healthComponent.fullHealth = 110.5f;
            Assert.Equal("100 +20 / 111 +25", Bar(game));
        }

        [Fact]
        public void WithoutSpriteDigitsTheBarsOwnTextsGetTheFullNumbers()
        {
            Game game = World.NewGame();
            HealthBar bar = game.hud.healthBar;
            // With no sprite manager, the plugin writes into the bar's own current and full texts.
            // With splitting and rounding off, those texts hold the exact values in full digits,
            // with no short suffix.
            bar.spriteAsNumberManager = null;
            bar.currentHealthText = bar.gameObject.AddComponent<TextMeshProUGUI>();
            bar.fullHealthText = new GameObject("Full").AddComponent<TextMeshProUGUI>();
            HeroStatsPlugin.SplitHealthBar.Value = false;
            HeroStatsPlugin.RoundHealthBar.Value = false;
            game.body.healthComponent.health = 1500000000f;
            game.body.healthComponent.shield = 0f;
            game.body.healthComponent.fullHealth = 1600000000f;
            Frames.Step(0.1f);
            Assert.Equal("1500000000", bar.currentHealthText.text);
            Assert.Equal("1600000000", bar.fullHealthText.text);
        }
    }

    public class BigNumberTests
    {
        [Fact]
        public void WithTheSettingOffTheGameDrawsBigHits()
        {
            Game game = World.NewGame();
            Frames.Step(2f);
            // With BigDamageNumbers off, even a 1.5e9 hit goes to the game's spawner and no popup
            // is made.
            HeroStatsPlugin.BigDamageNumbers.Value = false;
            game.damageNumbers.SpawnDamageNumber(1500000000f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Default);
            Assert.Equal(new[] { 1500000000f }, game.damageNumbers.spawned);
            Assert.Empty(World.Popups());
        }

        /// <summary>
        /// Prefix that returns false, which tells Harmony to skip the patched method.
        /// </summary>
        private static bool SkipAll() => false;

        [Fact]
        public void PopupSkippedByAnEarlierPatchStaysSkipped()
        {
            Game game = World.NewGame();
            Frames.Step(2f);
            Harmony other = new Harmony("test.skip");
            // A second Harmony instance puts a high-priority skipping prefix on SpawnDamageNumber.
            // The plugin must then spawn no popup, and the game's spawner must stay untouched too.
            // The finally block removes the patch so later tests get the plain method back.
            HarmonyMethod skip = new HarmonyMethod(typeof(BigNumberTests), nameof(SkipAll)) { priority = Priority.High };
            other.Patch(AccessTools.Method(typeof(DamageNumberManager), "SpawnDamageNumber"), prefix: skip);
            try
            {
                game.damageNumbers.SpawnDamageNumber(1500000000f, Vector3.zero, false, TeamIndex.Monster, DamageColorIndex.Default);
            }
            finally
            {
                other.UnpatchAll("test.skip");
            }
            Assert.Empty(game.damageNumbers.spawned);
            Assert.Empty(World.Popups());
        }
    }

    public class TooltipTests
    {
        [Fact]
        public void NothingIsAddedWithStackTotalsOff()
        {
            Game game = World.NewGame();
            // With StackTotals off, the body text is exactly the game's description.
            HeroStatsPlugin.StackTotals.Value = false;
            Assert.Equal(Language.GetString("ITEM_STRIKETWICE_DESC"), game.ShowItem(game.strikeTwice, 3).bodyText);
        }

        [Fact]
        public void OneStackWithoutLuckGetsNoTotalsButItsDamage()
        {
            Game game = World.NewGame();
            // One stack with zero luck adds no totals block, but the current damage line (12 ×
            // 300% = 36) still appears.
            string text = World.Plain(game.ShowItem(game.strikeTwice, 1).bodyText);
            Assert.DoesNotContain("Всего", text);
            Assert.Contains("300%: ~36", text);
        }

        [Fact]
        public void ListedItemsStackByTheirMode()
        {
            Game game = World.NewGame();
            // A catalog item named Bear is added here. It stacks the way StackMode 1 does in
            // StackTextTests, so 15% at 3 stacks becomes 0.45/1.45 = 31,03%, written with a
            // decimal comma.
            Language.strings["ITEM_BEAR_DESC"] = "Block 15% <style=cStack>(+15% per stack)</style> of hits.";
            ItemCatalog.itemDefs.Add(new ItemDef { name = "Bear", descriptionToken = "ITEM_BEAR_DESC" });
            Assert.Contains("= 31,03%", game.ShowItem((ItemIndex)(ItemCatalog.itemDefs.Count - 1), 3).bodyText);
        }

        [Fact]
        public void NewCountKeepsTheGamesTextAsBaseAndTheGamesOverridePassesThrough()
        {
            Game game = World.NewGame();
            TooltipProvider tooltip = game.ShowItem(game.strikeTwice, 3);
            tooltip.GetComponent<ItemIcon>().SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = game.strikeTwice, stackCount = 4 });
            string text = World.Plain(tooltip.bodyText);
            // Splitting on Всего into two parts means there is exactly one totals block. The count
            // of 4 is built from the game's text, not layered on the earlier annotated one.
            Assert.Equal(2, text.Split("Всего").Length);
            Assert.Contains("Всего за 4 шт.:\n10% (+10% per stack) = 40%", text);

            // An override set by the game is returned unchanged, even after a luck change that
            // would otherwise rebuild the text.
            tooltip.overrideBodyText = "Текст игры";
            game.player.luck = 2f;
            Assert.Equal("Текст игры", tooltip.bodyText);
        }
    }
}
