/*
 * Supplies the default members of every normal-value set. The public queries throw
 * NotSupportedException unless a derived set overrides them, and two protected factory overloads
 * build NormalValue objects: one with a form string for linear equations, one with L, M and S
 * values.
 */
using LorveTor.Common.Patterns;

namespace LorveTor.Business.Spirometry.NormalValues
{
    public abstract class NormalValueSetBase : INormalValueSet
    {
        public virtual string GetName()
        {
            throw new System.NotSupportedException();
        }

        public virtual bool IsInRange(IPatient patient)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Derived sets replace this; a set that does not override a query throws when it is
        /// called.
        /// </summary>
        public virtual NormalValue GetNormal(SpirometryParameter index, IPatient patient)
        {
            throw new System.NotSupportedException();
        }

        public virtual NormalValueList CreateList(IPatient patient)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The patient argument is ignored; L, M and S are set to 0 by the NormalValue constructor.
        /// </summary>
        protected virtual NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, string FORM)
        {
            return new NormalValue(parameter, value, lowerLimit, upperLimit, sDev, FORM);
        }

        protected virtual NormalValue CreateNormalValue(SpirometryParameter parameter, IPatient patient, double value, double lowerLimit, double upperLimit, double sDev, double l, double m, double s)
        {
            return new NormalValue(parameter, value, lowerLimit, upperLimit, sDev, l, m, s);
        }

    }
}
