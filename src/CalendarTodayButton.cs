/*
 * Button that jumps its bound Calendar to today. On click it sets the display date to the current
 * date and switches the calendar to month view. It changes only what the calendar shows, not the
 * selected date, and does nothing when no Calendar is bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galbemex.UI.WPF.Utils;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    public class CalendarTodayButton : Button
    {
        public static readonly DependencyProperty CalendarProperty = DependencyProperty.Register("Calendar", typeof(Calendar), typeof(CalendarTodayButton));

        public Calendar Calendar
        {
            get { return (Calendar)GetValue(CalendarProperty); }
            set { SetValue(CalendarProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();

            if (Calendar != null)
            {
                Calendar.DisplayDate = DateTime.Now.Date;
                Calendar.DisplayMode = CalendarMode.Month;
            }
        }
    }
}
