// Stand-in: the host's SDK request processor (a COM server on the host's machines). A plain class
// here: it keeps one connection and one session, refuses a request outside the open session, and
// answers each XxxRq element of a request with an XxxRs element carrying statusCode,
// statusSeverity and statusMessage.
using System;
using System.Xml;

namespace Interop.QBXMLRP2
{
    public class RequestProcessor2
    {
        private bool connectionOpen;
        private string ticket;

        /// <summary>The last request text that reached the processor, as it arrived.</summary>
        public static string LastRequest { get; private set; }

        public void OpenConnection(string appId, string appName)
        {
            connectionOpen = true;
        }

        /// <summary>The mode is the caller's QBFileMode value, passed on as an enum.</summary>
        public string BeginSession(string companyFile, Enum mode)
        {
            if (!connectionOpen)
                throw new InvalidOperationException("BeginSession: no open connection");
            ticket = Guid.NewGuid().ToString();
            return ticket;
        }

        public string ProcessRequest(string sessionTicket, string request)
        {
            if (ticket == null || sessionTicket != ticket)
                throw new InvalidOperationException("ProcessRequest: no open session for this ticket");
            LastRequest = request;
            XmlDocument rq = new XmlDocument();
            rq.LoadXml(request);
            XmlDocument rs = new XmlDocument();
            XmlElement msgsRs = rs.CreateElement("QBXMLMsgsRs");
            rs.AppendChild(rs.CreateElement("QBXML")).AppendChild(msgsRs);
            foreach (XmlNode msgs in rq.GetElementsByTagName("QBXMLMsgsRq"))
            {
                foreach (XmlNode node in msgs.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element || !node.Name.EndsWith("Rq"))
                        continue;
                    XmlElement answer = rs.CreateElement(node.Name.Substring(0, node.Name.Length - 2) + "Rs");
                    XmlAttribute requestId = ((XmlElement)node).GetAttributeNode("requestID");
                    if (requestId != null)
                        answer.SetAttribute("requestID", requestId.Value);
                    answer.SetAttribute("statusCode", "0");
                    answer.SetAttribute("statusSeverity", "Info");
                    answer.SetAttribute("statusMessage", "Status OK");
                    msgsRs.AppendChild(answer);
                }
            }
            return rs.OuterXml;
        }

        public void EndSession(string sessionTicket)
        {
            if (sessionTicket != ticket)
                throw new InvalidOperationException("EndSession: unknown ticket");
            ticket = null;
        }

        public void CloseConnection()
        {
            ticket = null;
            connectionOpen = false;
        }
    }
}
