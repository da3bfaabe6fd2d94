/*
 * Separator choices for short dates, which DateTimeFormatter turns into '/', '-' or '.'.
 */
namespace LorveTor.Common.DateFormatting {
  public enum DateDisplaySeparator {
    Slash,
    Dash,
    Dot
  }
}
