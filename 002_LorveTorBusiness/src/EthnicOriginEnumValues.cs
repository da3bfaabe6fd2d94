/*
 * Static lookups between ethnic origins and normal value sets, repeating mappings that Patient
 * also has. FirstOrDefault picks a starting origin for a value set. GetNormalValueSetType sorts an
 * origin into its set by its prefix family. The class holds no state, and both methods are
 * switches over enum values.
 */
namespace LorveTor.Business
{
    public sealed class EthnicOriginEnumValues
    {
#pragma warning disable CS0693
        /// <summary>
        /// Starts from Caucasian and changes it only for Gli, GliGlobal and Austrian. The three
        /// tests exclude each other, so at most one of them applies. Eccs, EccsZapletal, Nhanes and
        /// Undefined all yield plain Caucasian. For EccsZapletal, Nhanes and Undefined this differs
        /// from Patient.GetDefaultOriginforNormalSet.
        /// </summary>
        public static EthnicOrigin FirstOrDefault(NormalValueSetType NormalValueSet = NormalValueSetType.Eccs)
        {
            EthnicOrigin value = EthnicOrigin.Caucasian; 
            if (NormalValueSet == NormalValueSetType.Gli)
            {
                // si es europeo se indica como caucasico
                value = EthnicOrigin.GLI_Caucasian;
            }
            if (NormalValueSet == NormalValueSetType.GliGlobal)
            {
                // en GLI global no se puede especificar valores específicos por etnia
                value = EthnicOrigin.GLIGlobal_Unknown;
            }
            if (NormalValueSet == NormalValueSetType.Austrian)
            {
                value = EthnicOrigin.Austrian_Caucasian;
            }
            return value;
        }
#pragma warning restore CS0693
        /// <summary>
        /// Gives the same result as Patient.GetNormalValueSetForOrigin for every origin. A value
        /// outside the named members matches no case, so type stays Undefined.
        /// </summary>
        public static NormalValueSetType GetNormalValueSetType(EthnicOrigin EthnicOrigin)
        {
            NormalValueSetType type = NormalValueSetType.Undefined;
            switch (EthnicOrigin)
            {
                case EthnicOrigin.Unknown:
                case EthnicOrigin.Caucasian:
                case EthnicOrigin.NonCaucasian:
                case EthnicOrigin.Hispanic:
                case EthnicOrigin.Asian:
                case EthnicOrigin.Polynesian:
                case EthnicOrigin.AfroCaribbean:
                case EthnicOrigin.Other:
                    type = NormalValueSetType.Eccs;
                    break;
                case EthnicOrigin.GLI_Caucasian:
                case EthnicOrigin.GLI_African_American:
                case EthnicOrigin.GLI_North_East_Asian:
                case EthnicOrigin.GLI_South_East_Asian:
                case EthnicOrigin.GLI_Other_Mixed:
                    type = NormalValueSetType.Gli;
                    break;
                case EthnicOrigin.Austrian_Caucasian:
                    type = NormalValueSetType.Austrian;
                    break;
                case EthnicOrigin.Zapletal_Caucasian:
                case EthnicOrigin.Zapletal_NonCaucasian:
                case EthnicOrigin.Zapletal_Hispanic:
                case EthnicOrigin.Zapletal_Asian:
                case EthnicOrigin.Zapletal_Polynesian:
                case EthnicOrigin.Zapletal_AfroCaribbean:
                case EthnicOrigin.Zapletal_Other:
                    type = NormalValueSetType.EccsZapletal;
                    break;
                case EthnicOrigin.GLIGlobal_Unknown:
                    type = NormalValueSetType.GliGlobal;
                    break;
            }
            return type;
        }
    }
}
