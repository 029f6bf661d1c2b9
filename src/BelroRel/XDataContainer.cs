/*
 * Wraps a detached XElement as a read-only IDataContainer tied to a real data provider, whose
 * container supplies the discarded state, platform, session and target repository. The constructor
 * annotates the XML with this wrapper. ProviderFor hangs one CtxDataProvider annotation on each
 * element, so repeated lookups reuse it, and MainFolder and Root both return the provider for the
 * root element. Modification state, alteration events, viability and list activation report fixed
 * values and accept writes without effect.
 */
#region includes

using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Web;

using DoScript;
using CT;
using BriveRex;

#endregion includes

namespace BelroRel
{
   /// <summary>
   /// A read-only container that provides view-only access to a form definition.
   /// </summary>
   public class XDataContainer  : IDataContainer 
   {
      public IDataContainer master { get; set; }

      /// <summary>
      /// Construct a read-only plain vanilla container containing the
      /// specified Xml.
      /// </summary>
      /// <param name="x"></param>
      public XDataContainer(XElement x, CTDataProviderBase rl)
      {
         // The element must be a root, not part of another tree, and the provider is required
         // because the pass-through members below depend on it.
         if (x == null || x.Parent != null || rl == null)
            throw new InvalidDataException();

         Realstuff = rl;

         // An element that another wrapper has already annotated is deep-copied, so each wrapper
         // owns its own Basis and the earlier annotation stays on the original.
         if (x.Annotation(typeof(XDataContainer)) != null)
         {
            // Would otherwise lose information.
            x = new XElement(x);
         }
         Basis = x;
         x.AddAnnotation(this);
      }

      public bool Discarded
      {
         // Without a provider or its container the view counts as discarded, and the setter
         // ignores any value.
         get { return this.Realstuff?.MyContainer?.Discarded ?? true; }
         set { }
      }

      /// <summary>
      /// Basis is the root element this wrapper annotated; Realstuff is the provider whose
      /// container answers the pass-through queries.
      /// </summary>
      internal XElement Basis = null;
      internal CTDataProviderBase Realstuff = null;

      #region IDataContainer Members

      public object GetKey(Type t)
      {
         throw new NotImplementedException();
      }


      public bool SetKey(object o)
      {
         throw new NotImplementedException();
      }

      public IDataContainer CloneContainer(CloneType type, string modifs)
      {
         throw new NotImplementedException();
      }

      public CTDataProviderBase CreateOne(CT.ITran type)
      {
         throw new NotImplementedException();
      }

      public IDataContainer CreateSandbox(string nm)
      {
         throw new NotImplementedException();
      }
      
      public CTDataProviderBase[] Deserialize(string label)
      {
         throw new NotImplementedException();
      }

      public IDataContainer FindSandbox(string nm)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Only a CtxDataProvider whose MyContainer is this wrapper counts as valid, so providers of
      /// other types or from other containers are rejected.
      /// </summary>
      public bool IsValidObject(object d)
      {
         CtxDataProvider ctx = d as CtxDataProvider;
         if (ctx == null)
            return false;

         return ctx.MyContainer == this;
      }

      /// <summary>
      /// Caches the provider as an annotation on the element: the first call creates and attaches
      /// it, and later calls for the same element return that same instance.
      /// </summary>
      internal CtxDataProvider ProviderFor(XElement x)
      {
         CtxDataProvider ret = x.Annotation(typeof(CtxDataProvider)) as CtxDataProvider;
         if (ret != null)
            return ret;

         ret = new CtxDataProvider(x);
         x.AddAnnotation(ret);
         return ret;
      }
      public CTDataProviderBase MainFolder {
         get
         {
            return ProviderFor(Basis);
         }
      }

      public ICTNamespaceResolver NS
      {
         get
         {
            throw new NotImplementedException();
         }
         set
         {
            throw new NotImplementedException();
         }
      }

      public CTDataProviderBase Root
      {
         get
         {
            return MainFolder;
         }
      }

      public string SandboxId
      {
         get { throw new NotImplementedException(); }
      }
      public void PutToBackground(Action a)
      {
         throw new NotImplementedException();
      }
      public void TakeFromBackground(Action a)
      {
      }

      public void AddError(Exception ex)
      {
      }
      public IDataContainer VariationOf
      {
         get { throw new NotImplementedException(); }
      }

      public CloneType KindOfClone
      {
         get { return CloneType.Unsaved; }
      }

      #endregion

      #region support for storing temporary data temporarily (!)

      public object GetAssoc(CT.IHandle h, string nm)
      {
         throw new NotImplementedException();
      }
      public object GetAssoc(CT.IMarkDirty m, string nm)
      {
         throw new NotImplementedException();
      }
      public object SetAssoc(string nm, object v)
      {
         throw new NotImplementedException();
      }
      #endregion

      #region Support inquiries
      /// <summary>
      /// Fixed at true, so Writeable is always false.
      /// </summary>
      public bool IsReadOnly
      {
         get { return true; }
      }
      public bool Writeable
      {
         get { return !IsReadOnly; }
      }
      /// <summary>
      /// Viable and TestOnly are fixed at false and ignore assignment.
      /// </summary>
      public bool Viable
      {
         get { return false; }
         set { }
      }
      public bool TestOnly
      {
         get { return false; }
         set { }
      }
      public bool? GetListActivation(IHandle h, string key)
      {
         return false;
      }
      public void SetListActivation(Dictionary<string, bool> current)
      {
      }

      #endregion

      #region Never used for datacontainerwrappers, pass through or ignore

      public CTDataProviderBase[] AllocatePseudoObjects(int n)
      {
         throw new NotImplementedException();
      }
      public void LogAuditRecord(string u, string cx, string sym, string ov, string nv)
      {
      }
      /// <summary>
      /// Delegates to the real provider's container and returns null when either is missing;
      /// Session and TargetRepository follow the same pattern.
      /// </summary>
      public object GetPlatform(IHandle h)
      {
         if (Realstuff == null || Realstuff.MyContainer == null)
            return null;
         return Realstuff.MyContainer.GetPlatform(h);
      }
      public Repository Session
      {
         get
         {
            if (Realstuff == null || Realstuff.MyContainer == null)
               return null;
            return Realstuff.MyContainer.Session;
         }
         set { }
      }
      public Repository TargetRepository
      {
         get
         {
            if (Realstuff == null || Realstuff.MyContainer == null)
               return null;
            return Realstuff.MyContainer.TargetRepository;
         }
      }
      public string GetSandboxId(IDataContainer ofc)
      {
         return null;
      }
      public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step)
      {
      }
      #endregion

      #region IDataContainer Members


      /// <summary>
      /// Always reports no modifications and ignores writes, and OnAltered discards subscribers, so
      /// handlers attached to it are never called.
      /// </summary>
      public ModifyStatus Modifications
      {
         get { return ModifyStatus.None; }
         set { }
      }

      public event EventHandler OnAltered
      {
         add { }
         remove { }
      }

      #endregion
   }
}
