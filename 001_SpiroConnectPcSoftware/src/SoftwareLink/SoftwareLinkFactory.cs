using System;
using System.Collections.Generic;
using System.Linq;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnectPcSoftware.SoftwareLink.Dummy;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;
using SpiroConnectPcSoftware.SoftwareLink.Generic;
using SpiroConnectPcSoftware.SoftwareLink.Ixsys;
using SpiroConnectPcSoftware.SoftwareLink.Numed;

namespace SpiroConnectPcSoftware.SoftwareLink
{
    public class SoftwareLinkFactory
    {
        #region Public Methods

        /// <summary>
        /// This is a factory method used to create instances of the  
        /// correct ISoftwareLink instance based on an id string and list of arguments.
        /// </summary>
        /// <param name="linkId"></param>
        /// <param name="arguments"></param>
        public ISoftwareLink Create(string linkId, IList<string> arguments)
        {
            switch (linkId.ToUpper())
            {
                case "NUMED":
                    {
                        // This will throw if the args are not correct
                        NumedSoftwareLink.CheckCreationArguments(arguments);

                        // The first argument is the executable; the second, optional one is a
                        // temporary file path, null when absent.
                        var executable = arguments[0];
                        var tempFilePath = arguments.Count < 2 ? null : arguments[1];
                        return new NumedSoftwareLink(executable, tempFilePath);
                    }


                case "GENERIC":
                    {
                        // This will throw if the args are not correct
                        GenericSoftwareLink.CheckCreationArguments(arguments);

                        var executable = arguments[0];
                        var tempFilePath = arguments.Count < 2 ? null : arguments[1];
                        return new GenericSoftwareLink(executable, tempFilePath);
                    }


                case "IXSYS":
                    {
                        // This will throw if the args are not correct
                        IxsysSoftwareLink.CheckCreationArguments(arguments);

                        var executable = arguments[0];
                        var tempFilePath = arguments.Count < 2 ? null : arguments[1];
                        return new IxsysSoftwareLink(executable, tempFilePath);
                    }


                case GdtSoftwareLinkBase.LinkId:
                    {
                        // This will throw if the args are not correct
                        GdtSoftwareLink.CheckCreationArguments(arguments);

                        // The second, optional argument is the results folder.
                        var patientFilePath = arguments[0];
                        var resultsFolderPath = arguments.Count < 2 ? null : arguments[1];
                        return new GdtSoftwareLink(patientFilePath, resultsFolderPath);
                    }


                // Test link needing no arguments.
                case "DUMMY":
                    {
                        // Test link
                        return new DummySoftwareLink();
                    }


                default:
                    {
                        throw new ArgumentException("Unrecognized Link Id");
                    }
            }
        }
        #endregion
    }
}
