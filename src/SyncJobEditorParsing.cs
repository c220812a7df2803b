using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuabeLio
{
    /// <summary>
    /// Reads and formats the numbers, times and pattern lists that <see cref="SyncJobEditor"/> shows in its text boxes.
    /// </summary>
    internal static class SyncJobEditorParsing
    {
        private const long BytesPerKb = 1024;

        /// <summary>
        /// Every number the editor reads or writes uses the invariant culture, so a saved value reads
        /// back the same on any machine.
        /// </summary>
        internal static CultureInfo NumberCulture => CultureInfo.InvariantCulture;

        /// <summary>
        /// The (hour, minute) pairs of the "HH:mm" lines; blank lines, lines that do not parse and
        /// times out of range are skipped.
        /// </summary>
        internal static IEnumerable<(int Hour, int Minute)> ParseScheduleLines(string text)
        {
            foreach (var line in SplitLines(text))
            {
                var parts = line.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], NumberStyles.None, NumberCulture, out var hour) &&
                    int.TryParse(parts[1], NumberStyles.None, NumberCulture, out var minute) &&
                    hour <= 23 &&
                    minute <= 59)
                {
                    yield return (hour, minute);
                }
            }
        }

        /// <summary>
        /// The non-blank lines of a pattern box, trimmed.
        /// </summary>
        internal static List<string> SplitPatternLines(string? text)
        {
            var patterns = new List<string>();
            foreach (var line in SplitLines(text))
            {
                if (line.Length > 0)
                {
                    patterns.Add(line);
                }
            }

            return patterns;
        }

        /// <summary>
        /// A duration in the largest unit it reaches: hours from 3600 s, minutes from 60 s, else
        /// seconds. The unit is the tag of the editor's unit combos ("s", "m" or "h").
        /// </summary>
        internal static void ToDurationDisplay(int seconds, out double value, out string unit)
        {
            if (seconds >= 3600)
            {
                value = seconds / 3600d;
                unit = "h";
            }
            else if (seconds >= 60)
            {
                value = seconds / 60d;
                unit = "m";
            }
            else
            {
                value = seconds;
                unit = "s";
            }
        }

        /// <summary>
        /// The number in <paramref name="text"/> read in the unit of <paramref name="unitTag"/>
        /// (seconds for an unknown tag), rounded to whole seconds; 0 when it is not a number.
        /// </summary>
        internal static int ParseDurationToSeconds(string text, string unitTag)
        {
            var secondsPerUnit = unitTag switch
            {
                "h" => 3600,
                "m" => 60,
                _ => 1
            };
            return (int)RoundedProduct(text, secondsPerUnit);
        }

        /// <summary>
        /// A byte amount in the largest of KB (unit 0), MB (1) and GB (2) that it reaches, counted by
        /// 1024s; amounts under 1 MB show in KB.
        /// </summary>
        internal static void ToAmountAndUnit(long bytes, out double value, out int unitIndex)
        {
            unitIndex = 0;
            value = bytes / (double)BytesPerKb;
            while (unitIndex < 2 && value >= 1024)
            {
                value /= 1024;
                unitIndex++;
            }
        }

        /// <summary>
        /// The reverse of <see cref="ToAmountAndUnit"/>, rounded to whole bytes; empty or unparsable
        /// text gives 0.
        /// </summary>
        internal static long FromAmountAndUnit(string? text, int unitIndex)
        {
            var bytesPerUnit = BytesPerKb;
            for (var i = 0; i < unitIndex; i++)
            {
                bytesPerUnit *= 1024;
            }

            return (long)RoundedProduct(text, bytesPerUnit);
        }

        /// <summary>
        /// The number in <paramref name="text"/> times <paramref name="factor"/>, rounded; 0 when the
        /// text is not a number.
        /// </summary>
        private static double RoundedProduct(string? text, long factor)
        {
            return double.TryParse(text?.Trim(), NumberStyles.Float, NumberCulture, out var number)
                ? Math.Round(number * factor)
                : 0;
        }

        private static IEnumerable<string> SplitLines(string? text)
        {
            foreach (var line in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                yield return line.Trim();
            }
        }
    }
}
