/*
 * Adds stacked totals, luck-adjusted chances and damage percentages to item and skill
 * descriptions, draws very large damage popups in place of the game's own, and rewrites the HUD
 * health numbers. StackText works on rich-text description strings. Totals finds each stack note,
 * pairs it with the last number before it, computes the total through Total according to a
 * StackMode, and formats the result with FullNumber. DamageValues and SaleStar reuse the same
 * parsing and luck helpers. BigNumbers is installed by Patch as a Harmony prefix on damage-number
 * spawning and keeps one persistent component that pools and animates TextMeshPro popups in
 * LateUpdate, while HealthBarText is attached once per HUD health bar by Attach and rewrites its
 * labels every LateUpdate from the bar's HealthComponent and the plugin settings.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace HeroStats {
    /// <summary>
    /// Static helpers that parse description rich text; each regex runs either on text with tags
    /// removed or on text with tags masked by spaces, the latter wherever indices must still line
    /// up with the raw string.
    /// </summary>
    internal static class StackText {
        /// <summary>
        /// Matches a whole stack note holding a parenthesised signed per-stack value, e.g.
        /// "&lt;style=cStack&gt;(+10% per stack)&lt;/style&gt;" gives sign "+", per "10" and perPct
        /// "%"; the sign group also accepts the Unicode minus.
        /// </summary>
        private static readonly Regex StackNote = new Regex(
            @"<style=cStack>(?<pre>[^(<]*)\(\s*(?<sign>[+\-−])\s*\$?(?<per>\d+(?:[.,]\d+)?)(?<perPct>%?)[^)]*\)(?<post>[^<]*)</style>",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a stack note written as a sentence with a percentage and no parentheses; the
        /// parenthesised notes cannot match it because they contain "(".
        /// </summary>
        private static readonly Regex SentenceNote = new Regex(
            @"<style=cStack>(?<text>[^(<]*?)(?<num>\d+(?:[.,]\d+)?)%(?<rest>[^(<]*)</style>",
            RegexOptions.Compiled);
        /// <summary>
        /// A number token with optional sign, dollar mark, decimal part and percent sign, e.g.
        /// "+$25" or "12.5%".
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(@"[+\-]?\$?\d+(?:[.,]\d+)?%?", RegexOptions.Compiled);
        /// <summary>
        /// Any tag; Totals and AnnotateChances replace each one with the same count of spaces so
        /// match indices stay valid in the raw text.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// A period, a closing color tag and another period; Totals collapses this to
        /// ".&lt;/color&gt;" when an appended unit such as "шт." meets the sentence's own period.
        /// </summary>
        private static readonly Regex DoubleDot = new Regex(@"\.(</color>)\.", RegexOptions.Compiled);
        // text after a percentage that makes it a damage value: "20% урон", "20% TOTAL damage"
        private static readonly Regex DamageAfter = new Regex(
            @"^\s*(?:\(\s*\+\s*(?<per>\d+(?:[.,]\d+)?)%[^)]*\)\s*)?" +
            @"(?<total>ОБЩЕГО\s+|общего\s+|TOTAL\s+)?" +
            @"(?:базового\s+|base\s+)?(?:урон|damage)" +
            @"(?!\s+reduction)(?!\w*\s+(?:от\s+максимальн|of\s+(?:your\s+|their\s+)?max))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Descriptions containing this phrase get no luck annotations even when luck is nonzero.
        /// </summary>
        private static readonly Regex IgnoresLuck = new Regex(
            "Unaffected by luck|удачи не учитывается", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// A chance word at the end of the text before a percentage, optionally followed by one
        /// short preposition, e.g. "chance of 25%".
        /// </summary>
        private static readonly Regex ChanceBefore = new Regex(
            "(вероятност\\w*|шанс\\w*|chance)( (в|с|of|a|из))? ?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A chance word right after a percentage, e.g. "25% chance".
        /// </summary>
        private static readonly Regex ChanceAfter = new Regex(
            @"^ ?(вероятност|шанс|chance)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A bare percentage used by DamageValues and AnnotateChances; unlike NumberPattern it
        /// takes no sign or dollar mark.
        /// </summary>
        private static readonly Regex PercentPattern = new Regex(@"\d+(?:[.,]\d+)?%", RegexOptions.Compiled);
        /// <summary>
        /// Word stems that mark a percentage as a reduction, which flips the Compound formula in
        /// Total and the multiplier shown after the total.
        /// </summary>
        private static readonly Regex ReductionWord = new Regex(
            "сниж|уменьш|reduc|decreas", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Russian suffixes for Short, one per power of 1000; index 0 is empty for values under
        /// 1000.
        /// </summary>
        private static readonly string[] SuffixRu = {
            "", " тыс.", " млн", " млрд", " трлн", " квадрлн", " квинтлн", " секстлн", " септлн"
        };
        /// <summary>
        /// English counterparts of SuffixRu, kept at the same length and order because Short
        /// indexes either array with the same counter.
        /// </summary>
        private static readonly string[] SuffixEn = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp" };

        /// <summary>
        /// Returns the description with "= total" added after each stack note, or null when no
        /// note, sentence note or luck annotation was produced. Example: "Gain 10% attack speed
        /// &lt;style=cStack&gt;(+10% per stack)&lt;/style&gt;" with count 3 in Linear mode gains "=
        /// 30%".
        /// </summary>
        public static string Totals(string description, int count, StackMode mode, float luck,
                                    bool english) {
            if (string.IsNullOrEmpty(description) || count < 1) {
                return null;
            }
            bool ignoresLuck = IgnoresLuck.IsMatch(description);
            bool luckOn = luck != 0f && !ignoresLuck;
            StringBuilder sb = new StringBuilder();
            // pos marks the end of the previous stack note, so each note looks for its base number
            // only in the text since the last one.
            int pos = 0;
            bool found = false;
            foreach (Match m in StackNote.Matches(description)) {
                // A note whose per-stack value fails to parse is not consumed; its text is copied
                // later as part of the next segment or the tail.
                if (!TryParse(m.Groups["per"].Value, out double per)) {
                    continue;
                }
                found = true;
                // Anything other than "+", including "-" and the Unicode minus, counts as
                // negative.
                double sign = m.Groups["sign"].Value == "+" ? 1 : -1;
                bool perPct = m.Groups["perPct"].Value == "%";
                string before = description.Substring(pos, m.Index - pos);
                // Tags are masked, not removed, so positions found in masked apply directly to
                // before.
                string masked = TagPattern.Replace(before, match => new string(' ', match.Length));
                MatchCollection numbers = NumberPattern.Matches(masked);
                if (numbers.Count > 0) {
                    // The base value is the last number before the note, e.g. the "10%" in "Gain
                    // 10% attack speed (+10% per stack)".
                    Match last = numbers[numbers.Count - 1];
                    string token = last.Value;
                    bool pct = token.EndsWith("%");
                    // Sign, dollar and percent marks are trimmed before parsing and a leading
                    // minus is reapplied after; if parsing fails the base stays 0.
                    TryParse(token.Trim('+', '-', '$', '%'), out double baseValue);
                    if (token.StartsWith("-")) {
                        baseValue = -baseValue;
                    }
                    string between = masked.Substring(0, last.Index);
                    // Only the sentence holding the base number is searched for reduction words;
                    // with no period, the whole region before the number is used.
                    string sentence = between.Substring(between.LastIndexOf('.') + 1);
                    bool reduction = ReductionWord.IsMatch(sentence);
                    double total = Total(baseValue, per, sign, count, pct, perPct, mode, reduction);
                    // Only the text before the base number gets chance annotations; the number and
                    // the words up to the note are copied unchanged so the note stays next to its
                    // base.
                    string prefix = before.Substring(0, last.Index);
                    sb.Append(luckOn ? AnnotateChances(prefix, luck, english) : prefix);
                    sb.Append(before, last.Index, before.Length - last.Index);
                    sb.Append(m.Value);
                    sb.Append(" <color=#ffffff>= ");
                    // A plus sign is kept only when the base carried one and the total is not
                    // negative.
                    if (token.StartsWith("+") && total >= 0) {
                        sb.Append('+');
                    }
                    if (token.Contains("$")) {
                        sb.Append('$');
                    }
                    sb.Append(FullNumber(total, english));
                    // Non-percent totals reuse the unit word that followed the base number, e.g.
                    // the "шт." after "2".
                    sb.Append(pct ? "%" : UnitAfter(masked, last.Index + last.Length));
                    // Compounding percentages also show a multiplier, e.g. a 33.1% total shows
                    // "(x1.33)", or "(x0.67)" as a reduction.
                    if (mode == StackMode.Compound && pct) {
                        sb.Append(" (x").Append(FullNumber(reduction ? 1 - total / 100 : 1 + total / 100,
                                                           english)).Append(')');
                    }
                    sb.Append("</color>");
                    // The text after the note, stripped of tags, extends the lookahead so a chance
                    // word following the note still marks the base as a chance.
                    string plainRest = TagPattern.Replace(
                        description.Substring(m.Index + m.Length), "");
                    if (luckOn && pct && IsChance(masked.Substring(0, last.Index),
                                                 masked.Substring(last.Index + last.Length) + plainRest)) {
                        AppendLuck(sb, total, luck, english);
                    }
                } else {
                    // No number precedes the note, so the per-stack value alone is multiplied by
                    // the count, e.g. "(+5)" at 4 stacks shows "= 20".
                    sb.Append(luckOn ? AnnotateChances(before, luck, english) : before);
                    sb.Append(m.Value);
                    sb.Append(" <color=#ffffff>= ").Append(FullNumber(per * count, english));
                    if (perPct) {
                        sb.Append('%');
                    }
                    sb.Append("</color>");
                }
                pos = m.Index + m.Length;
            }
            // Text after the last parsed note still gets its chance percentages annotated.
            string tail = description.Substring(pos);
            sb.Append(luckOn ? AnnotateChances(tail, luck, english) : tail);
            // A luck annotation alone is enough to return the text, even with no stack note.
            if (luckOn && sb.ToString() != description) {
                found = true;
            }
            // Sentence-form notes describe only the extra stacks, so their percentage is
            // multiplied by count minus one, e.g. 15% at 3 stacks shows "= 30%" and at 1 stack "=
            // 0%".
            string result = SentenceNote.Replace(sb.ToString(), match => {
                double value;
                if (!TryParse(match.Groups["num"].Value, out value)) {
                    return match.Value;
                }
                found = true;
                return match.Value + " <color=#ffffff>= "
                    + FullNumber(value * (count - 1), english) + "%</color>";
            });
            return found ? DoubleDot.Replace(result, ".$1") : null;
        }

        /// <summary>
        /// Lists each damage percentage in the plain text as a pair of its value, raised by any
        /// per-stack bonus in parentheses right after it, and whether it is marked as total damage.
        /// Example: "200% (+100% per stack) TOTAL damage" at count 3 gives (400, true); the inner
        /// 100% is skipped because " per stack) TOTAL damage" does not begin with a damage word.
        /// </summary>
        public static List<KeyValuePair<double, bool>> DamageValues(string description, int count) {
            List<KeyValuePair<double, bool>> values = new List<KeyValuePair<double, bool>>();
            if (string.IsNullOrEmpty(description)) {
                return values;
            }
            // Tags are removed and whitespace collapsed so the damage and chance patterns see
            // single spaces between words.
            string plain = Spaces.Replace(TagPattern.Replace(description, ""), " ");
            foreach (Match match in PercentPattern.Matches(plain)) {
                int after = match.Index + match.Length;
                // A percentage starting with a zero followed by another digit, such as "05%", is
                // skipped, while "0.5%" is kept.
                if (match.Value.Length > 2 && match.Value[0] == '0' && char.IsDigit(match.Value[1])) {
                    continue;
                }
                Match rest = DamageAfter.Match(plain.Substring(after));
                // A percentage counts only when a damage word follows it, no chance word surrounds
                // it and its number parses.
                if (!(rest.Success && !IsChance(plain.Substring(0, match.Index), plain.Substring(after))
                      && TryParse(match.Value.TrimEnd('%'), out double percent))) {
                    continue;
                }
                if (rest.Groups["per"].Success
                    && TryParse(rest.Groups["per"].Value, out double perStack)) {
                    // A count below 2 adds nothing, so a single stack keeps the base percentage.
                    percent += perStack * Math.Max(0, count - 1);
                }
                values.Add(new KeyValuePair<double, bool>(
                    percent, rest.Groups["total"].Success));
            }
            return values;
        }

        /// <summary>
        /// True when a chance word ends the text before a percentage or starts the text after it;
        /// both sides are whitespace-collapsed first, so line breaks and masked tags act as single
        /// spaces.
        /// </summary>
        private static bool IsChance(string before, string after) {
            return ChanceBefore.IsMatch(Spaces.Replace(before, " ").TrimEnd())
                || ChanceAfter.IsMatch(Spaces.Replace(after, " "));
        }

        // the chance percentages still read as plain text, e.g. "3 (+10%) chance to gain 25%"
        private static string AnnotateChances(string text, float luck, bool english) {
            // Tags are masked so percentages inside them are ignored while indices still match
            // text.
            string masked = TagPattern.Replace(text, match => new string(' ', match.Length));
            MatchCollection percents = PercentPattern.Matches(masked);
            if (percents.Count == 0) {
                return text;
            }
            StringBuilder sb = new StringBuilder(text);
            // Insertions run from the last percentage backwards so the indices of earlier matches
            // stay valid in sb.
            for (int i = percents.Count - 1; i >= 0; i--) {
                Match m = percents[i];
                int end = m.Index + m.Length;
                if (!IsChance(masked.Substring(0, m.Index), masked.Substring(end))) {
                    continue;
                }
                // keep "25% <closing tag>" together with its tag block
                int at = end;
                Match close = Regex.Match(
                    text.Substring(end), @"^(</[^>]*>)+");
                if (close.Success) {
                    at += close.Length;
                }
                double single;
                // A failed parse leaves single at 0, and the annotation then shows 0%.
                TryParse(m.Value.TrimEnd('%'), out single);
                StringBuilder part = new StringBuilder();
                AppendLuck(part, single, luck, english);
                sb.Insert(at, part.ToString());
            }
            return sb.ToString();
        }

        // the short unit word after a number, e.g. "2 шт."
        private static string UnitAfter(string maskedRegion, int afterNumber) {
            // Looks only inside the masked region before the note, so a unit is found only between
            // the base number and the note.
            string rest = maskedRegion.Substring(afterNumber);
            string trimmed = rest.TrimStart();
            int space = trimmed.IndexOfAny(new char[] { ' ', '\u00a0', '\n' });
            string candidate = space < 0 ? trimmed : trimmed.Substring(0, space);
            candidate = candidate.TrimEnd(',', ';', ':');
            // A candidate that is empty, longer than 7 characters or starts with a digit is not
            // taken as a unit.
            if (candidate.Length == 0 || candidate.Length > 7 || char.IsDigit(candidate[0])) {
                return "";
            }
            // A leading space is kept only if whitespace followed the number, so "2 шт." and "2x"
            // both keep their original spacing.
            return (rest.Length > 0 && char.IsWhiteSpace(rest[0]) ? " " : "") + candidate;
        }

        // chance with luck: 1 + |luck| rolls, keeping the best result (or the worst for bad luck)
        public static double LuckyChance(double percent, float luck) {
            // The percent is clamped to 0–100 first, and fractional luck rounds up, so luck 0.5
            // already gives 2 rolls. Example: 10% with luck 1 gives 1 - 0.9² = 19%, with luck -1
            // gives 0.1² = 1%; luck 0 leaves the chance unchanged.
            double p = Math.Min(Math.Max(percent, 0), 100) / 100;
            int rolls = 1 + (int)Math.Ceiling(Math.Abs(luck));
            double quality = luck > 0 ? 1 - Math.Pow(1 - p, rolls) : Math.Pow(p, rolls);
            return 100 * quality;
        }

        /// <summary>
        /// Appends the luck-adjusted chance in teal after a percentage; Totals and AnnotateChances
        /// share it, so both kinds of annotation read alike.
        /// </summary>
        private static void AppendLuck(StringBuilder sb, double percent, float luck, bool english) {
            sb.Append(" <color=#6fe8c4>(")
                .Append(english ? "with luck " : "с удачей ")
                .Append(FullNumber(LuckyChance(percent, luck), english)).Append("%)</color>");
        }

        /// <summary>
        /// Builds a multi-line text for the first chest of a stage: 2 items, then the chances of a
        /// 3rd, 4th and 5th item, then the expected count. With fewer than 2 stars only the base
        /// line and a hint are returned.
        /// </summary>
        public static string SaleStar(int stars, float luck, bool english) {
            StringBuilder sb = new StringBuilder();
            sb.Append(english ? "First chest of a stage drops " : "Первый сундук на уровне даёт ")
                .Append("<color=#ffffff>2</color>")
                .Append(english ? " items." : " предмета.");
            if (stars < 2) {
                sb.Append(english ? "\nWith 2+ stars it can drop up to 5."
                                  : "\nС 2+ звёздами может дать до 5.");
                return sb.ToString();
            }
            // The star bonus applies from 3 stars, e.g. 3 stars gives 100·(1 - 1/1.15) ≈ 13.04
            // points added to each base chance before luck.
            double bonus = stars >= 3 ? 100.0 * (1 - 1 / (stars * 0.05 + 1)) : 0;
            double[] bases = { 30.0, 15.0, 1.0 };
            // Each extra item needs every earlier roll to succeed, so chance is a running product
            // that expected accumulates; with 2 stars and no luck this gives 30%, 4.5%, 0.045% and
            // about 2.35 items.
            double chance = 1;
            double expected = 2;
            for (int i = 0; i < bases.Length; i++) {
                double rollChance = LuckyChance(bases[i] + bonus, luck) / 100;
                chance *= rollChance;
                expected += chance;
                sb.Append('\n').Append(english ? "Item " : "")
                    .Append(i + 3).Append(english ? ": " : "-й предмет: ")
                    .Append("<color=#ffffff>").Append(FullNumber(chance * 100, english))
                    .Append("%</color>");
            }
            sb.Append('\n').Append(english ? "Expected items: " : "В среднем предметов: ")
                .Append("<color=#ffffff>").Append(FullNumber(expected, english))
                .Append("</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Picks a stacking formula from whether the base and per-stack values are percentages and
        /// from mode; the first matching case wins, and combinations not caught above, such as
        /// Linear with both values as percentages, use the additive fallback.
        /// </summary>
        private static double Total(double baseValue, double per, double sign, int count,
                                    bool basePct, bool perPct, StackMode mode, bool reduction) {
            // Compounding ignores baseValue: 10% per stack at 3 stacks gives 100·(1.1³ - 1) =
            // 33.1%, or 100·(1 - 0.9³) = 27.1% as a reduction.
            if (basePct && perPct && mode == StackMode.Compound) {
                return reduction
                    ? 100.0 * (1 - Math.Pow(1 - per / 100, count))
                    : 100.0 * (Math.Pow(1 + per / 100, count) - 1);
            }
            // A percentage applied to a flat base: base 100 with +20% at 3 stacks gives 140, and
            // with -20% gives 100·0.8² = 64.
            if (perPct && !basePct) {
                return sign < 0
                    ? baseValue * Math.Pow(1 - per / 100, count - 1)
                    : baseValue * (1 + per / 100.0 * (count - 1));
            }
            // Hyperbolic ignores baseValue and approaches 100% without reaching it: 10% at 3
            // stacks gives 100·(1 - 1/1.3) ≈ 23.08%.
            if (basePct && perPct && mode == StackMode.Hyperbolic) {
                return 100.0 * (1 - 1 / (1 + per / 100.0 * count));
            }
            // Exponential counts the base as the first stack: base 10% with 10% per stack at 3
            // stacks gives 100·(1 - 0.9·0.81) = 27.1%.
            if (basePct && perPct && mode == StackMode.Exponential) {
                return 100.0 * (1 - (1 - baseValue / 100) * Math.Pow(1 - per / 100, count - 1));
            }
            // Additive fallback: base 10 with +5 at 3 stacks gives 20.
            return baseValue + sign * per * (count - 1);
        }

        /// <summary>
        /// Groups digits with "," in English or a no-break space in Russian, using "." or "," as
        /// the decimal mark; values from 1e15 up go to Short. Values within 0.005 of an integer
        /// drop their decimals, and others keep up to two, e.g. 1234.5 gives "1,234.5" or "1
        /// 234,5".
        /// </summary>
        public static string FullNumber(double value, bool english) {
            if (Math.Abs(value) >= 1e15) {
                return Short(value, english);
            }
            // The invariant format is cloned because its NumberFormatInfo is read-only.
            NumberFormatInfo format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            format.NumberGroupSeparator = english ? "," : "\u00a0";
            format.NumberDecimalSeparator = english ? "." : ",";
            bool integer = Math.Abs(value - Math.Round(value)) < 0.005;
            return value.ToString(integer ? "#,0" : "#,0.##", format);
        }

        /// <summary>
        /// Divides by 1000 until the value is under 1000 or the suffixes run out, so 2.5e15 gives
        /// "2.50Qa" in English; past the last suffix the scaled number just grows. Formatting is
        /// invariant, so the decimal mark is "." in both languages.
        /// </summary>
        public static string Short(double value, bool english) {
            string[] suffix = english ? SuffixEn : SuffixRu;
            double abs = Math.Abs(value);
            int i = 0;
            while (abs >= 1000 && i < suffix.Length - 1) {
                abs /= 1000;
                i++;
            }
            double scaled = Math.Sign(value) * abs;
            string text = scaled.ToString(i == 0 ? "0.##" : "0.00",
                                          CultureInfo.InvariantCulture);
            return text + suffix[i];
        }

        private static bool TryParse(string text, out double value) {
            return double.TryParse(text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Replaces damage popups at or above Threshold with its own world-space TextMeshPro numbers; a
    /// single persistent instance pools them and moves, fades and scales them each frame.
    /// </summary>
    internal class BigNumbers : MonoBehaviour {
        /// <summary>
        /// Hits whose absolute damage is at least this value are drawn here instead of by the game.
        /// </summary>
        private const float Threshold = 999000000f;
        /// <summary>
        /// Seconds a popup lives; both the fade and the return to the pool in LateUpdate key on it.
        /// </summary>
        private const float Lifetime = 1.2f;
        /// <summary>
        /// World units per second that a popup rises.
        /// </summary>
        private const float RiseSpeed = 2.5f;

        /// <summary>
        /// Created lazily by the prefix and kept across scene loads.
        /// </summary>
        private static BigNumbers instance;
        /// <summary>
        /// Shared by every popup; built once from the HUD font's material with the overlay shader.
        /// </summary>
        private static Material overlayMaterial;

        public static void Patch(Harmony harmony) {
            HarmonyMethod prefix = new HarmonyMethod(typeof(BigNumbers), nameof(SpawnDamageNumberPrefix));
            // run late, so a skipping damage-text patch decides before this one
            prefix.priority = Priority.Low;
            harmony.Patch(AccessTools.Method(typeof(DamageNumberManager),
                                             nameof(DamageNumberManager.SpawnDamageNumber)),
                prefix: prefix);
        }

        /// <summary>
        /// Returning false skips the game's popup, which happens only after this one is shown;
        /// small hits, the disabled setting, a missing font or an exception return true so the
        /// vanilla popup still appears.
        /// </summary>
        private static bool SpawnDamageNumberPrefix(float amount, Vector3 position, bool crit,
                                                     TeamIndex teamIndex,
                                                     DamageColorIndex damageColorIndex,
                                                     bool __runOriginal) {
            if (!__runOriginal) {
                return false;  // another patch skips popups for this hit
            }
            if (!HeroStatsPlugin.BigDamageNumbers.Value
                || Math.Abs(amount) < Threshold || HeroStatsPlugin.HudFont == null) {
                return true;
            }
            try {
                // Unity's overloaded null check also catches a destroyed host, in which case a new
                // one is created.
                if (instance == null) {
                    GameObject host = new GameObject("HeroStatsBigNumbers");
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<BigNumbers>();
                }
                instance.Show(Math.Abs(amount), position, crit, teamIndex, damageColorIndex);
                return false;
            } catch (Exception e) {
                Debug.LogError("[HeroStats] " + e);
                return true;
            }
        }

        /// <summary>
        /// Pooled popup state; LateUpdate advances position, color and age and writes them to text
        /// each frame.
        /// </summary>
        private class Popup {
            public TextMeshPro text;
            public Vector3 position;
            public Color color;
            public float age;
            public float size;
        }

        /// <summary>
        /// A popup moves from active to free when it expires and back when Show reuses it.
        /// </summary>
        private readonly List<Popup> active = new List<Popup>();
        private readonly Stack<Popup> free = new Stack<Popup>();

        private void Show(float amount, Vector3 position, bool crit, TeamIndex team,
                          DamageColorIndex colorIndex) {
            Popup popup = free.Count > 0 ? free.Pop() : Create();
            Color teamColor = Color.white;
            // Neutral hits are grayed and monster-team hits tinted purple; the tint multiplies the
            // damage-type color.
            if (team == TeamIndex.None) {
                teamColor = Color.gray;
            } else if (team == TeamIndex.Monster) {
                teamColor = new Color(0.5568628f, 0.2941177f, 0.6039216f);
            }
            popup.color = DamageColor.FindColor(colorIndex) * teamColor;
            // A trailing "!" marks a crit.
            popup.text.text = HeroStatsPlugin.Num(amount) + (crit ? "!" : "");
            // Up to half a unit of random offset keeps simultaneous hits from overlapping exactly.
            popup.position = position + UnityEngine.Random.insideUnitSphere * 0.5f;
            popup.size = crit ? 1.3f : 1f;
            popup.age = 0;
            popup.text.gameObject.SetActive(true);
            active.Add(popup);
            // Placed at once so the popup faces the camera at the right scale on its first frame,
            // before LateUpdate runs.
            Place(popup, ViewCamera());
        }

        private Popup Create() {
            GameObject host = new GameObject("BigNumber");
            // Parented under the persistent host so pooled texts survive scene loads with it.
            host.transform.SetParent(transform, false);
            Popup popup = new Popup();
            popup.text = host.AddComponent<TextMeshPro>();
            popup.text.font = HeroStatsPlugin.HudFont;
            popup.text.fontSize = 10;
            popup.text.alignment = TextAlignmentOptions.Center;
            popup.text.enableWordWrapping = false;
            // Rich text is off so the number string is shown literally.
            popup.text.richText = false;
            if (overlayMaterial == null) {  // numbers stay readable against the scene
                Shader overlay = Shader.Find("TextMeshPro/Distance Field Overlay");
                if (overlay != null) {
                    // The material copies the font's own; if the overlay shader is missing, texts
                    // keep the font's default material.
                    overlayMaterial = new Material(HeroStatsPlugin.HudFont.material);
                    overlayMaterial.shader = overlay;
                }
            }
            if (overlayMaterial != null) {
                popup.text.fontSharedMaterial = overlayMaterial;
            }
            return popup;
        }

        /// <summary>
        /// Prefers the first camera rig's scene camera and falls back to Camera.main, which may
        /// also be null.
        /// </summary>
        private static Camera ViewCamera() {
            if (CameraRigController.readOnlyInstancesList.Count > 0
                && CameraRigController.readOnlyInstancesList[0].sceneCam != null) {
                return CameraRigController.readOnlyInstancesList[0].sceneCam;
            }
            return Camera.main;
        }

        /// <summary>
        /// Copies the camera's rotation so the text faces the view, and scales with distance: 50
        /// units away a normal popup is scaled 2 and a crit 2.6, never below 0.05.
        /// </summary>
        private static void Place(Popup popup, Camera cam) {
            Transform t = popup.text.transform;
            t.position = popup.position;
            // Without a camera only the position is updated.
            if (cam == null) {
                return;
            }
            t.rotation = cam.transform.rotation;
            float distance = Vector3.Distance(cam.transform.position, popup.position);
            t.localScale = Vector3.one * Mathf.Max(0.05f, distance * 0.04f * popup.size);
        }

        private void LateUpdate() {
            Camera cam = ViewCamera();
            float dt = Time.deltaTime;
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = active.Count - 1; i >= 0; i--) {
                Popup popup = active[i];
                popup.age += dt;
                // A popup whose text was destroyed is dropped without going back to the pool.
                if (popup.age >= Lifetime || popup.text == null) {
                    if (popup.text != null) {
                        popup.text.gameObject.SetActive(false);
                        free.Push(popup);
                    }
                    active.RemoveAt(i);
                    continue;
                }
                popup.position += Vector3.up * RiseSpeed * dt;
                Color c = popup.color;
                // Full opacity for the first half of Lifetime, then a linear fade: at 0.9 s the
                // alpha is halved, and at 1.2 s it is gone.
                c.a *= Mathf.Clamp01(2 * (1 - popup.age / Lifetime));
                popup.text.color = c;
                Place(popup, cam);
            }
        }
    }

    /// <summary>
    /// Rewrites the HUD health bar's numbers each frame, optionally splitting base, item, shield
    /// and barrier amounts in color.
    /// </summary>
    internal class HealthBarText : MonoBehaviour {
        internal HealthBar bar;
        private TextMeshProUGUI overlay;

        /// <summary>
        /// Adds the component at most once per health bar, so repeated calls for the same HUD
        /// change nothing.
        /// </summary>
        internal static void Attach(HUD hud) {
            if (hud.healthBar != null
                && hud.healthBar.GetComponent<HealthBarText>() == null) {
                HealthBarText mine = hud.healthBar.gameObject.AddComponent<HealthBarText>();
                mine.bar = hud.healthBar;
            }
        }

        private const string ItemColor = "9be35c";
        private const string ShieldColor = "5cb8ff";
        private const string BarrierColor = "f2d24b";

        private void LateUpdate() {
            if (bar == null || bar.source == null) {
                return;
            }
            HealthComponent health = bar.source;
            string current, max;
            if (HeroStatsPlugin.SplitHealthBar.Value) {
                // base health is the body's own max at its level; the rest comes from items
                float baseMax = BaseHealth(health.body);
                // Negative when items lower max health below the body's base.
                float itemMax = health.fullHealth - baseMax;
                // Splits only when the difference is at least one point, e.g. base 110, full 150
                // and health 130 show "110 +20 / 110 +40".
                if (HeroStatsPlugin.SplitItemHealth.Value && health.body != null
                    && Mathf.Abs(itemMax) >= 1f) {
                    // base in white, item bonus in green appended on the same count
                    current = Format(Mathf.Min(health.health, baseMax))
                            + " <color=#" + ItemColor + ">+"
                            + Format(Mathf.Max(0, health.health - baseMax)) + "</color>";
                    max = Format(baseMax) + " <color=#" + ItemColor + ">"
                        + (itemMax >= 0 ? "+" : "-") + Format(Mathf.Abs(itemMax)) + "</color>";
                } else {
                    current = Format(health.health);
                    max = Format(health.fullHealth);
                }
                // Shield and barrier are appended to current; only shield has a maximum, so
                // barrier is left out of max.
                if (health.fullShield > 0) {
                    current += " <color=#" + ShieldColor + ">+" + Format(health.shield) + "</color>";
                }
                if (health.barrier > 0) {
                    current += " <color=#" + BarrierColor + ">+" + Format(health.barrier) + "</color>";
                }
                if (health.fullShield > 0) {
                    max += " <color=#" + ShieldColor + ">+" + Format(health.fullShield) + "</color>";
                }
            } else {
                current = Format(health.combinedHealth);
                max = Format(health.fullHealth);
            }
            SpriteAsNumberManager sprites = bar.spriteAsNumberManager;
            if (sprites != null) {
                // the digits come from a sprite sheet, so the vanilla text never shows
                if (sprites.gameObject.activeSelf) {
                    sprites.gameObject.SetActive(false);
                }
                if (overlay == null) {
                    // Created on first use and reused every frame after.
                    overlay = CreateOverlay(sprites.transform as RectTransform);
                }
                // Both values share one label because the overlay stands in for the sprite digits
                // of current and max together.
                SetText(overlay, current + " / " + max);
            } else {
                SetText(bar.currentHealthText, current);
                SetText(bar.fullHealthText, max);
            }
        }

        // health from the body's base and level growth alone
        internal static float BaseHealth(CharacterBody body) {
            if (body == null) {
                return 0;
            }
            // Level growth starts at level 2: base 110 with 33 per level gives 176 at level 3.
            return body.baseMaxHealth + body.levelMaxHealth * Mathf.Max(0, body.level - 1);
        }

        /// <summary>
        /// Writes only changed text, so an unchanged label is not reassigned every frame.
        /// </summary>
        private static void SetText(TextMeshProUGUI label, string text) {
            if (label != null && label.text != text) {
                label.text = text;
            }
        }

        /// <summary>
        /// Rounds up so a fraction of health left shows as 1 rather than 0, then formats with Num
        /// when RoundHealthBar is on, or as a plain integer otherwise.
        /// </summary>
        private static string Format(float value) {
            double rounded = Math.Ceiling(value);
            return HeroStatsPlugin.RoundHealthBar.Value
                ? HeroStatsPlugin.Num(rounded)
                : rounded.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a UI label over the sprite digits by copying their anchors, pivot, position and
        /// size under the same parent, so it occupies the same spot.
        /// </summary>
        private TextMeshProUGUI CreateOverlay(RectTransform source) {
            GameObject host = new GameObject("HeroStatsHealthText", typeof(RectTransform));
            RectTransform rect = (RectTransform)host.transform;
            rect.SetParent(source.parent, false);
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = source.anchoredPosition;
            rect.sizeDelta = source.sizeDelta;
            rect.SetSiblingIndex(source.GetSiblingIndex() + 1);   // right above the sprites
            TextMeshProUGUI text = host.AddComponent<TextMeshProUGUI>();
            if (HeroStatsPlugin.HudFont != null) {
                text.font = HeroStatsPlugin.HudFont;
            }
            text.richText = true;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            float height = source.rect.height;
            // The font size follows the sprite area at 85% of its height, e.g. 20 gives 17, and
            // heights of 4 or less fall back to 18.
            text.fontSize = height > 4 ? height * 0.85f : 18;
            return text;
        }
    }

    /// <summary>
    /// How Total stacks percentages: Compound, Hyperbolic and Exponential each have their own
    /// percent-on-percent formula, while Linear has no case of its own.
    /// </summary>
    internal enum StackMode {
        Linear,
        Hyperbolic,
        Exponential,
        Compound
    }
}
