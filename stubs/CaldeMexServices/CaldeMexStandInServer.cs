// Stands in for the CaldeMex web services (not to be had here): the quality-control service
// (POST quality_control/session, key headers X-API-KEY-ID / X-API-KEY-SECRET) and the PFT
// interpretation service (POST reports, key headers name / key). It listens on 127.0.0.1 only,
// checks the key headers, keeps the posted bodies, and answers in the shapes the CaldeMex clients
// parse (PostSessionResult, PftReportResult, the 422 detail list and the 400 field-error list),
// with a small PDF made from what was posted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaldeMexServices
{
    /// <summary>
    /// Local HTTP server answering both CaldeMex services on one base address.
    /// </summary>
    public class CaldeMexStandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly string keyId;
        private readonly string keySecret;

        /// <summary>
        /// Starts listening on a free port of 127.0.0.1; only the given key id and secret are accepted.
        /// </summary>
        public CaldeMexStandInServer(string keyId, string keySecret)
        {
            this.keyId = keyId;
            this.keySecret = keySecret;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Base address to hand to both clients.
        /// </summary>
        public string BaseAddress { get; private set; }

        /// <summary>
        /// Last session body posted to quality_control/session with valid keys.
        /// </summary>
        public JObject LastSession { get; private set; }

        /// <summary>
        /// Last report body posted to reports with valid keys.
        /// </summary>
        public JObject LastReport { get; private set; }

        /// <summary>
        /// Headers of the last request, whatever its path.
        /// </summary>
        public WebHeaderCollection LastHeaders { get; private set; }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status;
                object reply;
                try
                {
                    reply = Handle(context.Request, out status);
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = new { detail = ex.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private object Handle(HttpListenerRequest request, out int status)
        {
            var headers = new WebHeaderCollection();
            headers.Add(request.Headers);
            LastHeaders = headers;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath.TrimEnd('/');

            if (request.HttpMethod == "POST" && path == "/quality_control/session")
            {
                if (headers["X-API-KEY-ID"] != keyId || headers["X-API-KEY-SECRET"] != keySecret)
                {
                    status = 403;
                    return new { detail = "Invalid API key" };
                }
                return AnswerSession(JObject.Parse(body), out status);
            }
            if (request.HttpMethod == "POST" && path == "/reports")
            {
                if (headers["name"] != keyId || headers["key"] != keySecret)
                {
                    status = 400;
                    return new { message = "Unauthorized", errors = new[] { new { field = "key", message = "invalid name or key" } } };
                }
                return AnswerReport(JObject.Parse(body), out status);
            }
            status = 404;
            return new { detail = "Not Found" };
        }

        /// <summary>
        /// Grades the posted trials: the best trial has the largest FEV1 + FVC; a grade is "A" when
        /// the two largest values of a parameter lie within 0.15 L, "C" otherwise, "F" with one trial.
        /// </summary>
        private object AnswerSession(JObject session, out int status)
        {
            var missing = new List<object>();
            foreach (string field in new[] { "session_id", "analysis_mode", "trials" })
                if (session[field] == null || session[field].Type == JTokenType.Null)
                    missing.Add(new { loc = new[] { "body", field }, msg = "field required", type = "value_error.missing" });
            if (missing.Count > 0)
            {
                status = 422;
                return new { detail = missing };
            }
            LastSession = session;

            var trials = session["trials"].Select(t => new
            {
                Index = (int)t["trial_id"],
                Values = t["parameters"].ToDictionary(p => ((string)p["name"]).ToUpperInvariant(), p => (double)p["value"]),
                Parameters = t["parameters"]
            }).ToList();
            Func<IDictionary<string, double>, string, double> value = (v, name) => v.ContainsKey(name) ? v[name] : 0;
            var best = trials.OrderByDescending(t => value(t.Values, "FEV1") + value(t.Values, "FVC")).FirstOrDefault();
            Func<string, string> grade = name =>
            {
                var top = trials.Select(t => value(t.Values, name)).OrderByDescending(v => v).Take(2).ToList();
                if (top.Count < 2)
                    return "F";
                return top[0] - top[1] <= 0.15 ? "A" : "C";
            };
            string fev1Grade = grade("FEV1"), fvcGrade = grade("FVC");

            var lines = new List<string> { "Quality control session " + session["session_id"], "Analysis mode " + session["analysis_mode"], "Trials: " + trials.Count };
            lines.AddRange(trials.Select(t => "Trial " + t.Index + ": " + string.Join(", ", t.Values.Select(v => v.Key + " " + v.Value.ToString(CultureInfo.InvariantCulture)))));
            lines.Add("FEV1 grade " + fev1Grade + ", FVC grade " + fvcGrade);

            status = 200;
            return new
            {
                study_id = (string)session["study_id"] ?? "stand-in",
                session_id = (string)session["session_id"],
                session_result = new
                {
                    best_trial_fev1 = best == null ? (double?)null : value(best.Values, "FEV1"),
                    best_trial_fvc = best == null ? (double?)null : value(best.Values, "FVC"),
                    best_trial_index = best == null ? (double?)null : best.Index,
                    best_trial_pef = best == null ? (double?)null : value(best.Values, "PEF"),
                    best_trial_tfe = best == null ? (double?)null : value(best.Values, "TFE"),
                    fev1_grade = fev1Grade,
                    fvc_grade = fvcGrade,
                    overall_grade = string.CompareOrdinal(fev1Grade, fvcGrade) >= 0 ? fev1Grade : fvcGrade
                },
                trial_results = trials.Select(t => new
                {
                    index = t.Index,
                    fev1_acceptability = "acceptable",
                    fvc_acceptability = "acceptable",
                    parameters = t.Parameters
                }),
                pdf = Convert.ToBase64String(SimplePdf.Create(lines)),
                instructions = ""
            };
        }

        /// <summary>
        /// Checks the demographic fields a report needs and writes the pre/post values into the
        /// report text and PDF.
        /// </summary>
        private object AnswerReport(JObject report, out int status)
        {
            var errors = new List<object>();
            if (string.IsNullOrEmpty((string)report["PID"]))
                errors.Add(new { field = "PID", message = "is required" });
            if ((string)report["Gender"] != "M" && (string)report["Gender"] != "F")
                errors.Add(new { field = "Gender", message = "must be M or F" });
            foreach (string field in new[] { "Age", "Height" })
                if (report[field] == null || report[field].Type == JTokenType.Null || (double)report[field] <= 0)
                    errors.Add(new { field = field, message = "must be greater than 0" });
            if (errors.Count > 0)
            {
                status = 400;
                return new { message = "Validation failed", errors = errors };
            }
            LastReport = report;

            var lines = new List<string>
            {
                "PFT report " + report["PID"],
                "Age " + ((double)report["Age"]).ToString("0.00", CultureInfo.InvariantCulture) + ", " + report["Gender"] + ", " + report["Race"] + ", height " + report["Height"] + " cm",
                "Smoker " + report["Smoker"] + ", pack-years " + report["Pack-years"]
            };
            foreach (string stage in new[] { "PRE", "POST" })
                foreach (string name in new[] { "FVC", "FEV1", "FEV1_FVC", "PEF" })
                    if (report[stage + "_" + name] != null && report[stage + "_" + name].Type != JTokenType.Null)
                        lines.Add(stage + " " + name + " " + ((double)report[stage + "_" + name]).ToString(CultureInfo.InvariantCulture));

            status = 200;
            return new
            {
                report = string.Join("\n", lines),
                pid = (string)report["PID"],
                pdf = Convert.ToBase64String(SimplePdf.Create(lines)),
                version = new { caldemex_pft_version = "stand-in", caldemex_pft_api_version = "1" },
                udi = ""
            };
        }
    }
}
