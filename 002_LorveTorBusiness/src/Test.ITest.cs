using System;
using System.Collections.Generic;

namespace LorveTor.Business
{
    /// <summary>
    /// Test contract. The quality flags are stored values, filled in by whatever computes test
    /// quality.
    /// </summary>
    public interface ITest
    {
        uint Id { get; set; }
        uint PatientId { get; set; }
        uint ExaminationId { get; set; }

        TestType Type { get; set; }

        DateTime DateTime { get; set; }

        ushort Stage { get; set; }

        /// <summary>
        /// Only the list is exposed, so measurements are added to or removed from it directly.
        /// </summary>
        IList<IMeasurement> Measurements { get; }

        BestCriteria IsBest { get; set; }

        /// <summary>
        /// Indicates that the test has been marked as best by the user
        /// </summary>
        bool IsUserBest { get; set; }

        /// <summary>
        /// Indicates if the cough of the patient allows to make the test valid
        /// </summary>
        bool Cough { get; set; }

        /// <summary>
        /// Indicates the Serial Number of the device that performed the test, it must be stored because devices may vary in a single exam
        /// </summary>
        string UnitSN { get; set; }

        /// <summary>
        /// The firmware version at the time of the test
        /// </summary>
        string FirmwareVersion { get; set; }

        /// <summary>
        /// Forces to count the quality of the test as acceptable
        ///  when false, calculates based on RejectFlags
        /// </summary>
        bool ForceGoodQuality { get; set; }

        /// <summary>
        /// If excluded = true, is not included on the exam results evaluation
        /// </summary>
        bool Excluded { get; set; }

        /// <summary>
        /// Si el test tiene todos los valores para FEV1 seleccionados como aceptables (no tiene flags de error)
        /// Calculado o tomado de qualitychecktest at usage time.
        /// </summary>
        bool IsFev1Acceptable { get; set; }
        /// <summary>
        /// Si el test tiene todos los valores para FEV1 seleccionados como usable (maneja optativos segun ajustes de la normativa o reglas que se seleccionen)
        /// Calculado o tomado de qualitychecktest at usage time.
        /// </summary>
        bool IsFev1Usable { get; set; }

        /// <summary>
        /// Si el test tiene todos los valores para FVC seleccionados como aceptables (no tiene flags de error)
        /// Calculado o tomado de qualitychecktest at usage time.
        /// </summary>
        bool IsFvcAcceptable { get; set; }
        /// <summary>
        /// Si el test tiene todos los valores para FVC seleccionados como usable (maneja optativos segun ajustes de la normativa o reglas que se seleccionen)
        /// Calculado o tomado de qualitychecktest at usage time.
        /// </summary>
        bool IsFvcUsable { get; set; }

        /// <summary>
        /// Per-test flag, separate from the examination's isAts2019.
        /// </summary>
        bool IsAts2019 { get; set; }

        /// <summary>
        /// Mascara de banderas que indica cuales de los test uso, o no uso de alguno. Se calcula cuando se calcula la calidad 
        /// </summary>
        uint Fev1AcceptFlag { get; set; }

        /// <summary>
        /// Mascara de banderas que indica cuales de los test uso, o no uso de alguno. Se calcula cuando se calcula la calidad 
        /// </summary>
        uint FvcAcceptFlag { get; set; }

        /// <summary>
        /// When the spirometer had a dongle, its MAC is stored here.
        /// </summary>
        string DongleMAC { get; set; }

        
    }
}
