/*
 * Units a height can be given in: Cm or Inches.
 */
namespace LorveTor.Common.Units {
  public enum HeightUnit {
    Cm,
    Inches
  }
}
