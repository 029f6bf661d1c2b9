/*
 * Stands in for a future version of a live form: identity and layout members (Context, Form, page
 * counts, paper size, description, UUID, NumberAsForm) forward to the wrapped live form. Workflow,
 * permission, attachment, signature, watermark and XPS members answer fixed empty or false values,
 * and the prepare/correct members do nothing. NewReuse hands out one shared instance per form
 * number and context serial from a dictionary kept in the container of the "DB" data provider, or
 * an unshared instance when that provider or container is missing. Pull forwards a fixed set of
 * property names to the live form and answers null for all others.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows;
using CT;
using CT.Net;
using BriveRex;
using CTData;
using System.Windows.Markup;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Runtime.InteropServices;
using System.Windows.Xps.Packaging;
using System.IO.Packaging;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using FormClass;

namespace DralaLio
{
	public class FutureVersion : CT.PropertyNotifier, IFormInContext, IPullPropertySource
	{
		internal IFormInContext live;
		private Dictionary<string,FutureVersion> GetFormInstancePool()
		{
			return null;
		}

		/// <summary>
		/// Returns null when no "DB" provider is found for m's handle or it has no container.
		/// GetOrCreate stores the dictionary in the container, so later calls against the same
		/// container share it.
		/// </summary>
		private static Dictionary<string, FutureVersion> Current_Pool( IMarkDirty m )
		{
			var db = Repository.InProcess.Get<CTDataProviderBase>( MarkDirty.GetHandle( m ), "DB" );
			if ( db == null )
				return null;

			var dc = db.MyContainer;
			if ( dc == null )
				return null;

			var pool = dc.GetOrCreate( "FutureVersionPool", () => new Dictionary<string,FutureVersion>() );
			return pool;
		}


		/// <summary>
		/// The key joins form number and context serial, for example NumberAsForm 12 and SafeSerial
		/// "A7" give "12@A7". Lookup and insert happen under one lock on the pool, so concurrent
		/// callers with the same key get the same instance. A reused instance keeps the live form
		/// it was first created with; a later li is not stored.
		/// </summary>
		public static FutureVersion NewReuse( IMarkDirty m, IFormInContext li )
		{
			Dictionary<string,FutureVersion> pool = Current_Pool(m);
			if ( pool == null )
				return new FutureVersion(li);

			string formname = li.NumberAsForm + "@" + li.Context.SafeSerial;
			FutureVersion g = null;
			lock ( pool )
			{
				if ( pool.TryGetValue( formname, out g ) )
					return g;

				g = new FutureVersion(li);
				pool[ formname ] = g;
				return g;
			}
		}

		public int IndexInHistory( IFormInContext g )
		{
			return -1;
		}

		public IFormInContext LiveParent
		{
			get
			{
				return live;
			}
		}

		protected FutureVersion(IFormInContext ilive)
		{
			live = ilive;
		}

		public bool	correction	{ get; set; }
		public IFormInContext Correcting { get; set; }
		public List<Issue> waive { get; set; }
		public bool  PrepareCorrect()
		{
			return false;
		}

		/// <summary>
		/// Each read builds a new exception saying prepare/correct is unavailable; assigned values
		/// are discarded.
		/// </summary>
		public Exception LastPrepareCorrectError 
		{
			get
			{
				return new Exception("Prepare/Correct is not available on a FutureVersion object.");
			}
			set
			{
				//nothing
			}
		}

		/// <summary>
		/// Handlers are dropped when added, so this event never fires.
		/// </summary>
		public event Action<IFormInContext,Exception> FinishedPrepareCorrect
		{
			add{}
			remove{}
		}

		public CTDataProviderBase	    Context	{ get { return live.Context; } }
		public CTDataProviderBase	    Event	{ get { return null; } }
		public FormClass.Form		    Form	{ get { return live.Form; } }
		public int			            NumPages	{ get { return live.NumPages; } }
		public int			            MaxPage { get { return live.MaxPage; } }
		public int[]			        PaperSize { get { return live.PaperSize; } }
		/// <summary>
		/// Always reports LiveCorrected, whatever state the live form is in.
		/// </summary>
		public WorkFlowState	 	    _State	{ get { return WorkFlowState.LiveCorrected; }	}
		public bool			            BlockedByPre { get { return live.BlockedByPre; } }
		public string			        Description { get { return live.Description; } }
		public string			        UsePages { get { return live.UsePages; } }
		public Guid			            UUID { get { return live.UUID; } }
		public bool			            IsAttachment { get { return false; } }
		public bool			            HaveAttachments	{ get { return false; } }
		public IFormInContext		    AsAttachment { get { return null; } }
		public TroubleCode	            Trouble { get { return TroubleCode.None; } }
		public object			        Xps	{ get { return null; } }
		/// <summary>
		/// TimeStamp and ModifyDate are both taken from the current UTC clock on every read, not
		/// from a stored time.
		/// </summary>
		public long			            TimeStamp { get { return CommonExtensions.LongTime.ToLongTime( DateTime.UtcNow ); } }
		public DateTime?		        ModifyDate { get { return (DateTime?)DateTime.UtcNow; } }
		public bool			            Revoked	{ get { return false; } }
		public string			        Watermark	{ get { return null; } }
		public string			        ExplainWatermark	{ get { return null; } }
		public string			        GetWatermark(CT.IMarkDirty m){ return null; }
		public void			            GetXps() {}
		public bool			            XpsReady { get { return false; } }
		public string			        Error { get { return null; } }
		public bool			            HasError { get { return false; } }
		public bool?		            HasSig { get { return (bool?)false; } }
		public bool?		            HasCertInk { get { return (bool?)false; }	}
		public XElement		            Snapshot { get { return null; } }
		public string			        Permissions	{ get { return null; } }
		public bool			            PreparePermission { get { return false; } }
		public bool			            QuickPreparePermission { get { return false; } }
		public bool			            CanPrepare { get { return false; } }
		public bool			            CanCorrect { get { return false; } }
		public bool			            CanHaveCorrections { get { return false; } }
		public T			            Annotation<T>()                         { return default(T); }
		public void			            AddAnnotation<T>(T add)                 { }
		public void			            RemoveAnnotation<T>()                   { }

		/// <summary>
		/// Null only when there is no live form; otherwise "Corrected" or "New" from the correction
		/// flag.
		/// </summary>
		public string			        AsPrintChoice
		{
			get
			{
				if ( live == null ) return null;
				return correction?"Corrected":"New";
			}
		}

		public int				NumberAsForm
		{ 
			get
			{
				return live.NumberAsForm;
			}
		}

		/// <summary>
		/// The explicit cast throws InvalidCastException if the live form does not implement
		/// IPullPropertySource. Names outside the list, such as UUID, yield null rather than the
		/// value of the matching getter.
		/// </summary>
		public object			Pull( IMarkDirty m, string propertyname )
		{
			switch ( propertyname )
			{
			case "Context":
			case "Description":
			case "Form":
			case "MaxPage":
			case "NumPages":
			case "PaperSize":
			case "UsePages":
				return (( IPullPropertySource ) live ).Pull( m, propertyname );
			}

			return null;
		}
	}
}
