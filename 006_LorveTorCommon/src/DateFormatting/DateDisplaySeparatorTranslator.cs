/*
 * Maps each DateDisplaySeparator to a display name looked up by key in the resource provider.
 * Values outside the enum fall back to the slash name.
 */
namespace LorveTor.Common.DateFormatting {
  public class DateDisplaySeparatorTranslator {
    protected IResourceProvider rp;

    public DateDisplaySeparatorTranslator(IResourceProvider rp) {
      this.rp = rp;
    }

    public string GetName(DateDisplaySeparator dateSep) {
      switch (dateSep) {
        case DateDisplaySeparator.Dash:
          return rp.GetString("DateSeparatorDash");
        case DateDisplaySeparator.Dot:
          return rp.GetString("DateSeparatorDot");
        case DateDisplaySeparator.Slash:
        default:
          return rp.GetString("DateSeparatorSlash");
      }
    }
  }
}
