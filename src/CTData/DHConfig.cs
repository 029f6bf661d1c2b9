/*
 * Loads preset XML for one target and company and keeps the latest copy, and also offers a
 * one-shot delayed action. DHCompanyDef starts an asynchronous DataHClient fetch when constructed
 * and again whenever its "dh#target#company" pub/sub channel fires. A reply passes through
 * Sanitize into pullf_raw, while a failure sends a notification and stores an error element there
 * instead. Inspect reads whatever pullf_raw currently holds. Delay runs its action at once, or
 * once after the given milliseconds through a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTro;
using CTData;
using System.Xml.Linq;
using BriveRex;
using CT.Net;
using CT;

namespace CTData
{
	public class DHCompanyDef : CT.IRestartableResource
	{
        public string target, company;

        public PullField<XElement> pullf_raw = new PullField<XElement>();

		public DHCompanyDef(String t, String c)
		{
            target = t;
            company = c;
            // The first fetch starts before subscribing; the subscription is skipped when no
            // IPubSub is registered in-process.
            Restart();

            IPubSub ps = Repository.InProcess.Get<IPubSub>("IPubSub");   
            if( ps != null )
            {
                ps.Subscribe<String>("dh#" + target + "#" + company, OnPubSub);
            }
		}

		private void OnPubSub(String recvd, String channel, long tmstamp)
		{
			ErrorManagement.WriteToLog("$$$$$ notified of datahelper change, company " + company + ", target " + target + ". Reloading...$$$$$\r\n");
			Restart();
		}

		public String Source
			// IRestartableResource
		{
			get
			{
				return new DataHClient().URL + "{ target: " + target + ", company: " + company + "}";
			}
		}

		public bool Restart()
			// IRestartable
		{
			DataHClient bi = new DataHClient();
			// Returns true once the request is started; the result arrives later through Process
			// or SummaryException.
			bi.BeginGetScopedData(new AsyncScope<XElement>(Process) { OnException = (ex) => SummaryException(ex, target, company),
                RetryCount = 1, Critical = ErrorManagement.AbortRetryIgnore }, target, company);
			return true;
		}

		private void SummaryException(Exception ex, string t, string c)
		{
			ErrorManagement.DoMessageNotification("Target " + target + ", company " + company + ": Unable to retrieve administrative preset information: " + ex.Message);
            // The error element replaces any earlier good data, so Inspect then shows the error.
            pullf_raw.Set(new XElement("error", ex.Message));
		}

		public static XElement Sanitize(XElement scopeddata)
		{
			// Strips every serial attribute from descendant issue elements in place and returns
			// the same element; null passes through.
			if( scopeddata != null )
				scopeddata.Descendants("issue").Attributes("serial").ToList().Remove();
			return scopeddata;
		}

		private void Process(XElement reply)
		{
			pullf_raw.Set(Sanitize(reply));
		}

		public String Inspect()
		{
            XElement xe = pullf_raw.Look;
			if( xe == null )
				return "No content";
			else
				return xe.ToString();
		}

		public bool Refresh(string subcomponent)
		{
			return false;
		}

		public string InspectItem(string subcomponent)
		{
			return "No sub items are inspectable";
		}
	}

    public class Delay
    {
        System.Threading.Timer t = null;
        CT.WeakAction w = null;
        static int inf = System.Threading.Timeout.Infinite;

        public Delay(System.Action a, int milli)
        {
            if (a == null)
                return;
            if (milli <= 0)
                a();  // immediate!
            else
            {
                w = new WeakAction(a);
                // The timer is created stopped and started only after t holds it, so cb cannot run
                // while t is still null; an Infinite period makes it fire once.
                t = new System.Threading.Timer(cb, this, inf, inf);  // should only inv once
                t.Change(milli, inf);
            }
        }
        void cb(Object ign)
        {
            // Stops and disposes the timer before calling the action, and swallows any exception
            // the action throws.
            t.Change(inf, inf);
            t.Dispose();
            t = null;
            try
            {
                w.Call();
            }
            catch
            {
                ;
            }
            w = null;
        }
    }
}
