/*
 * Turns customer and invoice records read from JSON into qbXML requests, sends them through
 * TQAPI.ExecuteQuery and reads each reply's status attributes into SDKError values. Customer picks
 * either a ListID or the customer name as its key and adds the customer with a CustomerAddRq. When
 * that add returns status "0" and the record has a nonzero lCustomerId, CustomFieldClass defines a
 * customer data extension if the stored flag says it is missing, then sets that field's value to
 * the id. Whether the definition exists is kept in the CUSTOM_FIELD_EXIST preference, and the
 * customer name and id reach the value request through static fields. Invoice appends an
 * InvoiceAddRq to a document its caller supplies and parses the InvoiceAddRs reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Sap.Data.SQLAnywhere;
using System.Security.Cryptography;
using System.Threading;
using ManagedCommon.Utils.Tracing;


namespace TaskQueue.PTQTaskFactory
{
    namespace RebillDownloadTask
    {
        /// <summary>
        /// Wraps one CustomerJSON record. The constructor fixes the customer key,
        /// GetUniqueCustomerId hands it out, and AddCustomerToFile runs the add step and then the
        /// custom-field step, in that order.
        /// </summary>
        public class Customer
        {
            /// <summary>
            /// Stays null when the constructor is given null, which is the case IsValidCustomer
            /// reports.
            /// </summary>
            private CustomerJSON csJSON;
            /// <summary>
            /// Cached result of GetCustomerListID. It is empty until a lookup returns a ListID, and
            /// once it is non-empty it is returned without another lookup.
            /// </summary>
            private string ListID = String.Empty;
            /// <summary>
            /// Last status kept by the object; AddCustomerToFile and AddCustomFieldToCustomer both
            /// overwrite it.
            /// </summary>
            private SDKError sdkError;
            private string customerID = string.Empty;
            private const string MSC_REBILL = "MSC_REBILL";
            /// <summary>
            /// Tells whether customerID holds a ListID or a customer name.
            /// </summary>
            private CUSTTYPE cusType;

            public Customer(CustomerJSON paramcsJSON)
            {
                // With a null record nothing is set, so customerID stays empty and cusType keeps
                // the enum's default value.
                if (paramcsJSON != null)
                {
                    csJSON = paramcsJSON;
                    // Example: extId "57" with a positive lExtCreateTimeMillis lets the lookup
                    // run, and a non-empty result becomes the key. An empty extId, a zero time or
                    // an empty lookup result leaves ListID empty, so the name is used instead.
                    ListID = GetCustomerListID();
                    if (ListID.Length > 0)                  // if listID is there, None listID Type is either any. We take listID
                                                            // else for NewlyAdded XXXX+timespan can also be passed
                        SetUniqueCustomerId(CUSTTYPE.LISTID, ListID);
                    else
                        SetUniqueCustomerId(CUSTTYPE.NAME, csJSON.name);
                }

                // don't want to return null to avoid crash
                sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "",
                    errSeverity = ""
                };
            }
            /// <summary>
            /// Returns an empty string instead of failing when there is no record.
            /// </summary>
            public string GetCustomerName()
            {
                if (csJSON != null)
                    return csJSON.name;
                else
                    return string.Empty;
            }
            public string GetCustomerListID()
            {
                // Single recNum will return unique record from any table
                // two records can have same recnum value but the table are different
                // We need query based on recnum and creattime.
                // Creattime is created based on latest number, so we know new added item in this case

                if (ListID == string.Empty) // Passed from JSON file is most trust worthy
                {
                    // The lookup runs only when extId is non-empty and lExtCreateTimeMillis is
                    // above zero; both values are passed as strings.
                    if ((csJSON.extId != null) && (csJSON.extId.Length > 0))
                    {
                        if (csJSON.lExtCreateTimeMillis > 0)
                        {
                            ListID = DownloadTask.GetListIDfromRecnum(csJSON.extId.ToString(), csJSON.lExtCreateTimeMillis.ToString());
                        }
                    }
                }
                // An empty return means either no lookup ran or the lookup found nothing; the
                // constructor then falls back to the name.
                return ListID;
            }
            public bool IsValidCustomer()
            {
                return (csJSON != null);
            }

            private bool IsMSCRebillCustomer()
            {
                if (csJSON.creator == MSC_REBILL)
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Returns the key type and hands out the key through the out parameter, as last set by
            /// the constructor or SetUniqueCustomerId.
            /// </summary>
            public CUSTTYPE GetUniqueCustomerId(out string customerID)
            {
                customerID = this.customerID;
                return cusType;
            }

            /// <summary>
            /// Sets the key and its type in one call, so the two always change together.
            /// </summary>
            public void SetUniqueCustomerId(CUSTTYPE type, string custID)
            {
                customerID = custID;
                cusType = type;
            }

            /// <summary>
            /// Returns "Unknown error" with an empty status code if the request cannot be built or
            /// the reply is empty. Otherwise it returns the CustomerAddRs status. When that status
            /// is "0" and the custom-field step assigns sdkError, it returns that step's status
            /// instead, because both steps write the same field.
            /// </summary>
            public SDKError AddCustomerToFile(ref System.Threading.CancellationToken clnTkn)
            {
                sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "Unknown error",
                    errSeverity = ""
                };
                // This query will generate header part along with
                // any inner query
                XmlDocument doc = GenerateAddCustomerQuery();
                // A null document can only come from a missing record, since BuildCustomerAddRq
                // fails in no other case.
                if (doc == null)
                {
                    TraceMessage.Error("AddCustomer: GenerateAddCustomerQuery failed");
                    return sdkError;
                }

                string response = string.Empty;
                // Cancellation is checked before each remote step, so a cancel throws
                // OperationCanceledException instead of sending the next request.
                clnTkn.ThrowIfCancellationRequested();
                response = TQAPI.ExecuteQuery(doc, ref clnTkn);
                doc = null;
                // Execute the query
                if (response == string.Empty)
                {
                    TraceMessage.Error("AddCustomer: ExecuteQuery failed");
                    return sdkError;
                }
                clnTkn.ThrowIfCancellationRequested();
                sdkError = ProcessResponse(response);
                // The custom field is set only for a customer that the file accepted with status
                // "0".
                if (sdkError.errStatusCode == "0")
                {
                    clnTkn.ThrowIfCancellationRequested();
                    AddCustomFieldToCustomer(ref clnTkn);
                }
                return sdkError;
            }

            /// <summary>
            /// Sets the data extension value only when AddCustomField reports that the definition
            /// exists or was just created; otherwise sdkError keeps its previous value.
            /// </summary>
            public void AddCustomFieldToCustomer(ref System.Threading.CancellationToken clnTkn)
            {
                if (AddCustomField(ref clnTkn))
                {
                    sdkError = CustomFieldClass.AddCustomFieldtoCustomer(ref clnTkn, GetCustomerName(), csJSON.lCustomerId);
                }
            }
            /// <summary>
            /// Builds the qbXML 13.0 envelope with onError set to stopOnError. It returns null when
            /// the body cannot be built, and AddCustomerToFile treats that as failure.
            /// </summary>
            private XmlDocument GenerateAddCustomerQuery()
            {
                // Generate xml request query
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                doc.AppendChild(doc.CreateProcessingInstruction("qbxml", "version=\"13.0\""));

                XmlElement qbXML = doc.CreateElement("QBXML");
                doc.AppendChild(qbXML);

                XmlElement qbXMLMsgsRq = doc.CreateElement("QBXMLMsgsRq");
                qbXML.AppendChild(qbXMLMsgsRq);
                qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

                bool success = BuildCustomerAddRq(doc, qbXMLMsgsRq);

                if (!success)
                {
                    doc = null;
                }
                else
                {
                    TraceMessage.Info("GenerateAddCustomerQuery succeeded");
                }
                return doc;
            }
            /// <summary>
            /// Returns false only when there is no record. Otherwise it writes Name, FirstName,
            /// LastName, Email and AccountNumber under CustomerAdd, in that order.
            /// </summary>
            private bool BuildCustomerAddRq(XmlDocument doc, XmlElement parent)
            {
                if (csJSON == null)
                {
                    TraceMessage.Error("FuncName:BuildPaymentAddRq: customer JSON is Empty ");
                    return false;
                }
                XmlElement CustomerAddRq = doc.CreateElement("CustomerAddRq");
                parent.AppendChild(CustomerAddRq);

                XmlElement CustomerAdd = doc.CreateElement("CustomerAdd");
                CustomerAddRq.AppendChild(CustomerAdd);

                CustomerAdd.AppendChild(MakeSimpleElem(doc, "Name", csJSON.name));
                TraceMessage.Info("AddCustomer: This is not MSC_REBILL Customer");
                CustomerAdd.AppendChild(MakeSimpleElem(doc, "FirstName", csJSON.fName));
                CustomerAdd.AppendChild(MakeSimpleElem(doc, "LastName", csJSON.lName));
                CustomerAdd.AppendChild(MakeSimpleElem(doc, "Email", csJSON.email));
                CustomerAdd.AppendChild(MakeSimpleElem(doc, "AccountNumber", csJSON.accNo));
                TraceMessage.Info("AddCustomer: BuildCustomerAddRq done");
                return true;
            }
            /// <summary>
            /// Reads the status attributes of the single CustomerAddRs element. With zero or
            /// several such elements it returns the blank SDKError, whose empty status code
            /// AddCustomerToFile does not take as "0".
            /// </summary>
            private SDKError ProcessResponse(string response)
            {
                SDKError sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "",
                    errSeverity = ""
                };

                //Parse the response
                XmlDocument doc = new XmlDocument();
                // LoadXml throws XmlException when the reply is not well-formed XML.
                doc.LoadXml(response);

                // This element will contain the status
                XmlNodeList responseList = doc.GetElementsByTagName("CustomerAddRs");

                if (responseList.Count == 1)
                {
                    StringBuilder outputXMLBuilder = new StringBuilder();

                    //Validate per request
                    //Attributes: statusCode, statusSeverity, statusMessage
                    XmlAttributeCollection rsAttributes = responseList.Item(0).Attributes;
                    // The values are kept as strings, and callers compare errStatusCode with "0"
                    // as text.
                    string statusCode = rsAttributes.GetNamedItem("statusCode").Value;
                    string statusSeverity = rsAttributes.GetNamedItem("statusSeverity").Value;
                    string statusMessage = rsAttributes.GetNamedItem("statusMessage").Value;

                    outputXMLBuilder.AppendFormat("statusCode = {0}, statusSeverity = {1}, statusMessage = {2}", statusCode, statusSeverity, statusMessage);

                    //Now store the API response and status in API data structure, and return the same
                    sdkError = new SDKError();
                    sdkError.errStatusCode = statusCode;
                    sdkError.errSeverity = statusSeverity;
                    sdkError.errMessage = statusMessage;
                    TraceMessage.Info("Customer ProcessResponse: Response done success " + outputXMLBuilder);
                }
                else
                {
                    TraceMessage.Error("Customer ProcessResponse: Response done failed " + response);
                }
                return sdkError;
            }

            /// <summary>
            /// Creates an element whose text is tagVal; setting InnerText escapes characters such
            /// as &amp; and &lt;.
            /// </summary>
            private XmlElement MakeSimpleElem(XmlDocument doc, string tagName, string tagVal)
            {
                XmlElement node;

                node = doc.CreateElement(tagName);
                node.InnerText = tagVal;
                return node;
            }
            /// <summary>
            /// Returns false when there is no record or lCustomerId is 0, because that id is the
            /// value the field will hold. Returns true when the preference says the definition
            /// exists, without contacting the file. Otherwise it tries to define the field and
            /// treats status "0" or "3100" as success.
            /// </summary>
            private bool AddCustomField(ref System.Threading.CancellationToken clnTkn)
            {
                if (csJSON == null || csJSON.lCustomerId == 0)
                {
                    return false;
                }

                if (CustomFieldClass.IsCustomFieldExists())
                {
                    return true;
                }

                SDKError sdkError = CustomFieldClass.AddCustomeFieldtoCompanyFile(ref clnTkn, true);

                if ((sdkError.errStatusCode == "0") || (sdkError.errStatusCode == "3100"))
                {
                    TraceMessage.Info("AddCustomField: SUCCESS");
                    return true;
                }
                else
                {
                    TraceMessage.Info("AddCustomField: Failed");
                    return false;
                }
            }
        }

        /// <summary>
        /// Static helper for the customer data extension. All of its state lives in static fields,
        /// so each call overwrites whatever the previous call left.
        /// </summary>
        public static class CustomFieldClass
        {
            /// <summary>
            /// Result of the most recent AddCustomeFieldtoCompanyFile call.
            /// </summary>
            private static SDKError sdkError;
            /// <summary>
            /// Set by AddCustomFieldtoCustomer and read by BuildCustomFieldforCustomerAddRq while
            /// the same call builds its request.
            /// </summary>
            private static string customerName = string.Empty;
            private static string customerId = string.Empty;
            /// <summary>
            /// Preference key under which the existence of the definition is stored.
            /// </summary>
            private static string CUSTOMFIELDEXIST = "CUSTOM_FIELD_EXIST";
            /// <summary>
            /// Passed to WritePreference; SetBlockMeValue changes it for every later write.
            /// </summary>
            private static bool waitForCompletion = true;

            /// <summary>
            /// Serves both steps. With toCompany true it sends a DataExtDefAddRq that defines the
            /// field; with false it sends a DataExtAddRq that sets the value for customerName. A
            /// build failure or an empty reply returns "Unknown Error" with an empty status code.
            /// </summary>
            public static SDKError AddCustomeFieldtoCompanyFile(ref System.Threading.CancellationToken clnTkn, bool toCompany = true)
            {
                sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "Unknown Error",
                    errSeverity = ""
                };
                // This query will generate header part along with
                // any inner query
                XmlDocument doc = GenerateAddCustomFieldQuery(toCompany);
                if (doc == null)
                {
                    TraceMessage.Error("AddCustomField: GenerateAddCustomerQuery failed");
                    return sdkError;
                }

                string response = string.Empty;
                clnTkn.ThrowIfCancellationRequested();
                response = TQAPI.ExecuteQuery(doc, ref clnTkn);
                doc = null;
                // Execute the query
                if (response == string.Empty)
                {
                    TraceMessage.Error("AddCustomField: ExecuteQuery failed");
                    return sdkError;
                }
                clnTkn.ThrowIfCancellationRequested();
                sdkError = ProcessResponse(response, toCompany);
                // Only the definition step records the flag, and it does so for "0" and "3100"
                // alike, so later IsCustomFieldExists calls skip the definition request.
                if ((sdkError.errStatusCode == "0" || sdkError.errStatusCode == "3100") && toCompany)
                {
                    clnTkn.ThrowIfCancellationRequested();
                    //Write the flag into database
                    WriteCustomfieldValueintoDB(true);
                }
                return sdkError;
            }
            /// <summary>
            /// Builds the same envelope as the customer request, and toCompany picks which body
            /// builder fills it. Both builders shown always return true, so with them this method
            /// never returns null.
            /// </summary>
            private static XmlDocument GenerateAddCustomFieldQuery(bool toCompany = true)
            {
                // Generate xml request query
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                doc.AppendChild(doc.CreateProcessingInstruction("qbxml", "version=\"13.0\""));

                XmlElement qbXML = doc.CreateElement("QBXML");
                doc.AppendChild(qbXML);

                XmlElement qbXMLMsgsRq = doc.CreateElement("QBXMLMsgsRq");
                qbXML.AppendChild(qbXMLMsgsRq);
                qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

                bool success = false;

                if (toCompany)
                {
                    success = BuildCustomFieldforCompanyAddRq(doc, qbXMLMsgsRq);
                }
                else
                {
                    success = BuildCustomFieldforCustomerAddRq(doc, qbXMLMsgsRq);
                }
                
                if (!success)
                {
                    doc = null;
                }
                else
                {
                    TraceMessage.Info("GenerateAddCustomerQuery succeeded");
                }
                return doc;
            }

            /// <summary>
            /// Defines a field of type STR255TYPE assigned to Customer objects. The owner GUID is
            /// wrapped in braces, so a GUID abc is sent as {abc}.
            /// </summary>
            private static bool BuildCustomFieldforCompanyAddRq(XmlDocument doc, XmlElement parent)
            {
                XmlElement dataExtDefAddRq = doc.CreateElement("DataExtDefAddRq");
                parent.AppendChild(dataExtDefAddRq);

                XmlElement dataExtDefAdd = doc.CreateElement("DataExtDefAdd");
                dataExtDefAddRq.AppendChild(dataExtDefAdd);

                dataExtDefAdd.AppendChild(MakeSimpleElem(doc, "OwnerID", "{"+ QBProxy.GetcustomFieldOwnerGuid()+ "}"));
                dataExtDefAdd.AppendChild(MakeSimpleElem(doc, "DataExtName", QBProxy.GetCustomFieldName()));
                dataExtDefAdd.AppendChild(MakeSimpleElem(doc, "DataExtType", "STR255TYPE"));
                dataExtDefAdd.AppendChild(MakeSimpleElem(doc, "AssignToObject", "Customer"));
                return true;
            }

            /// <summary>
            /// toCompany picks the reply element: DataExtDefAddRs for the definition, DataExtAddRs
            /// for the value. Exactly one such element must be present; otherwise the default
            /// "Unknown error" with an empty code is returned.
            /// </summary>
            private static SDKError ProcessResponse(string response, bool toCompany = true)
            {
                SDKError sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "Unknown error",
                    errSeverity = ""
                };

                //Parse the response
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                string toProcess = "DataExtDefAddRs";
                if (!toCompany)
                    toProcess = "DataExtAddRs";
                // This element will contain the status
                XmlNodeList responseList = doc.GetElementsByTagName(toProcess);

                if (responseList.Count == 1)
                {
                    StringBuilder outputXMLBuilder = new StringBuilder();
                    //Validate per request
                    //Attributes: statusCode, statusSeverity, statusMessage
                    XmlAttributeCollection rsAttributes = responseList.Item(0).Attributes;
                    string statusCode = rsAttributes.GetNamedItem("statusCode").Value;
                    string statusSeverity = rsAttributes.GetNamedItem("statusSeverity").Value;
                    string statusMessage = rsAttributes.GetNamedItem("statusMessage").Value;

                    outputXMLBuilder.AppendFormat("statusCode = {0}, statusSeverity = {1}, statusMessage = {2}", statusCode, statusSeverity, statusMessage);

                    //Now store the API response and status in API data structure, and return the same
                    sdkError = new SDKError();
                    sdkError.errStatusCode = statusCode;
                    sdkError.errSeverity = statusSeverity;
                    sdkError.errMessage = statusMessage;
                    TraceMessage.Info("Customer ProcessResponse: Response done success " + outputXMLBuilder);
                }
                else
                {
                    TraceMessage.Error("Customer ProcessResponse: Response done failed " + response);
                }
                return sdkError;
            }
            private static XmlElement MakeSimpleElem(XmlDocument doc, string tagName, string tagVal)
            {
                XmlElement node;

                node = doc.CreateElement(tagName);
                node.InnerText = tagVal;
                return node;
            }

            /// <summary>
            /// Reads only the stored preference and does not query the company file.
            /// </summary>
            public static bool IsCustomFieldExists()
            {
                return IsCustomFieldExistAlready();
            }

            /// <summary>
            /// Stores the name and id in the static fields before the value request is built from
            /// them. For example, cusId 1024 is sent as the text "1024" in DataExtValue.
            /// </summary>
            public static SDKError AddCustomFieldtoCustomer(ref System.Threading.CancellationToken clnTkn, string name, long cusId)
            {
                customerName = name;
                customerId = cusId.ToString();
                return (AddCustomeFieldtoCompanyFile(ref clnTkn, false));

            }

            /// <summary>
            /// Names the customer by FullName inside ListObjRef, so the value is attached to the
            /// customer whose name equals customerName.
            /// </summary>
            private static bool BuildCustomFieldforCustomerAddRq(XmlDocument doc, XmlElement parent)
            {
                XmlElement dataExtAddRq = doc.CreateElement("DataExtAddRq");
                parent.AppendChild(dataExtAddRq);

                XmlElement dataExtAdd = doc.CreateElement("DataExtAdd");
                dataExtAddRq.AppendChild(dataExtAdd);

                dataExtAdd.AppendChild(MakeSimpleElem(doc, "OwnerID", "{" + QBProxy.GetcustomFieldOwnerGuid() + "}"));
                dataExtAdd.AppendChild(MakeSimpleElem(doc, "DataExtName", QBProxy.GetCustomFieldName()));
                dataExtAdd.AppendChild(MakeSimpleElem(doc, "ListDataExtType", "Customer"));
                XmlElement listObjRef = doc.CreateElement("ListObjRef");
                dataExtAdd.AppendChild(listObjRef);
                listObjRef.AppendChild(MakeSimpleElem(doc, "FullName", customerName));
                dataExtAdd.AppendChild(MakeSimpleElem(doc, "DataExtValue", customerId));
                return true;
            }

            /// <summary>
            /// Reads the preference with task_id -1. A stored "True" gives true and an empty
            /// dictionary gives false. A fresh token source is used, so this read is not tied to
            /// any caller's cancellation.
            /// </summary>
            private static bool IsCustomFieldExistAlready()
            {
                PrefDataRead pdRead = new PrefDataRead();
                pdRead.key = CUSTOMFIELDEXIST;
                pdRead.task_id = -1;
                List<PrefDataRead> pdInList = new List<PrefDataRead>();
                pdInList.Add(pdRead);
                System.Threading.CancellationTokenSource tkn = new CancellationTokenSource();
                CancellationToken clnTkn = tkn.Token;
                Dictionary<string, string> dicPrefData = TQAPI.ReadPreference(pdInList, ref clnTkn);
                if (dicPrefData.Count > 0)
                    return Convert.ToBoolean(dicPrefData[CUSTOMFIELDEXIST]);
                else
                    return false;
            }
            /// <summary>
            /// Writes value.ToString(), which is "True" or "False", the form that Convert.ToBoolean
            /// reads back in IsCustomFieldExistAlready.
            /// </summary>
            private static void WriteCustomfieldValueintoDB(bool value)
            {
                PrefDataWrite pdWrite = new PrefDataWrite();
                pdWrite.key = CUSTOMFIELDEXIST;
                pdWrite.value = value.ToString();
                List<PrefDataWrite> pdInwList = new List<PrefDataWrite>();
                pdInwList.Add(pdWrite);
                System.Threading.CancellationTokenSource tkn = new CancellationTokenSource();
                CancellationToken clnTkn = tkn.Token;
                TQAPI.WritePreference(pdInwList, waitForCompletion, ref clnTkn);
            }
            public static void SetBlockMeValue(bool wait)
            {
                waitForCompletion = wait;
            }
        }
        /// <summary>
        /// Holds one InvoiceJSON and the customer key it is billed to. The caller owns the
        /// XmlDocument and the parent element the request is appended to.
        /// </summary>
        public class Invoice
        {
            private InvoiceJSON invoiceJSON;
            /// <summary>
            /// Sent as CustomerRef/ListID when cusType is LISTID and as CustomerRef/FullName
            /// otherwise.
            /// </summary>
            private string CustomerID = String.Empty;
            private CUSTTYPE cusType;

            public Invoice(InvoiceJSON paramJSON, string ListId, CUSTTYPE type)
            {
                invoiceJSON = paramJSON;
                CustomerID = ListId;
                cusType = type;
            }

            public InvoiceJSON GetInvoiceJSON()
            {
                return invoiceJSON;
            }
            /// <summary>
            /// Walks the lines and returns the result for the last line it examined, so an empty
            /// list gives false. A null line, or one whose extId is empty or "0", ends the walk
            /// with false. For each line with an extId it looks up a ListID and stores it in
            /// line.ListID only if it is at least 18 characters long; a shorter result still counts
            /// the line as valid. Example: extIds "12" then null give false, while "12" then "15"
            /// give true.
            /// </summary>
            public bool HasValidLineItems()
            {
                bool validLine = false;
                if (invoiceJSON == null)
                {
                    TraceMessage.Warning("GetInvoiceSDKQuery: invoiceJSON object is empty");
                    return false;
                }
                foreach (var line in invoiceJSON.lineItems)
                {
                    if (line != null)
                    {
                        validLine = (line.extId != null && line.extId != "" && line.extId != "0");
                        String ListId = String.Empty;
                        if (validLine)
                        {
                            ListId = DownloadTask.GetListIDfromRecnum(line.extId.ToString(), line.lExtCreateTimeMillis.ToString());
                            if (ListId.Length >= 18)
                            {
                                line.ListID = ListId;
                            }
                        }
                        // When validLine is false, ListId is still empty, so the walk stops at the
                        // first line without a usable extId.
                        if (!validLine && ListId.Length < 18)
                        {
                            break;
                        }
                    }
                    else
                    {
                        validLine = false;
                        break;
                    }
                }
                return validLine;
            }
            /// <summary>
            /// Returns false for a missing record or a null line. A null line returns only after
            /// the earlier lines have already been appended to inner.
            /// </summary>
            public bool GetInvoiceSDKQuery(XmlDocument doc, XmlElement inner, string defMacroUniqueName)
            {

                if (invoiceJSON == null)
                {
                    TraceMessage.Warning("GetInvoiceSDKQuery: invoiceJSON object is empty");
                    return false;
                }
                // Wrap a SDK request
                XmlElement invoiceAddRq = doc.CreateElement("InvoiceAddRq");
                inner.AppendChild(invoiceAddRq);

                XmlElement invoiceAdd = doc.CreateElement("InvoiceAdd");
                invoiceAddRq.AppendChild(invoiceAdd);
                // supply the md macro define to SDK
                invoiceAdd.SetAttribute("defMacro", defMacroUniqueName);

                // fields requires for invoice
                XmlElement customerRef = doc.CreateElement("CustomerRef");
                invoiceAdd.AppendChild(customerRef);
                if(cusType == CUSTTYPE.LISTID)
                    customerRef.AppendChild(MakeSimpleElem(doc, "ListID", CustomerID));
                else
                    customerRef.AppendChild(MakeSimpleElem(doc, "FullName", CustomerID));

                // Well QB SDK force their date format, : Not able to take other format
                DateTime dt = DateTime.Parse(invoiceJSON.txnDate);
                // DateTime.Parse reads txnDate using the current culture and throws
                // FormatException on text it cannot read.
                string dtQBFormat = dt.ToString("yyyy-MM-dd");
                invoiceAdd.AppendChild(MakeSimpleElem(doc, "TxnDate", dtQBFormat));
                invoiceAdd.AppendChild(MakeSimpleElem(doc, "PONumber", invoiceJSON.invoicePONumber.ToString()));

                foreach (var lineItem in invoiceJSON.lineItems)
                {
                    if (lineItem != null)
                    {
                        XmlElement invoiceLine = doc.CreateElement("InvoiceLineAdd");
                        invoiceAdd.AppendChild(invoiceLine);
                        XmlElement itemRef = doc.CreateElement("ItemRef");
                        invoiceLine.AppendChild(itemRef);
                        // A line whose ListID was filled in by HasValidLineItems is referenced by
                        // ListID; any other line is referenced by its name.
                        if ((lineItem.ListID != null) && (lineItem.ListID != ""))
                            itemRef.AppendChild(MakeSimpleElem(doc, "ListID", lineItem.ListID)); // get this value by using ExtId
                        else
                            itemRef.AppendChild(MakeSimpleElem(doc, "FullName", lineItem.name));
                        invoiceLine.AppendChild(MakeSimpleElem(doc, "Quantity", lineItem.lQty.ToString()));
                        // "F" gives two decimal digits with a point whatever the culture, for
                        // example 12.5 becomes "12.50".
                        invoiceLine.AppendChild(MakeSimpleElem(doc, "Rate", lineItem.lPrice.ToString("F", System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        TraceMessage.Error("GetInvoiceSDKQuery: LineItem is null object");
                        return false;
                    }
                }
                return true;
            }
            private XmlElement MakeSimpleElem(XmlDocument doc, string tagName, string tagVal)
            {
                XmlElement node;

                node = doc.CreateElement(tagName);
                node.InnerText = tagVal;
                return node;
            }
            /// <summary>
            /// Returns the blank SDKError before parsing when the record is missing or
            /// HasValidLineItems fails; that call also refills the lines' ListIDs. Otherwise the
            /// first InvoiceAddRs element supplies the status, even if the reply holds several.
            /// </summary>
            public SDKError ProcessResponse(string response)
            {
                SDKError sdkError = new SDKError()
                {
                    errStatusCode = "",
                    errMessage = "",
                    errSeverity = ""
                };
                // That is it, no items found or data is not valid
                if ((invoiceJSON == null) || !HasValidLineItems())
                {
                    TraceMessage.Error("ProcessResponse: invoiceJSON object is empty or invalid lineitems ");
                    return sdkError;
                }

                //Parse the response
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                // This element will contain the status
                XmlNodeList responseList = doc.GetElementsByTagName("InvoiceAddRs");

                if (responseList.Count >= 1)
                {
                    StringBuilder outputXMLBuilder = new StringBuilder();
                    //Validate per request
                    //Attributes: statusCode, statusSeverity, statusMessage
                    XmlAttributeCollection rsAttributes = responseList.Item(0).Attributes;
                    string statusCode = rsAttributes.GetNamedItem("statusCode").Value;
                    string statusSeverity = rsAttributes.GetNamedItem("statusSeverity").Value;
                    string statusMessage = rsAttributes.GetNamedItem("statusMessage").Value;

                    outputXMLBuilder.AppendFormat("statusCode = {0}, statusSeverity = {1}, statusMessage = {2}", statusCode, statusSeverity, statusMessage);

                    //Now store the API response and status in API data structure, and return the same
                    sdkError = new SDKError();
                    sdkError.errStatusCode = statusCode;
                    sdkError.errSeverity = statusSeverity;
                    sdkError.errMessage = statusMessage;
                    TraceMessage.Info("ProcessResponse: Response done success Customer- " + CustomerID + " Message-" + outputXMLBuilder);
                }
                else
                {
                    TraceMessage.Error("ProcessResponse: Response failed" + response);
                }
                return sdkError;
            }

            /// <summary>
            /// Replaces the key and its type together; GetInvoiceSDKQuery calls made afterwards use
            /// the new pair.
            /// </summary>
            public void SetCustomerID(CUSTTYPE type, string custID)
            {
                CustomerID = custID;
                cusType = type;
            }
        }
    }
}
