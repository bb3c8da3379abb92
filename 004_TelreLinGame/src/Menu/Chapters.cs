using System;
using System.Collections.Generic;
using System.Globalization;
using TelreLin.Engine.Scripting;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// What the campaign screens need to know of the campaign: its chapters and the localisation keys the
    /// pages show them by.
    /// </summary>
    public static class Chapters
    {
        /// <summary>The campaign's chapters, in order, as <c>Campaign.Chapters</c> runs them.</summary>
        public static IReadOnlyList<string> Levels => Campaign.Chapters;

        /// <summary>The number of chapters.</summary>
        public static int Count => Levels.Count;

        /// <summary>The localisation key that names a chapter.</summary>
        public static string NameKey(int chapter) => "#chapter_" + (chapter + 1).ToString("D2", CultureInfo.InvariantCulture);

        /// <summary>The localisation key that titles a chapter.</summary>
        public static string TitleKey(int chapter) => "#chaptertitle_" + (chapter + 1).ToString("D2", CultureInfo.InvariantCulture);

        /// <summary>
        /// How long a chapter has run, as the readout the slots show: two digits of hours, minutes, and
        /// seconds, saturating at 99:59:59, formatted with the <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        public static string Time(double seconds)
        {
            // 359999 seconds is 99:59:59. Negative values become zero, and so do NaN and
            // infinities.
            TimeSpan span = TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Clamp(seconds, 0.0, 359999.0) : 0.0);
            // TotalHours is used because Hours wraps at 24. For example, 90061 seconds reads
            // 25:01:01, not 01:01:01.
            return string.Create(CultureInfo.InvariantCulture,
                $"{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}");
        }
    }
}
