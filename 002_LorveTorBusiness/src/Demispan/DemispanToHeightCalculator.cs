namespace LorveTor.Business.Demispan
{
    /// <summary>
    /// Calculates the height based on the demi-span measurement 
    /// </summary>
    public class DemispanToHeightCalculator
    {
        /// <summary>
        /// Returns estimated standing height in cm, or 0 when Value is 0. The formulas take Value in
        /// inches, as the dialog's 17–33 limits do, and the bands are age ≤19, 20–64 and ≥65.
        /// </summary>
        public float CalculateHeight(DemispanModel demispan)
        {
            if (demispan.Value == 0)
                return 0;
            // Prediction equations from GLIGlobal paper:
            // - Arm span or standing height from reference [30]:
            //    https://erj.ersjournals.com/content/50/1/1602420
            // - Arm span-height relationships from:
            //    http://www.respiratory-medicine.net/article/S0954-6111%2816%2900283-9/fulltext
            //    The standing height predicted is: armSpan * 0.99 + constant

            if (demispan.Age <= 19) // paper is 17-20... I assumed it is ok
            {
                // Any Gender other than Male, including Unspecified, uses the female equation in
                // every band.
                if (demispan.Gender == Gender.Male)
                {
                    // For a demi-span of 30 in at age 18: 4.605×30 + 1.308×18 + 28.003 ≈ 189.7.
                    return 4.605f * demispan.Value + 1.308f * demispan.Age + 28.003f;
                }
                else
                {
                    return 4.459f * demispan.Value + 1.31f * demispan.Age + 31.485f;
                }
            }
            else if (demispan.Age < 65)
            {
                if (demispan.Gender == Gender.Male)
                {
                    // For a demi-span of 30 in: 3.2×30 + 84.5 = 180.5.
                    return 3.2f * demispan.Value + 84.5f;
                }
                else
                {
                    return 2.9f * demispan.Value + 92;
                }
            }
            else
            {
                // Not exactly the same, but approximately
                if (demispan.Gender == Gender.Male)
                {
                    return 3.2f * demispan.Value + 84.7f;
                }
                else
                {
                    return 3.3f * demispan.Value + 78.5f;
                }
            }
        }

    }
}
