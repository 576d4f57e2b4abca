using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calendar.UserControls.WeekView
{
    /// <summary>
    /// A day box for the WeekView.
    /// Basically a single-day slice through the weeks events.
    /// </summary>
    public partial class WeekViewDayBox : UserControl, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers this does nothing.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private DateTime _displayDate;
        private bool _isSelected = false;
        private bool _isCurrentDragOver = false;
        /// <summary>
        /// Alpha 0, so the default brush is fully transparent.
        /// </summary>
        private Brush _dayBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        private int _allDayRowsOffset = 0;

        public WeekViewDayBox() : base()
        {
            InitializeComponent();
            // The XAML binding for HeaderText resolves against this control, so replacing
            // DataContext leaves the day number blank.
            this.DataContext = this;
        }

        /// <summary>
        /// display day number
        /// </summary>
        public String HeaderText
        {
            get
            {
                // Unpadded day of month, e.g. 5 March gives "5"; before DisplayDate is set it
                // reads "1".
                return DisplayDate.Day.ToString();
            }
        }

        /// <summary>
        /// The Date this control is to display.
        /// </summary>
        public DateTime DisplayDate
        {
            get
            {
                return _displayDate;
            }

            set
            {
                if (_displayDate != value)
                {
                    _displayDate = value;
                    NotifyPropertyChanged("DisplayDate");
                    // IsToday and HeaderText are computed from DisplayDate and have no setters, so
                    // they must be raised here or bound views keep stale values.
                    NotifyPropertyChanged("IsToday");
                    NotifyPropertyChanged("HeaderText");
                }
            }
        }

        /// <summary>
        /// Set to indicate if this day is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Returns if the day is the current DragOver target
        /// </summary>
        public bool IsCurrentDragOver
        {
            get
            {
                return _isCurrentDragOver;
            }
            set
            {
                if (_isCurrentDragOver != value)
                {
                    _isCurrentDragOver = value;
                    NotifyPropertyChanged("IsCurrentDragOver");
                }
            }
        }

        /// <summary>
        /// Indicates if the date of this control is for the current day.
        /// </summary>
        public bool IsToday
        {
            get
            {
                // Read against the clock at call time; change notification only comes through
                // DisplayDate, not when midnight passes.
                return DateTime.Today.Date.Equals(DisplayDate.Date);
            }
        }

        public Brush DayBrush
        {
            get
            {
                return _dayBrush;
            }
            set
            {
                // Compares brush references, so a new brush of the same colour still raises a
                // change.
                if (_dayBrush != value)
                {
                    _dayBrush = value;
                    NotifyPropertyChanged("DayBrush");
                }
            }
        }

        /// <summary>
        /// The number of rows taken up by allday/continuing rows that appear before this day for the remainder
        /// of the week the WeekDay represents.
        /// </summary>
        public int AllDayRowsOffset
        {
            get
            {
                return _allDayRowsOffset;
            }

            set
            {
                if (_allDayRowsOffset != value)
                {
                    _allDayRowsOffset = value;
                    NotifyPropertyChanged("AllDayRowsOffset");
                }
            }
        }

    }
}
