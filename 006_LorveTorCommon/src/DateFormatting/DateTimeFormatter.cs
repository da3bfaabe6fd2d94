using System;
using System.Globalization;

namespace LorveTor.Common.DateFormatting {
  /// <summary>
  /// Builds short date patterns from a chosen field order and separator, such as "dd.MM.yyyy".
  /// Dates are formatted with the invariant culture, so "/" stays a slash in every language.
  /// </summary>
  public class DateTimeFormatter {
    private readonly DateDisplayFormat displayFormat;
    private readonly DateDisplaySeparator _dispaySeparator;

    public DateTimeFormatter(DateDisplayFormat displayFormat, DateDisplaySeparator _dispaySeparator) {
      this.displayFormat = displayFormat;
      this._dispaySeparator = _dispaySeparator;
    }

    /// <summary>
    /// The separator is resolved first, then placed between the fields. For example, American with
    /// Dash gives "MM-dd-yyyy".
    /// </summary>
    public string GetShortDateFormat() {
      char sep;
      switch (_dispaySeparator) {
        case DateDisplaySeparator.Dash:
          sep = '-';
          break;
        case DateDisplaySeparator.Dot:
          sep = '.';
          break;
        case DateDisplaySeparator.Slash:
        // Unlisted separator values fall back to a slash.
        default:
          sep = '/';
          break;
      }

      switch (displayFormat) {
        case DateDisplayFormat.American:
          return "MM" + sep + "dd" + sep + "yyyy";
        case DateDisplayFormat.Universal:
          return "yyyy" + sep + "MM" + sep + "dd";
        case DateDisplayFormat.European:
        // Unlisted format values fall back to European field order.
        default:
          return "dd" + sep + "MM" + sep + "yyyy";
      }
    }

    public string GetShortDateString(DateTime dt) {
      return dt.ToString(GetShortDateFormat(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appends a 24-hour time. For example, Universal with Dot gives "yyyy.MM.dd HH:mm".
    /// </summary>
    public string GetShortDateTimeString(DateTime dt) {
      return dt.ToString(GetShortDateFormat() + " HH:mm", CultureInfo.InvariantCulture);
    }
  }
}
