/*
 * Reads the rights that the local security policy grants an account, by calling the Windows LSA
 * functions in advapi32. GetRights turns the account name into a SID, opens the policy with lookup
 * access and enumerates the account's rights. It copies each UTF-16 string into a managed list
 * before freeing the LSA buffer and closing the policy handle. On Unix it returns a fixed list and
 * calls no native code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ChimeSH.Model.Admin
{
    /// <summary>
    /// The user rights (e.g. SeServiceLogonRight) the local security policy grants an account (Windows LSA).
    /// </summary>
    public static class LSAWrapper
    {
        /// <summary>
        /// Layout of LSA_UNICODE_STRING: Length counts bytes, not characters, and the text need not
        /// end in a null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LsaUnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Layout of LSA_OBJECT_ATTRIBUTES; LsaOpenPolicy wants it all zero except Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LsaObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory, ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor, SecurityQualityOfService;
        }

        /// <summary>
        /// POLICY_LOOKUP_NAMES access, enough for LsaEnumerateAccountRights.
        /// </summary>
        private const int PolicyLookupNames = 0x800;
        /// <summary>
        /// NTSTATUS returned for an account that holds no rights.
        /// </summary>
        private const uint StatusObjectNameNotFound = 0xC0000034;

        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes attributes, int access, out IntPtr handle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaEnumerateAccountRights(IntPtr handle, byte[] sid, out IntPtr rights, out uint count);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr handle);

        public static List<string> GetRights(string accountName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Unix has no such policy: any account may run a service
                return new List<string> { "SeServiceLogonRight" };
            }
            // NTAccount.Translate throws IdentityNotMappedException for a name that matches no
            // account.
            var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf(typeof(LsaObjectAttributes)) };
            uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyLookupNames, out IntPtr policy);
            if (status != 0)
            {
                throw new InvalidOperationException($"LsaOpenPolicy failed: 0x{status:X8}");
            }
            var result = new List<string>();
            try
            {
                status = LsaEnumerateAccountRights(policy, sidBytes, out IntPtr rights, out uint count);
                if (status == StatusObjectNameNotFound)
                {
                    // No rights is not an error: the empty list comes back, and finally still
                    // closes the policy.
                    return result;
                }
                if (status != 0)
                {
                    throw new InvalidOperationException($"LsaEnumerateAccountRights failed: 0x{status:X8}");
                }
                int size = Marshal.SizeOf(typeof(LsaUnicodeString));
                for (int i = 0; i < count; i++)
                {
                    var right = (LsaUnicodeString)Marshal.PtrToStructure(rights + i * size, typeof(LsaUnicodeString));
                    // Length is in bytes, so halving it gives UTF-16 characters: a Length of 38
                    // gives the 19 characters of SeServiceLogonRight.
                    result.Add(Marshal.PtrToStringUni(right.Buffer, right.Length / 2));
                }
                // The strings were copied above, so the LSA buffer can be freed here.
                LsaFreeMemory(rights);
            }
            finally
            {
                LsaClose(policy);
            }
            return result;
        }
    }
}
