using System;
using System.Security.Cryptography;

namespace MeldeTro
{
	/// <summary>
	/// What a client call needs from its callback scope (AsyncScope&lt;T&gt; routes these to its
	/// WebManager base): request settings, the reply callback and the error callback.
	/// </summary>
	public interface IAsyncScope
	{
		Action<Action> InMainThread { get; set; }
		uint RetryCount { get; set; }
		TimeSpan TimeOut { get; set; }
		SymmetricAlgorithm PrivateAlg { get; set; }
		string Url { get; set; }
		void AppendData(string a);
		void AppendData(byte[] a);
		void SetParam(string a, string b);
		Action<Exception> OnException { get; set; }
		void CallBack(object result);
	}
}
