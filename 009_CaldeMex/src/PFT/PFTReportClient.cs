/*
 * Sends reports to a remote report service over HTTP. The constructor fixes the credentials, the
 * PDF language and the base address. PostReport converts an examination with ToPftReport,
 * serializes it and posts it to "reports" through CreateRequest. CreateRequest adds the key and
 * language headers, returns the raw response body and throws on any HTTP error, and the body is
 * then deserialized into PftReportResult. Test posts a fixed sample body through the same path.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using CaldeMex.PFT.Output;
using LorveTor.Business.Spirometry;
using CaldeMex.PFT.Errors;

namespace CaldeMex.PFT
{
    public class PftReportClient
    {
        private Uri BaseAddress;

        private readonly string _apiKeyId = "";
        private readonly string _apiKeySecret = "";
        private readonly string language = "en";
        /// <summary>
        /// Only the exact, case-sensitive codes nl, fr, fr-MC and pl change the PDF language, with
        /// fr-MC becoming fr; any other code, null included, keeps en.
        /// </summary>
        public PftReportClient(string apiKeyId, string apiKeySecret, string lang, string baseAddress = "https://api.lungfunction.example/")
        {
            this._apiKeyId = apiKeyId;
            this._apiKeySecret = apiKeySecret;
            if (lang == "nl")
            {
                language = "nl";
            }else if(lang == "fr")
            {
                language = "fr";
            }
            else if (lang == "fr-MC")
            {
                language = "fr";
            }
            else if (lang == "pl")
            {
                language = "pl";
            }
            // new Uri throws UriFormatException on a malformed address. Relative paths resolve
            // against this base, so a base ending in /v1/ yields /v1/reports while one ending in
            // /v1 yields /reports.
            BaseAddress = new Uri(baseAddress);
        }

        private string CreateRequest(Uri url, string jsonData, string Method = "GET")
        {
            string result = null;
            // Sets the process-wide ServicePointManager protocol on every call, so it also applies
            // to other HttpWebRequest users in the same process, QualityControlClient included.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = Method;
            request.Accept = "application/json";
            request.Headers.Add("name", this._apiKeyId);
            request.Headers.Add("key", this._apiKeySecret);
            // Only lang-pdf follows the constructor's language; lang and lang-text are always en.
            request.Headers.Add("lang", "en");
            request.Headers.Add("lang-pdf", this.language);
            request.Headers.Add("lang-text", "en");

            // A body is written only for non-GET requests, and it must be written before
            // GetResponse sends the request.
            if (Method != "GET")
            {
                request.ContentType = "application/json";

                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(jsonData);
                }
            }
            
            try
            {
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A response with an error status still carries a body, which is read here. A 400
                // body is turned into per-field lines by Error400.ToString, any other status uses
                // the raw body as the message, and the text is thrown as a plain Exception.
                if (ex.Response != null)
                {
                    string respond = "";
                    using (Stream stream = ex.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            respond = reader.ReadToEnd();
                        }
                    }

                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.BadRequest)
                    {
                        Error400 preInputError = JsonConvert.DeserializeObject<Error400>(respond); //this returns a list of errors
                        respond = preInputError.ToString();
                    }

                    throw new Exception(respond);

                }
                else
                {
                    // Failures with no response, such as name resolution errors or timeouts, are
                    // rethrown as the WebException.
                    throw ex;
                }

            }
            return result;
        }

        public PftReportResult PostReport(LorveTor.Business.Spirometry.SpirometryExamination examination)
        {
            Uri url = new Uri(this.BaseAddress, "reports");
            String jsonData = JsonConvert.SerializeObject(examination.ToPftReport(), Newtonsoft.Json.Formatting.Indented);
            return JsonConvert.DeserializeObject<PftReportResult>(CreateRequest(url, jsonData, "POST"));
        }

        /// <summary>
        /// Posts a fixed sample body instead of a converted examination, which exercises the
        /// address, keys and headers without any examination. The sample writes absent values as
        /// "NA" strings, whereas PostReport leaves them null.
        /// </summary>
        public PftReportResult Test()
        {
            Uri url = new Uri(this.BaseAddress, "reports");
            String jsonData = "{\r\n  \"PID\": \"699f20cd-9c3f-4508-a34a-9750adff5d60\",\r\n  \"Date\": \"10/07/20\",\r\n  \"Age\": 48.74,\r\n  \"Race\": \"Caucasian\",\r\n  \"Height\": 179.8,\r\n  \"Weight\": 88.4,\r\n  \"Gender\": \"M\",\r\n  \"Pack-years\": 0,\r\n  \"Smoker\": \"N\",\r\n  \"PRE_FVC\": 3.4448,\r\n  \"PRE_FEV1\": 2.7469,\r\n  \"PRE_FEV1_FVC\": 79.737,\r\n  \"PRE_PEF\": 6.8528,\r\n  \"PRE_FEF25\": 5.7273,\r\n  \"PRE_FEF50\": 2.8818,\r\n  \"PRE_FEF75\": 1.1997,\r\n  \"PRE_FEF25-75\": 2.563,\r\n  \"PRE_FIF50\": \"NA\",\r\n  \"PRE_FET100\": \"NA\",\r\n  \"PRE_POSITION\": \"sitting\",\r\n  \"POST_POSITION\": \"NA\",\r\n  \"POST_MED\": \"NA\",\r\n  \"POST_FVC\": \"NA\",\r\n  \"POST_FEV1\": \"NA\",\r\n  \"POST_FEV1_FVC\": \"NA\",\r\n  \"POST_PEF\": \"NA\",\r\n  \"POST_FEF25\": \"NA\",\r\n  \"POST_FEF25-75\": \"NA\",\r\n  \"POST_FEF50\": \"NA\",\r\n  \"POST_FEF75\": \"NA\",\r\n  \"POST_FIF50\": \"NA\",\r\n  \"POST_FET100\": \"NA\",\r\n  \"Raw\": 0.24,\r\n  \"sGaw\": 1.56,\r\n  \"VC\": 3.4454,\r\n  \"RV\": 1.7478,\r\n  \"FRC\": 2.3802,\r\n  \"TLC\": 5.1846,\r\n  \"RV_TLC\": \"NA\",\r\n  \"DLCO\": 7.548,\r\n  \"KCO\": 1.616,\r\n  \"VA\": \"NA\",\r\n  \"DLCOc\": \"NA\",\r\n  \"KCOc\": \"NA\",\r\n  \"Hb\": \"NA\",\r\n  \"LTX\": \"N\",\r\n  \"COVID\": \"N\",\r\n  \"PD_20\": \"NA\",\r\n  \"FENO\": \"NA\",\r\n  \"interpretation_set\": \"caldemex_2018\",\r\n  \"reference_equation_set\": \"gli_2020_10\"\r\n}";
            return JsonConvert.DeserializeObject<PftReportResult>(CreateRequest(url, jsonData, "POST"));
        }
    }
}
