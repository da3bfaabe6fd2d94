/*
 * Tests how CommandLineArgumentProcessor.Process reads an argument array. Good input must yield
 * the right SoftwareLink with its paths. Bad input must make Process throw an Exception whose
 * message the tests inspect. The paths sit under a temp folder that these tests never create, so
 * only path handling is exercised.
 */
using System;
using System.IO;
using SpiroConnectPcSoftware.General;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;
using SpiroConnectPcSoftware.SoftwareLink.Generic;
using Xunit;

namespace SpiroConnect.Tests.SoftwareLink
{
    /// <summary>
    /// The command line a practice system starts the program with: /LINK:&lt;id&gt; &lt;patient file&gt; [results].
    /// </summary>
    public class CommandLineTests
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "sc-cmdline");

        [Fact]
        public void GenericLinkSwitchGivesTheGenericLinkForThePatientFile()
        {
            var patientFile = Path.Combine(Folder, "pat.gdt");
            var processor = new CommandLineArgumentProcessor();

            // The leading "-skipped" shows that an argument before the switch is tolerated. The
            // lower-case switch, beside "/LINK:GDT" below, shows that the switch's case does not
            // matter.
            processor.Process(new[] { "-skipped", "/link:generic", patientFile });

            var link = Assert.IsType<GenericSoftwareLink>(processor.SoftwareLink);
            Assert.Equal(patientFile, link.PatientFilePath);
            // With no results argument, results go to the patient file's folder, with a trailing
            // separator. The file name comes from the patient file's base name: "pat.gdt" gives
            // "pat-SDMARESULT.GDT".
            Assert.Equal(Folder + Path.DirectorySeparatorChar, link.ResultsOutputFolderPath);
            Assert.Equal("pat-SDMARESULT.GDT", link.ResultsOutputFileName);
        }

        [Fact]
        public void GdtLinkSwitchGivesTheGdtLinkWithItsResultsFolder()
        {
            var processor = new CommandLineArgumentProcessor();

            processor.Process(new[] { "/LINK:GDT", Path.Combine(Folder, "pat.gdt"), Path.Combine(Folder, "out") });

            var link = Assert.IsType<GdtSoftwareLink>(processor.SoftwareLink);
            Assert.Equal("GDT", link.Name);
            // The third argument sets the results folder, and a trailing separator is added to it.
            Assert.Equal(Path.Combine(Folder, "out") + Path.DirectorySeparatorChar, link.ResultsOutputFolderPath);
        }

        /// <summary>
        /// The cases are an empty link id, a known id without its patient file, and an unknown id.
        /// All share the common error prefix.
        /// </summary>
        [Theory]
        [InlineData("/LINK:", "Software Link mode parameters incorrect")]
        [InlineData("/LINK:GENERIC", "GENERIC Link reported the patient file path argument is missing")]
        [InlineData("/LINK:ELSEWHERE", "Unrecognized Link Id")]
        public void BadLinkSwitchThrowsTheErrorShownAtStart(string argument, string detail)
        {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            var ex = Assert.Throws<Exception>(() => new CommandLineArgumentProcessor().Process(new[] { argument }));

            Assert.StartsWith("There was a problem with the supplied command line parameters", ex.Message);
            Assert.Contains(detail, ex.Message);
        }

        [Fact]
        public void ArgumentsWithoutLinkSwitchThrowTheHelpText()
        {
            // A patient file with no link switch gives the help text, not the parameter error.
            var ex = Assert.Throws<Exception>(() => new CommandLineArgumentProcessor().Process(new[] { "pat.gdt" }));

            Assert.StartsWith("The expected command line parameters are as follows", ex.Message);
        }
    }
}
