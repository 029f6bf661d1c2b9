/*
 * Report is a WPF UIElement with only an empty constructor.
 */
using System.Windows;

using CreditReport;

namespace CreditReport
{
	public class Report : UIElement
	{
        public Report()
		{
		}
	}

}
