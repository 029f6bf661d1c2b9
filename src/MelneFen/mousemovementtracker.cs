/*
 * Tracks a mouse drag on an element. Start captures the mouse and records the press point, and
 * each move reports the offset from that point through OnMotion. Releasing the button drops
 * capture, clears OnMotion and fires OnStop once.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace MelneFen
{
	using Math = System.Math;
    public class mousemovementtracker
    {
        public event Action OnStop;


        private Point moverel = default(Point);
        private FrameworkElement moveel = null;

        public void Start(FrameworkElement ob, MouseButtonEventArgs e)
        {
            if (ob.IsMouseCaptured)
            {
                Mouse.Capture(null); //forget it
            }

            moverel = e.GetPosition(ob);
            moveel = ob;

            if (ob.CaptureMouse())
            {
                // Removing before adding keeps repeated Start calls from attaching the handlers
                // twice.
                ob.MouseMove -= moved;
                ob.MouseMove += moved;
                ob.MouseUp -= done_move; 
                ob.MouseUp += done_move;
            }
        }

        private void done_move(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            OnMotion = null;
            moveel = null;

            // Exchange clears OnStop and invokes its previous handlers once, so they must be added
            // again before the next drag.
            Interlocked.Exchange(ref OnStop, null)?.Invoke(); 
        }

        public event Action<double, double> OnMotion; 

        private void moved(object sender, MouseEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            if (!fe.IsMouseCaptured) return;
            var mp = e.GetPosition(moveel);

            // The offset is measured from the original press point, not the previous move; moves
            // under 0.01 on both axes are ignored.
            var dif = mp - moverel;
            if (Math.Abs(dif.X) < 0.01 && Math.Abs(dif.Y) < 0.01) return;

            OnMotion?.Invoke(dif.X, dif.Y);
        }
    }
}
