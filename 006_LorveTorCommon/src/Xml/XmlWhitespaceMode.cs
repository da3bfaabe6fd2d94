/*
 * Two XML whitespace modes to choose from: Preserve or Indent.
 */
namespace LorveTor.Common.Xml {
  public enum XmlWhitespaceMode {
    Preserve,
    Indent
  }
}
