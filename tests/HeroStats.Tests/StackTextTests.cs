/*
 * Calls StackText's helpers directly with fixed descriptions, stack counts, modes and luck,
 * without any game objects. It checks the totals annotation, lucky chance rolls, sale star odds,
 * number formatting and the extraction of damage percentages.
 */
using System.Linq;
using Xunit;

namespace HeroStats.Tests
{
    public class StackTextTests
    {
        /// <summary>
        /// All cases use three stacks. Mode 0 adds (5 × 3 = 15), mode 1 gives 0.45/1.45 = 31.03%,
        /// and mode 2 gives 1 - 0.9³ = 27.1%. Mode 3 compounds to 1.1³ = 1.331, or 0.9³ = 0.729 for
        /// a reduction. The heal notes give 10 + 2 × 2 = 14 and 10 × 0.8² = 6.4. Luck 1 turns 10%
        /// into 1 - 0.9² = 19%, while text that is unaffected by luck, or has nothing to annotate,
        /// gives null.
        /// </summary>
        [Theory]
        [InlineData("Gain +5 armor <style=cStack>(+5 per stack)</style>.", 0, 0f, "= +15 armor")]
        [InlineData("Block 15% <style=cStack>(+15% per stack)</style> of hits.", 1, 0f, "= 31.03%")]
        [InlineData("Cut cooldowns to 10% <style=cStack>(+10% per stack)</style>.", 2, 0f, "= 27.1%")]
        [InlineData("Increase damage by 10% <style=cStack>(+10% per stack)</style>.", 3, 0f, "= 33.1% (x1.33)")]
        [InlineData("Reduce damage taken by 10% <style=cStack>(+10% per stack)</style>.", 3, 0f, "= 27.1% (x0.73)")]
        [InlineData("Reduces nothing. Increase damage by 10% <style=cStack>(+10% per stack)</style>.", 3, 0f, "= 33.1% (x1.33)")]
        [InlineData("Heal 10 <style=cStack>(+20% per stack)</style> health.", 0, 0f, "= 14</color>")]
        [InlineData("Heal 10 <style=cStack>(-20% per stack)</style> health.", 0, 0f, "= 6.4</color>")]
        [InlineData("<style=cStack>(+2 per stack)</style> extra jumps.", 0, 0f, "</style> <color=#ffffff>= 6</color> extra")]
        [InlineData("Gain armor. <style=cStack>Each stack adds 5% more</style>.", 0, 0f, "</style> <color=#ffffff>= 10%</color>.")]
        [InlineData("Gain a <style=cIsDamage>10%</style> chance to stun.", 0, 1f, "10%</style> <color=#6fe8c4>(with luck 19%)</color> chance")]
        [InlineData("Gain a 10% chance to stun. Unaffected by luck.", 0, 1f, null)]
        [InlineData("Plain words.", 0, 0f, null)]
        public void TotalsAnnotateStackNotesByModeAndChancesByLuck(string description, int mode, float luck, string expected)
        {
            string totals = StackText.Totals(description, 3, (StackMode)mode, luck, true);
            if (expected == null)
            {
                Assert.Null(totals);
            }
            else
            {
                Assert.Contains(expected, totals);
            }
        }

        /// <summary>
        /// Luck 1 keeps the better of two rolls: 1 - 0.75² = 0.4375. Luck -1 keeps the worse: 0.25²
        /// = 0.0625.
        /// </summary>
        [Theory]
        [InlineData(1f, 43.75)]
        [InlineData(0f, 25)]
        [InlineData(-1f, 6.25)]
        public void LuckyChanceKeepsTheBestRollForGoodLuckAndTheWorstForBad(float luck, double expected)
        {
            Assert.Equal(expected, StackText.LuckyChance(25, luck), 6);
        }

        /// <summary>
        /// One star gets only the hint line. From two stars the per-item odds are listed, and four
        /// stars raise the third item's chance from 30% to 46.67%.
        /// </summary>
        [Fact]
        public void SaleStarOddsStartAtTwoStarsAndGainABonusFromThree()
        {
            Assert.EndsWith("With 2+ stars it can drop up to 5.", StackText.SaleStar(1, 0f, true));
            Assert.EndsWith("Item 3: 30%\nItem 4: 4.5%\nItem 5: 0.05%\nExpected items: 2.35", World.Plain(StackText.SaleStar(2, 0f, true)));
            Assert.Contains("Item 3: 46.67%", World.Plain(StackText.SaleStar(4, 0f, true)));
        }

        /// <summary>
        /// The Russian full format groups digits with a non-breaking space and uses a decimal
        /// comma, and 20.001 drops its tiny fraction. 1.5e27 is written as 1500.00Sp rather than
        /// taking a further suffix.
        /// </summary>
        [Fact]
        public void NumbersAreWrittenInFullOrShortInEitherLanguage()
        {
            Assert.Equal("1\u00a0234,5", StackText.FullNumber(1234.5, false));
            Assert.Equal("1,234.5", StackText.FullNumber(1234.5, true));
            Assert.Equal("20", StackText.FullNumber(20.001, true));
            Assert.Equal("1.50Qa", StackText.FullNumber(1.5e15, true));
            Assert.Equal("2.00 млн", StackText.Short(2e6, false));
            Assert.Equal("-1.50K", StackText.Short(-1500, true));
            Assert.Equal("12.35", StackText.Short(12.345, true));
            Assert.Equal("1500.00Sp", StackText.Short(1.5e27, true));
        }

        /// <summary>
        /// Each pair is percent:flag, where the flag is true for a TOTAL damage figure. At three
        /// stacks, 100% + 50% × 2 = 200. Chance, reduction and max-health percentages are left out.
        /// </summary>
        [Theory]
        [InlineData("strike for <style=cIsDamage>300%</style> TOTAL damage.", 1, "300:True")]
        [InlineData("fire for 100% <style=cStack>(+50% per stack)</style> damage.", 3, "200:False")]
        [InlineData("have a chance of 15% damage.", 1, "")]
        [InlineData("gain 10% damage reduction.", 1, "")]
        [InlineData("deal 5% damage of their max health.", 1, "")]
        public void DamageValuesKeepOnlyPercentagesOfDamage(string description, int count, string expected)
        {
            Assert.Equal(expected, string.Join(";", StackText.DamageValues(description, count).Select(v => v.Key + ":" + v.Value)));
        }
    }
}
