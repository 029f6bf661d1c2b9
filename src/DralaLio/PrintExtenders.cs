using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using BriveRex;

namespace DralaLio
{
	/// <summary>
	/// Helpers the printing code calls as extensions: placing an element at a box of the page,
	/// the print queue kept as a locked list, forcing a staged element to draw, and asking a
	/// control whether it is ready.
	/// </summary>
	public static class PrintExtenders
	{
		/// <summary>
		/// Places the element at a page box given as corners (Left, Top, Right, Bottom) inside a
		/// top-left aligned parent.
		/// </summary>
		public static void SetLocation(this FrameworkElement fe, Thickness box)
		{
			fe.HorizontalAlignment = HorizontalAlignment.Left;
			fe.VerticalAlignment = VerticalAlignment.Top;
			fe.Margin = new Thickness(box.Left, box.Top, 0, 0);
			fe.Width = System.Math.Max(0, box.Right - box.Left);
			fe.Height = System.Math.Max(0, box.Bottom - box.Top);
		}

		/// <summary>Adds the job at the end; true when the queue was empty, so the caller starts it.</summary>
		public static bool Enqueue<T>(this List<T> q, T item)
		{
			lock (q)
			{
				q.Add(item);
				return q.Count == 1;
			}
		}

		/// <summary>The first item, or the default when the queue is empty.</summary>
		public static T Peek<T>(this List<T> q)
		{
			lock (q) return q.Count > 0 ? q[0] : default(T);
		}

		/// <summary>Takes off the first item; the default when the queue is empty.</summary>
		public static T Dequeue<T>(this List<T> q)
		{
			lock (q)
			{
				if (q.Count == 0) return default(T);
				T t = q[0];
				q.RemoveAt(0);
				return t;
			}
		}

		/// <summary>Lays out and renders the element now, on its own thread.</summary>
		public static void ForceDraw(this FrameworkElement fe)
		{
			fe.Dispatcher.Invoke(() =>
			{
				fe.InvalidateVisual();
				fe.UpdateLayout();
			}, DispatcherPriority.Render);
		}

		/// <summary>True when the control reports nothing still not ready.</summary>
		public static bool IsReady(this IInterrogateReady r)
		{
			uint notready;
			r.HowReady(() => { }, out notready);
			return notready == 0;
		}
	}
}
