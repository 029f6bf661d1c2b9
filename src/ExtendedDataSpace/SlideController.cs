/*
 * Creating an item starts from the list's current length, n. A path to the item at position n is
 * built and passed to the path creator. pull_cancreate only simulates that expansion. Create runs
 * it for real. RemoveItem writes back the whole list without the given item. Failures are returned
 * as Exception objects rather than thrown.
 */
using System;
using System.Linq;
using CT;
using BriveRex;

namespace ExtendedDataSpace
{
	/// <summary>
	/// Adds items to and removes items from the object list at DataPath under StartContext, through
	/// the context's path creator (liststring: add./remove., list: canadd/plus1). A new item is
	/// the one at position count of the list.
	/// </summary>
	public class SlideController
	{
		public string DataPath;
		public CTDataProviderBase StartContext;
		public PullProperty<bool> pull_cancreate = new PullProperty<bool>();

		public SlideController()
		{
			pull_cancreate.generate = compute_cancreate;
		}
		bool compute_cancreate(IMarkDirty m)
		{
			if (StartContext == null || string.IsNullOrEmpty(DataPath)) return false;
			// Reads through a handle taken from m. Create and RemoveItem read without one.
			var items = StartContext.ConvertToList(StartContext.GetValueOf(MarkDirty.GetHandle(m), DataPath));
			return _CanCreate(StartContext, DataPath, items == null ? 0 : items.Length);
		}
		static IListExpr PathExpr(CTDataProviderBase b, string path)
		{
			string rest;
			var lex = b.ExtendedStep(path, out rest);
			// The path counts only if ExtendedStep consumes all of it. Any leftover text gives
			// null, which the callers treat as "not a list path".
			return string.IsNullOrEmpty(rest) ? lex : null;
		}
		static string ItemPath(string path, int n)
		{
			// For example, ItemPath("items", 3) yields items[position()='3'].
			return path + "[position()='" + n + "']";
		}
		static ITran ItemType(IListExpr lex)
		{
			var t = lex.ImpliedTypes;
			// The item type is null unless the expression implies exactly one type.
			return t != null && t.Length == 1 ? t[0] : null;
		}
		public static bool _CanCreate(CTDataProviderBase b, string path, int cnt)
		{
			var pc = b?.PathCreator;
			if (pc == null || string.IsNullOrEmpty(path)) return false;
			var lex = PathExpr(b, ItemPath(path, cnt));
			// A null result from SimulateExpand means the expansion would succeed.
			return lex != null && pc.SimulateExpand(b, lex, ItemType(lex)) == null;
		}
		public object Create()
		{
			var pc = StartContext?.PathCreator;
			if (pc == null) return new Exception("No path creator for " + DataPath);
			var items = StartContext.ConvertToList(StartContext.GetValueOf(DataPath));
			var lex = PathExpr(StartContext, ItemPath(DataPath, items == null ? 0 : items.Length));
			if (lex == null) return new Exception("Not a list path: " + DataPath);
			string err = null;
			var made = pc.Expand(StartContext, lex, ItemType(lex), ref err);
			if (made == null) return new Exception(string.IsNullOrEmpty(err) ? "Unable to add item to list" : err);
			return made;
		}
		public object RemoveItem(CTDataProviderBase item)
		{
			var pc = StartContext?.PathCreator;
			if (pc == null) return new Exception("No path creator for " + DataPath);
			var items = StartContext.ConvertToList(StartContext.GetValueOf(DataPath)) ?? new CTDataProviderBase[0];
			if (!items.Contains(item)) return new Exception("Not in the list: " + item);
			var lex = PathExpr(StartContext, DataPath);
			if (lex == null) return new Exception("Not a list path: " + DataPath);
			string err = null;
			var start = StartContext;
			// Every entry equal to item is left out. SetFinal may replace start, and the updated
			// start is returned.
			if (!pc.SetFinal(ref start, lex, items.Where(i => !i.Equals(item)).ToArray(), ref err))
				return new Exception(string.IsNullOrEmpty(err) ? "Unable to remove " + item : err);
			return start;
		}
	}
}
