/*
 * Declares the enums shared across the task queue: task owners, task kinds, task states, QMT
 * status values, item and customer operations, linked entity kinds, service authorization, and how
 * a customer is identified.
 */
using System.Windows.Forms;

namespace TaskQueue 
{
    public enum TASK_OWNER_TYPE
    {
        SINGLETON,
        GLOBAL_TASK,
        MACHINE_SPECIFIC,
        USER_SPECIFIC
     };

    public enum TASK_TYPE
    {
        TEST_TASK_SUCCESS,
        TEST_TASK_FAILURE,
        FEATURE_TRACKING_TASK,        
        EINVOICE,
        UPLOAD_SALES_TAX,
        UPLOAD_CUSTOMER_INFO,
        UPLOAD_ITEM_INFO,
        DOWNLOAD_TASK,
        REBILL_ELIGIBILITY_CHECK,
        REBILL_ELIGIBILITY_NOTIFICATION,
        UPDATE_COMPANY_PREF_CHANGE,
        EMV_PARAMETER_DOWNLOAD_TASK,
        INSTANT_FUNDING_TASK ,
        UPLOAD_PAYMENTS_RECEIPT_TASK

     };

    /// <summary>
    /// Members have no explicit values, so their integer values follow declaration order; inserting
    /// or reordering members changes the number each one converts to.
    /// </summary>
    public enum TASK_STATE
    {
        STARTED,    
        DONE,
        FAILED,
        FAILED_PERMANENTLY,
        SCHEDULED,
        SKIPPED,
        EXPIRED,
        ABORTED,
        ALIVE,
        READ_DATA,
        WRITE_DATA

    };

    public enum QMT_STATUS
    {
        STOPPED,
        RUNNING,
        SLEEPING
    };    

    public enum ITEM_TYPE
    {
        REBILL_ITEM_NONE,
        REBILL_SALES_TAX,
        REBILL_LINE_ITEM
    };

    public enum CUSTOMER_ITEM_OPERATION
    {
        CUSTOMER_ITEM_NONE,
        CUSTOMER_ITEM_ADD,
        CUSTOMER_ITEM_UPDATE,
        CUSTOMER_ITEM_DELETE
    };
    public enum LINKED_ENTITY_TYPE
    {
        LET_NONE,
        LET_INVOICE,
        LET_SALES_TAX,
        LET_ITEM,
        LET_CUSTOMER,
        LET_PAYMENTS_RECEIPT
    };

    public enum SERVICE_AUTHORIZATION
    {
        SIMPLE_AUTH,
        OAUTH1
    };
}

namespace TaskQueue.PTQTaskFactory
{
    /// <summary>
    /// SDKQueryBuilder switches payment and customer to NAME after creating a customer or hitting a
    /// list-ID mismatch.
    /// </summary>
    public enum CUSTTYPE
    {
        LISTID,
        NAME
    };
}
