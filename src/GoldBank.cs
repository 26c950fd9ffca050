/*
 * Keeps each player's wallet at or below 2,000,000,000 on the server and moves any excess into a
 * per-master bank of doubles. When a money write leaves the wallet under 1,000,000,000, gold is
 * moved back out of the bank. Harmony prefixes on both give-money methods cut the incoming amount
 * down to the cap, and a postfix on the money setter does the refills. Every bank change is sent
 * to the owning client, which keeps one mirrored balance. Total adds wallet and bank together, and
 * a MoneyText postfix puts that sum on the HUD.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace HeroStats
{
    // Прячет излишки сверх 2 млрд (HUD и подбор не умеют показывать и тратить больше)
    // во внутренний банк и возвращает, как только в кошельке снова станет меньше 1 млрд.
    internal class BankMessage : MessageBase
    {
        /// <summary>
        /// Bank balance sent to the owning client; Serialize and Deserialize write and read one
        /// double in the same order.
        /// </summary>
        public double value;
        public override void Serialize(NetworkWriter writer) { writer.Write(value); }
        public override void Deserialize(NetworkReader reader) { value = reader.ReadDouble(); }
    }

    internal static class GoldBank
    {
        /// <summary>
        /// Highest value the wallet is allowed to hold; anything above it goes to the bank.
        /// </summary>
        private const uint MoneyCap = 2000000000;
        /// <summary>
        /// Refill starts only below this value, so a wallet between the two limits is left as it is
        /// even while the bank holds gold.
        /// </summary>
        private const uint RefillBelow = 1000000000;
        /// <summary>
        /// Message id used both to register the client handler and to send balances, so both sides
        /// must use this same value.
        /// </summary>
        private const short MsgBank = 18800;

        /// <summary>
        /// Server-side balances keyed by master; entries are removed only by Reset.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, double> bank = new Dictionary<CharacterMaster, double>();
        /// <summary>
        /// Client copy of its own balance; each received message overwrites it.
        /// </summary>
        private static double clientBank;
        /// <summary>
        /// True while SetWallet writes the money property, so the give and setter patches ignore
        /// the mod's own writes instead of re-entering themselves.
        /// </summary>
        private static bool adjusting;

        public static void Patch(Harmony harmony)
        {
            // Harmony binds the ref uint amount parameter by name, so both patched give methods
            // must call their gold argument amount for one prefix to serve them.
            HarmonyMethod prefix = new HarmonyMethod(typeof(GoldBank), "GiveMoneyPrefix");
            harmony.Patch(AccessTools.Method(typeof(CharacterMaster), "GiveMoney", new[] { typeof(uint), typeof(bool) }), prefix: prefix);
            harmony.Patch(AccessTools.Method(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock", new[] { typeof(uint) }), prefix: prefix);
            harmony.Patch(AccessTools.PropertySetter(typeof(CharacterMaster), "money"),
                postfix: new HarmonyMethod(typeof(GoldBank), "SetMoneyPostfix"));
            harmony.Patch(AccessTools.Method(typeof(MoneyText), "Update"),
                postfix: new HarmonyMethod(typeof(GoldBank), "MoneyTextPostfix"));
        }

        /// <summary>
        /// Runs at run start: drops every server balance, zeroes the client copy and registers the
        /// message handler again.
        /// </summary>
        public static void Reset()
        {
            bank.Clear();
            clientBank = 0;
            RegisterClientHandler();
        }

        /// <summary>
        /// Does nothing when there is no NetworkManager or no client; it is called again at run
        /// start and at each stage start.
        /// </summary>
        public static void RegisterClientHandler()
        {
            NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
            if (client != null)
            {
                client.RegisterHandler(MsgBank, OnClientBank);
            }
        }

        /// <summary>
        /// The server reads the real balance. A client knows only its own balance, so for any other
        /// master it returns just the wallet. A null master gives 0.
        /// </summary>
        public static double Total(CharacterMaster master)
        {
            if (master == null)
            {
                return 0;
            }
            double banked = 0;
            if (NetworkServer.active)
            {
                bank.TryGetValue(master, out banked);
            }
            else if (master == HeroStatsPlugin.LocalMaster())
            {
                banked = clientBank;
            }
            return master.money + banked;
        }

        /// <summary>
        /// Runs only on the server. Example: wallet 1,900,000,000 and amount 300,000,000 give after
        /// = 2,200,000,000, so 200,000,000 is banked and amount becomes 100,000,000, which leaves
        /// the wallet exactly at the cap.
        /// </summary>
        private static void GiveMoneyPrefix(CharacterMaster __instance, ref uint amount)
        {
            if (!NetworkServer.active || adjusting)
            {
                return;
            }
            uint current = __instance.money;
            // A wallet already above the cap is first trimmed down into the bank, so the
            // arithmetic below can assume current is at most the cap.
            if (current > MoneyCap)
            {
                AddBank(__instance, current - MoneyCap);
                SetWallet(__instance, MoneyCap);
                current = MoneyCap;
            }
            // The sum is done in ulong so that a large amount cannot wrap around uint before it is
            // compared.
            ulong after = (ulong)current + amount;
            if (after <= MoneyCap)
            {
                return;
            }
            AddBank(__instance, after - MoneyCap);
            amount = MoneyCap - current;
        }

        /// <summary>
        /// Runs after every money write that is not the mod's own. Example: wallet 400,000,000 and
        /// bank 5,000,000,000 give a refill of 1,600,000,000, ending with wallet 2,000,000,000 and
        /// bank 3,400,000,000.
        /// </summary>
        private static void SetMoneyPostfix(CharacterMaster __instance)
        {
            if (!NetworkServer.active || adjusting)
            {
                return;
            }
            double banked;
            // Balances under one whole coin are treated as empty.
            if (!bank.TryGetValue(__instance, out banked) || banked < 1)
            {
                return;
            }
            uint current = __instance.money;
            if (current >= RefillBelow)
            {
                return;
            }
            // The refill is at most cap minus current, so the cast to uint cannot overflow.
            uint refill = (uint)Math.Min(banked, MoneyCap - current);
            SetWallet(__instance, current + refill);
            AddBank(__instance, -(double)refill);
        }

        private static void SetWallet(CharacterMaster master, uint value)
        {
            adjusting = true;
            // The finally block clears the flag even if the setter throws, so later money writes
            // are not ignored.
            try { master.money = value; } finally { adjusting = false; }
        }

        private static void AddBank(CharacterMaster master, double delta)
        {
            double current;
            bank.TryGetValue(master, out current);
            // Clamped at zero, so a withdrawal can never leave a negative balance.
            current = Math.Max(0, current + delta);
            bank[master] = current;
            SendBank(master, current);
        }

        /// <summary>
        /// Only player masters with a client connection get updates; minion and AI balances stay on
        /// the server.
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
            clientBank = netMsg.ReadMessage<BankMessage>().value;
        }

        /// <summary>
        /// Runs after the game's Update and finds the HUD that owns this money text. It then
        /// replaces the shown amount with wallet plus bank, writing only when the string changed.
        /// </summary>
        private static void MoneyTextPostfix(MoneyText __instance)
        {
            if (__instance.targetText == null)
            {
                return;
            }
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
                if (__instance.targetText.text != text)
                {
                    __instance.targetText.text = text;
                }
                return;
            }
        }
    }
}
