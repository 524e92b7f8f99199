/*
 * Declares the managed entry points into native libraries that the task queue calls to create and
 * validate tasks, read machine, client, company and user state, fetch settings and log events.
 * Every member except the two format strings is a static extern P/Invoke, so each call goes
 * straight to the native export with the same name. Marshalling is set per declaration: LPStr
 * parameters go across as ANSI null-terminated strings, and I1 returns read a one-byte bool. The
 * two date format patterns are shared static strings kept alongside the imports.
 */
using ManagedCommon.Utils.Tracing;
using System;
using System.Runtime.InteropServices;

namespace TaskQueue
{
    /// <summary>
    /// Each extern binds to its export by method name, because no EntryPoint is given, so renaming
    /// a method here breaks its binding at the first call.
    /// </summary>
    class Featuresbridge
    {
        /// <summary>
        /// Yields 19 characters: a four-digit year, month and day joined by dashes, a space, then a
        /// 24-hour time with colons.
        /// </summary>
        public static string DB_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Holds the same fields with no separators, giving a fixed 14-digit string whose plain
        /// text order matches time order.
        /// </summary>
        public static string DB_FETCH_DATE_FORMAT = "yyyyMMddHHmmss";

        /// <summary>
        /// Arguments are passed by position, so the order and types must match the native signature
        /// exactly. Task data, ids and dates cross as ANSI strings, so characters outside the
        /// current code page do not survive the call. pending_retries is 16-bit unsigned, 0 to
        /// 65535.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AddGlobalTask(TASK_TYPE task_type, 
        [MarshalAs(UnmanagedType.LPStr)] string task_data,
        [MarshalAs(UnmanagedType.LPStr)] string linked_entity_id,
        LINKED_ENTITY_TYPE linked_entity_type,
        [MarshalAs(UnmanagedType.LPStr)] string create_date,
        ushort pending_retries,
        [MarshalAs(UnmanagedType.LPStr)] string expiry_time);
                
        /// <summary>
        /// Takes the same parameters and marshalling as AddGlobalTask; only the native export
        /// called differs.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AddMachineSpecificTask(TASK_TYPE task_type, 
        [MarshalAs(UnmanagedType.LPStr)] string task_data,
        [MarshalAs(UnmanagedType.LPStr)] string linked_entity_id,
        LINKED_ENTITY_TYPE linked_entity_type,
        [MarshalAs(UnmanagedType.LPStr)] string create_date,
        ushort pending_retries,
        [MarshalAs(UnmanagedType.LPStr)] string expiry_time);

        /// <summary>
        /// Uses the same shape as the other two add calls, bound to its own export.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AddUserSpecificTask(TASK_TYPE task_type, 
        [MarshalAs(UnmanagedType.LPStr)] string task_data,
        [MarshalAs(UnmanagedType.LPStr)] string linked_entity_id,
        LINKED_ENTITY_TYPE linked_entity_type,
        [MarshalAs(UnmanagedType.LPStr)] string create_date,
        ushort pending_retries,
        [MarshalAs(UnmanagedType.LPStr)] string expiry_time);

        /// <summary>
        /// Takes more fields than the add calls: a uuid, owner type, client version and execute
        /// date. linked_entity_type comes before linked_entity_id here, the reverse of the add
        /// calls, so arguments copied from an add call must be reordered.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ValidateAddTaskParameter([MarshalAs(UnmanagedType.LPStr)] string task_uuid,
        TASK_TYPE task_type,
        [MarshalAs(UnmanagedType.LPStr)] string task_data,
        TASK_OWNER_TYPE task_owner_type,
        LINKED_ENTITY_TYPE linked_entity_type,
        [MarshalAs(UnmanagedType.LPStr)] string linked_entity_id,
        [MarshalAs(UnmanagedType.LPStr)] string client_version,
        [MarshalAs(UnmanagedType.LPStr)] string execute_date,
        ushort retry_count,
        [MarshalAs(UnmanagedType.LPStr)] string expiry_date);

        /// <summary>
        /// For a plain string return, the marshaler copies the native char buffer into a managed
        /// string and frees the buffer with CoTaskMemFree. The export must therefore return memory
        /// from that allocator. The next several string-returning imports work the same way.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern string GetMachineID();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern string GetClientVersion();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern string GetActiveSkuName();

        //DeleteFile() for pdf in IPP
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern void DeletePDFFile([MarshalAs(UnmanagedType.LPStr)] string strPDFFilePath);

        /// <summary>
        /// The value comes back as a raw IntPtr, not a marshalled string, so the runtime frees
        /// nothing. Converting and releasing the pointer is left to the caller. This import uses
        /// Cdecl, unlike the StdCall imports above, and the convention must match the export or the
        /// stack is unbalanced on x86.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetCompanyGuid(ref IntPtr companyGuid);

        /// <summary>
        /// Takes a bare IntPtr of the same kind that GetCompanyGuid fills in.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeleteString(IntPtr ptrString);

        /// <summary>
        /// Has no I1 attribute, so the return is read as a four-byte Win32 BOOL where any nonzero
        /// value means true.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetAutoLoginStatus();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetGuid();

        /// <summary>
        /// Binds to a different native library. With a BStr return, the marshaler copies the
        /// length-prefixed string and frees it with SysFreeString.
        /// </summary>
        [DllImport("qbmas32.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetCompanyFileAuthId();

        /// <summary>
        /// The bool argument is passed as a four-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern void ShowLoginIcon(bool bUpdateDB);

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern bool IsMASEnable();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MigrateEInvoiceOAuth1TokenToOAuth2();

        /// <summary>
        /// The string parameter has no MarshalAs, so it follows the DllImport default character
        /// set, which is ANSI.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern void TrackLoginSync(string message);

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern void TrackPaymentsEvent(string message);

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetQBVersion();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern string GetInstalledFlavor();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern string GetFlavor();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetQBReleaseVersion();

        /// <summary>
        /// The input string and the returned string are both marshalled by default, and the
        /// returned buffer is freed by the runtime as described above.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetSBSSettingsFor(string pParam);

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetSBSSettingsParameterFor(string pParam);

        /// <summary>
        /// Uses a one-byte bool return, like the add and validate calls, and unlike
        /// IsAccountantCopy below.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CanUserCreatePaymentsAndInvoices();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetCompanyUID();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetRebillCustomFieldOwnerGuid();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetRebillCustomFieldName();

        /// <summary>
        /// Has no I1 attribute, so the result is read as a four-byte BOOL.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsAccountantCopy();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNumOfConnectedUsers();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetRequestTimeOut();

        /// <summary>
        /// TQAPI.OpenSDKConnection calls this with a "TaskQueue: " prefix when opening the SDK
        /// connection or session throws.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.StdCall)]
        public static extern void LogOPSErrorMsg(string logMessage);

        /// <summary>
        /// The return attribute still applies to the declaration below despite the blank line
        /// between them.
        /// </summary>
        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]

        public static extern bool IsAdminUser();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsCountryCAUK();

        [DllImport("FeaturesBridge.DLL", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsCountryUK();

    }

}
