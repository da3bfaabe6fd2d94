#region using

using LorveTor.Business.Spirometry.Interpretations.Artp;
using LorveTor.Business.Spirometry.Interpretations.Ats2005;
using LorveTor.Business.Spirometry.Interpretations.Ats2021;
using LorveTor.Business.Spirometry.Interpretations.Nice2010;
using LorveTor.Business.Spirometry.Interpretations.None;
using LorveTor.Business.Spirometry.NormalValues;

#endregion

namespace LorveTor.Business.Spirometry.Interpretations
{
    /// <summary>
    /// Builds the interpretation scheme for one examination and patient, passing each scheme the
    /// reference values it needs.
    /// </summary>
    public class InterpretationSchemeFactory
    {
        private readonly InterpretationSchemeType _schemeType;
        private readonly IPatient _patient;
        private readonly NormalValueList _normalValueList;
        private readonly IExamination _examination;

        public InterpretationSchemeFactory(IExamination examination, InterpretationSchemeType schemeType,
                                           IPatient patient, NormalValueList normalValueList)
        {
            _schemeType = schemeType;
            _patient = patient;
            _normalValueList = normalValueList;
            _examination = examination;
        }

        /// <summary>
        /// Returns null for a scheme type not listed here, so callers must handle a null scheme.
        /// </summary>
        public IInterpretationScheme Create()
        {
            switch (_schemeType)
            {
                case InterpretationSchemeType.Ats2005:
                    // With no normal value list every reference value stays null, and the schemes
                    // then report NotEnoughInformation instead of throwing.
                    NormalValue vc = null, fvc = null, fev1 = null, fev1Fvc = null;
                    if (_normalValueList != null)
                    {
                        vc = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        fev1 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        fev1Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    // Argument order differs from the lookups above: the constructor takes FVC,
                    // FEV1, VC, then FEV1/FVC.
                    return new Ats2005InterpretationScheme(_examination, _patient, fvc, fev1, vc, fev1Fvc);

                // Same lookups as Ats2005; the variable names differ only because switch sections
                // share one scope.
                case InterpretationSchemeType.Ats2021:
                    NormalValue vc2 = null, fvc2 = null, fev2 = null, fev2Fvc = null;
                    if (_normalValueList != null)
                    {
                        vc2 = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        fvc2 = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        fev2 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        fev2Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new Ats2021InterpretationScheme(_examination, _patient, fvc2, fev2, vc2, fev2Fvc);

                case InterpretationSchemeType.Nice2010:
                    NormalValue vc3 = null, fvc3 = null, fev3 = null, fev3Fvc = null;
                    if (_normalValueList != null)
                    {
                        vc3 = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        fvc3 = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        fev3 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        fev3Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new Nice2010InterpretationScheme(_examination, _patient, fvc3, fev3, vc3, fev3Fvc);

                case InterpretationSchemeType.Artp:
                    NormalValue vc4 = null, fvc4 = null, fev4 = null, fev4Fvc = null;
                    if (_normalValueList != null)
                    {
                        vc4 = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        fvc4 = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        fev4 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        fev4Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new ArtpInterpretationScheme(_examination, _patient, fvc4, fev4, vc4, fev4Fvc);

                case InterpretationSchemeType.None:
                    // Needs no patient or reference values, because it never rates a test.
                    return new NoInterpretationScheme();
            }
            return null;
        }
    }
}
