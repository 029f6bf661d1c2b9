/*
 * Holds the chooser's state: the item stream, the list parsed from it, the displayed text, the
 * data value, and expanded and read-only flags. Setting ItemStream, DataValue or ExpressBlank
 * recomputes the displayed text through OnExternalItemStreamChange. ItemStream, DataValue and
 * ShowText then refresh the Selected flags through AdjustSelected. Navigation and prefix matching
 * change the selection only by assigning DataValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static CT.PropertyChanges;
using CT;
using System.Windows.Documents;
using System.Windows.Controls;
using CTData;

namespace BriveRex
{
	public class TextChoiceCore: PropertyNotifier
{
		private string itemstream;
		private string showtext;
		private string datavalue;
		/// <summary>
		/// pullf_list stores the parsed list; pull_list exposes it as a collection through
		/// compute_list and raises List when notified.
		/// </summary>
		private PullField<List<CTComboItem>> pullf_list;
		internal PullCollection<CTComboItem> pull_list;

		private IEnumerable<CTComboItem> compute_list( IMarkDirty m )
		{ return pullf_list.Get(m); }
		public IList<CTComboItem> List
		{ get { return pull_list.collection; } }
		private void CheckList()
		{ _Raise( "List" ); }

		public TextChoiceCore()
		{
			itemstream = null;
			showtext = null; datavalue = null;
			pullf_list = new PullField<List<CTComboItem>>()
							 { MainThreadNotify = MarkDirty.DoNothing };
			pull_list = new PullCollection<CTComboItem>();
			this._expressblank = null;
			this.expanded = false;
			this.ro = false;
			pull_list.generate = compute_list;
			pull_list.MainThreadNotify = CheckList;
		}

		/// <summary>
		/// The string "AB=Apple,Blue=AvengersBlue". Each item is a key value pair. The key is what goes in the combo box and
		/// the value is what goes in the datafield
		/// </summary>
		public string ItemStream
		{ get { return itemstream; }
			// Items with an empty data or show value are dropped before the list is stored; a null
			// result from Resolve is stored as is.
			set { if( string.Equals(itemstream,value) ) return; itemstream = value;
				  List<CTComboItem> vs = ComboBuiltIns.Resolve(itemstream);
					if( vs!=null )
						vs.RemoveAll(t=> string.IsNullOrEmpty(t.DataValue) || string.IsNullOrEmpty(t.ShowValue) );  // trim things with entirely blank values or entirely blank keys
					pullf_list.Set(vs);
					_Raise("ItemStream");
					OnExternalItemStreamChange();
					AdjustSelected();
				}
		}
		private bool SetShowText( string value )
		{ if( string.Equals(showtext,value) ) return false;
			showtext = value; _Raise("ShowText");
			return true;
		}
		public string ShowText
		{ get{return showtext;}
			set{ string oldval = showtext;
					 if( !SetShowText(value) ) return;
					 OnExternalShowTextChange(oldval);
					 AdjustSelected();
				 }
		}
		public event Action<string> OnDataValueChange;
		/// <summary>
		/// Returns false on an equal value with no event, which ends the write-back loop through
		/// TextChoice.Value.
		/// </summary>
		private bool SetDataValue( string value )
		{ if( string.Equals(datavalue,value) ) return false;
			datavalue = value;
			OnDataValueChange?.Invoke( value );
			_Raise("DataValue");
			return true;
		}
		public string DataValue
		{ get{return datavalue;}
			set{ if( !SetDataValue(value) ) return;
			     OnExternalDataValueChange();
					 AdjustSelected();
			    }
		}

		private string _expressblank;
		public string ExpressBlank
		{ get{return _expressblank;}
			// Whitespace-only text is normalised to null.
			set{ if( string.IsNullOrWhiteSpace(value) ) value = null; if( value == _expressblank ) return;
			     _expressblank = value;
			     _Raise("ExpressBlank");
			     OnExternalItemStreamChange();
			   }
		}

		internal void OnExternalItemStreamChange() // situation change, from external text, itemstream, or itemstick
		{
			// Shows ExpressBlank when it is set and no data value exists. Otherwise it shows the
			// data value itself if there is no list or no value. Otherwise it shows the show value
			// of the first item with that data value. For an item with data "A" and show "Apple",
			// "A" shows "Apple" while "Z" shows "Z".
			if( ExpressBlank!=null && string.IsNullOrEmpty(datavalue) )
			{ SetShowText( ExpressBlank ) ;
				return;
			}
			List<CTComboItem> list = pullf_list.Look;
			if( list==null || !list.Any() || string.IsNullOrEmpty(datavalue) )
			{ SetShowText( datavalue );
				return;
			}
			SetShowText( list.Where(c=>c.DataValue==datavalue).Select(c=>c.ShowValue).FirstOrDefault() ?? datavalue );  // ensure that if it's not valid, we don't erase the showtext
		}
		private void OnExternalDataValueChange()
		{ OnExternalItemStreamChange();
		}
		/// <summary>
		/// Cleared text clears the data value and shows ExpressBlank; any other text, or any text
		/// when read-only, is recomputed from the data value, so unmatched typing does not survive.
		/// </summary>
		private void OnExternalShowTextChange( string oldval )
		{ if( ro )
			{ OnExternalItemStreamChange();
				return;
			}
			if( string.IsNullOrEmpty( showtext ) )
			{ SetDataValue(null);
				SetShowText(ExpressBlank);
				return;
			}
			OnExternalItemStreamChange();
		}
		/// <summary>
		/// An item is Selected only when both its data value and show value equal the current ones.
		/// </summary>
		private void AdjustSelected()
		{ List<CTComboItem> list = pullf_list.Look;
			if( list==null || !list.Any() ) return;
		  string s = datavalue;
			string h = showtext;
			foreach( CTComboItem k in list )
			{ k.Selected = string.Equals(k.DataValue,s) && string.Equals(k.ShowValue,h);
			}
		}

		private bool expanded;
		public bool Expanded
		{ get{return expanded;}
			set{ if( value == expanded ) return; expanded = value;
				 _Raise("Expanded");
					_Raise("ShowList");
					_Raise("PlusMinus"); }// Dependent
		}

		public Visibility ShowList
		{ get{ return expanded ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string PlusMinus
		{ get{ return expanded ? "^" : "V"; }
		}

		private bool ro;
		public bool IsReadOnly
		{ get{ return ro; }
			set{ if( ro==value ) return; ro = value; _Raise("IsReadOnly"); }
		}

		// Move it around and stuff.

		public void UpChoice()
		{ if( ro ) return; List<CTComboItem> list = pullf_list.Look;
			if( list==null )
				return;
			// With nothing selected or the first item selected, nothing moves.
			CTComboItem citem = list.Where( k=>k.Selected ).FirstOrDefault();
			if( citem==null )
				return;
			int n = list.IndexOf(citem);
			if( n<=0 )
				return;
			DataValue = list[n-1].DataValue;
		}

		public void DownChoice()
		{ if( ro ) return; List<CTComboItem> list = pullf_list.Look;
			if( list==null || !list.Any() )
				return;
			// Unlike UpChoice, no selection starts at the first item; the last item stays put.
			CTComboItem citem = list.Where( c => c.Selected ).FirstOrDefault();
			if( citem==null )
			{ DataValue = list.First().DataValue;
				return;
			}
			int n = list.IndexOf(citem);
			if( n>=list.Count-1 )
				return;
			DataValue = list[n+1].DataValue;
		}

		public void SelectPrefix( string p )
		{ if( ro ) return;
			List<CTComboItem> list = pullf_list.Look;
			if( list == null || !list.Any() )
				return;
			// Takes the first case-insensitive prefix match; no match leaves the value unchanged.
			CTComboItem citem = list.Where( k=>k.ShowValue.StartsWith( p , StringComparison.InvariantCultureIgnoreCase ) ).FirstOrDefault();
			if( citem!=null ) DataValue = citem.DataValue; // give it a datavalue
		}

		public int BestMatch( string pref , bool pushright )
		{ List<CTComboItem> list = pullf_list.Look;
			if( list == null || !list.Any() )
				return -1;
			// The first match becomes the data value. With pushright, pos grows while all matches
			// share the next character, up to the shortest show value: "Apple" and "Apricot" with
			// prefix "a" return 2. A single match returns the prefix length.
			List<CTComboItem> items = list.Where( k=>k.ShowValue.StartsWith( pref , StringComparison.InvariantCultureIgnoreCase ) ).ToList();
			if( items.Count == 0 ) return -1;
			DataValue = items.First().DataValue;
			int pos = pref.Length;
			if( pushright && items.Count > 1 )
			{ string bshow = items.First().ShowValue;
				int maxsize = items.Select(k=>k.ShowValue.Length).Min();
				while( pos < maxsize && items.Skip(1).All(k=>k.ShowValue.Substring(0,pos+1) == bshow.Substring(0,pos+1)) )
					pos++;
			}
			return pos;
		}
	}

}
