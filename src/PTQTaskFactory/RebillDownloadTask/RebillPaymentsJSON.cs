/*
 * Data classes for rebill payment records, each holding a payment, its card details, its charge
 * result, an optional customer and an optional invoice with line items. Most values sit behind
 * properties whose setters normalize input. String setters trim the value and turn null into "",
 * except txnMode, txnType and the two AVS fields, which turn null into fixed defaults. Properties
 * typed object accept a number, a numeric string or null and convert with System.Convert into a
 * typed field, which Payment reads directly, as with sPaymentId and dAmount. A backing field whose
 * setter never runs keeps its default, so a string stays null rather than "".
 */
using System.Collections.Generic;

namespace TaskQueue.PTQTaskFactory.RebillDownloadTask
{
   
    /// <summary>
    /// Root of a rebill download, with one entry per payment. The list is not normalized, so it can
    /// be null when no payments were supplied.
    /// </summary>
    public class RebillPaymentsJSON
    {
        public List<PaymentJSON> payments;

    }

    /// <summary>
    /// Customer data attached to a payment. Only lExtCreateTimeMillis and lCustomerId are public
    /// fields; every other value is reachable only through its normalizing property.
    /// </summary>
    public class CustomerJSON
    {
        string sExtId;
        public long lExtCreateTimeMillis;
        string sName;
        string FName;
        string LName;
        string sEmail;
        string sAccNo;
        bool bTaxable;
        string sCreator;
        string sExtSalesTaxId;
        string sStatus;
        public long lCustomerId;

        public string extId
        {
            get { return sExtId; }
            set
            {
                if (value == null)
                {
                    sExtId = "";
                    return;
                }

                sExtId = value.Trim();
            }
        }
        /// <summary>
        /// Convert.ToInt64 accepts a boxed integer or a numeric string: 42 or "42" both store 42. A
        /// non-numeric string throws FormatException, and null stores 0.
        /// </summary>
        public object extCreateTimeMillis
        {
            get { return lExtCreateTimeMillis; }
            set
            {
                if (value == null)
                {
                    lExtCreateTimeMillis = 0;
                    return;
                }

                lExtCreateTimeMillis = System.Convert.ToInt64(value);
            }
        }
        public string name
        {
            get { return sName; }
            set
            {
                if (value == null)
                {
                    sName = "";
                    return;
                }

                sName = value.Trim();
            }
        }
        public string fName
        {
            get { return FName; }
            set
            {
                if (value == null)
                {
                    FName = "";
                    return;
                }

                FName = value.Trim();
            }
        }
        public string lName
        {
            get { return LName; }
            set
            {
                if (value == null)
                {
                    LName = "";
                    return;
                }

                LName = value.Trim();
            }
        }
        public string email
        {
            get { return sEmail; }
            set
            {
                if (value == null)
                {
                    sEmail = "";
                    return;
                }

                sEmail = value.Trim();
            }
        }
        public string accNo
        {
            get { return sAccNo; }
            set
            {
                if (value == null)
                {
                    sAccNo = "";
                    return;
                }

                sAccNo = value.Trim();
            }
        }
        /// <summary>
        /// Convert.ToBoolean accepts a bool, a number (nonzero is true) or the strings
        /// "true"/"false" in any case. The string "1" throws FormatException, while the number 1
        /// gives true.
        /// </summary>
        public object taxable
        {
            get { return bTaxable; }
            set
            {
                if (value == null)
                {
                    bTaxable = false;
                    return;
                }

                bTaxable = System.Convert.ToBoolean(value);
            }
        }
        public string creator
        {
            get { return sCreator; }
            set
            {
                if (value == null)
                {
                    sCreator = "";
                    return;
                }

                sCreator = value.Trim();
            }
        }
        public string extSalesTaxId
        {
            get { return sExtSalesTaxId; }
            set
            {
                if (value == null)
                {
                    sExtSalesTaxId = "";
                    return;
                }

                sExtSalesTaxId = value.Trim();
            }
        }
        public string Status
        {
            get { return sStatus; }
            set
            {
                if (value == null)
                {
                    sStatus = "";
                    return;
                }

                sStatus = value.Trim();
            }
        }
        /// <summary>
        /// Same conversion as extCreateTimeMillis: a number or a numeric string becomes a long, and
        /// null becomes 0.
        /// </summary>
        public object customerId
        {
            get { return lCustomerId; }

            set
            {
                if (value == null)
                {
                    lCustomerId = 0;
                    return;
                }

                lCustomerId = System.Convert.ToInt64(value);
            }
        }
    }
    /// <summary>
    /// One rebill payment. sPaymentId and dAmount are public fields, so Payment reads the
    /// normalized values directly. ccInfo, ccChargeResp, Invoice and customer stay null when
    /// absent, and Payment.IsValidPayment rejects the first two being null.
    /// </summary>
    public class PaymentJSON
    {
        public string sPaymentId;
        string sMerchantNumber;
        string _memo;
        public double dAmount;
        string _txnDate;
        public CCInfoJSON ccInfo;
        public CCChargeRespJSON ccChargeResp;
        public InvoiceJSON Invoice;
        public CustomerJSON customer;

        /// <summary>
        /// Accepts a string or a number. The value goes through ToString and is trimmed, so 10452
        /// becomes "10452" and " A7 " becomes "A7". Null becomes "", which IsValidPayment treats as
        /// a missing ID.
        /// </summary>
        public object paymentId
        {
            get { return sPaymentId; }
            set
            {
                if (value == null)
                {
                    sPaymentId = "";
                    return;
                }

                sPaymentId = value.ToString().Trim();
            }
        }
        public string merchantNumber
        {
            get { return sMerchantNumber; }
            set
            {
                if (value == null)
                {
                    sMerchantNumber = "";
                    return;
                }

                sMerchantNumber = value.Trim();
            }
        }
        public string memo
        {
            get { return _memo; }
            set
            {
                if (value == null)
                {
                    _memo = "";
                    return;
                }

                _memo = value.Trim();
            }
        }
        public object amount
        {
            get { return dAmount; }
            set
            {
                if (value == null)
                {
                    dAmount = 0.0;
                    return;
                }

                dAmount = System.Convert.ToDouble(value);
            }
        }
        /// <summary>
        /// Kept as text and parsed later by Payment with DateTime.Parse, so a null here, stored as
        /// "", fails only when the request is built.
        /// </summary>
        public string txnDate
        {
            get { return _txnDate; }
            set
            {
                if (value == null)
                {
                    _txnDate = "";
                    return;
                }

                _txnDate = value.Trim();
            }
        }
    }

    /// <summary>
    /// Card and billing details copied into CreditCardTxnInputInfo. paymentMethodName becomes the
    /// PaymentMethodRef FullName.
    /// </summary>
    public class CCInfoJSON
    {
        string _ccNum;
        string _ccType;
        string _paymentMethodName;
        string _nameOnCard;
        string _ccExpM;
        string _ccExpY;
        string _billingAddrStreet;
        string _billingAddrZip;
        string _txnMode;
        string _txnType;

        public string ccNum
        {
            get { return _ccNum; }
            set
            {
                if (value == null)
                {
                    _ccNum = "";
                    return;
                }

                _ccNum = value.Trim();
            }
        }
        public string ccType
        {
            get { return _ccType; }
            set
            {
                if (value == null)
                {
                    _ccType = "";
                    return;
                }

                _ccType = value.Trim();
            }
        }
        public string paymentMethodName
        {
            get { return _paymentMethodName; }
            // Same null-to-empty and trim rule as the other string setters, written as one
            // expression.
            set { _paymentMethodName = (value == null) ? "" : value.Trim(); }
        }
        public string nameOnCard
        {
            get { return _nameOnCard; }
            set
            {
                if (value == null)
                {
                    _nameOnCard = "";
                    return;
                }

                _nameOnCard = value.Trim();
            }
        }
        public string ccExpM
        {
            get { return _ccExpM; }
            set
            {
                if (value == null)
                {
                    _ccExpM = "";
                    return;
                }

                _ccExpM = value.Trim();
            }
        }
        public string ccExpY
        {
            get { return _ccExpY; }
            set
            {
                if (value == null)
                {
                    _ccExpY = "";
                    return;
                }

                _ccExpY = value.Trim();
            }
        }
        public string billingAddrStreet
        {
            get { return _billingAddrStreet; }
            set
            {
                if (value == null)
                {
                    _billingAddrStreet = "";
                    return;
                }

                _billingAddrStreet = value.Trim();
            }
        }
        public string billingAddrZip
        {
            get { return _billingAddrZip; }
            set
            {
                if (value == null)
                {
                    _billingAddrZip = "";
                    return;
                }

                _billingAddrZip = value.Trim();
            }
        }
        /// <summary>
        /// A null mode becomes "CardNotPresent", so TransactionMode always gets a value once the
        /// setter has run. A key that is never assigned leaves the field null.
        /// </summary>
        public string txnMode
        {
            get { return _txnMode; }
            set
            {
                if (value == null)
                {
                    _txnMode = "CardNotPresent";
                    return;
                }

                _txnMode = value.Trim();
            }
        }
        /// <summary>
        /// A null type becomes "NotAvailable" and is written as CreditCardTxnType.
        /// </summary>
        public string txnType
        {
            get { return _txnType; }
            set
            {
                if (value == null)
                {
                    _txnType = "NotAvailable";
                    return;
                }

                _txnType = value.Trim();
            }
        }
    }

    /// <summary>
    /// Gateway charge result copied into CreditCardTxnResultInfo. Every field is a trimmed string,
    /// so numeric codes such as resultCode pass through as text without conversion.
    /// </summary>
    public class CCChargeRespJSON
    {
        string _txnId;
        string _txnStatus;
        string _resultCode;
        string _resultMsg;
        string _authCode;
        string _avsStreetMatch;
        string _avsZipMatch;
        string _reconBatchId;
        string _paymentGroupingCode;
        string _txnAuthTime;
        string _txnAuthTimestamp;
        string _clientTxnId;

        public string txnId
        {
            get { return _txnId; }
            set
            {
                if (value == null)
                {
                    _txnId = "";
                    return;
                }

                _txnId = value.Trim();
            }
        }
        public string txnStatus
        {
            get { return _txnStatus; }
            set
            {
                if (value == null)
                {
                    _txnStatus = "";
                    return;
                }

                _txnStatus = value.Trim();
            }
        }
        public string resultCode
        {
            get { return _resultCode; }
            set
            {
                if (value == null)
                {
                    _resultCode = "";
                    return;
                }

                _resultCode = value.Trim();
            }
        }
        public string resultMsg
        {
            get { return _resultMsg; }
            set
            {
                if (value == null)
                {
                    _resultMsg = "";
                    return;
                }

                _resultMsg = value.Trim();
            }
        }
        public string authCode
        {
            get { return _authCode; }
            set
            {
                if (value == null)
                {
                    _authCode = "";
                    return;
                }

                _authCode = value.Trim();
            }
        }
        /// <summary>
        /// A null value becomes "NotAvailable", the value written to AVSStreet.
        /// </summary>
        public string avsStreetMatch
        {
            get { return _avsStreetMatch; }
            set
            {
                if (value == null)
                {
                    _avsStreetMatch = "NotAvailable";
                    return;
                }

                _avsStreetMatch = value.Trim();
            }
        }
        /// <summary>
        /// A null value becomes "NotAvailable", the value written to AVSZip.
        /// </summary>
        public string avsZipMatch
        {
            get { return _avsZipMatch; }
            set
            {
                if (value == null)
                {
                    _avsZipMatch = "NotAvailable";
                    return;
                }

                _avsZipMatch = value.Trim();
            }
        }
        public string reconBatchId
        {
            get { return _reconBatchId; }
            set
            {
                if (value == null)
                {
                    _reconBatchId = "";
                    return;
                }

                _reconBatchId = value.Trim();
            }
        }
        public string paymentGroupingCode
        {
            get { return _paymentGroupingCode; }
            set
            {
                if (value == null)
                {
                    _paymentGroupingCode = "";
                    return;
                }

                _paymentGroupingCode = value.Trim();
            }
        }
        public string txnAuthTime
        {
            get { return _txnAuthTime; }
            set
            {
                if (value == null)
                {
                    _txnAuthTime = "";
                    return;
                }

                _txnAuthTime = value.Trim();
            }
        }
        public string txnAuthTimestamp
        {
            get { return _txnAuthTimestamp; }
            set
            {
                if (value == null)
                {
                    _txnAuthTimestamp = "";
                    return;
                }

                _txnAuthTimestamp = value.Trim();
            }
        }
        public string clientTxnId
        {
            get { return _clientTxnId; }
            set
            {
                if (value == null)
                {
                    _clientTxnId = "";
                    return;
                }

                _clientTxnId = value.Trim();
            }
        }
    }

    /// <summary>
    /// Optional invoice for a payment. lineItems is a public list with no normalization, so it may
    /// be null or empty; the Invoice class decides whether it holds valid lines.
    /// </summary>
    public class InvoiceJSON
    {
        string _invoicePONumber;
        string _txnDate;
        public List<LineItemJSON> lineItems;

        public string invoicePONumber
        {
            get { return _invoicePONumber; }
            set
            {
                if (value == null)
                {
                    _invoicePONumber = "";
                    return;
                }

                _invoicePONumber = value.Trim();
            }
        }
        public string txnDate
        {
            get { return _txnDate; }
            set
            {
                if (value == null)
                {
                    _txnDate = "";
                    return;
                }

                _txnDate = value.Trim();
            }
        }
    }

    /// <summary>
    /// One invoice line. Numeric and boolean inputs arrive through the object properties and are
    /// stored in the typed fields lPrice, lQty, lExtCreateTimeMillis and bSalesTaxEnabled.
    /// </summary>
    public class LineItemJSON
    {
        string _ListID;
        string _extId;
        string _name;
        string _desc;
        public double lPrice;
        public int lQty;
        public long lExtCreateTimeMillis;
        bool bSalesTaxEnabled;


        public string ListID
        {
            get { return _ListID; }
            set
            {
                if (value == null)
                {
                    _ListID = "";
                    return;
                }

                _ListID = value.Trim();
            }
        }
        public string extId
        {
            get { return _extId; }
            set
            {
                if (value == null)
                {
                    _extId = "";
                    return;
                }

                _extId = value.Trim();
            }
        }
        public string name
        {
            get { return _name; }
            set
            {
                if (value == null)
                {
                    _name = "";
                    return;
                }

                _name = value.Trim();
            }
        }
        public string desc
        {
            get { return _desc; }
            set
            {
                if (value == null)
                {
                    _desc = "";
                    return;
                }

                _desc = value.Trim();
            }
        }
        public object price
        {
            get { return lPrice; }
            set
            {
                if (value == null)
                {
                    lPrice = 0.0;
                    return;
                }

                lPrice = System.Convert.ToDouble(value);
            }

        }
        /// <summary>
        /// Convert.ToInt32 rounds a fractional number to the nearest even integer: 2.6 gives 3 and
        /// 2.5 gives 2. A value outside the int range throws OverflowException, and null gives 0.
        /// </summary>
        public object qty
        {
            get { return lQty; }
            set
            {
                if (value == null)
                {
                    lQty = 0;
                    return;
                }

                lQty = System.Convert.ToInt32(value);
            }
        }
        public object extCreateTimeMillis
        {
            get { return lExtCreateTimeMillis; }
            set
            {
                if (value == null)
                {
                    lExtCreateTimeMillis = 0;
                    return;
                }

                lExtCreateTimeMillis = System.Convert.ToInt64(value);
            }
        }
        /// <summary>
        /// Same Convert.ToBoolean rules as CustomerJSON.taxable: the number 1 gives true, while the
        /// string "1" throws FormatException.
        /// </summary>
        public object salesTaxEnabled
        {
            get { return bSalesTaxEnabled; }
            set
            {
                if (value == null)
                {
                    bSalesTaxEnabled = false;
                    return;
                }

                bSalesTaxEnabled = System.Convert.ToBoolean(value);
            }
        }
    }
}
