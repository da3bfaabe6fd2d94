/*
 * Checks height and weight conversion, culture-independent date formatting and Julian day
 * arithmetic against fixed numbers. A resource provider that returns each key unchanged makes
 * translated unit text show its key, and the date test sets a German thread culture and restores
 * the old one in finally.
 */
using System;
using System.Globalization;
using System.Threading;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using Xunit;

namespace SpiroConnect.Tests.Foundation
{
    public class UnitsAndDatesTests
    {
        /// <summary>
        /// Returns the key itself, so output such as "HeightInches" can be matched literally.
        /// </summary>
        private class KeyResourceProvider : IResourceProvider
        {
            public string GetString(string name) => name;
            public string MissingStringToken => "?";
        }

        [Fact]
        public void HeightAndWeightConvertBothWaysAndUnknownUnitsStayMetric()
        {
            // 180 / 2.54 = 70.866, which rounds to 70.87 at two decimal places.
            Assert.Equal(70.87f, UnitsConverter.ConvertHeightFromCm(180, HeightUnit.Inches), 2);
            Assert.Equal(180f, UnitsConverter.ConvertHeightToCm(UnitsConverter.ConvertHeightFromCm(180, HeightUnit.Inches), HeightUnit.Inches), 2);
            // 70 kg × 2.20462 = 154.32 lb.
            Assert.Equal(154.32f, UnitsConverter.ConvertWeightFromKg(70, WeightUnit.Lbs), 2);
            Assert.Equal(70f, UnitsConverter.ConvertWeightToKg(UnitsConverter.ConvertWeightFromKg(70, WeightUnit.Lbs), WeightUnit.Lbs), 2);
            // With Cm as the unit the value comes back unchanged.
            Assert.Equal(180f, UnitsConverter.ConvertHeightFromCm(180, HeightUnit.Cm));
            // 70.87 inches is shown rounded to 71, then the unit key.
            Assert.Equal("71 HeightInches", new HeightUnitTranslator(new KeyResourceProvider()).GetValueAndUnits(180, HeightUnit.Inches));
        }

        [Fact]
        public void DatesShowTheChosenOrderAndSeparatorWhateverTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // German culture would put the day first with dots, so the other orders prove the
                // formatter ignores culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var date = new DateTime(2026, 3, 7, 14, 5, 0);

                // American order puts the month first: 7 March gives 03/07.
                Assert.Equal("03/07/2026", new DateTimeFormatter(DateDisplayFormat.American, DateDisplaySeparator.Slash).GetShortDateString(date));
                Assert.Equal("2026-03-07 14:05", new DateTimeFormatter(DateDisplayFormat.Universal, DateDisplaySeparator.Dash).GetShortDateTimeString(date));
                Assert.Equal("07.03.2026", new DateTimeFormatter(DateDisplayFormat.European, DateDisplaySeparator.Dot).GetShortDateString(date));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void JulianDayNumbersRoundTripAndTwoDigitYearsPivot()
        {
            Assert.Equal(2451545, DateCalc.CalcJulianPeriod(2000, 1, 1));
            // Day 61 of leap year 2024 is 31 + 29 + 1, that is 1 March.
            Assert.Equal(DateCalc.CalcJulianPeriod(2024, 3, 1), DateCalc.CalcJulianPeriod(2024, 61));

            var details = new DateCalc.DateS();
            DateCalc.CalculateDate(DateCalc.CalcJulianPeriod(2024, 2, 29), ref details, true);
            // 29 February 2024 is day 60 of the year and a Thursday, given as 4.
            Assert.Equal(new[] { 2024, 2, 29, 60, 4 }, new[] { details.m_Year, details.m_Month, details.m_Day, details.m_DayOfYear, details.m_DayOfWeek });

            Assert.Equal(2037, DateCalc.EnsureYearWithCentury(37));
            // Two-digit years up to 37 go to 20xx and from 38 on to 19xx.
            Assert.Equal(1938, DateCalc.EnsureYearWithCentury(38));
            // 2023 is no leap year, so 29 February is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => DateCalc.CalcJulianPeriod(2023, 2, 29));
        }
    }
}
