/*
 * TextBlock that shows the week number for one row of a Calendar's month view, taking the row from
 * its Grid.Row. It listens to the bound Calendar's display mode and display date changes and moves
 * these handlers when the Calendar is replaced. It recomputes its text on each change and leaves
 * the text empty outside month view. It also sets IsCurrentWeek so a style can highlight the row
 * that holds today.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF
{
    public class WeekNumber : TextBlock
    {
        public static readonly DependencyProperty CalendarProperty = DependencyProperty.Register("Calendar", typeof(Calendar), typeof(WeekNumber),
                                                 new FrameworkPropertyMetadata(new PropertyChangedCallback(OnCalendarChanged)));

        public static readonly DependencyProperty IsCurrentWeekProperty = DependencyProperty.Register("IsCurrentWeek", typeof(bool), typeof(WeekNumber));

        public Calendar Calendar
        {
            get { return (Calendar)GetValue(CalendarProperty); }
            set { SetValue(CalendarProperty, value); }
        }

        private static void OnCalendarChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as WeekNumber).OnCalendarChanged(args);
        }

        public bool IsCurrentWeek
        {
            get { return (bool)GetValue(IsCurrentWeekProperty); }
            set { SetValue(IsCurrentWeekProperty, value); }
        }

        private void OnCalendarChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue != null)
            {
                (args.OldValue as Calendar).DisplayModeChanged -= new EventHandler<CalendarModeChangedEventArgs>(OnCalendarDisplayModeChanged);
                (args.OldValue as Calendar).DisplayDateChanged -= new EventHandler<CalendarDateChangedEventArgs>(OnCalendarDisplayDateChanged);
                // Detaching from a calendar leaves no stale number behind.
                Text = "";

            }

            if (args.NewValue != null)
            {
                (args.NewValue as Calendar).DisplayModeChanged += new EventHandler<CalendarModeChangedEventArgs>(OnCalendarDisplayModeChanged);
                (args.NewValue as Calendar).DisplayDateChanged += new EventHandler<CalendarDateChangedEventArgs>(OnCalendarDisplayDateChanged);
                SetText();
            }
        }

        private void OnCalendarDisplayModeChanged(object sender, CalendarModeChangedEventArgs args)
        {
            SetText();
        }

        private void OnCalendarDisplayDateChanged(object sender, CalendarDateChangedEventArgs args)
        {
            SetText();
        }

        private void SetText()
        {
            // Year and decade views have no week rows, so the number is blanked.
            if (Calendar.DisplayMode != CalendarMode.Month)
            {
                Text = "";
                return;
            }

            DateTime firstDay = Calendar.DisplayDate;
            // The row index feeds the formula directly, so each WeekNumber must sit in the grid
            // row of the day row it labels, with row 1 as the first week of the month.
            int calendarRow = (int)GetValue(Grid.RowProperty);
            int number = GetWeekNumber(firstDay, calendarRow);

            Text = number.ToString();

            // Highlight the number if this is the current week
            DateTime today = DateTime.Now.Date;
            // Only a displayed month in the current year can set the flag; any other year clears
            // it.
            if (firstDay.Year == today.Year)
            {
                // The row is today's when today lies in its seven days. As in the Calendar, row 1
                // starts in the previous month, a whole week back when the 1st is the first day
                // of the week.
                DateTime firstOfMonth = new DateTime(firstDay.Year, firstDay.Month, 1);
                int daysBefore = ((int)firstOfMonth.DayOfWeek - (int)Calendar.FirstDayOfWeek + 7) % 7;
                DateTime rowStart = firstOfMonth.AddDays((daysBefore == 0 ? -7 : -daysBefore) + 7 * (calendarRow - 1));
                var isCurrentWeek = today >= rowStart && today < rowStart.AddDays(7);
                SetCurrentValue(IsCurrentWeekProperty, isCurrentWeek);
            }
            else
            {
                SetCurrentValue(IsCurrentWeekProperty, false);
            }
        }

        private int GetWeekNumber(DateTime date, Int32 calendarRow)
        {
            DateTime firstDay = new DateTime(date.Year, 1, 1);
            DateTime firstOfMonth = new DateTime(date.Year, date.Month, 1);
            // The day of year of the month's first day plus the weekday of January 1 (Sunday = 0),
            // divided by 7, gives the week index before the month.
            int currentWeek = (firstOfMonth.DayOfYear + (Int32)firstDay.DayOfWeek - 1) / 7;

            // When the 1st of the month is a Sunday the index drops by one; in a year starting on
            // Thursday, February 1 is a Sunday, so (32 + 4 - 1) / 7 = 5 becomes 4.
            if ((Int32)firstOfMonth.DayOfWeek == 0)
            {
                currentWeek--;
            }

            int weekNumber = 0;
            // First row
            if (date.Month == 1 && (Int32)firstOfMonth.DayOfWeek == 0 && calendarRow == 1)
            {
                // In January starting on a Sunday, row 1 shows 53.
                weekNumber = 53;
            }

            // Last Row
            else if (date.Month == 12 && (Int32)firstOfMonth.DayOfWeek < 6 && calendarRow == 6)
            {
                // In December, when the 1st falls on Sunday through Friday, row 6 shows 1.
                weekNumber = 1;
            }
            else
            {
                // In a year whose January 1 is a Monday, February gives (32 + 1 - 1) / 7 = 4, so
                // row 1 shows 5 and row 2 shows 6.
                weekNumber = currentWeek + calendarRow;
            }

            return weekNumber;
        }
    }
}
