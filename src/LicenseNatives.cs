/*
 * Calls the XLL's exported licence and domain functions as typed delegates, looking each export up
 * by name on every call.
 */
using System.Text;

namespace ValneRia
{
    /// <summary>
    /// XLL のライセンス関数とドメイン取得
    /// </summary>
    internal class LicenseNatives
    {
        private delegate bool GetDomainProc(StringBuilder domain, int domain_len);
        private delegate ULIC GetLicenseStatusProc();
        private delegate ULIC RegisterLicenseKeyProc(string key);

        private readonly UnManagedDll xllDll;

        public LicenseNatives(string xllPath)
        {
            xllDll = new(xllPath);
            return;
        }

        internal bool GetDomain(ref string domain, int domain_len)
        {
            // The native side writes into this buffer of capacity domain_len, the same size passed
            // to the export; domain is replaced whatever the return value.
            StringBuilder buffer = new(domain_len);
            bool ret = xllDll.GetProcDelegate<GetDomainProc>("GetDomain")(buffer, domain_len);
            domain = buffer.ToString();
            return ret;
        }

        internal ULIC GetLicenseStatus()
        {
            return xllDll.GetProcDelegate<GetLicenseStatusProc>("GetLicenseStatus")();
        }

        internal ULIC RegisterLicenseKey(string key)
        {
            return xllDll.GetProcDelegate<RegisterLicenseKeyProc>("RegisterLicenseKey")(key);
        }
    }
}
