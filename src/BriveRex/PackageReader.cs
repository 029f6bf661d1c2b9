using System;
using System.IO;
using System.Security.Cryptography;

namespace BriveRex
{
	/// <summary>
	/// Where stored document packages (XPS images of folders' forms) come from: the host assigns
	/// the hooks (AgentView: a cache in %TEMP%\images backed by the web service), and the cache
	/// keeps each package encrypted with its own Guid (EnDeCryptStream).
	/// </summary>
	public static class PackageReader
	{
		/// <summary>Stores a package (id, time stamp, bytes) before it is posted, so it needs no fetch.</summary>
		public static Action<Guid, long, byte[]> PreStoreWebBankBoxData = (g, t, b) => { };
		/// <summary>Fetches a package no older than the time stamp and hands its bytes to the action.</summary>
		public static Action<Guid, long, Action<byte[]>> FetchWebBankBoxDataAsync = (g, t, a) => a(null);
		/// <summary>The cached package no older than the time stamp, or null.</summary>
		public static Func<Guid, long, byte[]> PeekWebBankBoxData = (g, t) => null;

		/// <summary>
		/// Encrypts (or decrypts) the whole stream with a key made from the Guid; the result is
		/// a new stream at position 0.
		/// </summary>
		public static MemoryStream EnDeCryptStream(Stream s, bool encrypt, Guid key)
		{
			var kb = key.ToByteArray();
			using (var aes = Aes.Create())
			using (var sha = SHA256.Create())
			using (var md5 = MD5.Create())
			{
				aes.Key = sha.ComputeHash(kb);
				aes.IV = md5.ComputeHash(kb);
				var tr = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
				var ms = new MemoryStream();
				using (var cs = new CryptoStream(ms, tr, CryptoStreamMode.Write))
				{
					s.CopyTo(cs);
					cs.FlushFinalBlock();
					var res = new MemoryStream(ms.ToArray());
					return res;
				}
			}
		}
	}
}
