using System;
using Android.App;
using Android.Content;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// shows a date picker that allows no date before the earliest one
    /// </summary>
    class DialogDatePicker
    {
        /// <summary>
        /// the context passed to the constructor
        /// </summary>
        readonly Context context;

        /// <summary>
        /// no date before it can be chosen
        /// </summary>
        readonly DateTime earliest;

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="earliest"></param>
        public DialogDatePicker(Context context, DateTime earliest)
        {
            this.context = context;
            this.earliest = earliest;
        }

        /// <summary>
        /// shows the picker at today (or the earliest date) and hands the chosen date on
        /// </summary>
        /// <param name="dateChosen"></param>
        public void Show(Action<DateTime> dateChosen)
        {
            var start = DateTime.Today < earliest ? earliest.Date : DateTime.Today;
            var picker = new DatePickerDialog(context, (s, e) => dateChosen(e.Date), start.Year, start.Month - 1, start.Day);
            picker.DatePicker.MinDate = (long)(earliest.Date - DateTime.UnixEpoch).TotalMilliseconds;
            picker.Show();
        }
    }
}
