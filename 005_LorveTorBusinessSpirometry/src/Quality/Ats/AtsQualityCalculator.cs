/*
 * Builds the ATS quality calculator by registering nine switchable detectors, each enabled by one
 * bit of DetectorBitfield starting from bit 0. These are followed by the forced-good and excluded
 * detectors, which have no switch. The good-blow flag passed in becomes the base class's fallback
 * result.
 */
namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsQualityCalculator : QualityCalculatorBase
  {
    public AtsQualityCalculator(IPatient patient, AtsQualityFlags goodBlowFlag, uint DetectorBitfield)
      : base((uint)goodBlowFlag)
    {
      uint checkBit = 1;
      // Bit 0 (value 1) enables slow start. For example, DetectorBitfield 5 enables slow start and
      // poor effort (values 1 and 4). Reordering these lines shifts the meaning of every later
      // bit.
      AddDetector(new AtsSlowStartQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsAbruptEndQualityDetector(patient, (DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsPoorEffortQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsLowVolumeQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsPossibleCoughQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsHesitationQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsIncompleteInspQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsLowFinalInspQualityDetector((DetectorBitfield & checkBit) == checkBit));

      checkBit = checkBit << 1;
      AddDetector(new AtsSlowFillingQualityDetector((DetectorBitfield & checkBit) == checkBit));

      AddDetector(new AtsForcedGoodQualityDetector());
      AddDetector(new AtsExcludedQualityDetector());
    }
  }
}
