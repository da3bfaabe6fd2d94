/*
 * Posts a spirometry session to the quality-control service and returns its graded result.
 * PostSession builds the body with ToQcSession for the chosen stage, serializes it and sends it to
 * quality_control/session through CreateRequest. CreateRequest adds the key headers and returns
 * the raw body, or throws on any HTTP error. That body is then deserialized into
 * PostSessionResult.
 */
using System;
using System.Net;
using System.IO;
using CaldeMex.QC.Output;
using Newtonsoft.Json;
using LorveTor.Business.Spirometry;
using CaldeMex.QC.Errors;

namespace CaldeMex.QC
{
    public class QualityControlClient
    {
        private Uri BaseAddress;

        private readonly string _apiKeyId = "";
        private readonly string _apiKeySecret = "";
        public QualityControlClient(string apiKeyId, string apiKeySecret, string baseAddress = "https://qc.lungfunction.example/")
        {
            this._apiKeyId = apiKeyId;
            this._apiKeySecret = apiKeySecret;
            // Relative paths resolve against this base, so it needs a trailing slash to keep its
            // last path segment.
            BaseAddress = new Uri(baseAddress);
        }
        private string CreateRequest(Uri url, string jsonData, string Method = "GET")
        {
            string result = null;
            // No TLS protocol is set here; the process-wide ServicePointManager value applies,
            // including one set by PftReportClient.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = Method;
            request.Accept = "application/json";
            request.Headers.Add("X-API-KEY-ID", this._apiKeyId);
            request.Headers.Add("X-API-KEY-SECRET", this._apiKeySecret);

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

                    

                    // A 422 body becomes "message at path" text through Error422.ToString, and a
                    // 500 uses the WebException message instead of the body. Any other status
                    // throws with the raw body.
                    if (((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)422)
                    {
                         Error422 preInputError = JsonConvert.DeserializeObject<Error422>(respond); //this returns a list of errors
                        respond =  preInputError.ToString();
                    }
                    else if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.InternalServerError)
                    {
                        respond = ex.Message;
                    }

                    throw new Exception(respond);
                    
                }
                else
                {
                    // Without a response, for example when the host cannot be reached, the
                    // WebException is rethrown.
                    throw ex;
                }

            }
            return result;
        }

        /// <summary>
        /// stage selects which tests of the examination become trials; if none match, the session
        /// is sent with an empty trials list.
        /// </summary>
        public PostSessionResult PostSession(SpirometryExamination examination, uint stage)
        {
            Uri url = new Uri(this.BaseAddress, "quality_control/session");
            String jsonData = JsonConvert.SerializeObject(examination.ToQcSession(stage), Newtonsoft.Json.Formatting.Indented);
            return JsonConvert.DeserializeObject<PostSessionResult>(CreateRequest(url, jsonData, "POST"));
        }
    }
    
}
