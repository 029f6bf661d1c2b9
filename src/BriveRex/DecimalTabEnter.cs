namespace BriveRex
{
    using CT;
    using CTData;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /** Letting users start typing numbers and the initial field value is displayed
     * is too confusing for users to get right, whereas an explicit click on the
     * field to select its value is far less confusing.
     * So we use this understanding subclass of the editor which forces 
     * stays editing this box until tab/enter.
     */
    public class DecimalTabEnter : DecimalBox, IValueEditor
    {
        /// <param name="f">if null, then it is the outcome column editing; otherwise, the when index to edit (as a string)</param>
        public DecimalTabEnter(string f, ISymbol inf)
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            MinWidth = 150;
            VerticalAlignment = VerticalAlignment.Stretch;
            // The DataPath set below binds this cell to Outcome when f is null, or to Whens[f]
            // otherwise, so f must be a valid index written as text.
            SeeSymbol(inf);
            if (f == null) DataPath = "property:Outcome";
            else DataPath = "property:Whens[" + f + "]";
        }
        public void PrepareToShow()
        {
            this.SetFocusOnOrWithin(false);
            return;
        }
        /// <summary>caller responsible for committing Editor (both as IValueEditor and as DecimalBox)
        /// to the InstanceData or undo trail</summary>
        public void Flush()
        {
            rdb.Commit();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Tab and Return are not passed to the base handler, so focus stays in this box until
            // one of them commits the value.
            if (e.Key == Key.Tab || e.Key == Key.Return)
            {
                // Commit before raising Finished, so handlers that read the bound field see the
                // new value.
                Flush();
                RaiseFinished();
            }
            else base.OnKeyDown(e);
        }
        public event EventHandler Finished;

        private void RaiseFinished()
        {
            // Copying the delegate first keeps a handler removed on another thread from making the
            // null check stale.
            var e = Finished;
            if (e != null)
                e(this, new EventArgs());
        }

        object IValueEditor.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
