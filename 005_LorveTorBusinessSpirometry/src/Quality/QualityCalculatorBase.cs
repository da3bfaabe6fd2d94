/*
 * Holds an ordered list of quality detectors and turns one forced test into a flag bitfield by
 * running each detector against the exam last supplied through UpdateExamForQuality.
 */
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality
{
  public class QualityCalculatorBase : IQualityCalculator
  {
    private readonly IList<IQualityDetector> _qualityDetectors;
    private readonly uint _goodBlowFlag;
    private IExamination _exm;

    public QualityCalculatorBase(uint goodBlowFlag)
    {
      _goodBlowFlag = goodBlowFlag;
      _qualityDetectors = new List<IQualityDetector>();
    }

    public void AddDetector(IQualityDetector qualityDetector)
    {
      _qualityDetectors.Add(qualityDetector);
    }

    public uint Calculate(SpirometryForcedTest test)
    {
      // The flags of all detectors that fire are added together; if none fire, the good-blow flag
      // is returned instead. Before any call to UpdateExamForQuality, the exam passed to the
      // detectors is null.
      uint currentBitfield = _qualityDetectors.Where(qualityDetector => qualityDetector.PerformCheck(_exm, test))
        .Aggregate<IQualityDetector, uint>(0, (current, qualityDetector) => current + qualityDetector.GetFlag());

      if (currentBitfield == 0)
        currentBitfield = _goodBlowFlag;

      return currentBitfield;
    }

    public void UpdateExamForQuality(IExamination Exm)
    {
      _exm = Exm;
    }
  }
}
