/*
 * Patient ethnic origin, whose value also selects a normal value set. Unknown through Other map to
 * Eccs, GLI_ values to Gli, Austrian_Caucasian to Austrian, Zapletal_ values to EccsZapletal and
 * GLIGlobal_Unknown to GliGlobal, both in Patient and in EthnicOriginEnumValues.
 */
namespace LorveTor.Business
{
    public enum EthnicOrigin
    {
        Unknown = 0,
        Caucasian = 1,
        NonCaucasian = 2,
        Hispanic = 3,
        Asian = 4,
        Polynesian = 5,
        AfroCaribbean = 6,
        Other = 7,
        GLI_Caucasian = 10,
        GLI_African_American = 11,
        GLI_North_East_Asian = 12,
        GLI_South_East_Asian = 13,
        GLI_Other_Mixed = 14,
        Austrian_Caucasian = 15,
        Zapletal_Caucasian = 17,
        Zapletal_NonCaucasian = 18,
        Zapletal_Hispanic = 19,
        Zapletal_Asian = 20,
        Zapletal_Polynesian = 21,
        Zapletal_AfroCaribbean = 22,
        Zapletal_Other = 23,
        GLIGlobal_Unknown = 24,
    }
}
