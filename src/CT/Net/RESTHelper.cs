using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CT.Net
{
	/// <summary>
	/// Base of the REST clients over .svc addresses: Prepare builds the address from path parts,
	/// SignRequest adds the HMAC-SHA256 of the signed text (keyed by authenticationCode), in lowercase
	/// hex as TabIndexClient.SignRequestHex sends it, as header CT-PARAM-&lt;signaturelabel&gt;, Privatize encrypts or decrypts with a one-time key from getkeycode.
	/// </summary>
	public class RESTHelper
	{
		public string BaseAddress;
		public string authenticationCode;
		public string signaturelabel = "auth";

		public WebManager Prepare(params string[] parts)
		{
			string path = string.Join("/", parts.Select(p => Uri.EscapeDataString(p ?? string.Empty)));
			return new WebManager("Calling " + BaseAddress + path) { Url = BaseAddress + path };
		}

		public void SignRequest(WebManager into, string signed)
		{
			if (signed == null || authenticationCode == null) return;
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(authenticationCode)))
				into.SetHeader("CT-PARAM-" + signaturelabel, string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)).Select(b => b.ToString("x2"))));
		}

		/// <summary>A fresh AES key and IV, base64 of the 32 key bytes followed by the 16 IV bytes.</summary>
		public string getkeycode()
		{
			using (var aes = Aes.Create())
			{
				aes.KeySize = 256;
				aes.GenerateKey(); aes.GenerateIV();
				return Convert.ToBase64String(aes.Key.Concat(aes.IV).ToArray());
			}
		}

		public byte[] Privatize(string keycode, byte[] raw, bool encrypt)
		{
			byte[] k = Convert.FromBase64String(keycode);
			using (var aes = Aes.Create())
			{
				aes.Key = k.Take(32).ToArray();
				aes.IV = k.Skip(32).Take(16).ToArray();
				using (var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
					return t.TransformFinalBlock(raw, 0, raw.Length);
			}
		}
	}
}
