using System;
using System.Runtime.InteropServices;

namespace Interop.QBXMLRP2
{
  /// <summary>A C# representation of the COM enum type QBXMLRP2Lib.QBFileMode</summary>
  [TypeIdentifier("4351618F-9059-4A79-B638-DCB8B97B3262", "Interop.QBXMLRP2.QBFileMode")]
  [Guid("1BF2FE55-3BE7-44F7-AEC4-157814B73ADB")]
  public enum QBFileMode
  {
    /// <summary>Public member in enum QBFileMode.</summary>
    qbFileOpenSingleUser = 0,
    /// <summary>Public member in enum QBFileMode.</summary>
    qbFileOpenMultiUser = 1,
    /// <summary>Public member in enum QBFileMode.</summary>
    qbFileOpenDoNotCare = 2,
  }
}
