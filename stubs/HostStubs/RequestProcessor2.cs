// Stand-in: the host's SDK request processor (a COM server on the host's machines). A plain class
// here: it keeps one connection and one session, refuses a request outside the open session, and
// answers each XxxRq element of a request with an XxxRs element carrying statusCode,
// statusSeverity and statusMessage. It keeps a company file in memory for the requests that the
// download task sends (customers, custom fields, invoices, received payments), read from and saved
// to the XML file that the settings key CompanyFile names; under onError="stopOnError" it stops at
// the first request that fails. Any other request is answered with status 0.
using System;
using System.IO;
using System.Xml;
using ManagedConfigEngine;

namespace Interop.QBXMLRP2
{
    public class RequestProcessor2
    {
        private bool connectionOpen;
        private string ticket;
        private XmlDocument company;
        private string companyFilePath;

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
            company = new XmlDocument();
            companyFilePath = Settings.Get("CompanyFile");
            if (companyFilePath.Length > 0 && File.Exists(companyFilePath))
                company.Load(companyFilePath);
            else
                company.AppendChild(company.CreateElement("CompanyFile"));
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
            foreach (XmlElement msgs in rq.GetElementsByTagName("QBXMLMsgsRq"))
            {
                foreach (XmlNode node in msgs.ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element || !node.Name.EndsWith("Rq"))
                        continue;
                    XmlElement answer = rs.CreateElement(node.Name.Substring(0, node.Name.Length - 2) + "Rs");
                    XmlAttribute requestId = ((XmlElement)node).GetAttributeNode("requestID");
                    if (requestId != null)
                        answer.SetAttribute("requestID", requestId.Value);
                    int status = Answer((XmlElement)node, answer);
                    msgsRs.AppendChild(answer);
                    if (status != 0 && msgs.GetAttribute("onError") == "stopOnError")
                        break;
                }
            }
            if (companyFilePath.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(companyFilePath)));
                company.Save(companyFilePath);
            }
            return rs.OuterXml;
        }

        /// <summary>Carries out one request on the company file and sets its status on the answer.</summary>
        private int Answer(XmlElement request, XmlElement answer)
        {
            string kind = request.Name.Substring(0, request.Name.Length - 2);
            XmlElement add = request[kind];
            switch (kind)
            {
                case "CustomerAdd":
                    if (Customer(add["Name"].InnerText) != null)
                        return Status(answer, 3100, "Error", "A customer named \"" + add["Name"].InnerText + "\" already exists.");
                    return Store(answer, add, "CustomerRet", "ListID");
                case "DataExtDefAdd":
                    foreach (XmlElement def in company.GetElementsByTagName("DataExtDefRet"))
                        if (def["DataExtName"].InnerText == add["DataExtName"].InnerText)
                            return Status(answer, 3100, "Error", "A custom field named \"" + add["DataExtName"].InnerText + "\" already exists.");
                    return Store(answer, add, "DataExtDefRet", null);
                case "DataExtAdd":
                    return MissingCustomer(answer, add["ListObjRef"], "DataExt") ?? Store(answer, add, "DataExtRet", null);
                case "InvoiceAdd":
                    return MissingCustomer(answer, add["CustomerRef"], "Invoice") ?? Store(answer, add, "InvoiceRet", "TxnID");
                case "ReceivePaymentAdd":
                    return MissingCustomer(answer, add["CustomerRef"], "ReceivePayment") ?? Store(answer, add, "ReceivePaymentRet", "TxnID");
                case "ReceivePaymentQuery":
                    string refNumber = request["RefNumber"].InnerText;
                    foreach (XmlElement payment in company.GetElementsByTagName("ReceivePaymentRet"))
                        if (payment["RefNumber"].InnerText == refNumber)
                            answer.AppendChild(answer.OwnerDocument.ImportNode(payment, true));
                    if (!answer.HasChildNodes)
                        return Status(answer, 500, "Warn", "No received payment has the RefNumber \"" + refNumber + "\".");
                    return Status(answer, 0, "Info", "Done");
                default:
                    return Status(answer, 0, "Info", "Done");
            }
        }

        /// <summary>The customer with this name or ListID, or null.</summary>
        private XmlElement Customer(string nameOrListId)
        {
            foreach (XmlElement customer in company.GetElementsByTagName("CustomerRet"))
                if (customer["Name"].InnerText == nameOrListId || customer["ListID"].InnerText == nameOrListId)
                    return customer;
            return null;
        }

        private int? MissingCustomer(XmlElement answer, XmlElement customerRef, string objectName)
        {
            string customer = customerRef.FirstChild.InnerText;
            if (Customer(customer) != null)
                return null;
            // The download task looks for "Customer" and the reference in this message.
            return Status(answer, 3140, "Error", "The " + objectName + " refers to a Customer \"" + customer + "\" that the company file lacks.");
        }

        /// <summary>Keeps the added object in the company file under a new id and returns it in the answer.</summary>
        private int Store(XmlElement answer, XmlElement add, string retName, string idName)
        {
            XmlElement ret = company.CreateElement(retName);
            if (idName != null)
                ret.AppendChild(company.CreateElement(idName)).InnerText = (company.DocumentElement.ChildNodes.Count + 1).ToString("X8") + "-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (XmlNode child in add.ChildNodes)
                ret.AppendChild(company.ImportNode(child, true));
            company.DocumentElement.AppendChild(ret);
            answer.AppendChild(answer.OwnerDocument.ImportNode(ret, true));
            return Status(answer, 0, "Info", "Done");
        }

        private static int Status(XmlElement answer, int code, string severity, string message)
        {
            answer.SetAttribute("statusCode", code.ToString());
            answer.SetAttribute("statusSeverity", severity);
            answer.SetAttribute("statusMessage", message);
            return code;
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
