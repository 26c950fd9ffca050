/*
 * Gives each test a shared world: the plug-in is loaded once, lazily, with its console log
 * captured, and each test gets a new Game after every setting is put back to its default. Helpers
 * use Harmony's Traverse to read private static state, namely the plug-in's line toggles and the
 * popup container. Plain strips tags so tests can compare visible text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Xunit;

// The plug-in and Harmony keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeroStats.Tests
{
    /// <summary>
    /// The plug-in, loaded once per run as the loader does, and a new game for each test with the
    /// settings back at their defaults.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// Lazy makes the load run once per test run, however many tests ask for it; the finally
        /// block restores the real console even if loading throws.
        /// </summary>
        private static readonly Lazy<string> loadLog = new Lazy<string>(() =>
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { Game.LoadPlugin(); } finally { Console.SetOut(console); }
            return log.ToString();
        });

        public static string LoadLog => loadLog.Value;

        public static Dictionary<string, ConfigEntry<bool>> Lines =>
            Traverse.Create(typeof(HeroStatsPlugin)).Field("lines").GetValue<Dictionary<string, ConfigEntry<bool>>>();

        public static Game NewGame()
        {
            // Reading the lazy value first makes sure the plug-in is loaded before its settings
            // are written.
            _ = loadLog.Value;
            HeroStatsPlugin.ShowPanel.Value = true;
            HeroStatsPlugin.English.Value = false;
            HeroStatsPlugin.Anchor.Value = HeroStatsPlugin.PanelAnchor.Coins;
            HeroStatsPlugin.OffsetX.Value = 0f;
            HeroStatsPlugin.OffsetY.Value = 6f;
            HeroStatsPlugin.DpsWindow.Value = 5f;
            HeroStatsPlugin.IncludeMinions.Value = false;
            HeroStatsPlugin.StackTotals.Value = true;
            HeroStatsPlugin.ItemDamage.Value = true;
            HeroStatsPlugin.SplitHealthBar.Value = true;
            HeroStatsPlugin.SplitItemHealth.Value = true;
            HeroStatsPlugin.RoundHealthBar.Value = true;
            HeroStatsPlugin.BigDamageNumbers.Value = true;
            // Every line toggle is turned on except "ItemTiers", which starts off.
            foreach (KeyValuePair<string, ConfigEntry<bool>> line in Lines) line.Value.Value = line.Key != "ItemTiers";
            return new Game();
        }

        /// <summary>
        /// For example, "&lt;b&gt;12&lt;/b&gt; dmg" becomes "12 dmg".
        /// </summary>
        public static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");

        /// <summary>
        /// The plug-in's damage popups now on screen.
        /// </summary>
        public static TextMeshPro[] Popups()
        {
            BigNumbers numbers = Traverse.Create(typeof(BigNumbers)).Field("instance").GetValue<BigNumbers>();
            // With no instance yet, there are no popups to return.
            if (numbers == null) return new TextMeshPro[0];
            // Inactive children are skipped, so only shown popups count.
            return Enumerable.Range(0, numbers.transform.childCount).Select(i => numbers.transform.GetChild(i).gameObject)
                .Where(popup => popup.activeSelf).Select(popup => popup.GetComponent<TextMeshPro>()).ToArray();
        }
    }
}
