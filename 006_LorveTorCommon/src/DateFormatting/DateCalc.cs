/*
 * Converts Gregorian dates to and from Julian Day Numbers with integer arithmetic, and
 * CalculateDate reverses either CalcJulianPeriod overload and can add an ISO-style week. Two-digit
 * years are widened through a pivot kept in static state, so SetPivotYear changes every later
 * conversion in the process.
 */
namespace LorveTor.Common.DateFormatting
{
    public class DateCalc
    {
        private static int[] s_DaysPerMonth = new int[] { 0, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        /// <summary>
        /// Years below 100 that are under the pivot get 2000 added, and other years below 100 get
        /// 1900: with 38, year 37 becomes 2037 and year 38 becomes 1938.
        /// </summary>
        private static int s_PivotYear = 38;

        public static void SetPivotYear(int pivotYear)
        {
            s_PivotYear = pivotYear;
        }

        public static int GetPivotYear()
        {
            return s_PivotYear;
        }

        public static int EnsureYearWithCentury(int year)
        {
            if (year < 100)
            {
                // ensure the century
                year += 1900 + (100 * (year < s_PivotYear ? 1 : 0));
            }

            return year;
        }

        /// <summary>
        /// The day check uses the year as passed, before a century is added. Month 0 has zero days
        /// and so throws ArgumentOutOfRangeException, while months above 12 fall outside the table.
        /// Example: 2000-01-01 gives a = 1, y = 6799, x = 10 and returns 2451545.
        /// </summary>
        public static int CalcJulianPeriod(int year, int month, int day)
        {
            if (day < 1 || day > DaysInMonth(month, IsLeapYear(year)))
            {
                throw new System.ArgumentOutOfRangeException();
            }

            // a is 1 only for January and February, so the count runs on a year that starts in
            // March (x = 0 for March, 10 for January) and ends with the leap day.
            uint a = (uint)(14 - month) / (uint)12;
            uint y = (uint)(EnsureYearWithCentury(year) + 4800) - a;
            uint x = (uint)month + ((uint)12 * a) - (uint)3;

            return day +
                (int)((((uint)153 * x) + 2) / (uint)5) +
                (int)(((uint)365 * y)) +
                (int)((y / 4)) -
                (int)((y / (uint)100)) +
                (int)((y / (uint)400)) -
                32045;
        }

        /// <summary>
        /// dayOfYear is 1-based and is not checked against the year length: year 2000, day 1 gives
        /// 2451544 + 1 = 2451545, matching the month overload.
        /// </summary>
        public static int CalcJulianPeriod(int year, int dayOfYear)
        {
            uint y = (uint)(EnsureYearWithCentury(year) + 4799);


            return dayOfYear +
                (int)(((uint)365 * y)) +
                (int)((y / (uint)4)) -
                (int)((y / (uint)100)) +
                (int)((y / ((uint)400))) -
                31739;
        }

        public struct DateS
        {
            public int m_Year;
            public int m_DayOfYear;
            public int m_Month;
            public int m_Day;
            public bool m_IsLeapYear;
            public int m_DayOfWeek;
            public int m_WeekOfYear;
            public int m_YearForWeekOfYear;
        };

        /// <summary>
        /// Fills the struct in place. The week fields are written only when wantWeekDetails is true
        /// and otherwise keep their earlier values. Example: 2451545 passes through b = 67, c =
        /// 36465, d = 99, e = 306 and m = 10 to reach 2000-01-01, day of year 1.
        /// </summary>
        public static void CalculateDate(int julianPeriod, ref DateS dateDetails, bool wantWeekDetails)
        {
            int a = julianPeriod + 32044;
            int b = ((4 * a) + 3) / 146097;
            int c = a - ((146097 * b) / 4);
            int d = ((4 * c) + 3) / 1461;
            int e = c - ((1461 * d) / 4);
            int m = ((5 * e) + 2) / 153;
            int day = e - ((153 * m) + 2) / 5 + 1;
            int month = m + 3 - 12 * (m / 10);
            int year = (b * 100) + d - 4800 + m / 10;
            int y = year + 4799;
            int dayOfYear = julianPeriod - (
                (y * 365) +
                (y / 4) -
                (y / 100) +
                (y / 400) -
                31739);
            bool isLeapYear = (((year % 4) == 0) && ((year % 100 != 0) || ((year % 400) == 0)));

            dateDetails.m_Year = year;
            dateDetails.m_DayOfYear = dayOfYear;
            dateDetails.m_Month = month;
            dateDetails.m_Day = day;
            dateDetails.m_IsLeapYear = isLeapYear;

            if (wantWeekDetails)
            {
                // dayOfWeek runs from 1 for Monday to 7 for Sunday. For 2451545, a Saturday, n =
                // 2483281, l = 1093 and the week is 52. yearForWeekOfYear becomes 1999 because a
                // January day in week 52 or 53 belongs to the previous year.
                int n = julianPeriod + 31741 - ((julianPeriod) % 7);
                int l = n % 146097 % 36524 % 1461;
                int off = l / 1460;
                int weekOfYear = ((l - off) % 365 + off) / 7 + 1;
                int dayOfWeek = (julianPeriod % 7) + 1;
                int yearForWeekOfYear =
                    year + (weekOfYear == 1 && (month == 12) ? 1 : 0) - (weekOfYear > 51 && (month == 1) ? 1 : 0);

                dateDetails.m_DayOfWeek = dayOfWeek;
                dateDetails.m_WeekOfYear = weekOfYear;
                dateDetails.m_YearForWeekOfYear = yearForWeekOfYear;
            }
        }

        public static int DaysInMonth(int month, bool isLeapYear)
        {
            return s_DaysPerMonth[month] +
                ((month == 2) && (isLeapYear) ? 1 : 0);
        }

        public static bool IsLeapYear(int year)
        {
            return ((((year % 4) == 0) &&
                    ((year % 100 != 0) || ((year % 400) == 0))));
        }
    }
}
