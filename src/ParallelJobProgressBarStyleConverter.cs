/*
 * Turns a job's progress-bar accent value into the brush that fills its bar. It looks up a theme
 * resource by key first and builds a fixed solid brush only when no application resource matches.
 * The binding is one-way, so converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace QuabeLio
{
    /// <summary>
    /// Maps <see cref="BatchJobProgressBarAccent"/> to a progress fill brush using theme resources when available.
    /// </summary>
    public sealed class ParallelJobProgressBarStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not the accent enum, including null, falls back to the enum's
            // default and so gets the non-finalizing key.
            var accent = value is BatchJobProgressBarAccent b ? b : default;
            string key = accent == BatchJobProgressBarAccent.Finalizing
                ? "ProgressBarFinalizingBrush"
                : "AccentPrimaryBrush";
            if (Application.Current?.TryFindResource(key) is Brush themed)
                return themed;

            return accent == BatchJobProgressBarAccent.Finalizing
                ? new SolidColorBrush(Color.FromRgb(0x42, 0xD6, 0x6B))
                : new SolidColorBrush(Color.FromRgb(0x58, 0xA6, 0xFF));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
