/*
 * Input to the demi-span height estimate: sex, age in years and the measured demi-span.
 */
namespace LorveTor.Business.Demispan
{
    public class DemispanModel
    {
        public Gender Gender { get; set; }
        public ushort Age { get; set; }
        public float Value { get; set; }
    }
}
