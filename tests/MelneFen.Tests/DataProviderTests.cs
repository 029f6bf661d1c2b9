using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BriveRex;
using CT;
using ExtendedDataSpace;
using Xunit;

namespace MelneFen.Tests
{
	public class DataProviderTests
	{
		[Fact]
		public void FormsReferenceIsBoundToItsFormAndPageAndReadsBack()
		{
			// Walker rebinds "forms:a" inside form 12, page 3; a full reference stays as written.
			var bound = new FormPageOrd("a", 12, 3, "x");
			Assert.Equal("12/3/a", bound.ToString());
			Assert.True(new FormPageOrd(bound.ToString(), 0, 0, null).SameAs(bound));
			Assert.Equal("5/2/b", new FormPageOrd("5/2/b", 12, 3, "x").ToString());
		}

		[Fact]
		public void FillFromLeftReadsFormThenPage()
		{
			// DnaDocument.Refresh("binding=12") doubts a whole form; IssuesDS falls back the same way.
			var form = new FormPageOrd("12", 0, 0, FormPageOrd.FillFromLeft);
			Assert.True(form.Empty);
			Assert.Equal(12, form.f);
			Assert.Equal(0, form.p);
			var page = new FormPageOrd("12/1", 0, 0, FormPageOrd.FillFromLeft);
			Assert.Equal(1, page.p);
			Assert.Null(page.ord);
			Assert.Null(FormPageOrd.NewToSet("abc"));
			// a part that does not parse leaves no address at all
			var bad = new FormPageOrd("x/1/a", 0, 0, null);
			Assert.Null(bad.ord);
			Assert.Equal(0, bad.f);
		}

		[Fact]
		public void BlockAddressKeepsSlashesOfItsDisplacement()
		{
			// MiniForm's address of a control in an input block (form -11, page 1).
			var fpo = new FormPageOrd(null, -11, 1, "block(items/0/\\blk)c");
			var back = new FormPageOrd(fpo.ToString(), 0, 0, null);
			Assert.False(back.Empty);
			Assert.True(back.BlockBased);
			Assert.Equal("items/0/", back.Displacement);
			Assert.Equal("blk", back.BlockName);
			Assert.Equal("c", back.OrdInBlock);
		}

		[Fact]
		public void IssueSpotsMatchIgnoringTheEventAndThePageWildcard()
		{
			// IssuesDS filters issues with FormPageOrd.ICompareIgnIndex (CursoredDate's FPOCompare).
			var about = new[] { new FormPageOrd("12[2]/1/x", 0, 0, null), new FormPageOrd("7/1/$", 0, 0, null) };
			Assert.Contains(new FormPageOrd("12/1/x", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.Contains(new FormPageOrd("7/1/$exists", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.DoesNotContain(new FormPageOrd("12/1/y", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.DoesNotContain(new FormPageOrd("12/1/x", 0, 0, null), about); // plain equality keeps the event
		}

		[Fact]
		public void StaticConvertToListTakesOnlyObjects()
		{
			var n = new Nothing();
			Assert.Equal(new CTDataProviderBase[] { n }, CTDataProviderBase.StaticConvertToList(n));
			Assert.Empty(CTDataProviderBase.StaticConvertToList(IndeterminateValue.Value));
			Assert.Null(CTDataProviderBase.StaticConvertToList("OB20"));
			Assert.Null(CTDataProviderBase.StaticConvertToList(new object[] { n, "x" }));
			Assert.Null(n.ConvertToList("OB20")); // serials need a container to be looked up in
		}

		class MapProvider : TestProvider
		{
			public override ISymbol LookupSymbol(IHandle h, string s) { return s.StartsWith("CT") ? new ContainerDS.Sym(this) { nm = s } : null; }
			public override string Target { get { return string.Empty; } }
		}

		[Fact]
		public void PathIsWalkedThroughAWrapper()
		{
			var root = new MapProvider();
			var child = new MapProvider();
			root.data["CT1"] = new CTDataProviderBase[] { child };
			child.data["CT2"] = "v";
			var wrapper = new CTDataProviderWrapper(root);
			Assert.Equal("v", wrapper.GetValueOf("CT1/CT2"));
			Assert.Same(child, wrapper.SetValueOf("CT1/CT2", "w", SetFlags.Dispatch));
			Assert.Equal("w", child.data["CT2"]);
			Assert.IsType<Exception>(wrapper.GetValueOf("CT1/ZZ"));
			Assert.IsType<Exception>(root.GetValueOf("zz:CT2")); // no container, so no namespaces
			Assert.IsType<Exception>(root.SetValueOf("CT9/CT2", "x", SetFlags.Dispatch));
		}

		[Fact]
		public void SynchronousResultWaitsOutIndeterminacyAndNamesTheJobOnTimeout()
		{
			int calls = 0;
			int got = CTDataProviderBase.GetSynchronousAndDeterminate<int>(h =>
			{
				if (++calls > 1) return 42;
				h.Indeterminate = true;
				var changed = h.Changed;
				Task.Delay(50).ContinueWith(t => changed());
				return 0;
			}, TimeSpan.FromSeconds(5), "test");
			Assert.Equal(42, got);
			var ex = Assert.Throws<TimeoutException>(() => CTDataProviderBase.GetSynchronousAndDeterminate<int>(h =>
			{
				h.Indeterminate = true;
				return 0;
			}, TimeSpan.FromMilliseconds(200), "CreatePath"));
			Assert.StartsWith("CreatePath", ex.Message);
		}
	}
}
