/*
 * Shows one Sunday-to-Saturday week of a calendar. Seven day columns hold the timed appointments
 * that start and end on that day, and a grid above them stacks all-day items as bars spanning
 * their days. SetupDates fixes the week's range, and BuildCalendarUI discards and recreates every
 * view from the Appointments list, so setting that list or calling the add/remove methods rebuilds
 * the screen. Mouse handlers keep a day-range selection and an appointment selection, open context
 * menus and start drags. Drop handlers either move an appointment and raise AppointmentMoved, or
 * pass other data out through ObjectDropped, finding views again by the names registered in
 * per-box name scopes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Media;
using System.ComponentModel;

namespace Calendar.UserControls.WeekView
{
    /// <summary>
    /// Interaction logic for WeekView.xaml
    /// </summary>
    public partial class WeekView : System.Windows.Controls.UserControl, CalendarView.ICalendarView
    {
        #region Class Variables

        /// <summary>
        /// First day (a Sunday, time stripped) and last day (the Saturday six days later) of the
        /// week shown; SetupDates is what sets them.
        /// </summary>
        private DateTime            _startDate;
        private DateTime            _endDate;
        /// <summary>
        /// The date the week was computed from; previous/next navigation steps this value by seven
        /// days.
        /// </summary>
        private DateTime            _representativeDate;

        /// <summary>
        /// Inclusive, date-only bounds of the selected day range, null when nothing is selected;
        /// the mouse handlers write these fields directly and keep start no later than end.
        /// </summary>
        private DateTime?           _selectionStart;
        private DateTime?           _selectionEnd;

        /// <summary>
        /// Appointment whose view was last pressed; cleared together with the view highlights.
        /// </summary>
        private Appointment         _selectedAppointment;

        /// <summary>
        /// Source list for every build; when null, only the empty day boxes are drawn.
        /// </summary>
        private List<Appointment>   _appointments;

        /// <summary>
        /// Rebuilt by each BuildCalendarUI in date order, so index i is StartDate plus i days; the
        /// all-day grid's drag and drop handlers map a column number straight onto this index.
        /// </summary>
        private List<WeekViewDayBox> _dayBoxes;
        /// <summary>
        /// Every appointment view created in the current build, timed and all-day, kept so
        /// selection highlights can be cleared across all of them.
        /// </summary>
        private List<WeekViewAppointment> _appointmentBoxes;

        /// <summary>
        /// Pointer position and window captured on a left press on an appointment; the move handler
        /// measures against this point to decide when a drag has begun.
        /// </summary>
        private Point               initialMousePosition;
        private Window              topWindow;

        /// <summary>
        /// Day pressed last; the anchor from which a drag-selection extends in either direction.
        /// </summary>
        private DateTime            _mouseDownDate;

        #endregion

        #region Construction

        public WeekView()
        {
            // Computes the current week before the XAML is loaded; the views themselves are only
            // created later by BuildCalendarUI.
            SetupDates(DateTime.Today, 0);

            InitializeComponent();
        }

        /// <summary>
        /// Recomputes the displayed week from a representative date.
        /// </summary>
        private void SetupDates(DateTime representativeDate, int numberOfWeeks)
        {
            RepresentativeDate = representativeDate;

            // Each case backs up by the number of days since Sunday and drops the time of day.
            // Example: a Wednesday goes back three days to the Sunday before it, while a Sunday
            // stays put.
            switch (RepresentativeDate.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    StartDate = RepresentativeDate.Date;
                    break;
                case DayOfWeek.Monday:
                    StartDate = RepresentativeDate.AddDays(-1).Date;
                    break;
                case DayOfWeek.Tuesday:
                    StartDate = RepresentativeDate.AddDays(-2).Date;
                    break;
                case DayOfWeek.Wednesday:
                    StartDate = RepresentativeDate.AddDays(-3).Date;
                    break;
                case DayOfWeek.Thursday:
                    StartDate = RepresentativeDate.AddDays(-4).Date;
                    break;
                case DayOfWeek.Friday:
                    StartDate = RepresentativeDate.AddDays(-5).Date;
                    break;
                case DayOfWeek.Saturday:
                    StartDate = RepresentativeDate.AddDays(-6).Date;
                    break;
            }

            // Six days after the Sunday is the Saturday, giving the seven inclusive days shown as
            // columns.
            EndDate = StartDate.AddDays(6);
        }
        #endregion

        #region Properties

        public DateTime StartDate
        {
            get
            {
                return _startDate;
            }
            set
            {
                if (_startDate != value)
                {
                    _startDate = value;
                }
            }
        }

        public DateTime EndDate
        {
            get
            {
                return _endDate;
            }
            set
            {
                if (_endDate != value)
                {
                    _endDate = value;
                }
            }
        }

        public DateTime RepresentativeDate
        {
            get
            {
                return _representativeDate;
            }
            set
            {
                if (_representativeDate != value)
                {
                    _representativeDate = value;
                }
            }
        }

        public DateTime? SelectionStart
        {
            get
            {
                return _selectionStart;
            }
            set
            {
                if (_selectionStart != value)
                {
                    // Only the date part is stored, so a value carrying a time of day is truncated
                    // to midnight; null clears the bound.
                    if (value.HasValue)
                        _selectionStart = value.Value.Date;
                    else
                        _selectionStart = null;
                }
            }
        }

        public DateTime? SelectionEnd
        {
            get
            {
                return _selectionEnd;
            }
            set
            {
                if (_selectionEnd != value)
                {
                    if (value.HasValue)
                        _selectionEnd = value.Value.Date;
                    else
                        _selectionEnd = null;
                }
            }
        }

        public Appointment SelectedAppointment
        {
            get
            {
                return _selectedAppointment;
            }
            set
            {
                if (_selectedAppointment != value)
                {
                    _selectedAppointment = value;
                }
            }
        }

        /// <summary>
        /// Get / set the appointment collection
        /// </summary>
        /// <value>The appointment collection.</value>
        /// <remarks>Upon setting this property, the UI will be
        /// constructed.</remarks>
        public List<Appointment> Appointments
        {
            get
            {
                return _appointments;
            }
            set
            {
                _appointments = value;

                // Assigning triggers a full rebuild every time, even when the same list object is
                // assigned again.
                BuildCalendarUI();
            }
        }

        /// <summary>
        /// Add an appointment to the existing collection and rebuild the UI
        /// </summary>
        public void AddAppointmentAndRebuild(Appointment appointment)
        {
            // Needs Appointments to have been set to a list beforehand; the whole view is rebuilt,
            // not just the new item.
            _appointments.Add(appointment);

            BuildCalendarUI();
        }

        /// <summary>
        /// Remove an appointment from the existing collection and rebuild the UI
        /// </summary>
        public void RemoveAppointmentAndRebuild(Appointment appointment)
        {
            // Rebuilds only when the item was actually found and removed from the list.
            if (_appointments.Remove(appointment))
            {
                BuildCalendarUI();
            }
        }

        #endregion
                
        #region UI Construction

        public void BuildCalendarUI()
        {
            // Every previous view is thrown away, and a fresh name scope on the control drops the
            // names registered by the last build, so registering the same date and appointment
            // names again does not clash.
            WeekViewGrid.Children.Clear();
            MultiDayAppointmentGrid.Children.Clear();
            MultiDayAppointmentGrid.RowDefinitions.Clear();
            NameScope.SetNameScope(this, new NameScope());

            // Header text depends on which boundaries the week crosses: within one month it reads
            // "Month d - d, yyyy"; across two months of one year both month names appear; across a
            // year end both dates carry their year.
            if (_startDate.Month == _endDate.Month)
                WeekRangeLabel.Content = _startDate.ToString("MMMM d") + " -" + _endDate.ToString(" d, yyyy");
            else if (_startDate.Year == _endDate.Year)
                WeekRangeLabel.Content = _startDate.ToString("MMMM d") + " - " + _endDate.ToString("MMMM d, yyyy");
            else
                WeekRangeLabel.Content = _startDate.ToString("MMMM d, yyyy") + " - " + _endDate.ToString("MMMM d, yyyy");

            _dayBoxes = new List<WeekViewDayBox>();
            _appointmentBoxes = new List<WeekViewAppointment>();

            // i runs from 1 to 7, so i-1 is both the day offset from StartDate and the grid
            // column.
            for (int i = 1; i <= 7; i++)
            {
                WeekViewDayBox dayBox = new WeekViewDayBox();
                _dayBoxes.Add(dayBox);

                DateTime dayDate = StartDate.AddDays(i-1).Date;

                // Month abbreviation plus day number is unique among seven consecutive days;
                // HandleObjectDroppedOnGrid rebuilds this same name from an appointment's start
                // date to find its box again.
                dayBox.Name = "DayBox_" + dayDate.ToString("MMMd");

                dayBox.DisplayDate = dayDate;

                dayBox.MouseDown += new MouseButtonEventHandler(DayBox_MouseDown);
                dayBox.MouseMove += new MouseEventHandler(DayBox_MouseMove);
                dayBox.MouseDoubleClick += new MouseButtonEventHandler(DayBox_MouseDoubleClick);
                dayBox.PreviewDragEnter += new DragEventHandler(DayBox_PreviewDragEnter);
                dayBox.PreviewDragLeave += new DragEventHandler(DayBox_PreviewDragLeave);

                // Register a name scope locally for the week day box, so that it is independent of all
                // the other ones 
                NameScope.SetNameScope(dayBox, new NameScope());
                // Registered in the control's scope, which is where FindName on WeekViewGrid looks
                // the box up during a drop.
                this.RegisterName(dayBox.Name, dayBox);

                Grid.SetColumn(dayBox, i-1);
                WeekViewGrid.Children.Add(dayBox);

                if (_appointments != null)
                {
                    // Only timed items whose start and end fall on this same date go into the box;
                    // StartTime and EndTime must both have values here or reading .Value throws.
                    foreach (Appointment a in _appointments.FindAll(apt => apt.StartTime.Value.Date == dayBox.DisplayDate.Date && apt.EndTime.Value.Date == dayBox.DisplayDate.Date && apt.IsAllDay == false))
                    {
                        WeekViewAppointment aptView = CreateAppointment(a);

                        _appointmentBoxes.Add(aptView);
                        dayBox.DayAppointmentsStack.Children.Add(aptView);

                        // Register the child name in the the name scope of the day box it lives on
                        dayBox.RegisterName(aptView.Name, aptView);
                    }
                }
            }

            if (_appointments != null)
            {
                // Only all-day items overlapping this week: AddDaySpanAppointment clips each one to it.
                List<Appointment> daySpanAppointments = _appointments.FindAll(apt => apt.IsAllDay == true
                                                                                    && apt.StartTime.Value.Date <= EndDate.Date
                                                                                    && apt.EndTime.Value.Date >= StartDate.Date);

                // FindAll returned a new list, so the row packing below can remove items from it
                // without touching _appointments.
                AddDaySpanAppointments(daySpanAppointments);
            }
        }

        /// <summary>
        /// Packs all-day items into rows. The first pick in each row has no lower bound and takes
        /// the earliest remaining start, so every call to FillDaySpanRow removes at least one item
        /// and the loop ends once every item has a row.
        /// </summary>
        private void AddDaySpanAppointments(List<Appointment> daySpanAppointments)
        {
            int currentRow = 0;

            while (daySpanAppointments.Count > 0)
            {
                FillDaySpanRow(daySpanAppointments, currentRow);

                currentRow++;
            }
        }

        private void FillDaySpanRow(List<Appointment> daySpanAppointments, int row)
        {
            // First day the next bar in this row may start on; null until the row's first bar is
            // placed.
            DateTime? lastAppDate = null;
            Appointment curApp = null;

            while (daySpanAppointments.Count > 0)
            {
                curApp = null;

                // Picks, among items starting on or after lastAppDate, the one with the earliest
                // start date; on a tie the earlier item in the list wins, because later equal
                // starts are skipped.
                foreach (Appointment apt in daySpanAppointments)
                {
                    if (lastAppDate.HasValue 
                     && apt.StartTime.Value.Date < lastAppDate.Value.Date)
                        continue;

                    if (curApp != null 
                     && apt.StartTime.Value.Date >= curApp.StartTime.Value.Date)
                        continue;

                    curApp = apt;
                }

                // Nothing left fits after the last bar, so the row is finished and the remaining
                // items go to later rows.
                if (curApp == null)
                    return;

                AddDaySpanAppointment(curApp, row);

                daySpanAppointments.Remove(curApp);

                // The day after the placed item ends, so bars in one row never share a day.
                // Example: with Mon–Tue, Tue–Wed and Wed–Thu, row 0 takes Mon–Tue, then needs a
                // start of Wed or later and takes Wed–Thu, leaving Tue–Wed for row 1.
                lastAppDate = curApp.EndTime.Value.Date.AddDays(1);
            }
        }

        private void AddDaySpanAppointment(Appointment a, int row)
        {
            // Create the view
            WeekViewAppointment aptView = CreateAppointment(a);

            // FindIndex gives -1 when the date is outside this week, which is the case for bars
            // that began before StartDate or end after EndDate.
            int startCol = _dayBoxes.FindIndex(box => box.DisplayDate.Date == a.StartTime.Value.Date);
            int endCol = _dayBoxes.FindIndex(box => box.DisplayDate.Date == a.EndTime.Value.Date);

            // A bar continuing from an earlier week is pinned to the first column, and its left
            // margin and left corners are squared off so it reads as cut at the edge; the shadow
            // border copies the same shape.
            if (startCol == -1)
            {
                startCol = 0;

                aptView.BorderElement.Margin = new Thickness(0.0d, aptView.BorderElement.Margin.Top, aptView.BorderElement.Margin.Right, aptView.BorderElement.Margin.Bottom);
                aptView.BorderElement.CornerRadius = new CornerRadius(0.0d, aptView.BorderElement.CornerRadius.TopRight, aptView.BorderElement.CornerRadius.BottomRight, 0.0d);

                aptView.DropShadowBorder.Margin       = aptView.BorderElement.Margin;
                aptView.DropShadowBorder.CornerRadius = aptView.BorderElement.CornerRadius;
            }

            // Same treatment on the right side for a bar that runs past the week's last day:
            // pinned to column 6 with its right margin and right corners squared.
            if (endCol == -1)
            {
                endCol = 6;

                aptView.BorderElement.Margin = new Thickness(aptView.BorderElement.Margin.Left, aptView.BorderElement.Margin.Top, 0.0, aptView.BorderElement.Margin.Bottom);
                aptView.BorderElement.CornerRadius = new CornerRadius(aptView.BorderElement.CornerRadius.TopLeft, 0.0d, 0.0d, aptView.BorderElement.CornerRadius.BottomLeft);

                aptView.DropShadowBorder.Margin       = aptView.BorderElement.Margin;
                aptView.DropShadowBorder.CornerRadius = aptView.BorderElement.CornerRadius;
            }

            _appointmentBoxes.Add(aptView);

            // One Auto row is added per bar placed; row r is reached only after rows 0 to r-1 each
            // took a bar, so a definition for the current row exists once this one is added.
            RowDefinition rowD = new RowDefinition();
            rowD.Height = GridLength.Auto;
            MultiDayAppointmentGrid.RowDefinitions.Add(rowD);

            Grid.SetRow(aptView, row);
            Grid.SetColumn(aptView, startCol);
            // The span counts both end columns: a bar from column 2 to column 4 covers three
            // columns.
            Grid.SetColumnSpan(aptView, endCol - startCol + 1);
            MultiDayAppointmentGrid.Children.Add(aptView);

            // Registered in the all-day grid, not in a day box, so the day-box lookups in the drop
            // and ID-change handlers do not see these views.
            MultiDayAppointmentGrid.RegisterName(aptView.Name, aptView);

            // Add an extra top margin to all the day boxes to accomodate the appointment.
            foreach (WeekViewDayBox box in _dayBoxes.FindAll(box => ((box.DisplayDate.Date >=a.StartTime.Value.Date ) && (box.DisplayDate.Date <= a.EndTime.Value.Date))))
            {
                // Rows are filled in increasing order, so a later, higher row overwrites the value
                // and each box ends with one more than the deepest row touching its day;
                // LayoutUpdated sums that many row heights. Example: a day covered by bars in rows
                // 0 and 2 gets 3.
                box.AllDayRowsOffset = row + 1;
            }
        }

        private WeekViewAppointment CreateAppointment(Appointment a)
        {
            WeekViewAppointment aptView = new WeekViewAppointment();
            // The ID becomes part of the element name with ':' and '.' replaced by '_'; the drop
            // handler and Appointment_PropertyChanged rebuild the name the same way, so all three
            // must change together.
            aptView.Name = "Apt" + a.AppointmentID.Replace(":", "_").Replace(".", "_");

            // DataContext feeds the view's bindings, while the Appointment property is what the
            // mouse handlers read back.
            aptView.DataContext = a;
            aptView.Appointment = a;

            aptView.MouseDoubleClick += new MouseButtonEventHandler(Appointment_MouseDoubleClick);
            aptView.MouseDown += new MouseButtonEventHandler(Appointment_MouseDown);
            aptView.MouseMove += new MouseEventHandler(Appointment_MouseMove);

            return aptView;
        }


        #endregion

        #region Events

        // Date range changed 
        public event CalendarView.DateRangeChangedEventHandler 
            DateRangeChanged;

        // Request to create new appointments (from, say, double clicking the day cell)
        public event CalendarView.DayDoubleClickedEventHandler
            DayDoubleClicked;

        // Request to show the appointment that has been clicked
        public event CalendarView.AppointmentDoubleClickedEventHandler
            AppointmentDoubleClicked;

        // An appointment has been moved
        public event CalendarView.AppointmentMovedEventHandler
            AppointmentMoved;

        // Object has been dropped on
        public event CalendarView.ObjectDroppedEventHandler
            ObjectDropped;

        #endregion

        #region Java-Like Methods

        /// <summary>
        /// Captures the old bounds before SetupDates overwrites them, then reports old and new
        /// together. It does not rebuild the views; the grid keeps showing the previous week until
        /// BuildCalendarUI runs, for example when Appointments is set again.
        /// </summary>
        public void UpdateDateRange(DateTime newRepresentativeDate, int numberOfWeeks)
        {
            DateRangeChangedEventArgs args = new DateRangeChangedEventArgs();

            args.OldStartDate = _startDate;
            args.OldEndDate = _endDate;

            SetupDates(newRepresentativeDate, numberOfWeeks);

            args.NewStartDate = _startDate;
            args.NewEndDate = _endDate;

            // Raised without a null check, so a handler must be attached before navigation is
            // used.
            DateRangeChanged(this, args);
        }

        #endregion

        #region UI Element Event Handlers

        private void WeekGoPrev_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Moves the representative date back a week; SetupDates then snaps it to that week's
            // Sunday.
            UpdateDateRange(RepresentativeDate.AddDays(-7.0), 1);
        }

        private void WeekGoNext_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDateRange(RepresentativeDate.AddDays(7.0), 1);
        }

        private void Appointment_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double click on an appointment view asks listeners to show that
            // appointment.
            if (e.ChangedButton == MouseButton.Left && e.Source is WeekViewAppointment)
            {
                WeekViewAppointment aptView = (WeekViewAppointment)e.Source;

                AppointmentEventArgs args = new AppointmentEventArgs();
                args.Appointment = aptView.Appointment;

                // Raised without a null check; a subscriber is required.
                AppointmentDoubleClicked(this, args);

                e.Handled = true;
            }
        }

        public void ClearAppointmentSelections()
        {
            // Needs a prior BuildCalendarUI, since _appointmentBoxes is created there.
            SelectedAppointment = null;

            foreach (WeekViewAppointment aptView in _appointmentBoxes)
                aptView.IsSelected = false;
        }

        public void ClearDaySelections()
        {
            // Goes through the setters, which accept null.
            SelectionStart  = null;
            SelectionEnd    = null;

            foreach (WeekViewDayBox dayBox in _dayBoxes)
            {
                dayBox.IsSelected = false;
            }
        }

        private void Appointment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unselect dates first
            WeekViewAppointment aptView = (WeekViewAppointment)sender;

            // Both selections are cleared so that only the pressed appointment stays selected and
            // no day range remains highlighted.
            ClearDaySelections();
            ClearAppointmentSelections();

            // Select the one that got clicked
            aptView.IsSelected = true;
            SelectedAppointment = aptView.Appointment;

            aptView.Focus();

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Remembers where a left press began, in window coordinates, so the move handler
                // can apply the drag threshold.
                topWindow = Window.GetWindow(sender as DependencyObject);
                initialMousePosition = e.GetPosition(topWindow);
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                // The menu comes from resources; if none is found under this key, nothing opens.
                ContextMenu contextMenu = (ContextMenu)this.TryFindResource("appointmentContextMenu");

                if (contextMenu != null)
                    contextMenu.IsOpen = true;
            }
                        
            // Marking the event handled keeps the press from bubbling to the day box underneath,
            // whose handler would clear the appointment selection just made.
            e.Handled = true;
        }

        private void Appointment_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Locked appointments can be selected but are never dragged.
                if (SelectedAppointment != null && !SelectedAppointment.Locked)
                {
                    Point mousePosition = e.GetPosition(topWindow);

                    if (IsDragMovementBigEnough(initialMousePosition, mousePosition))
                    {
                        // The format name is the type's full name; HandleObjectDroppedOnGrid asks
                        // for the same name to tell a moved appointment apart from other dropped
                        // data. DoDragDrop does not return until the drag ends.
                        DataObject d = new DataObject(typeof(Appointment).FullName, SelectedAppointment);
                        DragDrop.DoDragDrop(sender as DependencyObject, d, DragDropEffects.Move);
                    }
                }

                e.Handled = true;
            }
        }

        private void UpdateSelectedDayBoxes()
        {
            foreach (WeekViewDayBox thisDay in _dayBoxes)
            {
                // Needs both selection bounds to have values; a box is selected when its date lies
                // inside the range, both ends included.
                if (thisDay.DisplayDate.Date >= _selectionStart.Value.Date && thisDay.DisplayDate.Date <= _selectionEnd.Value.Date)
                    thisDay.IsSelected = true;
                else
                    thisDay.IsSelected = false;
            }
        }

        private void DayBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WeekViewDayBox dayBox = (WeekViewDayBox)sender;
            // Becomes the anchor for a following drag-selection.
            _mouseDownDate = dayBox.DisplayDate.Date;

            // Pressing a day always drops any appointment highlight.
            ClearAppointmentSelections();

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A left press starts a new one-day selection on the pressed date.
                _selectionStart = _mouseDownDate;
                _selectionEnd = _mouseDownDate;

                UpdateSelectedDayBoxes();
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                // A right press keeps an existing selection when the pressed day falls inside it,
                // so the context menu acts on the whole range; pressing outside it, or with
                // nothing selected, selects just that day.
                if (!_selectionStart.HasValue)
                    _selectionStart = _mouseDownDate;

                if (!_selectionEnd.HasValue)
                    _selectionEnd = _mouseDownDate;

                if (dayBox.DisplayDate.Date < _selectionStart.Value.Date || dayBox.DisplayDate.Date > _selectionEnd.Value.Date)
                {
                    _selectionStart = _mouseDownDate;
                    _selectionEnd = _mouseDownDate;

                    UpdateSelectedDayBoxes();
                }

                if (e.RightButton == MouseButtonState.Pressed)
                {
                    ContextMenu contextMenu = (ContextMenu)this.TryFindResource("dayContextMenu");

                    if (contextMenu != null)
                        contextMenu.IsOpen = true;
                }
            }

        }

        private void DayBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                WeekViewDayBox dayBox = (WeekViewDayBox)sender;

                // Orders the bounds around the anchor: pressing Thursday and moving onto Monday
                // gives Monday to Thursday, while moving onto Saturday gives Thursday to Saturday.
                if (dayBox.DisplayDate < _mouseDownDate)
                {
                    _selectionStart = dayBox.DisplayDate;
                    _selectionEnd   = _mouseDownDate;
                }
                else
                {
                    _selectionStart = _mouseDownDate;
                    _selectionEnd = dayBox.DisplayDate;
                }

                UpdateSelectedDayBoxes();
            }
        }

        private void DayBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores double clicks whose original target lies inside an appointment view, which
            // has its own handler, so only empty parts of a day start a new appointment.
            if (e.ChangedButton == MouseButton.Left && e.Source is WeekViewDayBox && FindAncestor<WeekViewAppointment>((DependencyObject)e.OriginalSource) == null)  
            {
                WeekViewDayBox dayBox = (WeekViewDayBox)e.Source;

                NewAppointmentEventArgs args = new NewAppointmentEventArgs();

                // Proposes a two-hour slot from 10:00 to 12:00 on the clicked date;
                // DayDoubleClicked needs a subscriber, since it is raised without a null check.
                args.StartDate = new DateTime(dayBox.DisplayDate.Year, dayBox.DisplayDate.Month, dayBox.DisplayDate.Day, 10, 0, 0);
                args.EndDate   = args.StartDate.Value.AddHours(2);

                DayDoubleClicked(this, args);

                e.Handled = true;
            }
        }

        private void DayBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            ((WeekViewDayBox)sender).IsCurrentDragOver = true;
            e.Handled = true;
        }

        private void DayBox_PreviewDragLeave(object sender, DragEventArgs e)
        {
            ((WeekViewDayBox)sender).IsCurrentDragOver = false;
            e.Handled = true;
        }

        private void MultiDayAppointmentGrid_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // The all-day grid spans all seven columns, so the column comes from the pointer's x
            // offset. Example: a grid 700 wide gives 100 per column, and x = 250 maps to column 2,
            // the third day.
            Point pos = e.GetPosition((Grid)sender);

            double colWidth = MultiDayAppointmentGrid.ActualWidth / 7.0;
            int col = (int)(pos.X / colWidth);

            // Find the correct box that should be selected
            if (col >= 0 && col < _dayBoxes.Count)
            {
                WeekViewDayBox dayBox = _dayBoxes[col];

                DayBox_PreviewDragEnter(dayBox, e);
            }
        }

        private void MultiDayAppointmentGrid_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Point pos = e.GetPosition((Grid)sender);

            double colWidth = MultiDayAppointmentGrid.ActualWidth / 7.0;
            int col = (int)(pos.X / colWidth);

            // Find the correct box that should be selected
            if (col >= 0 && col < _dayBoxes.Count)
            {
                WeekViewDayBox dayBox = _dayBoxes[col];

                DayBox_PreviewDragLeave(dayBox, e);
            }
        }

        private void MultiDayAppointmentGrid_PreviewDragOver(object sender, DragEventArgs e)
        {
            Point pos = e.GetPosition((Grid)sender);

            double colWidth = MultiDayAppointmentGrid.ActualWidth / 7.0;
            int col = (int)(pos.X / colWidth);

            // Find the correct box that should be selected
            if (col >= 0 && col < _dayBoxes.Count)
            {
                // Enter and leave fire only at the grid's edges, so each drag-over re-highlights
                // the column under the pointer and clears all the others.
                for (int i = 0; i < _dayBoxes.Count; i++)
                {
                    if (i == col)
                        DayBox_PreviewDragEnter(_dayBoxes[i], e);
                    else
                        DayBox_PreviewDragLeave(_dayBoxes[i], e);
                }
            }
        }

        private void HandleObjectDroppedOnGrid(WeekViewDayBox dayBox, IDataObject data)
        {
            // Dropping outside every day box leaves everything unchanged.
            if (dayBox == null)
                return;


            // Drop the IsCurrentDragOver state of the box on which the drop
            // occurred, or we could get into trouble
            dayBox.IsCurrentDragOver = false;

            // With autoConvert off, only data stored under the appointment type's full name comes
            // back; anything else yields null and is passed on through ObjectDropped with the
            // target date.
            Appointment apt = (Appointment)data.GetData(typeof(Appointment).FullName, false);

            if (apt == null)
            {
                ObjectDroppedEventArgs args = new ObjectDroppedEventArgs();
                args.Data = data;

                args.DropDate = dayBox.DisplayDate.Date;
                ObjectDropped(this, args);
            }
            else
            {
                // Appointments without a start time are left as they are.
                if (apt.StartTime.HasValue)
                {
                    if (apt.IsAllDay)
                    {
                        DateTime oldStart = apt.StartTime.Value;
                        DateTime oldEnd = apt.EndTime.Value;

                        // Whole-day offset from the current start to the target day; adding it to
                        // both ends keeps the times of day and the length. Example: an item from
                        // Tuesday to Wednesday dropped on Friday gets 3 and runs Friday to
                        // Saturday.
                        int diff = dayBox.DisplayDate.Date.Subtract(apt.StartTime.Value.Date).Days;

                        apt.StartTime = apt.StartTime.Value.AddDays(diff);
                        apt.EndTime   = apt.EndTime.Value.AddDays(diff);

                        AppointmentMovedEventArgs args = new AppointmentMovedEventArgs();

                        args.Appointment = apt;
                        args.OldStartDate = oldStart;
                        args.OldEndDate = oldEnd;
                        args.NewStartDate = apt.StartTime.Value;
                        args.NewEndDate = apt.EndTime.Value;

                        // Bars may change rows after the move, so every view is rebuilt before
                        // listeners hear of it.
                        BuildCalendarUI();

                        AppointmentMoved(this, args);
                    }
                    else
                    {
                        // The view is found through its old day box by the name BuildCalendarUI
                        // gave it; if the start date is outside this week, no box matches and the
                        // drop changes nothing.
                        WeekViewDayBox oldBox = (WeekViewDayBox)WeekViewGrid.FindName("DayBox_" + apt.StartTime.Value.Date.ToString("MMMd"));

                        if (oldBox != null)
                        {
                            WeekViewAppointment aptView = (WeekViewAppointment)oldBox.FindName("Apt" + apt.AppointmentID.Replace(":", "_").Replace(".", "_"));

                            // First, remove the appoinment from the view from its current group box
                            oldBox.DayAppointmentsStack.Children.Remove(aptView);
                            oldBox.UnregisterName(aptView.Name);

                            // Now, update the begin/end dates and move the appointment view to 
                            // its new stack
                            int dayDiff = dayBox.DisplayDate.Date.Subtract(apt.StartTime.Value.Date).Days;

                            // Same whole-day shift as for all-day items, so times of day and
                            // length are kept.
                            apt.StartTime = apt.StartTime.Value.AddDays(dayDiff);
                            apt.EndTime = apt.EndTime.Value.AddDays(dayDiff);

                            // Finally, move the whole thing to its new group
                            dayBox.DayAppointmentsStack.Children.Add(aptView);

                            // Re-register the name in the new day box 
                            dayBox.RegisterName(aptView.Name, aptView);

                            AppointmentMovedEventArgs args = new AppointmentMovedEventArgs();

                            args.Appointment = apt;
                            // Old bounds are reported as the old box's date at midnight, not as
                            // the appointment's original start and end times.
                            args.OldStartDate = oldBox.DisplayDate;
                            args.OldEndDate   = oldBox.DisplayDate;
                            args.NewStartDate = apt.StartTime.Value;
                            args.NewEndDate   = apt.EndTime.Value;

                            AppointmentMoved(this, args);
                        }
                    }
                }
            }
        }

        private void WeekViewGrid_PreviewDrop(object sender, DragEventArgs e)
        {
            // The drop may land on any element inside a day box, including an appointment view, so
            // the visual tree is walked up to the box; the result is null when the drop falls
            // outside every box.
            WeekViewDayBox dayBox = FindAncestor<WeekViewDayBox>((DependencyObject)e.OriginalSource);

            HandleObjectDroppedOnGrid(dayBox, e.Data);

            e.Handled = true;
        }

        private void MultiDayAppointmentGrid_PreviewDrop(object sender, DragEventArgs e)
        {
            
            Point pos = e.GetPosition((Grid)sender);

            double colWidth = MultiDayAppointmentGrid.ActualWidth / 7.0;
            // Same column arithmetic as the drag-enter handler: the pointer's x offset divided by
            // one seventh of the grid's width.
            int col = (int)(pos.X / colWidth);

            // Find the correct box that should be selected
            if (col >= 0 && col < _dayBoxes.Count)
            {
                WeekViewDayBox dayBox = _dayBoxes[col];

                HandleObjectDroppedOnGrid(dayBox, e.Data);

                // Marked handled only when the pointer fell within one of the seven columns.
                e.Handled = true;
            }
        }

        public void Appointment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Element names embed the appointment ID, so when the ID changes the registered name
            // has to follow, or later lookups by the new ID fail.
            if (e.PropertyName == "AppointmentID")
            {
                Appointment apt = (Appointment)sender;

                // PreviousAppointmentID yields the name that is still registered.
                string oldID = apt.PreviousAppointmentID;
                string newID = apt.AppointmentID;

                // Find the day and the appointmentview corresponding to the appointment
                // since the day will hold the name scoping for the appointment box
                // within it.

                WeekViewDayBox dayBox = null;
                WeekViewAppointment aptView = null;

                // Searches only the day boxes' scopes, stopping at the first box that holds the
                // old name.
                foreach (WeekViewDayBox box in _dayBoxes)
                {
                    aptView = (WeekViewAppointment)box.FindName("Apt" + oldID.Replace(":", "_").Replace(".", "_"));

                    if (aptView != null)
                    {
                        dayBox = box;
                        break;
                    }
                }

                if (dayBox != null)
                {
                    dayBox.UnregisterName("Apt" + oldID.Replace(":", "_").Replace(".", "_"));
                    // The same view object is kept; only the name it is registered under changes.
                    dayBox.RegisterName("Apt" + newID.Replace(":", "_").Replace(".", "_"), aptView);
                }
            }
        }

        #endregion

        #region Utility/Helper Methods

        public static bool IsDragMovementBigEnough(Point initialMousePosition, Point currentPosition)
        {
            // Reaching the system's minimum drag distance on either axis is enough. Example: with
            // a minimum of 4 on both axes, moving 3 across and 5 down qualifies.
            return (Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance);
        }

        public static T FindAncestor<T>(DependencyObject current)
           where T : DependencyObject
        {
            // Tests the starting object itself first, then follows visual parents; returns null
            // once the root is passed without a match.
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        public void SetDateBackgroundBrush(DateTime date, Brush brush)
        {
            foreach (WeekViewDayBox box in _dayBoxes)
            {
                // DisplayDate holds a midnight value, so the time of the given date is dropped
                // before comparing; only the matching box changes, nothing happens for a date
                // outside the week, and a prior BuildCalendarUI is needed.
                if (box.DisplayDate == date.Date)
                {
                    box.DayBrush = brush;
                    break;
                }
            }
        }

        #endregion


        private void MultiDayAppointmentGrid_LayoutUpdated(object sender, EventArgs e)
        {
            // Runs after layout passes; _dayBoxes is null until the first build.
            if (_dayBoxes != null)
            {
                foreach (WeekViewDayBox dayBox in _dayBoxes)
                {
                    double offset = 0.0d;

                    // Adds up the actual heights of the all-day rows above this day, so its timed
                    // appointments start below the deepest bar covering it. Example:
                    // AllDayRowsOffset 2 with rows 22 and 18 high gives a top margin of 40.
                    for (int i = 0; i < dayBox.AllDayRowsOffset; i++)
                    {
                        offset += MultiDayAppointmentGrid.RowDefinitions[i].ActualHeight;
                    }

                    dayBox.DayAppointmentsStack.Margin = new Thickness(0.0d, offset, 0.0d, 0.0d);
                }
            }
        }

    }
}
