/*
 * Reads display details from a given Assembly through reflection: the title and description
 * attributes, each falling back to an empty string when the attribute is absent, and the assembly
 * version in several text forms.
 */
using System;
using System.Reflection;

namespace LorveTor.Common.Files
{
    public class AssemblyProperties
    {
        private readonly Assembly _assembly;

        /// <summary>
        /// The assembly is kept and queried again on every property read, so nothing is cached.
        /// </summary>
        public AssemblyProperties(Assembly assembly)
        {
            _assembly = assembly;
        }

        public string ApplicationName
        {
            get
            {
                var titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(_assembly, typeof (AssemblyTitleAttribute));
                if (titleAttribute == null)
                {
                    return "";
                }

                return titleAttribute.Title;
            }
        }

        public string Description
        {
            get
            {
                var attribute =
                    (AssemblyDescriptionAttribute) Attribute.GetCustomAttribute(_assembly, typeof (AssemblyDescriptionAttribute));
                if (attribute == null)
                {
                    return "";
                }

                return attribute.Description;
            }
        }

        public string VersionString
        {
            get { return _assembly.GetName().Version.ToString(); }
        }

        public string ShortVersionString
        {
            get
            {
                return string.Format("{0}.{1:D2}.{2}", 
                    _assembly.GetName().Version.Major, _assembly.GetName().Version.Minor, _assembly.GetName().Version.Build);
            }
        }

        public string ShortShortVersionString
        {
            get { return string.Format("{0}.{1:D2}", _assembly.GetName().Version.Major, _assembly.GetName().Version.Minor); }
        }

        public string LorvetorVersionString
        {
            get
            {
                return string.Format("{0}.{1:D2}.{2}.{3}", 
                    _assembly.GetName().Version.Major, _assembly.GetName().Version.Minor, _assembly.GetName().Version.Build, _assembly.GetName().Version.Revision);
            }
        }
    }
}
