using System.Collections.Generic;

namespace ZalviZo
{
    /// <summary>
    /// Outcome of a license-link attempt.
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

    /// <summary>
    /// Outcome of a report upload. Id and Error default to empty strings.
    /// </summary>
    internal sealed class ReportSendResult
    {
        public bool Ok;
        public string Id = "";
        public string Error = "";

        public ReportSendResult() { }
    }
}
