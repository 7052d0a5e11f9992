/*
 * Native part of CertificateApi: the crypt32 call that reads a certificate context property, the
 * key-provider property's id and structure, the key spec values, and GetKeyProviderInfo, which
 * reads that property into a CRYPT_KEY_PROV_INFO.
 */
using System;
using System.Runtime.InteropServices;

namespace Torderel.Security.SmartVerify.SmartCard
{
    internal partial class CertificateApi
    {
        /// <summary>
        /// Key pair in the container (dwKeySpec); the value is handed on as CspParameters.KeyNumber.
        /// </summary>
        internal enum KeyNumber
        {
            Unknown = 0,
            AT_KEYEXCHANGE = 1,
            AT_SIGNATURE = 2
        }

        internal enum CertificateContextProperties : uint
        {
            CERT_KEY_PROV_INFO_PROP_ID = 2
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        internal static class Crypt32
        {
            [DllImport("crypt32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);
        }

        /// <summary>
        /// Reads the key-provider property of a certificate context: first its size, then the data
        /// into an unmanaged buffer, which is freed once the structure is copied out of it.
        /// </summary>
        internal static CRYPT_KEY_PROV_INFO GetKeyProviderInfo(IntPtr pCertContext)
        {
            uint pcbData = 0;
            GetCertificateContextProperty(pCertContext, CertificateContextProperties.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref pcbData);
            IntPtr pvData = Marshal.AllocHGlobal((int)pcbData);
            try
            {
                GetCertificateContextProperty(pCertContext, CertificateContextProperties.CERT_KEY_PROV_INFO_PROP_ID, pvData, ref pcbData);
                return Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(pvData);
            }
            finally
            {
                Marshal.FreeHGlobal(pvData);
            }
        }
    }
}
