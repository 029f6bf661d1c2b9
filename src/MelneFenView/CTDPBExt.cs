/*
 * Helpers for delegates and for setting a data value: SafeForceValueOf writes a value, but for a
 * symbol that cannot be edited it only checks that the computed value already matches, returning
 * errors as Exception objects rather than throwing them.
 */
using AttachmentManager;
using CommonExtensions;
using CT;
using CTData;
using BriveRex;
using FormClass;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using static MelneFenView.CTDPBExt;

namespace MelneFenView
{
	public static class DelegateHelper
	{
		public static T Self<T>(T val)
		{
			return val;
		}
		public static K JustTheKey<K,V>(KeyValuePair<K, V> val) => val.Key;
	}

	public static class CTDPBExt
	{
		public static object SafeForceValueOf(this BriveRex.CTDataProviderBase b, string setq, string setv)
		{
			if (b == null) return new Exception("No data context");
			var w = b.SymbolFor(setq);
			if (w != null && !w.CanEdit)
			{
				// Reads the computed value, waiting at most one second; an Exception result is
				// handed back as it is.
				var se = new SyncEval<object>(h =>b.GetValueOf(h, setq)) { AllowDefault = false };
				var ccv = se.Provide(TimeSpan.FromSeconds(1));
				if (ccv is System.Exception ex) return ex;
				string compresult = null;
				if (ccv != null) compresult = ccv.ToString();
				// Empty and null count as equal, so a computed "" against a null setv returns b.
				if (string.IsNullOrEmpty(compresult)) compresult = null;
				if (string.IsNullOrEmpty(setv)) setv = null;
				if (string.Equals(compresult, setv)) return b; // no op, we already correct
				return new Exception("Attempt to change outcome of calculation for " + setq + " from '" + compresult + "' to '" + setv + "'.");
			}
			return b.SetValueOf(setq, setv, SetFlags.RequireVariance | SetFlags.RequireVariance | SetFlags.ShouldComputeIfWasntSetThisTime | SetFlags.ShouldDispatch | SetFlags.RequireVariance);
		}
	}
}
