/*
 * Builds the interpretation scheme that matches the scheme type given at construction. For each of
 * the four measuring schemes, Create reads predicted VC, FVC, FEV1 and FEV1/FVC from the
 * normal-value list and passes them, with the patient and examination, to that scheme's
 * constructor. When no list is given, the predicted values stay null. The None type gives a scheme
 * that only reports interpretation as disabled, and any other type gives null.
 */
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
    /// Holds settings only; each Create call looks up the normal values again and returns a new
    /// scheme object.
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
        /// A scheme type that is not in the switch falls through to null, so callers get no scheme
        /// rather than an exception.
        /// </summary>
        public IInterpretationScheme Create()
        {
            switch (_schemeType)
            {
                case InterpretationSchemeType.Ats2005:
                    // A null list leaves all four values null; the Ats2005 scheme then reports
                    // NotEnoughInformation instead of failing.
                    NormalValue vc = null, fvc = null, fev1 = null, fev1Fvc = null;
                    if (_normalValueList != null)
                    {
                        vc = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        fev1 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        fev1Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    // Lookups run in VC, FVC, FEV1, FEV1/FVC order, but the constructor takes FVC,
                    // FEV1, VC, FEV1/FVC. All are NormalValue, so a wrong order would still
                    // compile and silently mix predicted values.
                    return new Ats2005InterpretationScheme(_examination, _patient, fvc, fev1, vc, fev1Fvc);

                // Same lookups as Ats2005; the variable names carry the scheme's name only because
                // switch sections share one scope.
                case InterpretationSchemeType.Ats2021:
                    NormalValue ats2021Vc = null, ats2021Fvc = null, ats2021Fev1 = null, ats2021Fev1Fvc = null;
                    if (_normalValueList != null)
                    {
                        ats2021Vc = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        ats2021Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        ats2021Fev1 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        ats2021Fev1Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new Ats2021InterpretationScheme(_examination, _patient, ats2021Fvc, ats2021Fev1, ats2021Vc, ats2021Fev1Fvc);

                // Nice2010 also receives FEV1/FVC, but its null check does not require it.
                case InterpretationSchemeType.Nice2010:
                    NormalValue nice2010Vc = null, nice2010Fvc = null, nice2010Fev1 = null, nice2010Fev1Fvc = null;
                    if (_normalValueList != null)
                    {
                        nice2010Vc = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        nice2010Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        nice2010Fev1 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        nice2010Fev1Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new Nice2010InterpretationScheme(_examination, _patient, nice2010Fvc, nice2010Fev1, nice2010Vc, nice2010Fev1Fvc);

                // Same lookups and argument order as the cases above.
                case InterpretationSchemeType.Artp:
                    NormalValue artpVc = null, artpFvc = null, artpFev1 = null, artpFev1Fvc = null;
                    if (_normalValueList != null)
                    {
                        artpVc = _normalValueList.GetNormalValue(SpirometryParameter.Vc);
                        artpFvc = _normalValueList.GetNormalValue(SpirometryParameter.Fvc);
                        artpFev1 = _normalValueList.GetNormalValue(SpirometryParameter.Fev1);
                        artpFev1Fvc = _normalValueList.GetNormalValue(SpirometryParameter.Fev1Fvc);
                    }
                    return new ArtpInterpretationScheme(_examination, _patient, artpFvc, artpFev1, artpVc, artpFev1Fvc);

                case InterpretationSchemeType.None:
                    // Needs no normal values, patient or examination.
                    return new NoInterpretationScheme();
            }
            return null;
        }
    }
}
