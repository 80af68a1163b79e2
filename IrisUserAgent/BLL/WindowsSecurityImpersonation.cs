using System;

namespace IrisUserAgent.BLL
{
    //https://learn.microsoft.com/en-us/windows/win32/api/winnt/ne-winnt-security_impersonation_level
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        /// <summary>
        /// Members take implicit values from 0 upward, so reordering changes the integers passed to
        /// native code.
        /// </summary>
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    //https://learn.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-token_elevation
    internal struct TOKEN_ELEVATION
    {
        /// <summary>
        /// Must stay a 32-bit field so the struct keeps its 4-byte native size.
        /// </summary>
        public Int32 TokenIsElevated;
    }

    //https://learn.microsoft.com/en-us/windows/win32/api/winnt/ne-winnt-token_elevation_type
    internal enum TOKEN_ELEVATION_TYPE
    {
        /// <summary>
        /// Starting at 1 makes Full equal 2 and Limited equal 3; removing it would shift every
        /// member down by one.
        /// </summary>
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }

    //https://learn.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-sid_and_attributes
    // The order of fields matters to be able to parse the unmanaged code, which is the translated C++ struct
    internal struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public UInt32 Attributes;
    }

    //https://learn.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-token_mandatory_label
    // The order of fields matters to be able to parse the unmanaged code, which is the translated C++ struct
    internal struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }
}
