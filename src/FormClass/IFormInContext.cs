/*
 * Defines the contract for a form placed in a context: its data providers, paging and paper size,
 * workflow state, watermark, XPS rendering, error, signature and permission flags, typed
 * annotations and position in history. Implementers must also raise property change notifications
 * and meet the numbered form and pull source contracts. An enumeration lists the workflow states,
 * with a second group for the form manager.
 */
using System;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.ComponentModel;
using CT;
using BriveRex;

namespace FormClass {
	public interface IFormInContext : INotifyPropertyChanged, INumberedForm, IPullPropertySource {
		bool PrepareCorrect ();
		event Action<IFormInContext,Exception> FinishedPrepareCorrect;
		Exception LastPrepareCorrectError { get; set; }

		CTDataProviderBase Context { get; }
		CTDataProviderBase Event { get; }
		Form Form { get; }
		int NumPages { get; }
		int MaxPage { get; }
		int[] PaperSize { get; }
		WorkFlowState _State { get; }
		bool BlockedByPre { get; }
		string Description { get; }
		string UsePages { get; }
		Guid UUID { get; }
		bool IsAttachment { get; }
		bool HaveAttachments { get; }
		IFormInContext AsAttachment { get; }

		IFormInContext LiveParent { get; }

		int IndexInHistory (IFormInContext g);

		TroubleCode Trouble { get; }
		object Xps { get; }
		long TimeStamp { get; }
		DateTime? ModifyDate { get; }
		bool Revoked { get; }
		string Watermark { get; }
		string ExplainWatermark { get; }
		string GetWatermark(IMarkDirty m);

		void GetXps();
		bool XpsReady { get; }

		#region Support for Errors
		string Error { get; }
		bool HasError { get; }
		#endregion

		#region Support for Signatures
		/// <summary>
		/// Nullable, so a third value besides true and false can be reported.
		/// </summary>
		bool? HasSig { get; }
		bool? HasCertInk { get; }
		#endregion Support for Signatures

		XElement Snapshot { get; }

		#region Support for Permissions
		string Permissions { get; }
		bool PreparePermission { get; }
		bool QuickPreparePermission { get; }
		bool CanPrepare { get; }
		bool CanCorrect { get; }
		bool CanHaveCorrections { get; }
		#endregion Support for Permissions

		/// <summary>
		/// Removal takes only the type argument, so annotations are addressed by type alone.
		/// </summary>
		T Annotation<T> ();
		void AddAnnotation<T> (T add);
		void RemoveAnnotation<T> ();

		string AsPrintChoice { get; }
	}

	/// <summary>
	/// Members take implicit values counting up from zero, so inserting or reordering one renumbers
	/// every member after it, which matters wherever these values are stored.
	/// </summary>
	public enum WorkFlowState {
		NoWorkFlow,
		EditForever,
		Live,
		Skipped,
		Finished,
		DefinitionError,
		Corrupt,
		FinishingError,
		Shredded,
		Finishing,
		Correcting,
		LiveCorrected,
		// the states of the form manager's workflow (016 FormManager)
		Unknown,
		Worksheet,
		Bug,
		Skip,
		NotIssued,
		Retired,
		Printed,
		Completed,
		Requires,
		InWork,
		Context,
		Confirmed,
		NotStarted,
		Signed
	}
} // end of namespace FormClass
