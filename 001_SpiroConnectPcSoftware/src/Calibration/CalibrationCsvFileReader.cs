/*
 * Reads a comma-separated calibration file into rows of fields. The first line is skipped as a
 * header, rows with fewer than 21 fields are dropped, and a missing file yields an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpiroConnectPcSoftware.Calibration
{
    public class CalibrationCsvFileReader
    {
        private readonly string _filePath;

        public CalibrationCsvFileReader(string filePath)
        {
            _filePath = filePath;
        }

        public List<string[]> ReadLines()
        {
            var stringArrayList = new List<string[]>();
            if (File.Exists(_filePath))
            {
                using (var reader = new StreamReader(_filePath, Encoding.UTF8))
                {
                    reader.ReadLine(); //Read header

                    var currentLine = "";
                    while ((currentLine = reader.ReadLine()) != null)
                    {
                        var lineArr = currentLine.Split(',');
                        if (lineArr.Length >= 21)
                        {
                            // Left-pads the second field with zeros and keeps its last six
                            // characters. For example, "12" becomes "0000000012" and then
                            // "000012". A value longer than six characters loses its leading
                            // characters.
                            lineArr[1] = lineArr[1].Insert(0, "00000000");
                            lineArr[1] = lineArr[1].Substring((lineArr[1].Length - 6));

                            stringArrayList.Add(lineArr);
                        }
                    }
                }
            }
            return stringArrayList;
        }
    }
}
