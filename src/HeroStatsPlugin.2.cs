/*
 * Appends computed stack totals to item description text and formats numbers for English or
 * Russian output. Totals walks each bracketed stack note inside a cStack style tag and finds the
 * number written just before it. Total turns that number into the value for the given item count
 * under the chosen stacking mode, and Totals writes it as "= total" in white. It then adds totals
 * for stack phrases that have no brackets. When luck is nonzero and the text does not say luck is
 * ignored, chance percentages get an extra luck note from LuckyChance, which SaleStar also uses
 * for chest odds. The class keeps no mutable state; every regex is static and compiled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HeroStats
{
    // ------------------------------------------------------------------
    //  Итоговые значения для заметок о стаках в описаниях предметов:
    //  "10% <style=cStack>(+2% за шт)</style> = 20%"
    // ------------------------------------------------------------------

    internal enum StackMode { Linear = 0, Hyperbolic = 1, Exponential = 2, Compound = 3 }

    /// <summary>
    /// Every method takes an english flag that picks the wording, separators and suffixes; with it
    /// false, the Russian forms are used.
    /// </summary>
    internal static class StackText
    {
        // Заметка о стаке: "(+2% за шт)" — знак и размер прироста
        private static readonly Regex StackNote = new Regex(
            @"<style=cStack>(?<pre>[^(<]*)\(\s*(?<sign>[+\-−])\s*\$?(?<per>\d+(?:[.,]\d+)?)(?<perPct>%?)[^)]*\)(?<post>[^<]*)</style>",
            RegexOptions.Compiled);

        // Заметка о стаке фразой, без скобок, с процентом внутри
        private static readonly Regex SentenceNote = new Regex(
            @"<style=cStack>(?<text>[^(<]*?)(?<num>\d+(?:[.,]\d+)?)%(?<rest>[^(<]*)</style>",
            RegexOptions.Compiled);

        // Число со знаком, необязательным "$" и процентом: "+$3", "-10%"
        private static readonly Regex NumberPattern = new Regex(
            @"[+\-]?\$?\d+(?:[.,]\d+)?%?", RegexOptions.Compiled);
        /// <summary>
        /// Used both to strip tags and, through a same-length run of spaces, to hide them so that
        /// match indices stay valid in the original text.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Matches a period, a closing color tag, then a second period, which appears when a total
        /// is inserted right before a sentence's final period.
        /// </summary>
        private static readonly Regex DoubleDot = new Regex(@"\.(</color>)\.", RegexOptions.Compiled);

        /// <summary>Описание с дописанными итогами стаков, или null, если дописывать нечего.</summary>
        public static string Totals(string description, int count, StackMode mode, float luck, bool english)
        {
            // A count below 1 has no stack, so there is nothing to add.
            if (string.IsNullOrEmpty(description) || count < 1) return null;

            // шансы с учётом удачи — только если удача есть и описание не говорит, что она не влияет
            bool useLuck = luck != 0f && !IgnoresLuck.IsMatch(description);

            StringBuilder sb = new StringBuilder();
            int copied = 0;
            bool found = false;

            // The builder is filled piecewise: the text between the previous note and this one,
            // with the total placed right after the note.
            foreach (Match m in StackNote.Matches(description))
            {
                // An unparsable increment leaves copied unchanged, so this note's text is emitted
                // later as part of the next prefix or the remaining text.
                if (!TryParse(m.Groups["per"].Value, out double per)) continue;
                found = true;
                // Only an ASCII '+' counts as growth; '-' and the Unicode minus both give -1.
                double sign = m.Groups["sign"].Value == "+" ? 1 : -1;
                bool perPct = m.Groups["perPct"].Value == "%";

                string prefix = description.Substring(copied, m.Index - copied);

                // Последнее число перед заметкой — то, к которому она относится
                string masked = TagPattern.Replace(prefix, t => new string(' ', t.Length));
                MatchCollection numbers = NumberPattern.Matches(masked);
                if (numbers.Count > 0)
                {
                    Match num = numbers[numbers.Count - 1];
                    string text = num.Value;
                    bool basePct = text.EndsWith("%");
                    // If the number cannot be parsed, baseValue stays 0; the sign is stripped
                    // before parsing and reapplied on the next line.
                    TryParse(text.Trim('+', '-', '$', '%'), out double baseValue);
                    if (text.StartsWith("-")) baseValue = -baseValue;

                    string context = masked.Substring(0, num.Index);
                    // Only the current sentence is checked for a reduction word: the text after
                    // the last '.' before the number.
                    string word = context.Substring(context.LastIndexOf('.') + 1);
                    bool reduction = ReductionWord.IsMatch(word);

                    double total = Total(baseValue, per, sign, count, basePct, perPct, mode, reduction);

                    string before = prefix.Substring(0, num.Index);
                    sb.Append(useLuck ? AnnotateChances(before, luck, english) : before);
                    // The number and anything between it and the note are copied unchanged, so
                    // luck notes are only added before the base number.
                    sb.Append(prefix, num.Index, prefix.Length - num.Index);
                    sb.Append(m.Value);
                    sb.Append(" <color=#ffffff>= ");
                    // A leading '+' is kept only if the original number had one and the total is
                    // not negative.
                    if (text.StartsWith("+") && total >= 0) sb.Append('+');
                    if (text.Contains("$")) sb.Append('$');
                    sb.Append(FullNumber(total, english));
                    sb.Append(basePct ? "%" : UnitAfter(masked, num.Index + num.Length));
                    // при сложном стаке процента — ещё и итоговый множитель
                    if (mode == StackMode.Compound && basePct)
                        sb.Append(" (x").Append(FullNumber(reduction ? 1 - total / 100 : 1 + total / 100, english)).Append(')');
                    sb.Append("</color>");

                    // если число — шанс, дописываем шанс с учётом удачи
                    string after = description.Substring(m.Index + m.Length);
                    string tail = TagPattern.Replace(after, "");
                    // The chance test looks past the note: the text after it, with tags removed,
                    // is added to what follows the number.
                    if (useLuck && basePct && IsChance(masked.Substring(0, num.Index),
                        masked.Substring(num.Index + num.Length) + tail)) AppendLuck(sb, total, luck, english);
                }
                else
                {
                    // When no number precedes the note, the total is just the increment times the
                    // count, e.g. +5% at 3 stacks gives 15%.
                    sb.Append(useLuck ? AnnotateChances(prefix, luck, english) : prefix);
                    sb.Append(m.Value);
                    sb.Append(" <color=#ffffff>= ").Append(FullNumber(per * count, english));
                    if (perPct) sb.Append('%');
                    sb.Append("</color>");
                }

                copied = m.Index + m.Length;
            }

            string rest = description.Substring(copied);
            sb.Append(useLuck ? AnnotateChances(rest, luck, english) : rest);
            // Luck notes alone are enough to return a result, even if no stack note matched.
            if (useLuck && sb.ToString() != description) found = true; // удача дописала шансы

            // процент во фразе о стаке: итог за дополнительные штуки
            string result = SentenceNote.Replace(sb.ToString(), m =>
            {
                // Bracketed notes cannot match here, because the pattern forbids '(' before the
                // percent.
                if (!TryParse(m.Groups["num"].Value, out double per)) return m.Value;
                found = true;
                // The percent counts only the extra copies: 5% at 3 stacks gives "= 10%".
                return m.Value + " <color=#ffffff>= " + FullNumber(per * (count - 1), english) + "%</color>";
            });

            if (!found) return null;
            return DoubleDot.Replace(result, ".$1"); // "….</color>." — одна точка лишняя
        }

        // ------------------------------------------------------------------
        //  Удача: шанс срабатывания с учётом удачи
        // ------------------------------------------------------------------

        // описания, где сказано, что удача не влияет
        private static readonly Regex IgnoresLuck = new Regex(
            @"Unaffected by luck|удачи не учитывается",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // "…(of 3% chance)", "…with 20% chance", "…(3% chance)", "…вероятностью 10%"
        private static readonly Regex ChanceBefore = new Regex(
            @"(вероятност\w*|шанс\w*|chance)( (в|с|of|a|из))? ?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex ChanceAfter = new Regex(
            @"^ ?(вероятност|шанс|chance)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Whitespace is collapsed first, so line breaks or repeated spaces do not block the
        /// anchored keyword match on either side.
        /// </summary>
        private static bool IsChance(string before, string after)
        {
            return ChanceBefore.IsMatch(Spaces.Replace(before, " ").TrimEnd())
                || ChanceAfter.IsMatch(Spaces.Replace(after, " "));
        }

        /// <summary>
        /// Unsigned, so a sign before a percent is not part of the match and does not shift where
        /// the note is inserted.
        /// </summary>
        private static readonly Regex PercentPattern = new Regex(@"\d+(?:[.,]\d+)?%", RegexOptions.Compiled);
        private static readonly Regex ReductionWord = new Regex(
            @"сниж|уменьш|reduc|decreas", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static string AnnotateChances(string text, float luck, bool english)
        {
            // The masked copy has the same length as the text, so its match indices can be used to
            // insert into the original.
            string masked = TagPattern.Replace(text, t => new string(' ', t.Length));
            MatchCollection matches = PercentPattern.Matches(masked);
            if (matches.Count == 0) return text;

            StringBuilder sb = new StringBuilder(text);
            for (int i = matches.Count - 1; i >= 0; i--) // с конца — индексы не плывут
            {
                Match m = matches[i];
                int splice = m.Index + m.Length;
                // Only percents with a chance word right before or right after them get a note.
                if (!IsChance(masked.Substring(0, m.Index), masked.Substring(splice))) continue;

                // за процентом тут же могут следовать закрывающие теги ("10%</color> ...")
                int pos = splice;
                // The note goes after closing tags that follow the percent, so it sits outside the
                // number's color tag.
                Match tags = Regex.Match(text.Substring(splice), @"^(</[^>]*>)+");
                if (tags.Success) pos += tags.Length;

                TryParse(m.Value.TrimEnd('%'), out double pct);
                StringBuilder note = new StringBuilder();
                AppendLuck(note, pct, luck, english);
                sb.Insert(pos, note.ToString());
            }
            return sb.ToString();
        }

        // Что после числа — короткая единица или обычное слово: "м/с", "урона"
        private static string UnitAfter(string maskedRegion, int afterNumber)
        {
            string tail = maskedRegion.Substring(afterNumber);
            string trimmed = tail.TrimStart();
            int word = trimmed.IndexOfAny(new[] { ' ', '\u00A0', '\n' });
            string first = word < 0 ? trimmed : trimmed.Substring(0, word);
            first = first.TrimEnd(',', ';', ':');
            // Returns an empty unit for empty, digit-led or longer-than-7-character words, so
            // ordinary words are not repeated after the total.
            if (first.Length == 0 || first.Length > 7 || char.IsDigit(first[0])) return "";
            // Keeps one leading space only if the original text had whitespace after the number.
            return (tail.Length > 0 && char.IsWhiteSpace(tail[0]) ? " " : "") + first;
        }

        /// <summary>Шанс процента p при удаче luck: k=1+ceil(|luck|) бросков; при положительной удаче хватает одного успеха, иначе нужны все.</summary>
        public static double LuckyChance(double percent, float luck)
        {
            // The percent is clamped to 0–100 before being turned into a probability.
            double p = Math.Min(Math.Max(percent, 0), 100) / 100.0;
            // Any fractional luck rounds away from zero: luck 0.5 gives k=2, and luck 0 gives k=1,
            // which returns p unchanged.
            int k = 1 + (int)Math.Ceiling(Math.Abs(luck));
            // Example at 10%: luck 1 gives 1-0.9² = 19%, and luck -1 gives 0.1² = 1%.
            double chance = luck > 0 ? 1 - Math.Pow(1 - p, k) : Math.Pow(p, k);
            return 100 * chance;
        }

        private static void AppendLuck(StringBuilder sb, double percent, float luck, bool english)
        {
            sb.Append(" <color=#6fe8c4>(").Append(english ? "with luck " : "с удачей ")
              .Append(FullNumber(LuckyChance(percent, luck), english)).Append("%)</color>");
        }

        // ------------------------------------------------------------------
        //  Первый сундук на уровне: 2 предмета, далее шансы 30/15/1% на 3-й,
        //  4-й и 5-й предмет (с надбавкой от звёзд и с учётом удачи)
        // ------------------------------------------------------------------

        /// <summary>Шансы 3-го/4-го/5-го предмета и ожидаемое число предметов.</summary>
        public static string SaleStar(int stars, float luck, bool english)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(english ? "First chest of a stage drops " : "Первый сундук на уровне даёт ")
              .Append("<color=#ffffff>2</color>").Append(english ? " items." : " предмета.");
            // Fewer than 2 stars only produces the hint line.
            if (stars < 2) { sb.Append(english ? "\nWith 2+ stars it can drop up to 5." : "\nС 2+ звёздами может дать до 5."); return sb.ToString(); }

            // The bonus applies from 3 stars: 4 stars gives 100*(1-1/1.2) ≈ 16.67, which is added
            // to every base chance.
            double sale = stars >= 3 ? 100 * (1 - 1 / (stars * 0.05 + 1)) : 0;
            double[] bases = { 30, 15, 1 };
            double chance = 1; // шанс дойти до текущего предмета
            double expected = 2;
            for (int i = 0; i < bases.Length; i++)
            {
                // Each chance is computed per item, after the bonus is added and before the
                // product with the earlier items.
                double percent = LuckyChance(bases[i] + sale, luck);
                // Each later item needs every earlier one, so the chances are multiplied: with no
                // bonus and no luck that gives 30%, 4.5% and 0.045%.
                chance *= percent / 100;
                // The expected count is 2 plus the sum of these chained chances, e.g. 2.34545,
                // shown as "2.35".
                expected += chance;
                sb.Append('\n').Append(english ? "Item " : "").Append(i + 3).Append(english ? ": " : "-й предмет: ")
                  .Append("<color=#ffffff>").Append(FullNumber(chance * 100, english)).Append("%</color>");
            }
            sb.Append('\n').Append(english ? "Expected items: " : "В среднем предметов: ").Append("<color=#ffffff>")
              .Append(FullNumber(expected, english)).Append("</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the value for count stacks; the branches are tried in order and the last line is
        /// the linear fallback.
        /// </summary>
        private static double Total(double baseValue, double per, double sign, int count,
                                    bool basePct, bool perPct, StackMode mode, bool reduction)
        {
            if (basePct)
            {
                if (perPct && mode == StackMode.Compound)
                {
                    // сложный процент: рост (1+x)^n, снижение 1-(1-x)^n
                    if (!reduction) return 100 * (Math.Pow(1 + per / 100, count) - 1);
                    // The compound result depends only on the increment and count, e.g. 10% at 2
                    // stacks gives 21 for growth and 19 for a reduction.
                    return 100 * (1 - Math.Pow(1 - per / 100, count));
                }
            }

            if (perPct && !basePct)
            {
                if (sign < 0) return baseValue * Math.Pow(1 - per / 100, count - 1);
                // A percent increment on a flat base scales it: 12 with +50% at 3 stacks gives
                // 12*(1+0.5*2) = 24.
                return baseValue * (1 + per / 100 * (count - 1));
            }

            if (basePct && perPct && mode == StackMode.Hyperbolic)
                return 100 * (1 - 1 / (1 + per / 100 * count));

            if (basePct && perPct && mode == StackMode.Exponential)
                return 100 * (1 - (1 - baseValue / 100) * Math.Pow(1 - per / 100, count - 1));

            // Example: 10% with +2% per stack at 5 stacks gives 18.
            return baseValue + sign * per * (count - 1);
        }

        /// <summary>Полное число с разделителем разрядов на языке игры: "15 788,92" или "15,788.92"; от 1e15 — короткая запись.</summary>
        public static string FullNumber(double value, bool english)
        {
            if (Math.Abs(value) >= 1e15) return Short(value, english);

            NumberFormatInfo nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            nf.NumberGroupSeparator = english ? "," : "\u00A0";
            nf.NumberDecimalSeparator = english ? "." : ",";

            // Values within 0.005 of an integer are printed without decimals.
            bool whole = Math.Abs(value - Math.Round(value)) < 0.005;
            return value.ToString(whole ? "#,0" : "#,0.##", nf);
        }

        // Сокращения разрядов: от "тыс." до "септлн"
        private static readonly string[] SuffixRu = { "", " тыс.", " млн", " млрд", " трлн", " квадрлн", " квинтлн", " секстлн", " септлн" };
        private static readonly string[] SuffixEn = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp" };

        /// <summary>Короткая запись крупных чисел: "1.50K", "2.00 млн".</summary>
        public static string Short(double value, bool english)
        {
            string[] names = english ? SuffixEn : SuffixRu;
            double number = Math.Abs(value);
            int tier = 0;
            // The loop stops at the last suffix, so larger values keep growing in the leading
            // number.
            while (number >= 1000 && tier < names.Length - 1) { number /= 1000; tier++; }
            double signed = Math.Sign(value) * number;
            // Invariant culture gives a decimal point in both languages, unlike FullNumber.
            string s = signed.ToString(tier == 0 ? "0.##" : "0.00", CultureInfo.InvariantCulture);
            return s + names[tier];
        }

        private static bool TryParse(string text, out double value)
        {
            // Replacing the comma lets "2,5" parse as 2.5 in invariant culture.
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
