/*
 * Lets an IAsyncScope deliver results, and AsyncScope<T> connects a WebManager request to a typed
 * callback. IAsyncScopeHelper.Call runs CallBack on the main thread through InMainThread when that
 * is set, and directly otherwise. AsyncScope<T> exposes WebManager members through the IAsyncScope
 * interface, maps OnException and Critical onto base members, and sorts each result into a typed
 * value, a default, or an error.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;


using CT.Net;

namespace MeldeTro
{
    public static class IAsyncScopeHelper
    {
        public static void Call(this IAsyncScope onaction, object reply)
        {
            if (onaction.InMainThread != null)
                onaction.InMainThread(() => onaction.CallBack(reply));
            else
                onaction.CallBack(reply);
        }

        /// <summary>
        /// The exception is passed to OnException if one exists and is then always thrown.
        /// </summary>
        public static void Err(this IAsyncScope onaction, Exception ex)
        {
            if (onaction != null && onaction.OnException != null)
                onaction.OnException(ex);
            throw ex;
        }
    }

    public class AsyncScope<T> : WebManager, IAsyncScope
    {
        /// <summary>
        /// Receives the typed result.
        /// </summary>
        private Action<T> r;

        public WebManager AsWebManager { get { return this; } }

        public AsyncScope(Action<T> really)
        {
            r = really;
        }

        Action<Action> IAsyncScope.InMainThread { get { return base.InMainThread; } set { base.InMainThread = value; } }
        uint IAsyncScope.RetryCount { get { return base.RetryCount; } set { base.RetryCount = value; } }
        TimeSpan IAsyncScope.TimeOut { get { return base.TimeOut; } set { base.TimeOut = value; } }
        SymmetricAlgorithm IAsyncScope.PrivateAlg { get { return base.PrivateAlg; } set { base.PrivateAlg = value; } }
        string IAsyncScope.Url { get { return base.Url; } set { base.Url = value; } } // this tells the compiler which property to use
        void IAsyncScope.AppendData(string a) { base.AppendData(a); } // this tells the compiler which overload
        void IAsyncScope.AppendData(byte[] a) { base.AppendData(a); } // this tells the compiler which overload
        void IAsyncScope.SetParam(string a, string b) { base.SetParam(a, b); }

        /// <summary>
        /// The same handler as WebManager.OnError, so setting either affects both.
        /// </summary>
        public Action<Exception> OnException { get { return base.OnError; } set { base.OnError = value; } }

        public WebManager.ARIProvider Critical { get { return AskUserToRetry; } set { AskUserToRetry = value; } }

        /// <summary>
        /// A null result gives the callback default(T), for example 0 when T is int. An Exception
        /// goes to OnException, or is dropped when none is set. A value of type T is passed on. Any
        /// other type becomes a "Wrong return type" error.
        /// </summary>
        public void CallBack(object result)
        {
            if (result == null)
                r(default(T));
            else if (result is Exception)
            {
                if (OnException == null) return;
                Exception ex = result as Exception;
                if (ex is WebException)
                {
                    WebException we = ex as WebException;
                    // A cancelled web request is reported as CancelException, not as the raw
                    // WebException.
                    if (we.Status == WebExceptionStatus.RequestCanceled)
                        ex = new CancelException();
                }
                OnException(ex);
            }
            else if (result is T)
                r((T)result);
            else
            {
                if (OnException != null)
                    OnException(new Exception("Wrong return type: " + result.GetType()));
            }
        }
    }
}
