using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace BankBoxPortal
{
    /// <summary>
    /// Contains static methods to help exchange a plain-text password 
    /// for a slightly obfuscated string that can go back to BBM.
    /// </summary>
    public static class PasswordExchange
    {
        static byte[] MaskGen(DateTime dt)
        {
            string key = dt.ToString();

            var b = new SHA1Managed();
            byte[] keyhash = b.ComputeHash(Encoding.UTF8.GetBytes(key));

            // permute the array
            byte[] digest = new byte[32];
            byte[] permsequence = { 14, 1, 2, 6, 4, 5, 3, 7, 18, 9, 10, 31, 19, 13, 0, 15, 26, 17, 8, 12, 20, 25, 22, 28, 24, 21, 16, 27, 23, 29, 30, 11 };
            for (int i = 0; i < 32; i++)
            {
                byte perm = permsequence[i];
                int pos = perm % keyhash.Length;
                digest[i] = keyhash[pos];
                digest[i] ^= perm;
            }
            return digest;
        }
        public static string ExportPassword(string localpwd)
        {
            DateTime dt = DateTime.Now;
            dt = dt.AddMinutes(1);
            // generate the mask from the time
            byte[] mask = MaskGen(dt);

            // Now encrypt the password with the mask, in UTF8
            byte[] _passwd = Encoding.UTF8.GetBytes(localpwd);
            for (int i = 0; i < _passwd.Length; i++)
                mask[i] ^= _passwd[i];

            return dt.ToString() + ">" + Convert.ToBase64String(mask);
        }


        public static string ImportPassword(string data)
        {
            string plain = string.Empty;
            string[] items = data.Split('>');
            if (items.Length < 2)
                return plain;

            try
            {
                DateTime dt = DateTime.Parse(items[0]);
                if (dt < DateTime.Now)
                    return plain;

                byte[] mask = MaskGen(dt);
                byte[] _passwd = Convert.FromBase64String(items[1]);
                if (_passwd.Length != 32)
                    return plain;

                // decrypt the password with the mask, in UTF8
                for (int i = 0; i < 32; i++)
                    mask[i] ^= _passwd[i];

                byte[] unpad = mask.TakeWhile(c => c != 0).ToArray();

                plain = Encoding.UTF8.GetString(unpad, 0, unpad.Length);
            }
            catch { return string.Empty; }
            return plain;
        }
    }
}
