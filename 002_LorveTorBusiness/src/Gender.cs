/*
 * Patient sex. DemispanToHeightCalculator applies the female equations to Unspecified as well.
 */
namespace LorveTor.Business
{
    public enum Gender
    {
        Male,
        Female,
        Unspecified
    }
}
