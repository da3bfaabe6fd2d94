/*
 * Computes axis ranges, tick spacing and label marks for the spirometry graph controls from the
 * measurements of an examination. Each public static method first scans the examination's tests of
 * one kind for the largest relevant measured values. It then raises those values to the normal
 * set's upper limits when a normal set is given, applies default bounds, and rounds the results up
 * to whole units. Finally it pushes the results into the control through SetXRange, SetYRange,
 * SetXTicks and SetXMarks. No state is kept between calls; the passed control is the only thing
 * changed, and its ExpOnlyMode flag chooses between a mostly one-sided and a symmetric Y range.
 */
using System;
using SpiroConnect;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using System.Linq;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    /// <summary>
    /// Holds the shared default bounds; every scaling method is static and receives the target
    /// control as a parameter.
    /// </summary>
    public class GraphAutoScaler
    {
        /// <summary>
        /// Default axis bounds: the Child values replace the adult ones when the patient's age is
        /// 10 or less, and a measured maximum below its default is raised to that default.
        /// </summary>
        protected const Double DefaultTimeScaleMin = -1, DefaultTimeScaleMax = 10;
        protected const Double DefaultVolumeScaleMax = 8, DefaultVolumeScaleMin = -8, DefaultVolumeScaleExpOnlyMin = 0;
        protected const Double DefaultTimeScaleChildMax = 5;
        protected const Double DefaultVolumeScaleChildMax = 4;
        protected const Double DefaultTimeScaleTidalMin = 0, DefaultTimeScaleTidalMax = 30;
        protected const Double DefaultVolumeScaleTidalMax = 6, DefaultVolumeScaleTidalMin = -6;
        protected const double DefaultTimeScaleRelaxedMax = 20;
        protected const double DefaultTimeScaleChildRelaxedMax = 20;

        /// <summary>
        /// Sets the forced volume-time graph so that Y spans the largest exhaled volume on both
        /// sides (or from -0.5 in expiration-only mode) and X runs from a negative inhalation time
        /// to the longest exhalation time. With a null exam and no normal set the scan is skipped
        /// and the adult defaults apply: Y from -8 to 8 and X from -1 to 10.
        /// </summary>
        public static void SetVolumeTimeGraphScales(VolumeTimeGraphControl volumeTimeGraphControl, 
            IPatient patient,
            SpirometryExamination exam, 
            INormalValueSet normalValueSet = null)
        {
            Double volumeMaxExhaled = 0.0;
            Double timeMaxExhaled = 0.0;
            Double timeMaxInhaled = 0.0;


            if (exam != null)
            {
                // Find the maximum, volume, time exhaled and inhaled in all forced tests
                foreach (ITest test in exam.Tests)
                {
                    SpirometryForcedTest forcedTest = test as SpirometryForcedTest;

                    if (forcedTest != null)
                    {
                        // Time exhaled
                        IMeasurement exhaledTimeMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Fet);
                        // Keeps the largest FET over all forced tests; non-forced tests and tests
                        // without the measurement are skipped, so the maximum stays 0 if no test
                        // has one.
                        if (exhaledTimeMaxMeasurement != null && forcedTest.GetMeasurement(SpirometryParameter.Fet).Value > timeMaxExhaled)
                        {
                            timeMaxExhaled = exhaledTimeMaxMeasurement.Value;
                        }

                        // Volume exhaled
                        IMeasurement exhaledVolumeMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Fvc);
                        if (exhaledVolumeMaxMeasurement != null && forcedTest.GetMeasurement(SpirometryParameter.Fvc).Value > volumeMaxExhaled)
                        {
                            volumeMaxExhaled = exhaledVolumeMaxMeasurement.Value;
                        }

                        // Time inhaled
                        IMeasurement inhaledTimeMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Ti);
                        if (inhaledTimeMaxMeasurement != null && inhaledTimeMaxMeasurement.Value > timeMaxInhaled)
                        {
                            timeMaxInhaled = inhaledTimeMaxMeasurement.Value;
                        }
                    }
                }
            }

            // Increase the maximum volume to include the upper limit (if greater than the current max)
            Double VolumeUpperLimit = 0;
            // The normal set's FVC upper limit for the exam's patient becomes a floor for the
            // volume axis, so the predicted range stays visible even when the measured FVC is
            // lower.
            if (normalValueSet != null)
            {
                NormalValue volumeUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Fvc, exam.Patient);
                if (volumeUpperLimitNormalValue != null)
                {
                    VolumeUpperLimit = volumeUpperLimitNormalValue.UpperLimit;
                }
            }

            if (volumeMaxExhaled < VolumeUpperLimit)
            {
                volumeMaxExhaled = VolumeUpperLimit;
            }

            // Children (age 10 or less) get a smaller floor of 4, and any volume above the floor
            // is rounded up to a whole number. For example, an FVC of 4.3 in a child gives 5,
            // while an adult with 4.3 gets the floor of 8.
            if (exam != null && patient.Age <= 10)
            {
                if (volumeMaxExhaled < DefaultVolumeScaleChildMax)
                {
                    volumeMaxExhaled = DefaultVolumeScaleChildMax;
                }
                else
                {
                    volumeMaxExhaled = (float)Math.Ceiling(volumeMaxExhaled);
                }
            }
            else
            {
                if (volumeMaxExhaled < DefaultVolumeScaleMax)
                {
                    volumeMaxExhaled = DefaultVolumeScaleMax;
                }
                else
                {
                    volumeMaxExhaled = (float)Math.Ceiling(volumeMaxExhaled);
                }
            }

            // Expiration-only mode shows only a small margin below zero instead of mirroring the
            // volume range.
            if (volumeTimeGraphControl.ExpOnlyMode)
            {
                volumeTimeGraphControl.SetYRange(-0.5, volumeMaxExhaled);
            }
            else
            {
                volumeTimeGraphControl.SetYRange(-volumeMaxExhaled, volumeMaxExhaled);
            }

            // Increase the maximum time if the current max is greater
            Double timeMax = DefaultTimeScaleMax;
            // The time axis floor is 10 for adults and 5 for children, and a longer FET is rounded
            // up, e.g. 12.4 becomes 13.
            if (exam != null && patient.Age <= 10)
            {
                timeMax = DefaultTimeScaleChildMax;
            }

            if (timeMaxExhaled < timeMax)
            {
                timeMaxExhaled = timeMax;
            }
            else
            {
                timeMaxExhaled = (float)Math.Ceiling(timeMaxExhaled);
            }
            // Short axes of 5 or less, as with the child default, get a tick and a mark every 1
            // unit; longer axes keep the control's own spacing.
            if (timeMaxExhaled <= 5)
            {
                volumeTimeGraphControl.SetXTicks(1);
                volumeTimeGraphControl.SetXMarks(1);
            }

            // Set the -ve time to match the inhaled time
            Double timeMin = DefaultTimeScaleMin;
            // The inhaled time gets 500 added and is divided by 1000, and the uint cast truncates,
            // so it is rounded to the nearest whole unit before negating. For example, 2600 gives
            // -3, while anything up to 1000 keeps the default of -1.
            if (timeMaxInhaled > 1000)
            {
                timeMin = -(uint)((timeMaxInhaled + 500) / 1000);
            }
            
            volumeTimeGraphControl.SetXRange(timeMin, timeMaxExhaled);
        }

        #region Code without inhales

        /// <summary>
        /// Scales the printed flow-volume graph with the same algorithm as
        /// SetFlowVolumeGraphScales; the only difference is the order of the SetYRange and
        /// SetXRange calls.
        /// </summary>
        public static void SetFlowVolumePrintGraphScales(FlowVolumeGraphControl flowVolumeGraphControl, 
            IPatient patient,
            SpirometryExamination exam,
            INormalValueSet normalValueSet = null)
        // prints are full length, so do not have to be changed afterwards and limits do not have to preset for pdfs
        {
            Double flowMax = 0.0;
            Double volumeMax = 0.0;


            if (exam != null)
            {
                // Find the maximum, flow and Volume in all forced tests
                foreach (ITest test in exam.Tests)
                {
                    SpirometryForcedTest forcedTest = test as SpirometryForcedTest;

                    if (forcedTest != null)
                    {
                        // Flow
                        IMeasurement flowMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Pef);
                        // Collects the largest PEF as the flow maximum and the largest FVC as the
                        // volume maximum over the forced tests.
                        if (flowMaxMeasurement != null && flowMaxMeasurement.Value > flowMax)
                        {
                            flowMax = flowMaxMeasurement.Value;
                        }

                        // Volume
                        IMeasurement volumeMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Fvc);
                        if (volumeMaxMeasurement != null && forcedTest.GetMeasurement(SpirometryParameter.Fvc).Value > volumeMax)
                        {
                            volumeMax = volumeMaxMeasurement.Value;
                        }
                    }
                }
            }

            // Increase the maximum flow to include the upper limit (if greater than the current max)
            Double FlowUpperLimit = 0, VolumeUpperLimit = 0;
            // The PEF and FVC upper limits for the exam's patient both act as floors, as in the
            // volume-time method.
            if (normalValueSet != null)
            {
                NormalValue flowUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Pef, exam.Patient);
                if (flowUpperLimitNormalValue != null)
                {
                    FlowUpperLimit = flowUpperLimitNormalValue.UpperLimit;
                }
                NormalValue volumeUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Fvc, exam.Patient);
                if (volumeUpperLimitNormalValue != null)
                {
                    VolumeUpperLimit = volumeUpperLimitNormalValue.UpperLimit;
                }
            }

            if (flowMax < FlowUpperLimit)
            {
                flowMax = FlowUpperLimit;
            }

                if (volumeMax < VolumeUpperLimit)
            {
                volumeMax = VolumeUpperLimit;
            }

            // If either maximum is still 0 (no forced measurements and no usable normal values),
            // both are replaced by fixed values: flow 10 and volume 6, not just the missing one.
            if ((flowMax == 0) || (volumeMax == 0))
            { // set default values if limits return no values
                flowMax = DefaultTimeScaleMax;
                volumeMax = 6;
            }
            else
            { // set non given values to default values
                flowMax = (float)Math.Ceiling(flowMax);
                volumeMax = (float)Math.Ceiling(volumeMax);
            }
            // fixed ticksaxsis
            if (volumeMax <= 5)
            {
                // The volume axis gets marks and ticks every 1 unit when it spans 5 or less.
                flowVolumeGraphControl.SetXMarks(1);
                flowVolumeGraphControl.SetXTicks(1);
            }
            //fixed axis and set graph values
            double print_sensor_to_lung = flowMax; // longest distance to lung ever expected equals maximum flow
            double print_lung_to_sensor = volumeMax; // smallest distance to sensor to lung ever expected equals fvc;
            // Forces the flow range to exactly twice the volume range by enlarging whichever side
            // is too small. For example, flow 9 with volume 5 gives flow 10, and flow 12 with
            // volume 5 gives volume 6.
            if (print_sensor_to_lung > print_lung_to_sensor * 2)
            {
                print_lung_to_sensor = print_sensor_to_lung / 2;
            }
            else
            {
                print_sensor_to_lung = print_lung_to_sensor * 2;
            }

            // X always starts at 0, and Y is symmetric about zero unless expiration-only mode
            // limits its bottom to -0.5.
            if (flowVolumeGraphControl.ExpOnlyMode)
            {
                flowVolumeGraphControl.SetYRange(-0.5, print_sensor_to_lung);
                flowVolumeGraphControl.SetXRange(0, print_lung_to_sensor);
            }
            else
            {
                flowVolumeGraphControl.SetYRange(-print_sensor_to_lung, print_sensor_to_lung);
                flowVolumeGraphControl.SetXRange(0, print_lung_to_sensor);
            }
        }

        #endregion Code without inhales

        /// <summary>
        /// Scales the on-screen flow-volume graph with the same ranges as
        /// SetFlowVolumePrintGraphScales, so a change to one has to be mirrored in the other to
        /// keep the screen and the print alike.
        /// </summary>
        public static void SetFlowVolumeGraphScales(FlowVolumeGraphControl flowVolumeGraphControl, 
            IPatient patient,
            SpirometryExamination exam,
            INormalValueSet normalValueSet = null)
        // the code with pause and possibilities for inhales
        {
            Double flowMax = 0.0;
            Double volumeMax = 0.0;


            if (exam != null)
            {
                // Find the maximum, flow and Volume in all forced tests
                foreach (ITest test in exam.Tests)
                {
                    SpirometryForcedTest forcedTest = test as SpirometryForcedTest;

                    if (forcedTest != null)
                    {
                        // Flow
                        IMeasurement flowMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Pef);
                        if (flowMaxMeasurement != null && flowMaxMeasurement.Value > flowMax)
                        {
                            flowMax = flowMaxMeasurement.Value;
                        }

                        // Volume
                        IMeasurement volumeMaxMeasurement = forcedTest.GetMeasurement(SpirometryParameter.Fvc);
                        if (volumeMaxMeasurement != null && forcedTest.GetMeasurement(SpirometryParameter.Fvc).Value > volumeMax)
                        {
                            volumeMax = volumeMaxMeasurement.Value;
                        }
                    }
                }
            }
            
            // Increase the maximum flow and volume to include the upper limit (if greater than the current max)
            Double FlowUpperLimit = 0, VolumeUpperLimit = 0;
            if (normalValueSet != null)
            {
                NormalValue flowUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Pef, exam.Patient);
                if (flowUpperLimitNormalValue != null)
                {
                    FlowUpperLimit = flowUpperLimitNormalValue.UpperLimit;
                }
                NormalValue volumeUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Fvc, exam.Patient);
                if (volumeUpperLimitNormalValue != null)
                {
                    VolumeUpperLimit = volumeUpperLimitNormalValue.UpperLimit;
                }
            }

            if (flowMax < FlowUpperLimit)
            {
                flowMax = FlowUpperLimit;
            }

            if (volumeMax < VolumeUpperLimit)
            {
                volumeMax = VolumeUpperLimit;
            }

            // Falls back to flow 10 and volume 6 when either maximum is 0; otherwise both are
            // rounded up to whole numbers.
            if ((flowMax == 0) || (volumeMax == 0))
            { // set default values if limits return no values
                flowMax = DefaultTimeScaleMax;
                volumeMax = 6;
            }
            else
            { // set non given values to default values
                flowMax = (float)Math.Ceiling(flowMax);
                volumeMax = (float)Math.Ceiling(volumeMax);
            }
            // fixed ticksaxsis
            if (volumeMax <= 5)
            {
                flowVolumeGraphControl.SetXMarks(1);
                flowVolumeGraphControl.SetXTicks(1);
            }
            //fixed axis and set graph values
            double print_sensor_to_lung = flowMax; // longest distance to lung ever expected equals maximum flow
            double print_lung_to_sensor = volumeMax; // smallest distance to sensor to lung ever expected equals fvc;
            // Keeps the same 2:1 flow-to-volume proportion as the print method; for example, flow
            // 7 with volume 3 gives X from 0 to 3.5 and Y up to 7.
            if (print_sensor_to_lung > print_lung_to_sensor * 2)
            {
                print_lung_to_sensor = print_sensor_to_lung / 2;
            }
            else
            {
                print_sensor_to_lung = print_lung_to_sensor * 2;
            }
            if (flowVolumeGraphControl.ExpOnlyMode)
            {
                flowVolumeGraphControl.SetXRange(0, print_lung_to_sensor);
                flowVolumeGraphControl.SetYRange(-0.5, print_sensor_to_lung);
            }
            else
            {
                flowVolumeGraphControl.SetXRange(0, print_lung_to_sensor);
                flowVolumeGraphControl.SetYRange(-print_sensor_to_lung, print_sensor_to_lung);
            }
        }

        /// <summary>
        /// Sets the relaxed volume-time graph from the largest IVC and EVC over all relaxed tests,
        /// plus the Time of each test's last live-data sample divided by 1000. The volume bound is
        /// at least 6, and recordings longer than 20 on that time scale widen both axes together.
        /// </summary>
        public static void SetRelaxedVolumeTimeGraphScales(RelaxedVolumeTimeGraphControl volumeTimeGraphControl, 
            IPatient patient,
            SpirometryExamination exam,
            INormalValueSet normalValueSet = null)
        {
            Double volumeExhaledTenthSecondMax = 0.0;
            Double volumeInhaledTenthSecondMax = 0.0;
            Double volumeInhaledUpperLimit = 0.0;
            Double volumeExhaledUpperLimit = 0;
            Double timeMaxExhaled = 0.0;
            double volumeMax = 0;

            if (exam != null)
            {
                // Find the maximum exhaled and inhaled in all relaxed tests
                foreach (ITest test in exam.Tests)
                {
                    SpirometryRelaxedTest relaxedTest = test as SpirometryRelaxedTest;

                    if (relaxedTest != null)
                    {
                        // Maximum exhaled tenth of a second
                        relaxedTest.GetMeasurement(SpirometryParameter.Evc);
                        // Maximum inhaled tenth of a second
                        IMeasurement inhaledMaxMeasurement = relaxedTest.GetMeasurement(SpirometryParameter.Ivc);
                        // Inhaled (IVC) and exhaled (EVC) maxima are tracked separately so that
                        // each can be raised to its own normal upper limit before the larger one
                        // is picked.
                        if (inhaledMaxMeasurement != null && inhaledMaxMeasurement.Value > volumeInhaledTenthSecondMax)
                        {
                            volumeInhaledTenthSecondMax = inhaledMaxMeasurement.Value;
                        }
                        // Maximum exhaled except tenth of a second
                        IMeasurement exhaledMaxMeasurement = relaxedTest.GetMeasurement(SpirometryParameter.Evc);
                        if (exhaledMaxMeasurement != null && exhaledMaxMeasurement.Value > volumeExhaledTenthSecondMax)
                        {
                            volumeExhaledTenthSecondMax = exhaledMaxMeasurement.Value;
                        }

                        // consider the time to the earliest time to F25/75 for x-axis
                        if (relaxedTest.LiveData[relaxedTest.LiveData.Count - 1].Time / 1000 > timeMaxExhaled)
                        {
                            // The last LiveData sample marks the end of the recording; its Time
                            // divided by 1000 is kept as the longest value over all relaxed tests.
                            timeMaxExhaled = relaxedTest.LiveData[relaxedTest.LiveData.Count - 1].Time / 1000;
                        }
                    }
                }
            }

            // Increase the volume except first half second to include the upper limit (if greater than the current max)
            if (normalValueSet != null)
            {
                NormalValue volumeInhaledUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Ivc, exam.Patient);
                if (volumeInhaledUpperLimitNormalValue != null)
                {
                    volumeInhaledUpperLimit = volumeInhaledUpperLimitNormalValue.UpperLimit;
                }

                NormalValue volumeExhaledUpperLimitNormalValue = normalValueSet.GetNormal(SpirometryParameter.Evc, exam.Patient);
                if (volumeExhaledUpperLimitNormalValue != null)
                {
                    volumeExhaledUpperLimit = volumeExhaledUpperLimitNormalValue.UpperLimit;
                }
            }

            // Each direction is raised to its own normal upper limit for the exam's patient, when
            // one exists.
            if (volumeInhaledTenthSecondMax < volumeInhaledUpperLimit)
            {
                volumeInhaledTenthSecondMax = volumeInhaledUpperLimit;
            }
            if (volumeExhaledTenthSecondMax < volumeExhaledUpperLimit)
            {
                volumeExhaledTenthSecondMax = volumeExhaledUpperLimit;
            }

            // absolute given max volume
            if (volumeInhaledTenthSecondMax > volumeExhaledTenthSecondMax)
            {
                volumeMax = volumeInhaledTenthSecondMax;
            }
            else
            {
                volumeMax = volumeExhaledTenthSecondMax;
            }
            // The larger of the inhaled and exhaled values sets a single volume bound, floored at
            // 6 and otherwise rounded up; for example, IVC 5.2 and EVC 6.4 give 7.
            if (volumeMax < 6)
            {
                volumeMax = 6;
            }
            else
            {// adjust up      
                volumeMax = (float)Math.Ceiling(volumeMax);
            }

            // In expiration-only mode the range runs from -volumeMax up to 1.
            if (volumeTimeGraphControl.ExpOnlyMode)
            { //usually in relaxed tests negative deflection more difficult to settle than positive
              // decrease from volumeMax
                volumeTimeGraphControl.SetYRange(-volumeMax, 1);
            }
            else
            {
                volumeTimeGraphControl.SetYRange(-volumeMax, volumeMax);
            }

            // Long recordings keep their full time span and scale the volume range by time/20 so
            // the graph keeps its proportion, with marks every 5. For example, 30 with volume 6
            // gives a factor of 1.5, X from 0 to 30 and Y from -9 to 9.
            if (timeMaxExhaled > 20)
            { // relaxed test can extended F25/75 or greater 20 secs
                // similar scaled to continous metrics, 20 secs to 6 volume
                double factor = timeMaxExhaled / 20;
                volumeTimeGraphControl.SetXMarks(5);
                volumeTimeGraphControl.SetXRange(0, timeMaxExhaled);
                if (volumeTimeGraphControl.ExpOnlyMode)
                {//scale min volume
                    volumeTimeGraphControl.SetYRange(-volumeMax * factor, 1);
                }
                else
                {//scale symmetric
                    volumeTimeGraphControl.SetYRange(-Math.Ceiling(volumeMax * factor), Math.Ceiling(volumeMax * factor));
                }
            }
            else
            { // usually F25/75 of 20 secs sufficent
                // Increase the maximum time if the current max is greater
                double timeMin = DefaultTimeScaleRelaxedMax;

                // Both relaxed time defaults are 20, and in this branch the time is at most 20, so
                // X ends at exactly 20 for adults and children alike.
                if (exam != null && patient.Age <= 10)
                {
                    timeMin = DefaultTimeScaleChildRelaxedMax;
                }
                
                if (timeMaxExhaled < timeMin)
                {// absolutely set
                    timeMaxExhaled = timeMin;
                }
                else
                {//expand slightly and adjust    
                    timeMaxExhaled = (float)Math.Ceiling(timeMaxExhaled);
                }
                if (timeMaxExhaled <= 5)
                {
                    volumeTimeGraphControl.SetXTicks(1);
                    volumeTimeGraphControl.SetXMarks(1);
                }
            // Set the time to match the exhaled time
                volumeTimeGraphControl.SetXRange(0, timeMaxExhaled);
            }
        }


    }
}
