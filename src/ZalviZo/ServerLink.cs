/*
 * Sends processor and driver status to a licence server and parses its reply. Check and SendReport
 * each build a form body and call Post, which appends the endpoint path to the base URL, posts the
 * form, and groups the reply's values by name. Each caller then requires one expected name in the
 * reply and copies values into a LinkResult or ReportSendResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using CyteVo.Licensing;

namespace ZalviZo
{
    /// <summary>
    /// Outcome of Check: Ok becomes true only when the server answered and included a registered
    /// line, and Keys and Server keep their defaults otherwise.
    /// </summary>
    internal sealed class LinkResult
    {
        public bool Ok;
        public bool Registered;
        public List<string> Keys = new List<string>();
        public string Error = "";
        public string Server = "";

        public LinkResult() { }
    }

    internal sealed class ReportSendResult
    {
        public bool Ok;
        public string Id = "";
        public string Error = "";

        public ReportSendResult() { }
    }

    // Talks to CyteVo's licence server: HTTPS POST, form-encoded, answered with one name=value a
    // line. A failure never throws; it comes back with Ok false and a short Error.
    internal static class ServerLink
    {
        private const int TimeoutMs = 15000;

        /// <summary>
        /// Posts the processor id, whether a block happened (1 or 0), and one line per driver of
        /// the form Product|Version|licensed-or-trial|Status.
        /// </summary>
        public static LinkResult Check(string url, string processorId, List<PresentDriver> drivers, bool hadBlock)
        {
            LinkResult r = new LinkResult();
            StringBuilder notes = new StringBuilder();
            foreach (PresentDriver d in drivers)
                notes.Append(d.Product).Append('|').Append(d.Version).Append('|')
                    .Append(d.Licensed ? "licensed" : "trial").Append('|').Append(d.Status).Append('\n');
            Dictionary<string, List<string>> answer;
            r.Error = Post(url, "/check", "id=" + Uri.EscapeDataString(processorId) + "&blocked=" + (hadBlock ? "1" : "0")
                + "&drivers=" + Uri.EscapeDataString(notes.ToString()), out answer);
            if (r.Error.Length > 0) return r;
            if (!answer.ContainsKey("registered")) { r.Error = "no registered line in the answer"; return r; }
            r.Ok = true;
            // Registered is true only when the first registered value is exactly "yes"; Keys takes
            // every key line in order, and Server takes the first server value.
            r.Registered = answer["registered"][0] == "yes";
            if (answer.ContainsKey("key")) r.Keys = answer["key"];
            if (answer.ContainsKey("server")) r.Server = answer["server"][0];
            return r;
        }

        /// <summary>
        /// Posts the id, summary and full report text; Ok is set only when the reply has a report
        /// line, and Id takes its first value.
        /// </summary>
        public static ReportSendResult SendReport(string url, string processorId, string text, string summary)
        {
            ReportSendResult r = new ReportSendResult();
            Dictionary<string, List<string>> answer;
            r.Error = Post(url, "/report", "id=" + Uri.EscapeDataString(processorId) + "&summary=" + Uri.EscapeDataString(summary)
                + "&text=" + Uri.EscapeDataString(text), out answer);
            if (r.Error.Length > 0) return r;
            if (!answer.ContainsKey("report")) { r.Error = "no report number in the answer"; return r; }
            r.Ok = true;
            r.Id = answer["report"][0];
            return r;
        }

        // Returns "" on a 200 answer, whose lines are in answer by name; else the short reason.
        private static string Post(string url, string path, string form, out Dictionary<string, List<string>> answer)
        {
            answer = new Dictionary<string, List<string>>();
            string body;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + path);
                req.Method = "POST";
                req.Timeout = TimeoutMs;
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] data = Encoding.UTF8.GetBytes(form);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    // HttpWebRequest throws on error statuses, so only non-error codes other than
                    // 200, such as 204, return here.
                    if (resp.StatusCode != HttpStatusCode.OK) return "HTTP " + (int)resp.StatusCode;
                    body = reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                // A server error response is reported by its status code, and a transport failure
                // by the WebException status and message.
                HttpWebResponse resp = e.Response as HttpWebResponse;
                return resp != null ? "HTTP " + (int)resp.StatusCode : e.Status + ": " + e.Message;
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
            // Each line splits at its first '=', so values may contain '='. Lines with no '=' or
            // starting with it are skipped, and Trim drops any CR. Repeated names collect in
            // order, so "key=A\nkey=B" gives key → [A, B].
            foreach (string line in body.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string name = line.Substring(0, eq).Trim();
                if (!answer.ContainsKey(name)) answer[name] = new List<string>();
                answer[name].Add(line.Substring(eq + 1).Trim());
            }
            return "";
        }
    }
}
