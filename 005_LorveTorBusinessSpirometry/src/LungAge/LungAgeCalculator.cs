using LorveTor.Business.Spirometry.NormalValues;

namespace LorveTor.Business.Spirometry.LungAge
{
    /// <summary>
    /// This class finds the age at which predicted FEV1 equals the measured FEV1, by searching the
    /// predicted value set through a patient copy whose age is varied.
    /// </summary>
    public class LungAgeCalculator
    {
        readonly private INormalValueSet predictedValueSet;

        public ushort LungAgeMax = 90; // max age in years (default for GAMBIT predictedValueSets)
        public ushort LungAgeMin = 25;  // min age (default for GAMBIT predictedValueSets)
  
        public LungAgeCalculator(INormalValueSet predictedValueSet)
        {
            this.predictedValueSet = predictedValueSet;
        }
         
        /// <summary>
        /// Returns 0 when there is no test, no value set, a post-bronchodilator stage, or an FEV1
        /// that is missing or zero. The call also overwrites LungAgeMin and LungAgeMax for ECSC,
        /// GLI and GambitSouthAsian sets, and those values persist on the instance.
        /// </summary>
        public short Calculate(IPatient patient, SpirometryForcedTest test)
        {
          short lungAge = 0;

          if (test == null || this.predictedValueSet == null || test.Stage != 0) 
          { 
             return lungAge; 
          }

          IMeasurement fev1Measurement = test.GetMeasurement(SpirometryParameter.Fev1);

          if (fev1Measurement == null || fev1Measurement.Value == 0) 
          { 
             return lungAge; 
          }

          double fev1 = fev1Measurement.Value;
                
          ushort patientAge = patient.Age;

          // This is the age at which predicted FEV1 peaks. The lung-age search starts there
          // because predicted FEV1 falls steadily after it.
          ushort ageOfMaxFev1 = FindAgeOfMaxFev1(new LungAgePatientAdapter(patient));
          
          LorveTor.Business.Spirometry.NormalValues.NormalValue foundFev1 = predictedValueSet.GetNormal(SpirometryParameter.Fev1, patient);

          LungAgePatientAdapter patientCopy = new LungAgePatientAdapter(patient);
         
          if (ageOfMaxFev1 > 0 && foundFev1 != null && foundFev1.Value > 0)
          {
              ushort ageLow = ageOfMaxFev1;
              ushort ageHigh = 100;   //Means "digging up" above 100 (max internal value).
              ushort age = ageOfMaxFev1;
              if ((patient.NormalValueSet == NormalValueSetType.Eccs) ||
                  (patient.NormalValueSet == NormalValueSetType.EccsZapletal))
              {
                  this.LungAgeMin = 25;
                  this.LungAgeMax = 85;
                  if (patient.Age < 25)   // If adult is younger than 25 years, Lung Age = 0 years 
                  {
                      return lungAge;
                  }
                  // A peak age above the patient's age ends the calculation with 0. The ageHigh
                  // and ageLow assignments just before each return have no effect.
                  if (ageOfMaxFev1 > patient.Age)
                  {
                      ageHigh = ageOfMaxFev1;
                      ageLow = 25; 		 // If adult is younger than 25 years, minimum is 25 years 
                      return lungAge;
                  }
                  else
                  {
                      ageHigh = (ushort)(this.LungAgeMax + 1);
                      ageLow = ageOfMaxFev1;
                  }
              }
              else if ((patient.NormalValueSet == NormalValueSetType.Gli) ||
                       (patient.NormalValueSet == NormalValueSetType.GliGlobal))
              {
                  this.LungAgeMin = 20;
                  this.LungAgeMax = 95;
                  if (patient.Age < 20)   // If adult is younger than 20 years, Lung Age = 0 years 
                  {
                      return lungAge;
                  }
                  if (ageOfMaxFev1 > patient.Age)
                  {
                      ageHigh = ageOfMaxFev1;
                      ageLow = 20; 		 // If adult is younger than 20 years, minimum is 20 years 
                      return lungAge;
                  }
                  else
                  {
                      ageHigh = (ushort)(this.LungAgeMax + 1);
                      ageLow = ageOfMaxFev1;
                  }
              }
              else if (patient.NormalValueSet == NormalValueSetType.Austrian)
              {
                  this.LungAgeMin = 20;
                  this.LungAgeMax = 90;
                  if (patient.Age < 20)   // If adult is younger than 20 years, Lung Age = 0 years 
                  {
                      return lungAge;
                  }
                  if (ageOfMaxFev1 > patient.Age)
                  {
                      ageHigh = ageOfMaxFev1;
                      ageLow = 20; 		 // If adult is younger than 20 years, minimum is 20 years 
                      return lungAge;
                  }
                  else
                  {
                      ageHigh = (ushort)(this.LungAgeMax + 1);
                      ageLow = ageOfMaxFev1;
                  }
              }

              // If the measured FEV1 beats the prediction at the peak age, lung age is the peak
              // age itself.
              patientCopy.SetAge(age);
              foundFev1 = this.predictedValueSet.GetNormal(SpirometryParameter.Fev1, patientCopy);

              if (foundFev1 == null) 
              { 
                  return 0; 
              }

              if (fev1 > foundFev1.Value)
              { 
                  lungAge = (short)age; 
              }
              else
              {
                  ushort ageDifference;
                  int searchDirection = 0;
                  bool exactMatch = false;
                  // This is a bisection over [ageLow, ageHigh]. Because predictions fall with age,
                  // a measured value below the prediction moves the search to older ages. It stops
                  // once the span is 1 year or less.
                  do 
                  {
                      ageDifference = (ushort)(ageHigh - ageLow);
                      age = (ushort)(ageLow + ageDifference / 2);  // New age, the new range will be around it. First time - oldAge is the difference
                      patientCopy.SetAge(age);
                      foundFev1 = this.predictedValueSet.GetNormal(SpirometryParameter.Fev1, patientCopy);

                      if (fev1 == foundFev1.Value)
                      {
                          lungAge = (short)age;
                          exactMatch = true;
                          break;
                      }
                      if (fev1 < foundFev1.Value)
                      { 
                          searchDirection = 1; 
                      }
                      else
                      { 
                          searchDirection = -1; 
                      }
                      if (searchDirection > 0)  // Search first half of current age span
                      { 
                          ageLow = age; 
                      }
                      else  // Search second half of current age span
                      { 
                          ageHigh = age; 
                      }

                  } while (ageDifference > 1);
                  // Without an exact hit, the last step that moved upward means the true crossing
                  // lies one year above the last age tried.
                  if (!exactMatch)
                  {
                      if (searchDirection > 0) // If not found but low pred exceeds FEV1 value
                      {
                          lungAge = (short)(age + 1);  // Age found + 1
                      }
                      else
                      {
                          lungAge = (short)age;
                      }
                  }
                  // Predictions can repeat across neighbouring ages, so this steps down to the
                  // youngest age that still gives the same predicted value.
                  if (lungAge > LungAgeMin)
                  {
                      patientCopy.SetAge((ushort)lungAge);
                      foundFev1 = this.predictedValueSet.GetNormal(SpirometryParameter.Fev1, patientCopy);
                      double oldFev1Value = foundFev1.Value;
                      age = (ushort)(lungAge - 1);
                      // The loop stops at LungAgeMin. Since age is a ushort, a LungAgeMin of 0
                      // would wrap the value around rather than end the loop.
                      for (; age >= this.LungAgeMin; age--)
                      {
                          patientCopy.SetAge(age);
                          foundFev1 = this.predictedValueSet.GetNormal(SpirometryParameter.Fev1, patientCopy);
                          if (oldFev1Value != foundFev1.Value)
                          { 
                              break; 
                          }
                          lungAge = (short)age;
                      }
                  }
                  else
                  { 
                      lungAge = (short)this.LungAgeMin; 
                  }
                
                  //Can't be greater than age + 30
                  if (lungAge > patientAge + 30)
                  {
                      lungAge = (short)(patientAge + 30);
                  }

                  //Can't be greater than the maximum age
                  if (lungAge > this.LungAgeMax)
                      lungAge = (short)this.LungAgeMax;
              }
              // Lung age is never below the minimum age.
              if (lungAge < this.LungAgeMin)
              {
                lungAge = (short)this.LungAgeMin;
              }
          }

          return lungAge;
        }

        /// <summary>
        /// This bisects for the age where predicted FEV1 stops rising, by comparing each age with
        /// the age one year older. Equal predictions count as the peak.
        /// </summary>
        private ushort FindAgeOfMaxFev1(LungAgePatientAdapter patient)
        {
          //Start off the age search at the age of the patient with the max FEV1.
          
          ushort minAge = 20;
          // ECSC and GLI sets get their own age ranges; every other set searches from 20 to 100.
          ushort maxAge = 100;

          if (patient.NormalValueSet == NormalValueSetType.Eccs ||
            patient.NormalValueSet == NormalValueSetType.EccsZapletal)
          {
            minAge = 25;
            maxAge = 85;
          }
          else if (patient.NormalValueSet == NormalValueSetType.Gli)
          {
            minAge = 20;
            maxAge = 95;
          }
          else if (patient.NormalValueSet == NormalValueSetType.GliGlobal)
          {
            minAge = 20;
            maxAge = 95;
          }
         
          ushort age;
          ushort ageLow = minAge;
          ushort ageHigh = maxAge;
          ushort ageDifference;
          int searchDirection;

          do 
          {
            ageDifference = (ushort)(ageHigh - ageLow);
            age = (ushort)(ageLow + ageDifference / 2);
            patient.SetAge(age);
            LorveTor.Business.Spirometry.NormalValues.NormalValue pred1 = predictedValueSet.GetNormal(SpirometryParameter.Fev1, patient);  // predicted fev1 for this age
            // Shifting age by one and then back lets the same adapter give the prediction for the
            // next year.
            age++;
            patient.SetAge(age);
            LorveTor.Business.Spirometry.NormalValues.NormalValue pred2 = predictedValueSet.GetNormal(SpirometryParameter.Fev1, patient);  // predicted fev1 for age +1
            age--;

            if (pred1.Value == pred2.Value)  // value of this age = predicted value for next age (age + 1)
            { 
              return age; 
            }
            if (pred1.Value < pred2.Value)   
            { 
              searchDirection = 1; 
            }
            else
            {
              searchDirection = -1;
            }
            if (searchDirection > 0)  // Search first half of current age span
            { 
              ageLow = age; 
            }
            else  // Search second half of current age span
            { 
              ageHigh = age; 
            }
          } while (ageDifference > 1);

          // When the last prediction was still rising, the peak lies one year above the last age
          // tried.
          if (searchDirection > 0)  // If not found but low pred exceeds FEV1 value
          { 
            return (ushort)(age + 1); 
          }
          else
          { 
            return age; 
          }
        }
    }
}
