/*
 * Reads the program's command line looking for a "/LINK:[linkid]" argument and turns it into an
 * ISoftwareLink through SoftwareLinkFactory. Process returns without doing anything when there are
 * no arguments. If the link argument is malformed, it rethrows the ArgumentException as a general
 * Exception with the details and the help text. If arguments were given but no link was set, it
 * throws the help text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnectPcSoftware.SoftwareLink;

namespace SpiroConnectPcSoftware.General
{
    public class CommandLineArgumentProcessor
    {
        public ISoftwareLink SoftwareLink { get; set; }

        /// <summary>
        /// A null or empty array returns early and leaves SoftwareLink unchanged, so no help text
        /// is thrown in that case.
        /// </summary>
        public void Process(string[] arguments)
        {
            var helpText = "The expected command line parameters are as follows" + Environment.NewLine + Environment.NewLine +
                "Software Link mode is activated using a command link in the following format:" + Environment.NewLine +
                "Application.exe /LINK:[linkid] [arguments]";

            if(arguments == null || !arguments.Any())
            {
                return;
            }

            var commandLineArguments = arguments.ToList();

            try
            {
                this.ProcessSoftwareLinkArguments(commandLineArguments);
            }
            catch(ArgumentException ex)
            {
                throw new Exception("There was a problem with the supplied command line parameters" + Environment.NewLine + Environment.NewLine +
                    "Details: " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    helpText);
            }

            if(SoftwareLink == null)
            {
                throw new Exception(helpText);
            }
        }

        private void ProcessSoftwareLinkArguments(IEnumerable<string> commandLineArguments)
        {
            var commandLineArgumentsList = commandLineArguments.ToList();
            for(int argumentIndex = 0; argumentIndex < commandLineArgumentsList.Count; argumentIndex++)
            {
                 // The prefix test ignores case because it compares the upper-cased text, but the
                 // link id is taken from the original string and keeps its case.
                 if(!commandLineArgumentsList[argumentIndex].ToUpper().StartsWith("/LINK:"))
                {
                    continue;
                }
                
                var softwareLinkParameter = commandLineArgumentsList[argumentIndex].Split(':');

                // Splitting on ':' means "/LINK:" fails the empty check and "/LINK:a:b" fails the
                // length check; both throw.
                if(softwareLinkParameter.Length != 2 || string.IsNullOrEmpty(softwareLinkParameter[1]))
                {
                    throw new ArgumentException("Software Link mode parameters incorrect");
                }

                var linkId = softwareLinkParameter[1];

                // Both branches remove the link argument and every argument before it. For ["x",
                // "/LINK:abc", "p1"], index 1 leaves ["p1"] for the factory, with linkId "abc".
                if(argumentIndex == 0)
                {
                    commandLineArgumentsList.RemoveAt(0);
                }
                else
                {
                    commandLineArgumentsList.RemoveRange(0, argumentIndex + 1);
                }

                var softwareLinkFactory = new SoftwareLinkFactory();
                this.SoftwareLink = softwareLinkFactory.Create(linkId, commandLineArgumentsList);
            }
        }
    }
}
