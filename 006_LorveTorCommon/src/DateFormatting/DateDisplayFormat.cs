/*
 * Date field orders: European is day-month-year, American is month-day-year, Universal is
 * year-month-day.
 */
namespace LorveTor.Common.DateFormatting {
  public enum DateDisplayFormat {
    European,
    American,
    Universal
  }
}
