/*
 * Turns one rebill payment record into a qbXML request that records a received credit card
 * payment, optionally preceded by an invoice add request, sends it through TQAPI.ExecuteQuery and
 * tallies the outcome into a DTDownloadResults. The constructor resolves the customer reference
 * (ListID or full name) from the embedded customer record, then builds an Invoice wrapper that
 * receives the same reference; SetCustomerID later replaces it in both. IsAlreadyDownloaded
 * searches for a payment whose RefNumber is the rebill prefix plus the payment ID, the same
 * RefNumber that AddPaymentToFile writes. AddPaymentToFile builds the request through
 * GeneratePaymentQuery and BuildPaymentAddRq and parses the reply in ProcessResponse. Early
 * failures return an SDKError with an empty status code and the message "Unknown error".
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;
using ManagedCommon.Utils.Tracing;

namespace TaskQueue.PTQTaskFactory.RebillDownloadTask
{
    public class Payment
    {
        /// <summary>
        /// Prefix for the RefNumber. It is joined to the payment ID both when the payment is added
        /// and when IsAlreadyDownloaded searches for it, so both places must build the value the
        /// same way or the duplicate check will not find added payments.
        /// </summary>
        private const string REFNUMBER_REBILL = "RBL";

        /// <summary>
        /// Value written into CustomerRef. cusType decides its meaning: a ListID when cusType is
        /// LISTID, otherwise a FullName. An empty string is stored when the customer record is
        /// missing or invalid.
        /// </summary>
        private string CustomerID = string.Empty;
        private PaymentJSON paymentJSON;
        private Invoice invoice;
        private CUSTTYPE cusType;

        /// <summary>
        /// Replaced with a fresh "Unknown error" instance at the start of AddPaymentToFile and
        /// IsAlreadyDownloaded, so it only reflects the latest call.
        /// </summary>
        SDKError sdkError;

        /// <summary>
        /// Stays null when the payment carries no customer record. ProcessResponse reads it to
        /// decide whether an error that mentions this customer's ListID should be left out of the
        /// failure tallies.
        /// </summary>
        private Customer customer;
        /// <summary>
        /// With a null record, paymentJSON and the invoice stay null and only the error object is
        /// set up, so IsValidPayment reports false for such a payment.
        /// </summary>
        public Payment(PaymentJSON paramJSON)
        {
            if (paramJSON != null)
            {
                this.paymentJSON = paramJSON;
                this.CustomerID = "";
                this.cusType = CUSTTYPE.NAME;
                // Must run before the Invoice is constructed, because the Invoice receives
                // CustomerID and cusType as they stand at this point. On its null-customer path
                // SetCustomerID sees no invoice yet, so it only sets the fields.
                SetCustomerclassDetails(paramJSON.customer);
                // An Invoice is created even when the payment has no invoice section. Callers tell
                // the two cases apart through GetInvoiceJSON and HasValidLineItems.
                Invoiceobj = new Invoice(this.paymentJSON.Invoice, this.CustomerID, cusType);
            }
            this.sdkError = new SDKError();
            this.sdkError.errStatusCode = "";
            this.sdkError.errMessage = "";
            this.sdkError.errSeverity = "";
        }

        /// <summary>
        /// Returns the "Unknown error" object, without touching dtDownloadResults, when the request
        /// cannot be built or the query call returns an empty string. Otherwise the tallies and the
        /// returned status come from ProcessResponse. Cancellation is checked once the request is
        /// built, and the token is also passed to ExecuteQuery.
        /// </summary>
        public SDKError AddPaymentToFile(ref DTDownloadResults dtDownloadResults, ref CancellationToken clnTkn)
        {
            sdkError = new SDKError();
            sdkError.errStatusCode = "";
            sdkError.errMessage = "Unknown error";
            sdkError.errSeverity = "";

            TraceMessage.Info("AddPayment started");
            // 1) Generate the QBXML Query
            XmlDocument paymentQueryDoc = GeneratePaymentQuery();
            clnTkn.ThrowIfCancellationRequested();
            if (paymentQueryDoc == null)
            {
                TraceMessage.Error("AddPayment: GeneratePaymentQuery failed");
                return sdkError;
            }


            string response = TQAPI.ExecuteQuery(paymentQueryDoc, ref clnTkn);
            paymentQueryDoc = null;
            if (response == string.Empty)
            {
                TraceMessage.Error("AddPayment: ExecuteQuery failed");

                return sdkError;
            }


            return ProcessResponse(response, ref dtDownloadResults);
        }

        // 1) Generate the QBXML Query
        private XmlDocument GeneratePaymentQuery()
        {
            // Returns null when BuildPaymentAddRq reports failure, which AddPaymentToFile treats
            // as a build error.
            XmlDocument inputXMLDoc = new XmlDocument();


            inputXMLDoc.AppendChild(inputXMLDoc.CreateXmlDeclaration("1.0", null, null));
            // The requests below are declared as qbXML version 13.0, so any element added here
            // must exist in that version.
            inputXMLDoc.AppendChild(inputXMLDoc.CreateProcessingInstruction("qbxml", "version=\"13.0\""));

            XmlElement qbXML = inputXMLDoc.CreateElement("QBXML");
            inputXMLDoc.AppendChild(qbXML);

            XmlElement qbXMLMsgsRq = inputXMLDoc.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            // stopOnError stops processing at the first failing request in the set, so a failed
            // invoice add, which comes first, also prevents the payment add.
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

            if (BuildPaymentAddRq(inputXMLDoc, qbXMLMsgsRq) == false)
            {
                inputXMLDoc = null;

            }
            else
            {
                TraceMessage.Info("GeneratePaymentQuery succeeded");
            }

            return inputXMLDoc;
        }

        /// <summary>
        /// When an invoice record exists, the invoice add request is appended first and the payment
        /// is applied to it through an AppliedToTxnAdd that refers back to it. Without an invoice,
        /// the payment is marked IsAutoApply. Returns false only when the invoice request cannot be
        /// built.
        /// </summary>
        public bool BuildPaymentAddRq(XmlDocument doc, XmlElement inner)
        {
            // Same value goes to GetInvoiceSDKQuery and into the TxnID useMacro attribute, which
            // ties the two requests together. For example, at 14:03:07.1234567 it is
            // "TxnID:14030712345": six digits of time plus five digits of fraction.
            string uniRef = "TxnID:" + System.DateTime.Now.ToString("HHmmssfffff");
            bool linesAdded = false;
            if (Invoiceobj != null && Invoiceobj.GetInvoiceJSON() != null)
            {
                if (Invoiceobj.GetInvoiceSDKQuery(doc, inner, uniRef) == false)
                {
                    TraceMessage.Error("FuncName:BuildPaymentAddRq: GetInvoiceSDKQuery failed");
                    return false;
                }
                // Marks that an invoice request now precedes the payment, which selects the
                // AppliedToTxnAdd branch below.
                linesAdded = true;
            }
            #region INAddQbXML
            // Format                   
            //<ReceivePaymentAddRq> 
            //    <ReceivePaymentAdd> 
            //        <CustomerRef> 
            //        <ListID>IDType</ListID> 
            //        <FullName>STRTYPE</FullName> 
            //        </CustomerRef> 
            //        <TxnDate>DATETYPE</TxnDate> 
            //        <RefNumber>STRTYPE</RefNumber> 
            //        <TotalAmount>AMTTYPE</TotalAmount> 
            // >         <AppliedToTxnAdd> 
            // >             <TxnID>IDTYPE</TxnID> 
            // >             <PaymentAmount>AMTTYPE</PaymentAmount> 
            // >         </AppliedToTxnAdd> 
            //        <PaymentMethodRef> 
            //          <ListID>IDType</ListID> 
            //          <FullName>STRTYPE</FullName> 
            //        </PaymentMethodRef> 
            //        <Memo>STRTYPE</Memo> 
            //        <CreditCardTxnInfo> 
            //          <CreditCardTxnInputInfo> 
            //            <CreditCardNumber>STRTYPE</CreditCardNumber> 
            //            <ExpirationMonth>INTTYPE</ExpirationMonth> 
            //            <ExpirationYear>INTTYPE</ExpirationYear> 
            //            <NameOnCard>STRTYPE</NameOnCard> 
            //            <CreditCardAddress>STRTYPE</CreditCardAddress> 
            //            <CreditCardPostalCode>STRTYPE</CreditCardPostalCode> 
            //            <TransactionMode>Enum</TransactionMode> 
            //            <CreditCardTxnType>Enum</CreditCardTxnType> 
            //          </CreditCardTxnInputInfo> 
            //          <CreditCardTxnResultInfo> 
            //            <ResultCode>INTTYPE</ResultCode> 
            //            <ResultMessage>STRTYPE</ResultMessage> 
            //            <CreditCardTransID>STRTYPE</CreditCardTransID> 
            //            <MerchantAccountNumber>STRTYPE</MerchantAccountNumber> 
            //            <AuthorizationCode>STRTYPE</AuthorizationCode> 
            //            <AVSStreet>Enum</AVSStreet> 
            //            <AVSZip>Enum</AVSZip> 
            //            <ReconBatchID>STRTYPE</ReconBatchID> 
            //            <PaymentGroupingCode>INTTYPE</PaymentGroupingCode> 
            //            <PaymentStatus>Enum</PaymentStatus> 
            //            <TxnAuthorizationTime>DATETIMETYPE</TxnAuthorizationTime> 
            //            <TxnAuthorizationStamp>INTTYPE</TxnAuthorizationStamp> 
            //            <ClientTransID>STRTYPE</ClientTransID> 
            //          </CreditCardTxnResultInfo> 
            //        </CreditCardTxnInfo> 
            //    </ReceivePaymentAdd> 
            //</ReceivePaymentAddRq> 

            #endregion
            XmlElement paymentAddRqNode = doc.CreateElement("ReceivePaymentAddRq");
            inner.AppendChild(paymentAddRqNode);

            XmlElement paymentAddNode = doc.CreateElement("ReceivePaymentAdd");
            paymentAddRqNode.AppendChild(paymentAddNode);

            XmlElement subNode = doc.CreateElement("CustomerRef");
            paymentAddNode.AppendChild(subNode);

            // Only one of ListID or FullName is written, as chosen by cusType.
            if (cusType == CUSTTYPE.LISTID)
            {
                subNode.AppendChild(MakeSimpleElem(doc, "ListID", CustomerID));
            }
            else
            {
                subNode.AppendChild(MakeSimpleElem(doc, "FullName", CustomerID));
            }

            // Parses with the current culture, so the accepted input formats depend on the
            // machine. An empty txnDate, which the JSON setter stores for null, raises a
            // FormatException here.
            DateTime dt = DateTime.Parse(this.paymentJSON.txnDate);
            // qbXML DATETYPE wants ISO dates, for example 2021-03-05.
            string dtQBFormat = dt.ToString("yyyy-MM-dd");

            paymentAddNode.AppendChild(MakeSimpleElem(doc, "TxnDate", dtQBFormat));
            // A payment ID of "10452" gives "RBL10452", the value IsAlreadyDownloaded later
            // searches for.
            paymentAddNode.AppendChild(MakeSimpleElem(doc, "RefNumber", REFNUMBER_REBILL + this.paymentJSON.sPaymentId));
            // "F" formats with two decimals and a point in any culture, so 12.5 becomes "12.50".
            paymentAddNode.AppendChild(MakeSimpleElem(doc, "TotalAmount", this.paymentJSON.dAmount.ToString("F", System.Globalization.CultureInfo.InvariantCulture)));

            XmlElement paymentMethodRefNode = doc.CreateElement("PaymentMethodRef");
            paymentAddNode.AppendChild(paymentMethodRefNode);
            // ccInfo and ccChargeResp are dereferenced without checks in this part of the method;
            // IsValidPayment is the method that rejects records where either is null.
            paymentMethodRefNode.AppendChild(MakeSimpleElem(doc, "FullName", this.paymentJSON.ccInfo.paymentMethodName));

            paymentAddNode.AppendChild(MakeSimpleElem(doc, "Memo", this.paymentJSON.memo));

            XmlElement CCTxnInfoNode = doc.CreateElement("CreditCardTxnInfo");
            paymentAddNode.AppendChild(CCTxnInfoNode);

            XmlElement CCTxnInputInfoNode = doc.CreateElement("CreditCardTxnInputInfo");
            CCTxnInfoNode.AppendChild(CCTxnInputInfoNode);

            // Card fields are copied as stored. The JSON setters have already trimmed them and
            // turned nulls into "" or into defaults (txnMode, txnType and the AVS fields).
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "CreditCardNumber", this.paymentJSON.ccInfo.ccNum));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "ExpirationMonth", this.paymentJSON.ccInfo.ccExpM));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "ExpirationYear", this.paymentJSON.ccInfo.ccExpY));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "NameOnCard", this.paymentJSON.ccInfo.nameOnCard));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "CreditCardAddress", this.paymentJSON.ccInfo.billingAddrStreet));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "CreditCardPostalCode", this.paymentJSON.ccInfo.billingAddrZip));

            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "TransactionMode", this.paymentJSON.ccInfo.txnMode));
            CCTxnInputInfoNode.AppendChild(MakeSimpleElem(doc, "CreditCardTxnType", this.paymentJSON.ccInfo.txnType));

            XmlElement CCTxnResultInfoNode = doc.CreateElement("CreditCardTxnResultInfo");
            CCTxnInfoNode.AppendChild(CCTxnResultInfoNode);

            // Charge result fields come from ccChargeResp, except MerchantAccountNumber, which is
            // read from the payment record itself.
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "ResultCode", this.paymentJSON.ccChargeResp.resultCode));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "ResultMessage", this.paymentJSON.ccChargeResp.resultMsg));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "CreditCardTransID", this.paymentJSON.ccChargeResp.txnId));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "MerchantAccountNumber", this.paymentJSON.merchantNumber));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "AuthorizationCode", this.paymentJSON.ccChargeResp.authCode));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "AVSStreet", this.paymentJSON.ccChargeResp.avsStreetMatch));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "AVSZip", this.paymentJSON.ccChargeResp.avsZipMatch));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "ReconBatchID", this.paymentJSON.ccChargeResp.reconBatchId));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "PaymentGroupingCode", this.paymentJSON.ccChargeResp.paymentGroupingCode));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "PaymentStatus", this.paymentJSON.ccChargeResp.txnStatus));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "TxnAuthorizationTime", this.paymentJSON.ccChargeResp.txnAuthTime));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "TxnAuthorizationStamp", this.paymentJSON.ccChargeResp.txnAuthTimestamp));
            CCTxnResultInfoNode.AppendChild(MakeSimpleElem(doc, "ClientTransID", this.paymentJSON.ccChargeResp.clientTxnId));

            // PaymentAmount repeats the full dAmount, so the whole payment is applied to the
            // invoice created in the same request.
            if (linesAdded)
            {
                XmlElement AppliedToTxnAddNode = doc.CreateElement("AppliedToTxnAdd");
                paymentAddNode.AppendChild(AppliedToTxnAddNode);

                XmlElement TxnIDNode = doc.CreateElement("TxnID");
                AppliedToTxnAddNode.AppendChild(TxnIDNode);
                TxnIDNode.SetAttribute("useMacro", uniRef);

                AppliedToTxnAddNode.AppendChild(MakeSimpleElem(doc, "PaymentAmount", this.paymentJSON.dAmount.ToString("F", System.Globalization.CultureInfo.InvariantCulture)));
            }
            else
            {
                // Without an invoice, IsAutoApply lets the payment be applied to the customer's
                // open transactions.
                paymentAddNode.AppendChild(MakeSimpleElem(doc, "IsAutoApply", "1"));
            }

            return true;
        }


        /// <summary>
        /// When the invoice has valid line items, the invoice result is checked first. A non-"0"
        /// invoice status returns the invoice's error at once, and the payment reply is never read.
        /// Otherwise the attributes of the last ReceivePaymentAddRs element become the result. If
        /// that element is missing, the status code stays empty and is counted as a failed payment
        /// with an empty code.
        /// </summary>
        private SDKError ProcessResponse(string response, ref DTDownloadResults dtDownloadResults)
        {
            SDKError sdkErrorPayment = new SDKError();
            sdkErrorPayment.errStatusCode = "";
            sdkErrorPayment.errMessage = "";
            sdkErrorPayment.errSeverity = "";


            if (Invoiceobj != null && Invoiceobj.HasValidLineItems())
            {
                SDKError cr = Invoiceobj.ProcessResponse(response);

                if (cr.errStatusCode == "")
                {
                    dtDownloadResults.invoiceErrorcodes.Add(cr.errStatusCode);
                    TraceMessage.Error("Payment ProcessResponse: failed in invoice.ProcessResponse ");
                }
                if (cr.errStatusCode != "0")
                {
                    //if invalid names issue, check with customers are created in that time and skip the tally
                    if ((cr.errSeverity == "Error") && customer != null && customer.GetCustomerListID().Trim().Length > 0 && cr.errMessage.Contains(customer.GetCustomerListID().Trim()))
                    {
                        //no error to tally
                    }
                    else
                    {
                        dtDownloadResults.invoiceFailed++;
                        dtDownloadResults.invoiceErrorcodes.Add(cr.errStatusCode);
                        dtDownloadResults.paymentsFailed++;
                        // The payment is counted as failed with the marker code "INV_FLD;",
                        // because the invoice it depended on failed.
                        dtDownloadResults.paymentsErrorCodes.Add("INV_FLD;");
                    }
                    return cr;
                }

                if (cr.errStatusCode == "0")
                {
                    // After a "0" invoice status the method falls through to read the payment
                    // reply in the same response.
                    dtDownloadResults.invoiceCreated++;
                }
            }


            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws XmlException on a malformed reply, and nothing in this method catches
            // it.
            xmlDoc.LoadXml(response);

            XmlNodeList qbResponse = xmlDoc.GetElementsByTagName("ReceivePaymentAddRs");
            if (qbResponse.Count >= 1)
            {
                StringBuilder respMsg = new StringBuilder();

                // Uses the last matching element when the reply holds several.
                XmlAttributeCollection rsAttributes = qbResponse.Item(qbResponse.Count - 1).Attributes;
                // GetNamedItem returns null for a missing attribute, so a reply lacking
                // statusCode, statusSeverity or statusMessage throws a NullReferenceException
                // here.
                string statusCode = rsAttributes.GetNamedItem("statusCode").Value;
                string statusSeverity = rsAttributes.GetNamedItem("statusSeverity").Value;
                string statusMessage = rsAttributes.GetNamedItem("statusMessage").Value;
                respMsg.AppendFormat("statusCode = {0}, statusSeverity = {1}, statusMessage = {2}", statusCode, statusSeverity, statusMessage);
                sdkErrorPayment = new SDKError();
                sdkErrorPayment.errStatusCode = statusCode;
                sdkErrorPayment.errSeverity = statusSeverity;
                sdkErrorPayment.errMessage = statusMessage;

                TraceMessage.Info("Payment ProcessResponse: Response done success. Customer- " + CustomerID + " Message-" + respMsg?.ToString());
            }
            else
            {
                TraceMessage.Error("Payment ProcessResponse: Response done failed " + response);
            }

            // Only status "0" counts as created; any other code, including an empty one, follows
            // the failure path.
            if (sdkErrorPayment.errStatusCode == "0")
            {
                dtDownloadResults.paymentsCreated++;
            }
            else
            {
                //if invalid names issue, check with customers are created in that time and skip the tally
                if ((sdkErrorPayment.errSeverity == "Error") && customer != null && customer.GetCustomerListID().Trim().Length > 0 && sdkErrorPayment.errMessage.Contains(customer.GetCustomerListID().Trim()))
                {
                    //no error to tally
                }
                else
                {
                    // The status code is recorded as given, so an empty code appears as an empty
                    // entry in paymentsErrorCodes.
                    dtDownloadResults.paymentsFailed++;
                    dtDownloadResults.paymentsErrorCodes.Add(sdkErrorPayment.errStatusCode);
                    TraceMessage.Error("Payment ProcessResponse: failed in payments.ProcessResponse ");
                }
            }


            return sdkErrorPayment;
        }

        private XmlElement MakeSimpleElem(XmlDocument doc, String tagName, String tagVal)
        {
            // Setting InnerText escapes markup characters, so values such as names or memos
            // containing "&" or "<" are stored as text, not markup.
            XmlElement elem = doc.CreateElement(tagName);
            elem.InnerText = tagVal;
            return elem;
        }

        /// <summary>
        /// Checks in order: a payment record exists, card info and charge response are present, the
        /// payment ID is not blank, any customer present is valid, and any invoice present has
        /// valid line items. A missing customer or invoice does not fail the check. Each failure
        /// logs its own message and returns false.
        /// </summary>
        public bool IsValidPayment()
        {
            if (paymentJSON == null)
            {
                TraceMessage.Error("FuncName:Invalid payment: payment JSON is Empty ");
                return false;
            }

            if (paymentJSON.ccInfo == null || paymentJSON.ccChargeResp == null)
            {
                TraceMessage.Error("CCinfo/CCChargeinfo is empty");
                return false;
            }

            if (paymentJSON.sPaymentId == null || paymentJSON.sPaymentId.Trim().Length == 0)
            {
                TraceMessage.Error("Payment Id is empty");
                return false;
            }


            if (this.customer != null && !this.customer.IsValidCustomer())
            {
                TraceMessage.Error("FuncName:Ivalid customer: customer JSON is Empty ");
                return false;
            }

            if (Invoiceobj != null && Invoiceobj.GetInvoiceJSON() != null)
            {
                if (Invoiceobj.HasValidLineItems() == false)
                {
                    TraceMessage.Error("FuncName:BuildPaymentAddRq: GetInvoiceSDKQuery failed");
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Pushes the new reference into the invoice as well, so the invoice and payment requests
        /// name the same customer.
        /// </summary>
        public void SetCustomerID(CUSTTYPE type, string custID)
        {

            if (Invoiceobj != null)
            {
                Invoiceobj.SetCustomerID(type, custID);
            }

            this.CustomerID = custID;
            this.cusType = type;
        }
        /// <summary>
        /// A null customer record sets an empty LISTID reference. An invalid one sets an empty NAME
        /// reference. A valid one takes the type and value chosen by GetUniqueCustomerId. The valid
        /// branch writes the fields directly because the constructor calls this before any invoice
        /// exists.
        /// </summary>
        private void SetCustomerclassDetails(CustomerJSON paramCustomer)
        {
            if (paramCustomer == null)
            {
                SetCustomerID(CUSTTYPE.LISTID, "");
                TraceMessage.Error("class:Payments.cs,function:SetCustomerclassDetails. Invalid customer");
                return;
            }

            customer = new Customer(paramCustomer);
            if (customer.IsValidCustomer())
            {
                string customerId = string.Empty;
                CUSTTYPE type = customer.GetUniqueCustomerId(out customerId);
                this.CustomerID = customerId;
                this.cusType = type;
            }
            else
            {
                SetCustomerID(CUSTTYPE.NAME, "");
            }
        }

        public Customer GetCustomer()
        {
            return this.customer;
        }

        private Invoice Invoiceobj
        {
            get
            {

                // Backing field for the invoice wrapper, accessed through this private property
                // throughout the class.
                return invoice;

            }
            set
            {
                invoice = value;
            }
        }

        /// <summary>
        /// Reads paymentJSON directly, so it needs a payment built from a non-null record.
        /// </summary>
        public string GetPaymentID()
        {
            return this.paymentJSON.sPaymentId;
        }

        /// <summary>
        /// Returns the status attributes of the ReceivePaymentQueryRs reply. Deciding what counts
        /// as already downloaded is left to the caller. A blank payment ID, or an empty reply from
        /// ExecuteQuery, returns "Unknown error" with an empty status code.
        /// </summary>
        public SDKError IsAlreadyDownloaded(ref CancellationToken clnTkn)
        {
            sdkError = new SDKError();
            sdkError.errStatusCode = "";
            sdkError.errMessage = "Unknown error";
            sdkError.errSeverity = "";

            string refNumber = REFNUMBER_REBILL + this.paymentJSON.sPaymentId;
            if (paymentJSON.sPaymentId == null || paymentJSON.sPaymentId.Trim().Length == 0)
            {
                TraceMessage.Error("Referrence number to seach Payment query is empty");
                return sdkError;
            }

            TraceMessage.Info("Checking Payment already downloaded or not");
            // 1) Generate the QBXML Query
            clnTkn.ThrowIfCancellationRequested();
            XmlDocument paymentQueryDoc = GeneratePaymentExistQuery(refNumber);
            if (paymentQueryDoc == null)
            {
                TraceMessage.Error("AddPayment: GeneratePaymentQuery failed");
                return sdkError;
            }


            string response = TQAPI.ExecuteQuery(paymentQueryDoc, ref clnTkn);
            paymentQueryDoc = null;
            if (response == string.Empty)
            {
                TraceMessage.Error("AddPayment: ExecuteQuery failed");

                return sdkError;
            }

            // Checked again after the query returns, so a cancellation requested during the call
            // stops before the reply is parsed.
            clnTkn.ThrowIfCancellationRequested();

            sdkError = ProcessCheckQueryResponse(response);
            return sdkError;
        }

        // 1) Generate the QBXML Query
        private XmlDocument GeneratePaymentExistQuery(string refNumber)
        {

            // Builds a single ReceivePaymentQueryRq filtered by RefNumber. IncludeLineItems "1"
            // asks for the applied-transaction lines in the reply.
            XmlDocument inputXMLDoc = new XmlDocument();


            inputXMLDoc.AppendChild(inputXMLDoc.CreateXmlDeclaration("1.0", null, null));
            inputXMLDoc.AppendChild(inputXMLDoc.CreateProcessingInstruction("qbxml", "version=\"13.0\""));

            XmlElement qbXML = inputXMLDoc.CreateElement("QBXML");
            inputXMLDoc.AppendChild(qbXML);

            XmlElement qbXMLMsgsRq = inputXMLDoc.CreateElement("QBXMLMsgsRq");
            qbXML.AppendChild(qbXMLMsgsRq);
            qbXMLMsgsRq.SetAttribute("onError", "stopOnError");

            //Payment Qurey node
            XmlElement ReceivePaymentQueryNode = inputXMLDoc.CreateElement("ReceivePaymentQueryRq");
            qbXMLMsgsRq.AppendChild(ReceivePaymentQueryNode);

            ReceivePaymentQueryNode.AppendChild(MakeSimpleElem(inputXMLDoc, "RefNumber", refNumber));
            ReceivePaymentQueryNode.AppendChild(MakeSimpleElem(inputXMLDoc, "IncludeLineItems", "1"));

            return inputXMLDoc;
        }

        /// <summary>
        /// Uses the same attribute extraction as ProcessResponse but updates no tallies. When no
        /// ReceivePaymentQueryRs element is present, all three fields stay empty. The same
        /// exceptions apply for malformed XML or missing attributes.
        /// </summary>
        private SDKError ProcessCheckQueryResponse(string response)
        {
            SDKError retVal = new SDKError();
            retVal.errStatusCode = "";
            retVal.errMessage = "";
            retVal.errSeverity = "";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(response);

            XmlNodeList qbResponse = xmlDoc.GetElementsByTagName("ReceivePaymentQueryRs");
            if (qbResponse.Count >= 1)
            {
                StringBuilder respMsg = new StringBuilder();

                XmlAttributeCollection rsAttributes = qbResponse.Item(qbResponse.Count - 1).Attributes;
                string statusCode = rsAttributes.GetNamedItem("statusCode").Value;
                string statusSeverity = rsAttributes.GetNamedItem("statusSeverity").Value;
                string statusMessage = rsAttributes.GetNamedItem("statusMessage").Value;
                respMsg.AppendFormat("statusCode = {0}, statusSeverity = {1}, statusMessage = {2}", statusCode, statusSeverity, statusMessage);
                retVal = new SDKError();
                retVal.errStatusCode = statusCode;
                retVal.errSeverity = statusSeverity;
                retVal.errMessage = statusMessage;

                TraceMessage.Info("Payment ProcessCheckQueryResponse: Response done success. Customer- " + CustomerID + " Message-" + respMsg?.ToString());
            }
            else
            {
                TraceMessage.Error("Payment ProcessCheckQueryResponse: Response done failed " + response);
            }



            return retVal;

        }
    }
}
