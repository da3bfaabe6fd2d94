namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so new parameters must go at
    /// the end to keep stored or cast values meaning the same parameter.
    /// </summary>
    public enum SpirometryParameter
    {
        //Forced Parameters:
        /// <summary>Expiratory volume over 1st second</summary>
        Fev1,
        /// <summary>Forced vital capacity</summary>
        Fvc,
        /// <summary>Peak Expiratory Flow</summary>
        Pef,
        /// <summary>Ratio between FEV1 and FVC</summary>
        Fev1Fvc,
        /// <summary>Instantaneous forced expiratory flow at 50% FVC</summary>
        Fef50,
        /// <summary>Instantaneous forced expiratory flow at 75% FVC</summary>
        Fef75,
        /// <summary>Instantaneous forced expiratory flow between 25% and 75% FVC</summary>
        Fef2575,
        /// <summary>Ratio between inspiratory flow at 50% FVC and inspiratory peak flow</summary>
        R50,
        /// <summary>Peak Inspiratory Flow</summary>
        Pif,
        /// <summary>Maximum ventilatory volume</summary>
        Mvv,

        //Relaxed Parameters:
        /// <summary>Vital capacity</summary>
        Vc,
        /// <summary>Instantaneous forced expiratory flow at 25% of FVC</summary>
        Fef25,
        /// <summary>Forced inspiratory vital capacity</summary>
        Fivc,
        /// <summary>Forced expiratory volume over 75% of the 1st second</summary>
        Fev075,
        /// <summary>Forced expiratory volume over 3rd second</summary>
        Fev3,
        /// <summary>Forced expiratory volume over 6th second</summary>
        Fev6,
        /// <summary>Fev3/Fvc</summary>
        Fev3Fvc,
        /// <summary>Fev0.75/Fev6</summary>
        Fev075Fev6,
        /// <summary>Fev1/Fev6</summary>
        Fev1Fev6,
        /// <summary>
        /// Placed among the relaxed group although inspiratory; grouping here is by comment only
        /// and has no effect on the value.
        /// </summary>
        Fiv1,
        /// <summary>Ratio between inspiratory flow at 75% FVC and inspiratory peak flow</summary>
        Fir,
        /// <summary>Instantaneous forced inspiratory flow at 25% of FIVC</summary>
        Fif25,
        /// <summary>Instantaneous forced inspiratory flow at 50% of FIVC</summary>
        Fif50,
        /// <summary>Instantaneous forced inspiratory flow at 75% of FIVC</summary>
        Fif75,
        /// <summary>Mean inspiratory flow between 25% and 75% of FIVC</summary>
        Met2575,
        Fet,
        /// <summary>Inspiratory capacity</summary>
        Ic,
        /// <summary>Resting expiratory volume</summary>
        Erv,
        /// <summary>Resting inspiratory volume</summary>
        Irv,
        Tv,
        Evc,
        Ivc,
        Ev,
        Ti,
        Te,
        Ti_TTot,
        Tv_Ti,
        Fr,
        PeakTime,
        Last500v,
        Fev075Fvc,
        Fef50Fvc,
        Fef2575Fvc,
        Fev075Vc,
        Fev1Vc,
        Fev3Vc,
        Fef50Vc,
        /* compatibilty indices */
        PossibleCough,
        LungAge,
        TimeToPef,
        PreviousMIF,
        TidalUnstable,
        PlateauDetected,
        LoopStartTime,
        HesitationTime,
        /// <summary>
        /// Difference parameters: the first value minus the second, so the sign shows which was
        /// larger.
        /// </summary>
        FivcMinusFvc,
        FvcMinusVc,
        EvPerc,
        /// <summary>
        /// FEV6 and FEF25-75 as a percentage of the relaxed VC (DisplayMeasurementCompiler's ratio
        /// rows).
        /// </summary>
        Fev6Vc,
        Fef2575Vc
    }
}
