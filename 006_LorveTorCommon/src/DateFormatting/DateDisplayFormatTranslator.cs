/*
 * Maps each DateDisplayFormat to a display name fetched from the resource provider by key. Any
 * value outside the enum falls back to the European name.
 */
namespace LorveTor.Common.DateFormatting {
  public class DateDisplayFormatTranslator {
    protected IResourceProvider rp;

    public DateDisplayFormatTranslator(IResourceProvider rp) {
      this.rp = rp;
    }

    public string GetName(DateDisplayFormat dateFormat) {
      switch (dateFormat) {
        case DateDisplayFormat.American:
          return rp.GetString("DateFormatUs");
        case DateDisplayFormat.Universal:
          return rp.GetString("DateFormatUni");
        case DateDisplayFormat.European:
        default:
          return rp.GetString("DateFormatEu");
      }
    }
  }
}
