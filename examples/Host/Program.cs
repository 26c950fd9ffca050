// examples/Host: the shortest host that does the mod loader's and the game's part. It loads the
// plug-in as the loader does, sets up the game stand-in, plays each job once and prints what a
// player would see; every printed result is computed by the plug-in.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

// Runs each job once, top to bottom, against one shared Game. The plug-in is loaded first so its
// Awake runs before the game state exists. Each block then feeds input, advances the player loop
// with Frames.Step so that Update and LateUpdate run, and prints through Show. The blocks share
// state, so their order matters: the server flag is switched off to show the client's side and
// switched back before the wallet changes.
Game.LoadPlugin();
Game game = new Game();
Frames.Step(0.3f);
Show("Stats panel", game.PanelText.text);

// The key is held only during this step, so two steps with F2 make two separate presses.
Frames.Step(0.1f, KeyCode.F2);
Show("F2 pressed: panel shown", game.PanelText.gameObject.activeSelf.ToString());
Frames.Step(0.1f, KeyCode.F2);
Show("F2 pressed again: panel shown", game.PanelText.gameObject.activeSelf.ToString());

Vector3 corner = Game.Find(game.hud.transform, "HeroStatsPanel").transform.position;
Show("Panel's top-left corner (Anchor = Coins, under the lunar coins at y 1000)", corner.x + ", " + corner.y);

GlobalEventManager.RaiseClientDamageNotified(new DamageDealtMessage { attacker = game.body.gameObject, damage = 300f });
GlobalEventManager.RaiseClientDamageNotified(new DamageDealtMessage { attacker = game.body.gameObject, damage = 200f });
GlobalEventManager.RaiseClientDamageNotified(new DamageDealtMessage { attacker = game.minion.gameObject, damage = 900f });
Frames.Step(0.3f);
Show("Hits of 300 and 200 from the player and 900 from its drone (IncludeMinions off)", PanelLines("DPS", "Макс"));

// Two gifts of 1,500,000,000 add up to 3,000,000,000, within the uint wallet's limit of
// 4,294,967,295.
game.player.GiveMoney(1500000000, false);
game.player.GiveMoney(1500000000, false);
Frames.Step(0.3f);
Show("Given 3,000,000,000 gold: wallet " + game.player.money, "money counter " + game.hud.moneyText.targetText.text + "\n" + PanelLines("Золото"));
NetworkServer.active = false;
Frames.Step(0.3f);
Show("The client's view, with the bank it received", "money counter " + game.hud.moneyText.targetText.text);
NetworkServer.active = true;
// Leaves 1,800,000,000 in the wallet.
game.player.money -= 1200000000;
Frames.Step(0.3f);
Show("Spent 1,200,000,000: wallet " + game.player.money, "money counter " + game.hud.moneyText.targetText.text);

TooltipProvider tooltip = game.ShowItem(game.strikeTwice, 3);
Show("Tooltip of 3 StrikeTwice", tooltip.bodyText);
// The same tooltip is read again, not rebuilt, because bodyText is computed on each read.
game.player.luck = 1f;
Show("The same tooltip with luck 1", tooltip.bodyText);
Show("Tooltip of 3 sale stars", game.ShowItem(game.saleStar, 3).bodyText);

Show("Health bar", game.HealthText.text);

game.damageNumbers.SpawnDamageNumber(1500000000f, new Vector3(0f, 0f, 10f), true, TeamIndex.Monster, DamageColorIndex.Default);
game.damageNumbers.SpawnDamageNumber(100f, new Vector3(0f, 0f, 10f), false, TeamIndex.Monster, DamageColorIndex.Default);
// Looks up the static field named instance by type name and field name through reflection.
Component bigNumbers = (Component)AccessTools.Field(AccessTools.TypeByName("HeroStats.BigNumbers"), "instance").GetValue(null);
TextMeshPro popup = bigNumbers.GetComponentInChildren<TextMeshPro>(true);
Show("Damage numbers of 1,500,000,000 (crit) and 100", "game's popups: " + string.Join(", ", game.damageNumbers.spawned) + "\nplug-in's popup: " + popup.text);
Frames.Step(0.9f);
Show("The plug-in's popup after 0.9 s", "height " + popup.transform.position.y.ToString("0.##") + ", alpha " + popup.color.a.ToString("0.##"));
Frames.Step(0.4f);
Show("After 1.3 s: popup shown", popup.gameObject.activeSelf.ToString());

string PanelLines(params string[] labels)
{
    // Keeps, in order, each panel line that contains any of the labels as a substring.
    return string.Join("\n", game.PanelText.text.Split('\n').Where(line => labels.Any(line.Contains)));
}

static void Show(string title, string text)
{
    Console.WriteLine("== " + title);
    // Drops every rich-text tag, such as <style=cIsDamage>, before printing.
    Console.WriteLine(Regex.Replace(text, "<[^>]*>", ""));
    Console.WriteLine();
}
