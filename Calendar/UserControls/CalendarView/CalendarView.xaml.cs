/*
 * Hosts one inner view chosen by ViewMode and acts as its front: the inner view's five events are
 * raised again with this control as sender, and the range, selection and appointment members read
 * or write straight through to it. Changing ViewMode builds a fresh view and hooks its events
 * again, so anything read before the change belongs to the old view. The calendar list raises
 * CalendarVisibilityChanged after the checkbox binding has already updated the bean.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Calendar.common.utility;
using Calendar.UserControls.CalendarView;
using Calendar.UserControls.MonthView;

namespace Calendar
{
    /// <summary>
    /// Shows the view its ViewMode names, passes that view's events on as its own, and lists the
    /// Calendars with a checkbox each to show or hide their events.
    /// </summary>
    public partial class CalendarView : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so the calendar list in the XAML can bind its items
        /// to it; it is null until a caller sets a collection.
        /// </summary>
        public static readonly DependencyProperty CalendarsProperty =
            DependencyProperty.Register("Calendars", typeof(ObservableCollection<CalendarBean>), typeof(CalendarView));

        /// <summary>
        /// Starts at MonthView so the constructor's call to ShowView has a case to build.
        /// </summary>
        private ViewMode _viewMode = ViewMode.MonthView;
        private ICalendarView _view;

        public event DateRangeChangedEventHandler DateRangeChanged;
        public event DayDoubleClickedEventHandler DayDoubleClicked;
        public event AppointmentDoubleClickedEventHandler AppointmentDoubleClicked;
        public event AppointmentMovedEventHandler AppointmentMoved;
        public event ObjectDroppedEventHandler ObjectDropped;
        public event EventHandler ViewModeChanged;
        /// <summary>
        /// Raised with the CalendarBean whose checkbox was clicked as sender; its IsShowEvents
        /// already holds the new state.
        /// </summary>
        public event EventHandler CalendarVisibilityChanged;

        public CalendarView()
        {
            InitializeComponent();
            // ShowView must follow InitializeComponent, because it puts the view into ViewHost,
            // which InitializeComponent creates.
            ShowView();
        }

        public ObservableCollection<CalendarBean> Calendars
        {
            get { return (ObservableCollection<CalendarBean>)GetValue(CalendarsProperty); }
            set { SetValue(CalendarsProperty, value); }
        }

        public ViewMode ViewMode
        {
            get { return _viewMode; }
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    // The new view is in place before ViewModeChanged is raised, so handlers that
                    // read StartDate or EndDate get the new view's values. Setting the mode it
                    // already has rebuilds nothing and raises nothing.
                    ShowView();
                    if (ViewModeChanged != null) ViewModeChanged(this, EventArgs.Empty);
                }
            }
        }

        private void ShowView()
        {
            switch (_viewMode)
            {
                case ViewMode.MonthView:
                    _view = new MonthView();
                    break;
            }
            // Each handler raises this control's event with this as sender and passes the view's
            // event args on unchanged, so subscribers never see the inner view.
            _view.DateRangeChanged += (s, e) => { if (DateRangeChanged != null) DateRangeChanged(this, e); };
            _view.DayDoubleClicked += (s, e) => { if (DayDoubleClicked != null) DayDoubleClicked(this, e); };
            _view.AppointmentDoubleClicked += (s, e) => { if (AppointmentDoubleClicked != null) AppointmentDoubleClicked(this, e); };
            _view.AppointmentMoved += (s, e) => { if (AppointmentMoved != null) AppointmentMoved(this, e); };
            _view.ObjectDropped += (s, e) => { if (ObjectDropped != null) ObjectDropped(this, e); };
            // Replacing ViewHost's content takes the earlier view off the screen.
            ViewHost.Content = _view;
        }

        /// <summary>
        /// Setting rebuilds the view. The view follows each appointment's ID changes.
        /// </summary>
        public List<Appointment> Appointments
        {
            get { return _view.Appointments; }
            set
            {
                // A null list skips the hook-up and is handed to the view as it is.
                if (value != null)
                {
                    foreach (Appointment a in value)
                    {
                        // Removing before adding keeps one subscription per appointment even when
                        // the same appointment comes in several assignments, so an ID change
                        // reaches the view once.
                        a.PropertyChanged -= _view.Appointment_PropertyChanged;
                        a.PropertyChanged += _view.Appointment_PropertyChanged;
                    }
                }
                _view.Appointments = value;
            }
        }

        public Appointment SelectedAppointment { get { return _view.SelectedAppointment; } }
        public DateTime? SelectionStart { get { return _view.SelectionStart; } }
        public DateTime? SelectionEnd { get { return _view.SelectionEnd; } }
        public DateTime StartDate { get { return _view.StartDate; } }
        public DateTime EndDate { get { return _view.EndDate; } }

        public void RemoveAppointmentAndRebuild(Appointment appointment)
        {
            _view.RemoveAppointmentAndRebuild(appointment);
        }

        /// <summary>
        /// GetItemFromContainer walks from the clicked element to the list item it belongs to; a
        /// click outside an item, or on an item that is not a CalendarBean, leaves calendar null
        /// and raises nothing.
        /// </summary>
        private void CalendarsList_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox has toggled and written IsShowEvents through its binding before Click.
            CalendarBean calendar = CommonUtility.GetItemFromContainer(CalendarsList, (DependencyObject)e.OriginalSource) as CalendarBean;
            if (calendar != null && CalendarVisibilityChanged != null)
            {
                CalendarVisibilityChanged(calendar, EventArgs.Empty);
            }
        }
    }
}
