using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// The byte format of the data exchanged with the companion tablet. It is this project's own
    /// definition (no specification of the tablet's format is available) and it is the only place
    /// where the format is written down: the upload parser, SendPatient and the emulated tablet all
    /// use it. All numbers are big-endian, as in the device protocol.
    /// <code>
    /// Upload        = patientCount:u16, { PatientRecord, examCount:u16, { Exam } }
    /// PatientRecord = patientNumber:text, firstName:text, lastName:text, dateOfBirth:date, gender:u8,
    ///                 height:u16 (0.1 cm), weight:u16 (0.1 kg), ethnicOrigin:u8, factor:u16 (0.001),
    ///                 smoker:u8, packYears:u16, normalValueSet:u8, dateCreated:datetime
    /// Exam          = dateTime:datetime, notes:text, testCount:u16, { Test }
    /// Test          = type:u8 (TestType number), stage:u8, dateTime:datetime, unitSerial:text,
    ///                 firmware:text, dongleMac:text, measurementCount:u8,
    ///                 { parameter:u16 (SpirometryParameter number), value:s32 (0.001) },
    ///                 livePointCount:u16, { volume:s16, flow:s16, time:u16 }
    /// text          = length:u8, UTF-8 bytes (at most MaxTextBytes)
    /// date          = year:u16, month:u8, day:u8
    /// datetime      = year:u16, month:u8, day:u8, hour:u8, minute:u8, second:u8 (year 0: no value)
    /// </code>
    /// A patient download sends PKT_TABLET_PATIENT_DOWNLOAD_DETAILS with patientCount:u16, then one
    /// PKT_TABLET_PATIENT per patient holding a PatientRecord.
    /// </summary>
    public static class TabletDataFormat
    {
        /// <summary>
        /// Longest text field in bytes, the most its one-byte length holds; longer texts are cut.
        /// The texts the patient validator accepts (a number of 25 characters, names of 50) take at
        /// most 3 bytes a character, so every one is carried whole and a patient record still fits
        /// one packet.
        /// </summary>
        public const int MaxTextBytes = 255;

        public static byte[] EncodePatientCount(int count)
        {
            return new[] { (byte)(count >> 8), (byte)(count & 0xFF) };
        }

        public static int DecodePatientCount(byte[] data)
        {
            return (data[0] << 8) + data[1];
        }

        /// <summary>
        /// The PatientRecord of one patient, as sent to the tablet in a PKT_TABLET_PATIENT packet.
        /// </summary>
        public static byte[] EncodePatient(IPatient patient)
        {
            var writer = new Writer();
            writer.WritePatient(patient);
            return writer.ToArray();
        }

        /// <summary>
        /// Reads a PatientRecord from a PKT_TABLET_PATIENT payload.
        /// </summary>
        public static ImportedPatient DecodePatient(byte[] data, int length)
        {
            return new Reader(data, length).ReadPatient();
        }

        /// <summary>
        /// The whole upload: every patient with the exams and tests it carries.
        /// </summary>
        public static byte[] EncodeUpload(IList<ImportedPatient> patients)
        {
            var writer = new Writer();
            writer.WriteU16(patients.Count);
            foreach (var patient in patients)
            {
                writer.WritePatient(patient);
                writer.WriteU16(patient.Exams.Count);
                foreach (var exam in patient.Exams)
                {
                    writer.WriteExam(exam);
                }
            }
            return writer.ToArray();
        }

        /// <summary>
        /// Reads a complete upload. Data that ends early throws an InvalidDataException.
        /// </summary>
        public static IList<ImportedPatient> DecodeUpload(byte[] data)
        {
            var reader = new Reader(data, data.Length);
            var patients = new List<ImportedPatient>();
            int patientCount = reader.ReadU16();
            for (int p = 0; p < patientCount; p++)
            {
                var patient = reader.ReadPatient();
                int examCount = reader.ReadU16();
                for (int e = 0; e < examCount; e++)
                {
                    patient.Exams.Add(reader.ReadExam(patient));
                }
                patients.Add(patient);
            }
            return patients;
        }

        private class Writer
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public byte[] ToArray()
            {
                return _stream.ToArray();
            }

            public void WriteU8(int value)
            {
                _stream.WriteByte((byte)value);
            }

            public void WriteU16(int value)
            {
                WriteU8(value >> 8);
                WriteU8(value);
            }

            public void WriteS32(int value)
            {
                WriteU16(value >> 16);
                WriteU16(value);
            }

            public void WriteText(string text)
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                int length = Math.Min(bytes.Length, MaxTextBytes);
                WriteU8(length);
                _stream.Write(bytes, 0, length);
            }

            public void WriteDate(DateTime date)
            {
                WriteU16(date.Year);
                WriteU8(date.Month);
                WriteU8(date.Day);
            }

            public void WriteDateTime(DateTime? dateTime)
            {
                if (dateTime == null)
                {
                    WriteU16(0);
                    WriteU16(0);
                    WriteU16(0);
                    WriteU8(0);
                    return;
                }
                var value = dateTime.Value;
                WriteDate(value);
                WriteU8(value.Hour);
                WriteU8(value.Minute);
                WriteU8(value.Second);
            }

            public void WritePatient(IPatient patient)
            {
                WriteText(patient.PatientNumber);
                WriteText(patient.FirstName);
                WriteText(patient.LastName);
                WriteDate(patient.DateOfBirth);
                WriteU8((int)patient.Gender);
                WriteU16((int)Math.Round(patient.Height * 10));
                WriteU16((int)Math.Round(patient.Weight * 10));
                WriteU8((int)patient.EthnicOrigin);
                WriteU16((int)Math.Round(patient.Factor * 1000));
                WriteU8((int)patient.Smoker);
                WriteU16(patient.PackYears);
                WriteU8((int)patient.NormalValueSet);
                WriteDateTime(patient.DateCreated);
            }

            public void WriteExam(IExamination exam)
            {
                WriteDateTime(exam.DateTime);
                WriteText(exam.ExamNotes);
                WriteU16(exam.Tests.Count);
                foreach (var test in exam.Tests)
                {
                    WriteU8((int)test.Type);
                    WriteU8(test.Stage);
                    WriteDateTime(test.DateTime);
                    WriteText(test.UnitSN);
                    WriteText(test.FirmwareVersion);
                    WriteText(test.DongleMAC);
                    WriteU8(test.Measurements.Count);
                    foreach (var measurement in test.Measurements)
                    {
                        WriteU16((int)measurement.Id);
                        WriteS32((int)Math.Round(measurement.Value * 1000));
                    }
                    var liveData = (test as SpirometryTest)?.LiveData ?? new List<LiveDataPoint>();
                    WriteU16(liveData.Count);
                    foreach (var point in liveData)
                    {
                        WriteU16(point.Volume);
                        WriteU16(point.Flow);
                        WriteU16(point.Time);
                    }
                }
            }
        }

        private class Reader
        {
            private readonly byte[] _data;
            private readonly int _length;
            private int _offset;

            public Reader(byte[] data, int length)
            {
                _data = data;
                _length = length;
            }

            public int ReadU8()
            {
                if (_offset >= _length)
                    throw new InvalidDataException("Tablet data ends early at byte " + _offset);
                return _data[_offset++];
            }

            public int ReadU16()
            {
                return (ReadU8() << 8) + ReadU8();
            }

            public int ReadS16()
            {
                return (short)ReadU16();
            }

            public int ReadS32()
            {
                return (ReadU16() << 16) | ReadU16();
            }

            public string ReadText()
            {
                int length = ReadU8();
                if (_offset + length > _length)
                    throw new InvalidDataException("Tablet text ends early at byte " + _offset);
                var text = Encoding.UTF8.GetString(_data, _offset, length);
                _offset += length;
                return text;
            }

            public DateTime ReadDate()
            {
                int year = ReadU16();
                int month = ReadU8();
                int day = ReadU8();
                return new DateTime(year, month, day);
            }

            public DateTime? ReadDateTime()
            {
                int year = ReadU16();
                int month = ReadU8();
                int day = ReadU8();
                int hour = ReadU8();
                int minute = ReadU8();
                int second = ReadU8();
                if (year == 0)
                    return null;
                return new DateTime(year, month, day, hour, minute, second);
            }

            public ImportedPatient ReadPatient()
            {
                string patientNumber = ReadText();
                string firstName = ReadText();
                string lastName = ReadText();
                DateTime dateOfBirth = ReadDate();
                var gender = (Gender)ReadU8();
                float height = ReadU16() / 10f;
                float weight = ReadU16() / 10f;
                var ethnicOrigin = (EthnicOrigin)ReadU8();
                float factor = ReadU16() / 1000f;
                var smoker = (Smoker)ReadU8();
                var packYears = (ushort)ReadU16();
                var normalValueSet = (NormalValueSetType)ReadU8();
                var dateCreated = ReadDateTime();

                return new ImportedPatient(normalValueSet)
                {
                    PatientId = 0,
                    PatientNumber = patientNumber,
                    FirstName = firstName,
                    LastName = lastName,
                    DateOfBirth = dateOfBirth,
                    Gender = gender,
                    Height = height,
                    Weight = weight,
                    EthnicOrigin = ethnicOrigin,
                    Factor = factor,
                    Smoker = smoker,
                    PackYears = packYears,
                    DateCreated = dateCreated
                };
            }

            public IExamination ReadExam(IPatient patient)
            {
                var exam = new SpirometryExamination
                {
                    DateTime = ReadDateTime() ?? DateTime.MinValue,
                    ExamNotes = ReadText(),
                    Patient = patient
                };
                int testCount = ReadU16();
                for (int t = 0; t < testCount; t++)
                {
                    var type = (TestType)ReadU8();
                    SpirometryTest test;
                    if (type == TestType.RelaxedSpirometry)
                        test = new SpirometryRelaxedTest();
                    else
                        test = new SpirometryForcedTest();
                    test.Type = type;
                    test.Stage = (ushort)ReadU8();
                    test.DateTime = ReadDateTime() ?? exam.DateTime;
                    test.UnitSN = ReadText();
                    test.FirmwareVersion = ReadText();
                    test.DongleMAC = ReadText();
                    int measurementCount = ReadU8();
                    for (int m = 0; m < measurementCount; m++)
                    {
                        var parameter = (SpirometryParameter)ReadU16();
                        test.AddMeasurement(parameter, ReadS32() / 1000.0);
                    }
                    int pointCount = ReadU16();
                    for (int i = 0; i < pointCount; i++)
                    {
                        test.LiveData.Add(new LiveDataPoint(ReadS16(), ReadS16(), ReadU16()));
                    }
                    exam.Tests.Add(test);
                }
                return exam;
            }
        }
    }
}
