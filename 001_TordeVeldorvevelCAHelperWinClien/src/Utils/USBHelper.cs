/*
 * Recognises a CA key and its certificates on the local machine. CheckedUsbKey looks through the
 * USB controller–device associations reported by WMI for the vendor and product IDs of known keys.
 * The two CheckedCertificate overloads scan the current user's personal certificate store and
 * return the date, issuer and subject text of certificates whose issuer contains a given name. The
 * list overload matches against several names while ignoring case, and the string overload matches
 * one name with case counting.
 */
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TordeVel.dorvevel.CAHelper.WinClient.Utils
{
    /// <summary>
    /// USB工具类
    /// </summary>
    public class USBHelper
    {
        /// <summary>
        /// 检测是否插入Key
        /// </summary>
        /// <returns></returns>
        public static MdCAUsbKey CheckedUsbKey(List<MdCAUsbKey> usbList)
        {
            // A null or empty list returns null without querying WMI.
            if (usbList == null || usbList.Count == 0) return null;
            ManagementObjectCollection moc = new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice").Get();
            if (moc != null)
            {
                foreach (ManagementObject mo in moc)
                {
                    // Each association's text is lowercased and searched for
                    // "vid_<VID>&pid_<PID>". For example, VID "1A2B" and PID "03C4" give
                    // "vid_1a2b&pid_03c4".
                    string data = mo.ToString().ToLower();
                    foreach (MdCAUsbKey item in usbList)
                    {
                        if (data.IndexOf(("vid_" + item.VID + "&pid_" + item.PID).ToLower()) > -1)
                        {
                            // Returns the first key that matches, in WMI order first and then list
                            // order. Keys are not checked for duplicates.
                            return item;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 查询证书信息
        /// </summary>
        /// <returns></returns>
        public static MdCACertificate[] CheckedCertificate(List<MdCAUsbKeyIssuer> issuerList)
        {
            // A null or empty issuer list returns null, while a list that matches nothing returns
            // an empty array.
            if (issuerList == null || issuerList.Count == 0) return null;
            List<MdCACertificate> certList = new List<MdCACertificate>();
            // Opens the current user's personal store read-only, so nothing is changed.
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection x509Certificate2s = x509Store.Certificates;
            StringBuilder sb = new StringBuilder();
            foreach (X509Certificate2 cert2 in x509Certificate2s)
            {
                X509Certificate cert = new X509Certificate(cert2);
                foreach (var item in issuerList)
                {
                    // The issuer name is matched as a substring of the issuer distinguished name,
                    // ignoring case. A certificate that matches several names in the list is added
                    // once for each match.
                    if (cert.Issuer.ToLower().IndexOf(item.Name.ToLower()) > -1)
                    {
                        // The date strings are in local time and formatted for the current
                        // culture.
                        certList.Add(new MdCACertificate
                        {
                            EffectiveDate = cert.GetEffectiveDateString(),
                            ExpirationDate = cert.GetExpirationDateString(),
                            Issuer = cert.Issuer,
                            Subject = cert.Subject
                        });
                    }
                }
            }
            x509Store.Close();
            return certList.ToArray();
        }

        /// <summary>
        /// 证书查询
        /// </summary>
        /// <param name="issuer"></param>
        /// <returns></returns>
        public static MdCACertificate[] CheckedCertificate(string issuer)
        {
            List<MdCACertificate> certList = new List<MdCACertificate>();
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection x509Certificate2s = x509Store.Certificates;
            StringBuilder sb = new StringBuilder();
            foreach (X509Certificate2 cert2 in x509Certificate2s)
            {
                X509Certificate cert = new X509Certificate(cert2);
                // The match here counts case. An empty issuer matches every certificate because
                // IndexOf("") is 0, and a null issuer throws.
                if (cert.Issuer.IndexOf(issuer) > -1)
                {
                    certList.Add(new MdCACertificate
                    {
                        EffectiveDate = cert.GetEffectiveDateString(),
                        ExpirationDate = cert.GetExpirationDateString(),
                        Issuer = cert.Issuer,
                        Subject = cert.Subject
                    });
                }
            }
            x509Store.Close();
            return certList.ToArray();
        }
    }
}
