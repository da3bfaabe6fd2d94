/*
 * Decides whether a newer release exists. It downloads revision XML from the configured URL,
 * parses it, and compares the parsed version with the executing assembly's version. When the
 * remote one is greater, it stores the download URL and returns true. Download and parse failures
 * are rewrapped with messages naming the URL or the raw XML.
 */
using System;
using System.Net;
using System.Reflection;
using System.Xml.XPath;


namespace SpiroConnectPcSoftware.Updating.WebUpdate
{
    public class WebUpdateChecker : IUpdateChecker
    {
        private readonly string url;

        public WebUpdateChecker(string url)
        {
            this.url = url;
        }

        #region IUpdateChecker Members

        public bool CheckForUpdate()
        {
            string revisionXml = FetchRevisionXml();
            UpdateInformation info = ReadRevisionXml(revisionXml);
            Version newVersion = new Version(info.Version);

            Version applicationVersion = GetAppVersion();

            if (newVersion > applicationVersion)
            {
                // Set only when an update is found, so after a false result it keeps any earlier
                // value.
                DownloadUrl = info.DownloadUrl;
                return true;
            }

            return false;
        }

        public string DownloadUrl { get; set; }

        #endregion

        #region Private Methods

        private Version GetAppVersion()
        {            
            Version version =Assembly.GetExecutingAssembly().GetName().Version;
            // Copies all four components of the executing assembly's version.
            return new Version(version.Major,version.Minor,version.Build,version.Revision);
        }


        private UpdateInformation ReadRevisionXml(string revisionXml)
        {
            try
            {
                UpdateInformationXmlReader reader = new UpdateInformationXmlReader();
                return reader.Read(revisionXml);
            }
            catch (Exception e)
            {

                // The message embeds the full downloaded text, which helps when the server returns
                // something other than the expected XML.
                throw new Exception(string.Format("Failed to read revision data from [{0}]", revisionXml), e);
            }
        }

        private string FetchRevisionXml()
        {
            try
            {
                WebClient client = new WebClient();


                var revision = client.DownloadString(url);

                return revision;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to fetch revision data from " + url, ex);
            }
        }


        #endregion
    }
}
