using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CyteVo.Licensing
{
    // The processor's identity and the check of a licence key against it. Keys are issued by
    // CyteVo; this side only reads them.
    public static class FfLicense
    {
        // Letters a key is written in: no I, L, O or U, so a typed key is hard to misread.
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private static readonly byte[] IssuerSecret = Convert.FromBase64String("6fmOAZLP6mscnK4waMhjASz76ADB+yPZVVGNiHoWOPM=");

        /// <summary>
        /// The wired adapter's address as 12 uppercase hex digits: eth0 where present, else the
        /// first adapter that is up, not loopback and has a 6-byte address; "" when there is none.
        /// </summary>
        public static string ProcessorMac()
        {
            string first = "";
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                PhysicalAddress addr = ni.GetPhysicalAddress();
                if (addr.GetAddressBytes().Length != 6) continue;
                // Already 12 uppercase hex digits with no separators.
                string mac = addr.ToString();
                if (ni.Name == "eth0") return mac;
                if (first.Length == 0 && ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback) first = mac;
            }
            return first;
        }

        /// <summary>
        /// One-way from the address, so the ID shown to the store does not give the address away:
        /// 12 uppercase hex digits in three groups of four.
        /// </summary>
        public static string ProcessorId(string mac)
        {
            byte[] h;
            using (SHA256 sha = SHA256.Create())
            {
                h = sha.ComputeHash(Encoding.ASCII.GetBytes("id1|" + mac));
            }
            string hex = BitConverter.ToString(h, 0, 6).Replace("-", "");
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
        }

        /// <summary>
        /// Null when the key is valid for this processor, else a short reason. A key is five groups
        /// of five: the product number (0 = every product), then a 20-letter check made from the
        /// product, this processor's ID and the issuer's secret. Product is -1 when unreadable.
        /// </summary>
        public static string Inspect(string key, string mac, out int product)
        {
            product = -1;
            string k = (key ?? "").Trim().ToUpperInvariant();
            if (k.Length != 29) return "not a licence key";
            StringBuilder letters = new StringBuilder();
            for (int i = 0; i < k.Length; i++)
            {
                if (i % 6 == 5)
                {
                    if (k[i] != '-') return "not a licence key";
                }
                else if (Alphabet.IndexOf(k[i]) < 0) return "not a licence key";
                else letters.Append(k[i]);
            }
            int p = 0;
            for (int i = 0; i < 5; i++) p = p * 32 + Alphabet.IndexOf(letters[i]);
            product = p;
            if ((mac ?? "").Length != 12) return "no processor address";
            if (letters.ToString(5, 20) != Check(p, ProcessorId(mac))) return "not for this processor";
            return null;
        }

        private static string Check(int product, string processorId)
        {
            byte[] h;
            using (HMACSHA256 hmac = new HMACSHA256(IssuerSecret))
            {
                h = hmac.ComputeHash(Encoding.ASCII.GetBytes(product + "|" + processorId));
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 20; i++) sb.Append(Alphabet[h[i] & 31]);
            return sb.ToString();
        }
    }
}
