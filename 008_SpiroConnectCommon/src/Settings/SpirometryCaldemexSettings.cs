/*
 * Holds the API key pair and the two service base addresses. The constructor copies each matching
 * constant into its settable property, so every new instance starts at the defaults until a caller
 * assigns other values.
 */
namespace SpiroConnect.Common.Settings
{
  public class SpirometryCaldemexSettings
  {
    public const string DefaultCaldeMexApiKeyId = "";
    public const string DefaultCaldeMexApiKeySecret = "";

    /// <summary>
    /// Base addresses of the quality-control and the PFT report services.
    /// </summary>
    public const string DefaultCaldeMexQcBaseAddress = "https://qc.lungfunction.example/";
    public const string DefaultCaldeMexPftBaseAddress = "https://api.lungfunction.example/";

    public string CaldeMexApiKeyId { get; set; }

    public string CaldeMexApiKeySecret { get; set; }

    public string CaldeMexQcBaseAddress { get; set; }

    public string CaldeMexPftBaseAddress { get; set; }

    public SpirometryCaldemexSettings()
    {    
      CaldeMexApiKeyId = DefaultCaldeMexApiKeyId;
      CaldeMexApiKeySecret = DefaultCaldeMexApiKeySecret;
      CaldeMexQcBaseAddress = DefaultCaldeMexQcBaseAddress;
      CaldeMexPftBaseAddress = DefaultCaldeMexPftBaseAddress;
    }
  }
}
