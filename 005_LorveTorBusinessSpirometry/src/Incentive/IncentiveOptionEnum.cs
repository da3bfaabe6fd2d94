/*
 * Lists incentive animation choices; because None comes last, a default value means
 * BuildingElectricity.
 */
namespace LorveTor.Business.Spirometry.Incentive
{
    public enum IncentiveOptionEnum
    {
        BuildingElectricity,
        BlowDandelion,
        /// <summary>No incentive animation.</summary>
        None
    }
}
