namespace SpiroConnect.Common.Settings
{
  public class SpirometryCaldemexSettings
  {
    /// <summary>
    /// Both credentials default to empty, meaning none are configured.
    /// </summary>
    public const string DefaultCaldeMexApiKeyId = "";
    public const string DefaultCaldeMexApiKeySecret = "";

    public string CaldeMexApiKeyId { get; set; }

    public string CaldeMexApiKeySecret { get; set; }

    public SpirometryCaldemexSettings()
    {    
      CaldeMexApiKeyId = DefaultCaldeMexApiKeyId;
      CaldeMexApiKeySecret = DefaultCaldeMexApiKeySecret;
    }
  }
}
