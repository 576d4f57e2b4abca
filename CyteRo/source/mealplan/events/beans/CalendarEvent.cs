/*
 * Holds an event's identifiers together with its text and date range, and raises PropertyChanged
 * only when Text, StartDate or EndDate really changes. SaveStateForEdit copies those three values
 * into private fields, and RevertChanges writes them back through the setters, so a revert also
 * notifies bound views. Calling RevertChanges before any SaveStateForEdit sets all three to null.
 */
using System;
using System.ComponentModel;

namespace CyteRo.source.mealplan.events.beans
{
    /// <summary>
    /// An all-day event on the meal plan calendar. An ExternalEventID marks one copied from an
    /// external calendar; CalendarID names the calendar it is filed under, if any.
    /// </summary>
    public class CalendarEvent : INotifyPropertyChanged
    {
        public String ID { get; set; }
        public String CalendarID { get; set; }
        public String ExternalEventID { get; set; }

        /// <summary>
        /// Only SaveStateForEdit sets these, and a second call overwrites the first snapshot.
        /// </summary>
        private String OriginalText;
        private DateTime? OriginalStartDate;
        private DateTime? OriginalEndDate;

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private String _text;
        public String Text
        {
            get { return _text; }
            set
            {
                // Assigning the same text raises nothing, so repeated binding writes stay quiet.
                if (_text != value)
                {
                    _text = value;
                    NotifyPropertyChanged("Text");
                }
            }
        }

        private DateTime? _startDate;
        public DateTime? StartDate
        {
            get { return _startDate; }
            set
            {
                // Nullable comparison: null to null is no change, but the same day with a
                // different time of day counts as one.
                if (_startDate != value)
                {
                    _startDate = value;
                    NotifyPropertyChanged("StartDate");
                }
            }
        }

        private DateTime? _endDate;
        public DateTime? EndDate
        {
            get { return _endDate; }
            set
            {
                if (_endDate != value)
                {
                    _endDate = value;
                    NotifyPropertyChanged("EndDate");
                }
            }
        }

        /// <summary>
        /// Snapshots the fields the event editor changes, for RevertChanges.
        /// </summary>
        public void SaveStateForEdit()
        {
            OriginalText = Text;
            OriginalStartDate = StartDate;
            OriginalEndDate = EndDate;
        }

        public void RevertChanges()
        {
            // Only the fields that differ from the snapshot raise PropertyChanged, because each
            // setter compares before it stores.
            Text = OriginalText;
            StartDate = OriginalStartDate;
            EndDate = OriginalEndDate;
        }
    }
}
