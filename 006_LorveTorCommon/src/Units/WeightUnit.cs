/*
 * Units a weight can be given in: Kg or Lbs.
 */
namespace LorveTor.Common.Units {
  public enum WeightUnit {
    Kg,
    Lbs
  }
}
