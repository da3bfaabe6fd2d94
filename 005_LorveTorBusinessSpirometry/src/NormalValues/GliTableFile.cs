using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorveTor.Business.Spirometry.NormalValues
{
    /// <summary>
    /// Reads the published GLI tables from files beside the program into the DataSet the GLI
    /// normal value sets query: GLI_Test (testID, test, gender), GLI_Coefficient (coefName,
    /// testID, L, M, S) and GLI_Lookup (testID, age, Lspline, Mspline, Sspline). Without the
    /// files the tables stay empty, so the sets give no reference values.
    /// </summary>
    public static class GliTableFile
    {
        /// <summary>GLI-2012 equations and splines, one row per sex, parameter and age.</summary>
        public const string Gli2012LookupFile = "gli2012-lookup.csv";

        /// <summary>GLI Global splines, one row per sheet (sex and parameter) and age.</summary>
        public const string GliGlobalLookupFile = "gli-global-lookup.csv";

        /// <summary>GLI Global equations, one line per sheet and M, S or L.</summary>
        public const string GliGlobalEquationsFile = "gli-global-equations.txt";

        /// <summary>
        /// Folder holding the table files; the program's own folder unless set otherwise.
        /// </summary>
        public static string Folder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Builds the GLI-2012 data set. Parameters with spline rows get the test ids from 1 up,
        /// the equation-only ones (FEV0.75, FEV0.75/FVC, age bound 0) the ids after them.
        /// </summary>
        public static DataSet ReadGli2012()
        {
            DataSet data = CreateDataSet();
            string path = Path.Combine(Folder, Gli2012LookupFile);
            if (!File.Exists(path)) return data;
            string[] lines = File.ReadAllLines(path);
            List<string> header = lines[0].Split(',').ToList();
            List<string[]> rows = lines.Skip(1).Where(line => line.Trim().Length > 0).Select(line => line.Split(',')).ToList();
            Func<string[], string, double> get = (row, name) => double.Parse(row[header.IndexOf(name)], CultureInfo.InvariantCulture);

            var tests = rows.GroupBy(row => row[0] + "," + row[1]).OrderBy(g => get(g.First(), "agebound") > 0 ? 0 : 1).ToList();
            int testId = 0;
            foreach (var test in tests)
            {
                testId++;
                string[] first = test.First();
                data.Tables["GLI_Test"].Rows.Add(testId, first[1], first[0] == "1" ? "M" : "F");
                AddCoefficient(data, "INTERCEPT", testId, get(first, "q0"), get(first, "a0"), get(first, "p0"));
                AddCoefficient(data, "HEIGHT", testId, 0, get(first, "a1"), 0);
                AddCoefficient(data, "AGE", testId, get(first, "q1"), get(first, "a2"), get(first, "p1"));
                AddCoefficient(data, "AFRAM", testId, 0, get(first, "a3"), get(first, "p2"));
                AddCoefficient(data, "NEASIA", testId, 0, get(first, "a4"), get(first, "p3"));
                AddCoefficient(data, "SEASIA", testId, 0, get(first, "a5"), get(first, "p4"));
                AddCoefficient(data, "OTHMIX", testId, 0, get(first, "a6"), get(first, "p5"));
                foreach (string[] row in test.Where(row => get(row, "agebound") > 0))
                {
                    data.Tables["GLI_Lookup"].Rows.Add(testId, get(row, "agebound"), get(row, "l0"), get(row, "m0"), get(row, "s0"));
                }
            }
            return data;
        }

        /// <summary>
        /// Builds the GLI Global data set from the spline sheets and their equations; a sheet
        /// "Male FEV1 FVC" becomes test FEV1FVC for gender M.
        /// </summary>
        public static DataSet ReadGliGlobal()
        {
            DataSet data = CreateDataSet();
            if (!File.Exists(Path.Combine(Folder, GliGlobalLookupFile)) || !File.Exists(Path.Combine(Folder, GliGlobalEquationsFile))) return data;
            Dictionary<string, Dictionary<string, double[]>> equations = ReadGlobalEquations(Path.Combine(Folder, GliGlobalEquationsFile));
            Dictionary<string, int> testIds = new Dictionary<string, int>();
            foreach (string line in File.ReadAllLines(Path.Combine(Folder, GliGlobalLookupFile)).Skip(1))
            {
                string[] row = line.Split(',');
                if (row.Length < 5) continue;
                string sheet = row[0].Trim();
                if (!testIds.ContainsKey(sheet))
                {
                    int testId = testIds.Count + 1;
                    testIds[sheet] = testId;
                    string[] words = sheet.Split(' ');
                    data.Tables["GLI_Test"].Rows.Add(testId, string.Concat(words.Skip(1)), words[0] == "Male" ? "M" : "F");
                    Dictionary<string, double[]> eq = equations[sheet];
                    AddCoefficient(data, "INTERCEPT", testId, eq["L"][0], eq["M"][0], eq["S"][0]);
                    AddCoefficient(data, "HEIGHT", testId, 0, eq["M"][1], 0);
                    AddCoefficient(data, "AGE", testId, eq["L"][2], eq["M"][2], eq["S"][2]);
                }
                // The sheet columns are Mspline, Sspline, Lspline; the table keeps L, M, S.
                data.Tables["GLI_Lookup"].Rows.Add(testIds[sheet], ParseNumber(row[1]), ParseNumber(row[4]), ParseNumber(row[2]), ParseNumber(row[3]));
            }
            return data;
        }

        /// <summary>
        /// Reads lines like "Male FEV1: M | exp(-11.399108 + 2.462664*ln(height) – 0.011394*ln(age) + M Spline)"
        /// into intercept, ln(height) and ln(age) coefficients per sheet and letter.
        /// </summary>
        private static Dictionary<string, Dictionary<string, double[]>> ReadGlobalEquations(string path)
        {
            var equations = new Dictionary<string, Dictionary<string, double[]>>();
            Regex term = new Regex(@"([-+]?[0-9.]+(?:E[-+]?[0-9]+)?)(\*ln\((height|age)\))?", RegexOptions.IgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                int colon = line.IndexOf(':');
                int bar = line.IndexOf('|');
                if (colon < 0 || bar < colon) continue;
                string sheet = line.Substring(0, colon).Trim();
                string letter = line.Substring(colon + 1, bar - colon - 1).Trim().ToUpperInvariant();
                string expression = line.Substring(bar + 1).Replace('\u2013', '-').Replace('\u2212', '-').Replace(" ", "");
                double[] coefficients = new double[3];
                foreach (Match match in term.Matches(expression))
                {
                    int position = match.Groups[3].Value == "height" ? 1 : match.Groups[3].Value == "age" ? 2 : 0;
                    coefficients[position] = ParseNumber(match.Groups[1].Value);
                }
                if (!equations.ContainsKey(sheet)) equations[sheet] = new Dictionary<string, double[]>();
                equations[sheet][letter] = coefficients;
            }
            return equations;
        }

        private static DataSet CreateDataSet()
        {
            DataSet data = new DataSet("GLI");
            DataTable test = data.Tables.Add("GLI_Test");
            test.Columns.Add("testID", typeof(int));
            test.Columns.Add("test", typeof(string));
            test.Columns.Add("gender", typeof(string));
            DataTable coefficient = data.Tables.Add("GLI_Coefficient");
            coefficient.Columns.Add("coefName", typeof(string));
            coefficient.Columns.Add("testID", typeof(int));
            coefficient.Columns.Add("L", typeof(double));
            coefficient.Columns.Add("M", typeof(double));
            coefficient.Columns.Add("S", typeof(double));
            DataTable lookup = data.Tables.Add("GLI_Lookup");
            lookup.Columns.Add("testID", typeof(int));
            lookup.Columns.Add("age", typeof(double));
            lookup.Columns.Add("Lspline", typeof(double));
            lookup.Columns.Add("Mspline", typeof(double));
            lookup.Columns.Add("Sspline", typeof(double));
            return data;
        }

        private static void AddCoefficient(DataSet data, string name, int testId, double l, double m, double s)
        {
            data.Tables["GLI_Coefficient"].Rows.Add(name, testId, l, m, s);
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
