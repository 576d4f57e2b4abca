using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calendar.UserControls.MonthView
{
    /// <summary>
    /// Represents a single day box for the 'month' view mode.
    /// </summary>
    public partial class MonthViewDayBox : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        ///  Gets the day header text.
        /// </summary>
        public String HeaderText
        {
            // Computed on each read with no backing field, so the DisplayDate and IsFirstInView
            // setters raise its change. Example: the first of March, or the first box in view,
            // shows "Mar 1" in an English culture; any other day shows only "15".
            get
            {
                return this.DisplayDate.Day == 1 || this.IsFirstInView
                   ? this.DisplayDate.Date.ToString("MMM d")
                   : this.DisplayDate.Day.ToString();
            }
        }

        private DateTime _displayDate;
        /// <summary>
        /// Gets or sets the day date represented by this box.
        /// </summary>
        public DateTime DisplayDate
        {
            get { return _displayDate; }
            set
            {
                // Assigning the same date raises nothing. A new date also refreshes the two
                // properties derived from it.
                if (_displayDate != value)
                {
                    _displayDate = value;
                    this.NotifyPropertyChanged("DisplayDate");
                    this.NotifyPropertyChanged("IsToday");
                    this.NotifyPropertyChanged("HeaderText");
                }
            }
        }

        private bool _isSelected;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    this.NotifyPropertyChanged("IsSelected");
                }
            }
        }

        private bool _isCurrentDragOver;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is marked by the mouse during a drag-select gesture.
        /// </summary>
        public bool IsCurrentDragOver
        {
            get { return _isCurrentDragOver; }
            set
            {
                if (_isCurrentDragOver != value)
                {
                    _isCurrentDragOver = value;
                    this.NotifyPropertyChanged("IsCurrentDragOver");
                }
            }
        }

        public Boolean IsToday
        {
            // Compared against the clock on every read; its change notice comes only from the
            // DisplayDate setter.
            get { return DateTime.Today.Date.Equals(this.DisplayDate.Date); }
        }

        /// <summary>
        /// Alpha is zero, so the default background is fully transparent rather than null.
        /// </summary>
        private Brush _dayBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        /// <summary>
        /// Gets or sets the background brush for this day box.
        /// </summary>
        public Brush DayBrush
        {
            get { return _dayBrush; }
            set
            {
                // Compares references, so a new brush of the same color still counts as a change.
                if (_dayBrush != value)
                {
                    _dayBrush = value;
                    this.NotifyPropertyChanged("DayBrush");
                }
            }
        }

        private bool _isFirstInView;
        /// <summary>
        /// Gets or sets a value indicating whether this DayBox is the first DayBox in the 'main' month.
        /// </summary>
        public bool IsFirstInView
        {
            get { return _isFirstInView; }
            set
            {
                if (_isFirstInView != value)
                {
                    _isFirstInView = value;
                    this.NotifyPropertyChanged("IsFirstInView");
                    // HeaderText depends on this flag, so its binding must be told too.
                    this.NotifyPropertyChanged("HeaderText");
                }
            }
        }

        private bool _isInMainMonth;
        /// <summary>
        /// Gets or sets a value indicating whether this DayBox is in a month that is considered the primary view month.
        /// </summary>
        public bool IsInMainMonth
        {
            get { return _isInMainMonth; }
            set
            {
                if (_isInMainMonth != value)
                {
                    _isInMainMonth = value;
                    this.NotifyPropertyChanged("IsInMainMonth");
                }
            }
        }

        private Int32 _allDayRowsOffset;
        public Int32 AllDayRowsOffset
        {
            get { return _allDayRowsOffset; }
            set
            {
                if (_allDayRowsOffset != value)
                {
                    _allDayRowsOffset = value;
                    this.NotifyPropertyChanged("AllDayRowsOffset");
                }
            }
        }

        public MonthViewDayBox()
        {
            InitializeComponent();
            // The header TextBlock binds HeaderText without a source, so the control is its own
            // binding context.
            this.DataContext = this;
        }
    }
}
