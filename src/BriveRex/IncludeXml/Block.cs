using System.ComponentModel;


using System.Windows;
using System.Windows.Controls;

namespace BriveRex.IncludeXml {
    // put brevity and common XML/LINQ constructs here
    public class Resources {
        public Resources() {
        }
    }

    // put Text Block UIElements that can be dropped into a form design 
    // in the "Form Package Designer" here, as well
   	public class Block: TextBox {
		public Block() {
		}

        /// <summary>
        /// Keeps the displayed text in step with the element's Name, so that a block dropped into a
        /// design shows its name; a null name shows only the prefix.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
            base.OnPropertyChanged(e);
            if(e.Property == NameProperty) {
                Text = "Block: " + (e.NewValue ?? string.Empty);
            }
        }
    }
}
