/*
 * Renders a calendar grid of full Sunday-to-Saturday weeks covering either one month or a chosen
 * number of weeks, and handles selection, drag-and-drop and double-clicks on it. SetupDates works
 * out the visible range, and BuildCalendarUI then rebuilds every week row, day box and appointment
 * element from the Appointments list. Timed appointments go into their day's stack, while all-day
 * appointments are packed into rows of bars per week. Day boxes and timed appointments are
 * registered by name, and the drop and rename handlers later look them up by those names. Changes
 * are reported to the host through events rather than by changing stored data, except that dropped
 * appointments get their times shifted in place.
 */
namespace Calendar.UserControls.MonthView
{
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Text;
  using CalendarView;

  /// <summary>
  /// Interaction logic for MonthView.xaml
  /// </summary>
  public partial class MonthView : UserControl, ICalendarView
  {
    private DateTime _representativeDate;
    private int _numberOfWeeks;
    private DateTime _startDate;
    private DateTime _endDate;
    /// <summary>
    /// Padded end date before the optional extra week is added; a month-mode end that stays in the
    /// representative month means the month's last day is a Saturday, which is when the "show first
    /// week" option applies.
    /// </summary>
    private DateTime _naturalEndDate;
    /// <summary>
    /// Both selection ends are whole dates, and the mouse handlers keep SelectionStart no later
    /// than SelectionEnd.
    /// </summary>
    private DateTime? _selectionStart;
    private DateTime? _selectionEnd;
    private Appointment _selectedAppointment;

    private List<Appointment> _appointments;

    private List<MonthViewDayBox> _dayBoxes;
    private List<MonthViewWeek> _weekRows;
    /// <summary>
    /// Every appointment element created in the last build, both timed and all-day, so that
    /// selection can be cleared across all of them.
    /// </summary>
    private List<MonthViewAppointment> _appointmentBoxes;

    /// <summary>
    /// Recorded on left mouse down over an appointment and compared on mouse move to decide when a
    /// drag starts.
    /// </summary>
    private Point initialMousePosition;
    private Window topWindow;

    public event DateRangeChangedEventHandler DateRangeChanged;
    public event DayDoubleClickedEventHandler DayDoubleClicked;
    public event AppointmentDoubleClickedEventHandler AppointmentDoubleClicked;
    public event AppointmentMovedEventHandler AppointmentMoved;
    public event ObjectDroppedEventHandler ObjectDropped;

    public MonthView()
    {
      // Runs before InitializeComponent, so the checkbox is still null and SetupDates skips the
      // extra-week check; the initial view is today's month.
      this.SetupDates(DateTime.Today, -1);
      InitializeComponent();
    }

    /// <summary>
    /// A numberOfWeeks of -1 means month mode; any other value shows that many weeks counted from
    /// representativeDate.
    /// </summary>
    private void SetupDates(DateTime representativeDate, int numberOfWeeks)
    {
      this.RepresentativeDate = representativeDate;
      this.NumberOfWeeks = numberOfWeeks;
      if (numberOfWeeks == -1)
      {
        this.StartDate = new DateTime(representativeDate.Year, representativeDate.Month, 1);
        this.EndDate = this.StartDate.AddMonths(1).AddDays(-1);
      }
      else
      {
        this.StartDate = representativeDate;
        // Example: numberOfWeeks 2 with a Wednesday gives an end one week later, also a Wednesday;
        // the padding below then pulls the start back 3 days to Sunday and pushes the end forward
        // 3 days to Saturday, giving 14 days.
        this.EndDate = representativeDate.AddDays(7 * (numberOfWeeks - 1));
      }

      // force full weeks.
      switch (this.StartDate.DayOfWeek)
      {
        case DayOfWeek.Monday :
          this.StartDate = this.StartDate.AddDays(-1).Date;
          break;
        case DayOfWeek.Tuesday :
          this.StartDate = this.StartDate.AddDays(-2).Date;
          break;
        case DayOfWeek.Wednesday :
          this.StartDate = this.StartDate.AddDays(-3).Date;
          break;
        case DayOfWeek.Thursday :
          this.StartDate = this.StartDate.AddDays(-4).Date;
          break;
        case DayOfWeek.Friday :
          this.StartDate = this.StartDate.AddDays(-5).Date;
          break;
        case DayOfWeek.Saturday :
          this.StartDate = this.StartDate.AddDays(-6).Date;
          break;
        case DayOfWeek.Sunday:
          break;
      }

      // Moves the end forward to the following Saturday, so the view always has a whole number of
      // weeks.
      switch (this.EndDate.DayOfWeek)
      {
        case DayOfWeek.Sunday :
          this.EndDate = this.EndDate.AddDays(6);
          break;
        case DayOfWeek.Monday :
          this.EndDate = this.EndDate.AddDays(5).Date;
          break;
        case DayOfWeek.Tuesday :
          this.EndDate = this.EndDate.AddDays(4).Date;
          break;
        case DayOfWeek.Wednesday :
          this.EndDate = this.EndDate.AddDays(3).Date;
          break;
        case DayOfWeek.Thursday :
          this.EndDate = this.EndDate.AddDays(2).Date;
          break;
        case DayOfWeek.Friday :
          this.EndDate = this.EndDate.AddDays(1).Date;
          break;
        case DayOfWeek.Saturday :
          break;
      }

      _naturalEndDate = this.EndDate;
      // The null check covers the call from the constructor, which runs before the checkbox
      // exists.
      if (numberOfWeeks == -1 &&
          ((_naturalEndDate.Month == this.RepresentativeDate.Month) &&
           ShowFirstWeekOfNextMonthCheckbox != null))
      {
        if (ShowFirstWeekOfNextMonthCheckbox.IsChecked.Value)
        {
          // Adds the next month's first week only when the month ends exactly on a Saturday and
          // the user asked for it.
          this.EndDate = this.EndDate.AddDays(7);
        }
      }
    }

    public DateTime StartDate
    {
      get { return this._startDate; }
      set
      {
        // These setters only store the value and raise no notification; the view changes only when
        // BuildCalendarUI runs again.
        if (this._startDate != value)
        {
          this._startDate = value;
        }
      }
    }

    public DateTime EndDate
    {
      get { return this._endDate; }
      set
      {
        if (this._endDate != value)
        {
          this._endDate = value;
        }
      }
    }

    public DateTime RepresentativeDate
    {
      get { return this._representativeDate; }
      set
      {
        if (this._representativeDate != value)
        {
          this._representativeDate = value;
        }
      }
    }

    public int NumberOfWeeks
    {
      get { return this._numberOfWeeks; }
      set
      {
        if (this._numberOfWeeks != value)
        {
          this._numberOfWeeks = value;
        }
      }
    }

    public DateTime? SelectionStart
    {
      get { return _selectionStart; }
      set
      {
        if (_selectionStart != value)
        {
          // Any time part is dropped so that selection comparisons work on whole days.
          if (value.HasValue)
            _selectionStart = value.Value.Date;
          else
            _selectionStart = null;
        }
      }
    }

    public DateTime? SelectionEnd
    {
      get { return _selectionEnd; }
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
      get { return _selectedAppointment; }
      set
      {
        if (_selectedAppointment != value)
        {
          _selectedAppointment = value;
        }
      }
    }

    /// <summary>
    /// Assigning the list rebuilds the whole view at once.
    /// </summary>
    public List<Appointment> Appointments
    {
      get { return _appointments; }
      set
      {
        _appointments = value;
        BuildCalendarUI();
      }
    }

    /// <summary>
    /// _appointments must already have been assigned, because this adds to the existing list.
    /// </summary>
    public void AddAppointmentAndRebuild(Appointment appointment)
    {
      _appointments.Add(appointment);
      BuildCalendarUI();
    }

    public void RemoveAppointmentAndRebuild(Appointment appointment)
    {
      // The view is rebuilt only when the appointment was actually in the list.
      if (_appointments.Remove(appointment))
      {
        BuildCalendarUI();
      }
    }

    /// <summary>
    /// Discards every child element and recreates the view from the current dates and appointments,
    /// so any state held on the old day boxes, such as selection or a custom brush, is lost.
    /// </summary>
    public void BuildCalendarUI()
    {
      // Because SetupDates pads to full weeks this is always a multiple of 7, such as 35 or 42 in
      // month mode.
      int daysInView = (int)this.EndDate.Subtract(this.StartDate).TotalDays + 1;
      // Always 0 after SetupDates, since StartDate is a Sunday.
      int startOffset = (int)Enum.ToObject(typeof(DayOfWeek), _startDate.DayOfWeek);
      int weekRow = 0;

      MonthViewGrid.Children.Clear();
      // A fresh name scope is needed because RegisterName fails on a name that is already
      // registered, and the day box names from the last build would otherwise still be there.
      NameScope.SetNameScope(this, new NameScope());
      _weekRows = new List<MonthViewWeek>();
      _dayBoxes = new List<MonthViewDayBox>();
      _appointmentBoxes = new List<MonthViewAppointment>();

      AddRowsToMonthGrid(daysInView, startOffset);

      // Set display month
      if (NumberOfWeeks == -1)
      {
        DateRangeLabel.Content = RepresentativeDate.ToString("MMMM yyyy");
      }
      else
      {
        // Builds the start month and day, the start year only when the years differ, then the end
        // month only when the month or year differs, then the end day and year.
        StringBuilder dateRangeBuilder = new StringBuilder();
        dateRangeBuilder.Append(this.StartDate.ToString("MMMM d"));
        if (this.StartDate.Year != this.EndDate.Year)
        {
          dateRangeBuilder.Append(", ");
          dateRangeBuilder.Append(this.StartDate.ToString("yyyy"));
        }
        dateRangeBuilder.Append(" - ");
        if ((this.StartDate.Month != this.EndDate.Month) ||
            (this.StartDate.Year != this.EndDate.Year))
        {
          dateRangeBuilder.Append(this.EndDate.ToString("MMMM"));
          dateRangeBuilder.Append(" ");
        }
        dateRangeBuilder.Append(this.EndDate.ToString("d', 'yyyy"));
        DateRangeLabel.Content = dateRangeBuilder.ToString();
      }

      // Offers the extra week only in month mode when the month ends on a Saturday; the label
      // names the following month.
      if ((NumberOfWeeks == -1) &&
          (_naturalEndDate.Month == RepresentativeDate.Month))
      {
        ShowFirstWeekOfNextMonthCheckbox.Visibility = Visibility.Visible;
        ShowFirstWeekOfNextMonthCheckbox.Content = 
          "Show first week of " +
          RepresentativeDate.AddMonths(1).ToString("MMMM");
      }
      else
      {
        ShowFirstWeekOfNextMonthCheckbox.Visibility = Visibility.Collapsed;
      }

      // The first week row is created before the loop; the loop starts a new row each time a
      // Sunday is reached.
      MonthViewWeek weekRowView = new MonthViewWeek();
      Grid.SetRow(weekRowView, weekRow);
      MonthViewGrid.Children.Add(weekRowView);
      _weekRows.Add(weekRowView);

      for (int i = 1; i <= daysInView; i++)
      {
        MonthViewDayBox dayBox = new MonthViewDayBox();

        // IEEERemainder is zero exactly when i+startOffset-1 is a multiple of 7; with startOffset
        // 0, days 8, 15, 22 and so on open new rows.
        if (i!=1 && Math.IEEERemainder(i+startOffset-1, 7) == 0)
        {
          weekRowView = new MonthViewWeek();
          weekRow++;
          Grid.SetRow(weekRowView, weekRow);
          MonthViewGrid.Children.Add(weekRowView);
          _weekRows.Add(weekRowView);
        }

        _dayBoxes.Add(dayBox);
        weekRowView.DayBoxes.Add(dayBox);

        // Day i shows StartDate plus i-1 days, so day 1 is the first Sunday of the view.
        dayBox.DisplayDate = this.StartDate.AddDays(i - 1).Date;
        // This name is how HandleObjectDroppedOnGrid later finds the day an appointment was on.
        dayBox.Name = "DayBox_" + dayBox.DisplayDate.ToString("MMMd");
        if (i == 1)
        {
          dayBox.IsFirstInView = true;
        }
        if ((dayBox.DisplayDate.Month == RepresentativeDate.Month) &&
           (dayBox.DisplayDate.Year == RepresentativeDate.Year))
        {
          dayBox.IsInMainMonth = true;
        }

        dayBox.MouseDown += new MouseButtonEventHandler(DayBox_MouseDown);
        dayBox.MouseMove += new MouseEventHandler(DayBox_MouseMove);
        dayBox.MouseDoubleClick += new MouseButtonEventHandler(DayBox_MouseDoubleClick);
        dayBox.PreviewDragEnter += new DragEventHandler(DayBox_PreviewDragEnter);
        dayBox.PreviewDragLeave += new DragEventHandler(DayBox_PreviewDragLeave);
        // Each day box gets its own name scope so that the timed appointments in its stack are
        // registered, found and unregistered per day.
        NameScope.SetNameScope(dayBox, new NameScope());
        this.RegisterName(dayBox.Name, dayBox);

        // With startOffset 0 this is the position within the week: day 8 is in week row 1, so its
        // column is 8 - 7 - 1 = 0.
        Grid.SetColumn(dayBox, i - (weekRow * 7) + startOffset - 1);
        weekRowView.WeekRowGrid.Children.Add(dayBox);

        if (_appointments != null && _appointments.Count>0)
        {
          // Only timed appointments that start and end on this day go into the day's stack, and
          // StartTime and EndTime must both have values; all-day appointments are laid out per
          // week below.
          foreach (Appointment apt in _appointments.FindAll(apt => ((apt.StartTime.Value.Date == dayBox.DisplayDate.Date) &&
                                                                    (apt.EndTime.Value.Date == dayBox.DisplayDate.Date) &&
                                                                    (!apt.IsAllDay))))
          {
            MonthViewAppointment appointmentBox = CreateAppointment(apt);
            _appointmentBoxes.Add(appointmentBox);

            dayBox.DayAppointmentsStack.Children.Add(appointmentBox);
            dayBox.RegisterName(appointmentBox.Name, appointmentBox);
          }
        }
      }

      // Append Day-Span Appointments
      if (_weekRows != null)
      {
        // Drop and drag handlers go on each week's grids as well, because drops can land on the
        // day area or on the all-day bar area above it.
        foreach (MonthViewWeek w in _weekRows)
        {
          w.WeekRowGrid.PreviewDrop += new DragEventHandler(WeekRowGrid_PreviewDrop);

          w.MultiDayAppointmentGrid.PreviewDragEnter += new DragEventHandler(MultiDayAppointmentGrid_PreviewDragEnter);
          w.MultiDayAppointmentGrid.PreviewDragOver += new DragEventHandler(MultiDayAppointmentGrid_PreviewDragOver);
          w.MultiDayAppointmentGrid.PreviewDragLeave += new DragEventHandler(MultiDayAppointmentGrid_PreviewDragLeave);
          w.MultiDayAppointmentGrid.PreviewDrop += new DragEventHandler(MultiDayAppointmentGrid_PreviewDrop);

          if (_appointments != null)
          {
            // Each week row holds exactly 7 day boxes, so indexes 0 and 6 are its Sunday and
            // Saturday.
            DateTime weekStartDate = w.DayBoxes[0].DisplayDate.Date;
            DateTime weekEndDate = w.DayBoxes[6].DisplayDate.Date;

            // Selects every all-day appointment that overlaps this week, including ones that
            // started in an earlier week or end in a later one.
            List<Appointment> daySpanAppointments = _appointments.FindAll(apt => apt.IsAllDay &&
                                                                                 apt.StartTime.Value.Date <= weekEndDate &&
                                                                                 apt.EndTime.Value.Date >= weekStartDate);
            AddDaySpanAppointments(w, daySpanAppointments);
          }
        }
      }
    }

    /// <summary>
    /// Fills one bar row at a time until every appointment is placed; the list passed in is emptied
    /// in the process.
    /// </summary>
    private void AddDaySpanAppointments(MonthViewWeek monthViewWeek, List<Appointment> daySpanAppointments)
    {
      int row = 0;
      while (daySpanAppointments.Count>0)
      {
        FillDaySpanRow(monthViewWeek, daySpanAppointments, row);
        row++;
      }
    }

    /// <summary>
    /// Packs non-overlapping appointments into one row, greedily: each pass takes the
    /// earliest-starting appointment that starts after the last one placed has ended. Example: A
    /// runs Monday to Tuesday, B Wednesday to Thursday and C Tuesday to Friday; row 0 takes A and
    /// then B, and C goes to row 1.
    /// </summary>
    private void FillDaySpanRow(MonthViewWeek monthViewWeek, List<Appointment> daySpanAppointments, int row)
    {
      DateTime? lastAddedStartDate = null;
      Appointment aptToAdd = null;

      while (daySpanAppointments.Count>0)
      {
        aptToAdd = null;
        foreach (Appointment apt in daySpanAppointments)
        {
          // On the first pass nothing has been placed, so the earliest appointment is always taken
          // and each row gets at least one, which lets the outer loop finish.
          if (lastAddedStartDate.HasValue)
          {
            if (apt.StartTime.Value.Date < lastAddedStartDate.Value.Date)
              continue;
          }
          if (aptToAdd != null)
          {
            // When start dates are equal, the one earlier in the list is kept.
            if (apt.StartTime.Value.Date >= aptToAdd.StartTime.Value.Date)
              continue;
          }
          aptToAdd = apt;
        }
        if (aptToAdd == null)
          return;
        AddDaySpanAppointment(monthViewWeek, aptToAdd, row);
        daySpanAppointments.Remove(aptToAdd);
        // The next appointment in this row must start on the day after this one ends.
        lastAddedStartDate = aptToAdd.EndTime.Value.Date.Date.AddDays(1);
      }
    }

    private void AddDaySpanAppointment(MonthViewWeek monthViewWeek, Appointment a, int row)
    {
      MonthViewAppointment monthViewAppointment = CreateAppointment(a);

      // -1 here means the appointment starts before this week or ends after it.
      int startPos = monthViewWeek.DayBoxes.FindIndex(box => (box.DisplayDate.Date == a.StartTime.Value.Date));
      int endPos = monthViewWeek.DayBoxes.FindIndex(box => (box.DisplayDate.Date == a.EndTime.Value.Date));

      // For an appointment continuing from an earlier week, the bar is pinned to Sunday and its
      // left margin and corners are squared off, so it reads as running on past the row's edge;
      // the drop shadow copies the same shape.
      if (startPos == -1)
      {
        startPos = 0;
        monthViewAppointment.BorderElement.Margin = new Thickness(0, monthViewAppointment.BorderElement.Margin.Top, monthViewAppointment.BorderElement.Margin.Right, monthViewAppointment.BorderElement.Margin.Bottom);
        monthViewAppointment.BorderElement.CornerRadius = new CornerRadius(0, monthViewAppointment.BorderElement.CornerRadius.TopRight, monthViewAppointment.BorderElement.CornerRadius.BottomRight, 0);
        monthViewAppointment.DropShadowBorder.Margin = monthViewAppointment.BorderElement.Margin;
        monthViewAppointment.DropShadowBorder.CornerRadius = monthViewAppointment.BorderElement.CornerRadius;
      }
      // The same squaring-off is applied on the right for an appointment continuing into a later
      // week, pinned to Saturday.
      if (endPos == -1)
      {
        endPos = 6;
        monthViewAppointment.BorderElement.Margin = new Thickness(monthViewAppointment.BorderElement.Margin.Left, monthViewAppointment.BorderElement.Margin.Top, 0, monthViewAppointment.BorderElement.Margin.Bottom);
        monthViewAppointment.BorderElement.CornerRadius = new CornerRadius(monthViewAppointment.BorderElement.CornerRadius.TopLeft, 0, 0, monthViewAppointment.BorderElement.CornerRadius.BottomLeft);
        monthViewAppointment.DropShadowBorder.Margin = monthViewAppointment.BorderElement.Margin;
        monthViewAppointment.DropShadowBorder.CornerRadius = monthViewAppointment.BorderElement.CornerRadius;
      }

      _appointmentBoxes.Add(monthViewAppointment);
      // One Auto row is added for each appointment, so the grid always has at least row+1 row
      // definitions when this bar is placed; extra Auto rows with no content take no height.
      RowDefinition r = new RowDefinition();
      r.Height = GridLength.Auto;
      monthViewWeek.MultiDayAppointmentGrid.RowDefinitions.Add(r);

      Grid.SetRow(monthViewAppointment, row);
      Grid.SetColumn(monthViewAppointment, startPos);
      // Example: Tuesday to Thursday gives column 2 spanning 3 columns.
      Grid.SetColumnSpan(monthViewAppointment, endPos - startPos + 1);

      monthViewWeek.MultiDayAppointmentGrid.Children.Add(monthViewAppointment);
      monthViewWeek.MultiDayAppointmentGrid.RegisterName(monthViewAppointment.Name, monthViewAppointment);

      // Rows are filled in increasing order, so each covered day ends up holding the number of bar
      // rows above its lowest bar; MonthViewGrid_LayoutUpdated uses this to push the day's stack
      // below the bars.
      foreach (MonthViewDayBox box in monthViewWeek.DayBoxes.FindAll(box => ((box.DisplayDate.Date >= a.StartTime.Value.Date) &&
                                                                  (box.DisplayDate.Date <= a.EndTime.Value.Date))))
      {
        box.AllDayRowsOffset = row + 1;
      }
    }

    private MonthViewAppointment CreateAppointment(Appointment a)
    {
      MonthViewAppointment monthViewAppointment =
        new MonthViewAppointment()
        {
          Name = "Apt" + a.AppointmentID.Replace(":", "_").Replace(".", "_"),
          DataContext = a,
          Appointment = a
        };
      monthViewAppointment.MouseDoubleClick += new MouseButtonEventHandler(Appointment_MouseDoubleClick);
      monthViewAppointment.MouseDown += new MouseButtonEventHandler(Appointment_MouseDown);
      monthViewAppointment.MouseMove += new MouseEventHandler(Appointment_MouseMove);
      return monthViewAppointment;
    }

    /// <summary>
    /// Determine how many rows should display in the MonthGrid
    /// </summary>
    private void AddRowsToMonthGrid(int DaysInMonth, int OffSetDays)
    {
      MonthViewGrid.RowDefinitions.Clear();
      GridLength rowHeight =
        new GridLength(
          60,
          GridUnitType.Star);

      // Last grid row for display in current month
      int LastRowDaysInCurrentMonth = 7 -
                                      (int)Enum.ToObject(
                                        typeof(DayOfWeek),
                                        _startDate.AddDays(
                                          DaysInMonth - 1)
                                          .DayOfWeek) + 1;
      // Example: 35 days, offset 0 and 2 give 37 / 7 = 5 rows in integer division; 42 days give 6,
      // so with full weeks this is always one row per week.
      for (int i = 1;
               i <= (int)
                    ((DaysInMonth +
                      OffSetDays +
                      LastRowDaysInCurrentMonth) / 7);
               i++)
      {
        RowDefinition rowDef = new RowDefinition();
        rowDef.Height = rowHeight;
        MonthViewGrid.RowDefinitions.Add(rowDef);
      }
    }

    /// <summary>
    /// Recomputes the range and reports old and new bounds through DateRangeChanged; it does not
    /// rebuild the view itself. The event is invoked directly, so a handler must be attached before
    /// this is called.
    /// </summary>
    public void UpdateDateRange(DateTime newRepresentativeDate, int numberOfWeeks)
    {
      DateRangeChangedEventArgs changedEvent = new DateRangeChangedEventArgs();
      changedEvent.OldStartDate = this._startDate;
      changedEvent.OldEndDate = this._endDate;

      this.SetupDates(newRepresentativeDate, numberOfWeeks);

      changedEvent.NewStartDate = this._startDate;
      changedEvent.NewEndDate = this._endDate;

      DateRangeChanged(this, changedEvent);
    }

    #region Control Events
    /// <summary>
    /// Steps back one month in month mode, otherwise one week, keeping the same number of weeks.
    /// </summary>
    private void GoPrevImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      DateTime newRepresentativeDate = this.RepresentativeDate;
      if (NumberOfWeeks == -1)
      {
        newRepresentativeDate = this.RepresentativeDate.AddMonths(-1);
      }
      else
      {
        newRepresentativeDate = this.RepresentativeDate.AddDays(-7);
      }
      this.UpdateDateRange(newRepresentativeDate, NumberOfWeeks);
    }

    private void GoNextImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      DateTime newRepresentativeDate = this.RepresentativeDate;
      if (NumberOfWeeks == -1)
      {
        newRepresentativeDate = this.RepresentativeDate.AddMonths(1);
      }
      else
      {
        newRepresentativeDate = this.RepresentativeDate.AddDays(7);
      }
      this.UpdateDateRange(newRepresentativeDate, NumberOfWeeks);
    }

    private void Appointment_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Only a left double-click whose source is the appointment element itself raises
      // AppointmentDoubleClicked, and marking it handled keeps the day box underneath from
      // treating it as a request for a new appointment.
      if (e.ChangedButton == MouseButton.Left && e.Source is MonthViewAppointment)
      {
        MonthViewAppointment apt = (MonthViewAppointment)e.Source;
        AppointmentEventArgs ea = new AppointmentEventArgs();
        ea.Appointment = apt.Appointment;

        this.AppointmentDoubleClicked(this, ea);
        e.Handled = true;
      }
    }

    public void ClearAppointmentSelections()
    {
      SelectedAppointment = null;
      foreach (MonthViewAppointment a in _appointmentBoxes)
      {
        a.IsSelected = false;
      }
    }

    public void ClearDaySelections()
    {
      // Selection is cleared to null, so UpdateSelectedDayBoxes must not run until both ends are
      // set again.
      SelectionStart = SelectionEnd = null;
      foreach (MonthViewDayBox d in _dayBoxes)
      {
        d.IsSelected = false;
      }
    }

    private void Appointment_MouseDown(object sender, MouseButtonEventArgs e)
    {
      MonthViewAppointment a = (MonthViewAppointment)sender;
      // Selecting an appointment clears any selected days and other appointments, so only one item
      // is selected at a time.
      ClearDaySelections();
      ClearAppointmentSelections();
      a.IsSelected = true;
      SelectedAppointment = a.Appointment;
      a.Focus();

      // Setup stuff to track the mouse during dragging
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        // The window and starting position are the reference that Appointment_MouseMove compares
        // against before starting a drag.
        topWindow = Window.GetWindow(sender as DependencyObject);
        initialMousePosition = e.GetPosition(topWindow);
      }
      else if (e.RightButton == MouseButtonState.Pressed)
      {
        // TryFindResource returns null when no menu with this key is defined, in which case
        // nothing opens.
        ContextMenu c = (ContextMenu)TryFindResource("appointmentContextMenu");
        if (c != null)
        {
          c.IsOpen = true;
        }
      }
      // Marks the event handled so the day box that contains this appointment does not also run
      // its own mouse-down selection logic.
      e.Handled = true;
    }

    private void Appointment_MouseMove(object sender, MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        // Check the distance the mouse has traveled from the initial position
        // when we started dragging
        if (SelectedAppointment != null &&
            SelectedAppointment.Locked!=true &&
            IsDragMovementBigEnough(initialMousePosition, e.GetPosition(topWindow)))
        {
          // The data is keyed by the Appointment type's full name, which is the format
          // HandleObjectDroppedOnGrid reads back to tell appointments from other dropped data.
          DataObject dragData = new DataObject(typeof(Appointment).FullName, this.SelectedAppointment);
          // DoDragDrop blocks until the drop completes or is cancelled.
          DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
        }
        e.Handled = true;
      }
    }
    
    /// <summary>
    /// Marks every day between the two selection ends inclusive; both fields must have values here.
    /// </summary>
    private void UpdateSelectedDayBoxes()
    {
      foreach (MonthViewDayBox d in _dayBoxes)
      {
        if ((d.DisplayDate.Date >= this._selectionStart.Value.Date) &&
            (d.DisplayDate.Date <= this._selectionEnd.Value.Date))
        {
          d.IsSelected = true;
        }
        else
        {
          d.IsSelected = false;
        }
      }
    }

    /// <summary>
    /// Day on which the current mouse press began; it anchors drag selection in DayBox_MouseMove.
    /// </summary>
    private DateTime _mouseDownDate;
    private void DayBox_MouseDown(object sender, MouseButtonEventArgs e)
    {
      MonthViewDayBox d = (MonthViewDayBox)sender;
      _mouseDownDate = d.DisplayDate.Date;

      ClearAppointmentSelections();

      // If left button, start tracking items to be selected
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        this._selectionStart = _mouseDownDate;
        this._selectionEnd = _mouseDownDate;
        UpdateSelectedDayBoxes();
      }
      else if (e.RightButton == MouseButtonState.Pressed)
      {
        // A right press keeps an existing selection when the clicked day is inside it, so the
        // context menu acts on the whole range.
        if (!this._selectionStart.HasValue )
          this._selectionStart = _mouseDownDate;
        if (!this._selectionEnd.HasValue )
          this._selectionEnd = _mouseDownDate;
        
        // If they right-clicked outside the current selected range,
        // set the selected date range to include only the current 
        // date.
        if ((d.DisplayDate.Date < this._selectionStart.Value.Date) ||
            (d.DisplayDate.Date >  this._selectionEnd.Value.Date) )
        {
          this._selectionStart = _mouseDownDate;
          this._selectionEnd = _mouseDownDate;
          UpdateSelectedDayBoxes();
        }

        if (e.RightButton == MouseButtonState.Pressed)
        {
          ContextMenu c = (ContextMenu)TryFindResource("dayContextMenu");
          if (c != null)
          {
            c.IsOpen = true;
          }
        }

      }

    }

    private void DayBox_MouseMove(object sender, MouseEventArgs e)
    {
      // While the left button is held, the selection always runs from the earlier of the anchor
      // and the hovered day to the later one: anchor on the 10th and hovering the 7th gives 7
      // through 10.
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        MonthViewDayBox d = (MonthViewDayBox)sender;
        if (d.DisplayDate < _mouseDownDate)
        {
          this._selectionStart = d.DisplayDate;
          this._selectionEnd = _mouseDownDate;
        }
        else
        {
          this._selectionStart = _mouseDownDate;
          this._selectionEnd = d.DisplayDate;
        }
        UpdateSelectedDayBoxes();
      }
    }

    private void DayBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left && e.Source is MonthViewDayBox)
      {
        // Double-clicks that began inside an appointment element are ignored here, so only empty
        // day space creates a new appointment.
        if (FindAncestor<MonthViewAppointment>(e.OriginalSource as DependencyObject) == null)
        {
          MonthViewDayBox box = (MonthViewDayBox)e.Source;
          NewAppointmentEventArgs ea = new NewAppointmentEventArgs();
          // A new appointment defaults to 10:00 to 12:00 on the clicked day.
          ea.StartDate = new DateTime(box.DisplayDate.Year, box.DisplayDate.Month, box.DisplayDate.Day, 10, 0, 0);
          ea.EndDate = ea.StartDate.Value.AddHours(2);

          this.DayDoubleClicked(this, ea);
          e.Handled = true;
        }
      }
    }

    private void DayBox_PreviewDragEnter(object sender, DragEventArgs e)
    {
      MonthViewDayBox dayBox = (MonthViewDayBox)sender;

      dayBox.IsCurrentDragOver = true;
      e.Handled = true;
    }

    private void DayBox_PreviewDragLeave(object sender, DragEventArgs e)
    {
      MonthViewDayBox dayBox = (MonthViewDayBox)sender;

      dayBox.IsCurrentDragOver = false;
      e.Handled = true;
    }

    /// <summary>
    /// The all-day bar grid sits over the day boxes, so the day under the pointer is worked out
    /// from the x position: with a width of 700, x = 250 gives column 2.
    /// </summary>
    private void MultiDayAppointmentGrid_PreviewDragEnter(object sender, DragEventArgs e)
    {
      Grid g = (Grid)sender;
      Point p = e.GetPosition(g);
      double columnWidth = g.ActualWidth / 7;

      int i = (int)(p.X / columnWidth);
      MonthViewWeek parent = FindAncestor<MonthViewWeek>(g);
      if (i >= 0 && i < parent.DayBoxes.Count)
      {
        DayBox_PreviewDragEnter(parent.DayBoxes[i], e);
      }
    }

    private void MultiDayAppointmentGrid_PreviewDragLeave(object sender, DragEventArgs e)
    {
      Grid g = (Grid)sender;
      Point p = e.GetPosition(g);
      double columnWidth = g.ActualWidth / 7;

      int i = (int)(p.X / columnWidth);
      MonthViewWeek parent = FindAncestor<MonthViewWeek>(g);
      if (i >= 0 && i < parent.DayBoxes.Count)
      {
        DayBox_PreviewDragLeave(parent.DayBoxes[i], e);
      }
    }

    /// <summary>
    /// Moving within this one grid raises no enter or leave on individual day boxes, so on each
    /// move only the hovered column is highlighted and every other day in the week is cleared.
    /// </summary>
    private void MultiDayAppointmentGrid_PreviewDragOver(object sender, DragEventArgs e)
    {
      Grid g = (Grid)sender;
      Point p = e.GetPosition(g);
      double columnWidth = g.ActualWidth / 7;

      int i = (int)(p.X / columnWidth);
      MonthViewWeek parent = FindAncestor<MonthViewWeek>(g);
      if (i >= 0 && i < parent.DayBoxes.Count)
      {
        for (int idx = 0; idx < parent.DayBoxes.Count; idx++)
        {
          if (idx == i)
            DayBox_PreviewDragEnter(parent.DayBoxes[idx], e);
          else
            DayBox_PreviewDragLeave(parent.DayBoxes[idx], e);
        }

      }
    }

    private void HandleObjectDroppedOnGrid(MonthViewDayBox dayBox, IDataObject data)
    {
      // A drop that did not land inside a day box is ignored.
      if (dayBox == null)
        return;

      dayBox.IsCurrentDragOver = false;

      // Data that is not an Appointment in the format set by Appointment_MouseMove is passed on
      // through ObjectDropped with the target date.
      Appointment apt = (Appointment)data.GetData(typeof(Appointment).FullName, false);
      if (apt == null)
      {
        ObjectDroppedEventArgs odea = new ObjectDroppedEventArgs();
        odea.Data = data;
        odea.DropDate = dayBox.DisplayDate.Date;
        this.ObjectDropped(this, odea);
        return;
      }

      if (apt.StartTime.HasValue)
      {
        if (apt.IsAllDay == true)
        {
          DateTime oldStartDate = apt.StartTime.Value;
          DateTime oldEndDate = apt.EndTime.Value;
          // Whole-day difference between the target day and the old start; both start and end
          // shift by it, keeping times of day and duration. Example: starting on the 3rd and
          // dropped on the 5th gives an offset of 2.
          int dayNumberOffset = dayBox.DisplayDate.Date.Subtract(apt.StartTime.Value.Date).Days;
          apt.StartTime = apt.StartTime.Value.AddDays(dayNumberOffset);
          apt.EndTime = apt.EndTime.Value.AddDays(dayNumberOffset);

          AppointmentMovedEventArgs ea = new AppointmentMovedEventArgs();
          ea.Appointment = apt;
          ea.OldStartDate = oldStartDate;
          ea.OldEndDate = oldEndDate;
          ea.NewStartDate = apt.StartTime.Value;
          ea.NewEndDate = apt.EndTime.Value;

          // All-day bars span columns and rows, so the whole view is rebuilt before the move is
          // reported.
          BuildCalendarUI();
          this.AppointmentMoved(this, ea);
        }
        else
        {
          // The old day box is found by the same DayBox_ name BuildCalendarUI registered, built
          // from the appointment's start date before it is shifted.
          MonthViewDayBox prev = (MonthViewDayBox)(MonthViewGrid.FindName("DayBox_" + apt.StartTime.Value.Date.ToString("MMMd")));
          if (prev != null)
          {
            // The element is registered in the old day's own name scope, so it is found and
            // unregistered there and then registered in the target day's scope, keeping later
            // lookups by ID working.
            MonthViewAppointment mva = (MonthViewAppointment)prev.FindName("Apt" + apt.AppointmentID.Replace(":", "_").Replace(".", "_"));
            prev.DayAppointmentsStack.Children.Remove(mva);
            prev.UnregisterName("Apt" + apt.AppointmentID.Replace(":", "_").Replace(".", "_"));

            int dayNumberOffset = dayBox.DisplayDate.Date.Subtract(apt.StartTime.Value.Date).Days;
            apt.StartTime = apt.StartTime.Value.AddDays(dayNumberOffset);
            apt.EndTime = apt.EndTime.Value.AddDays(dayNumberOffset);

            dayBox.DayAppointmentsStack.Children.Add(mva);
            dayBox.RegisterName("Apt" + apt.AppointmentID.Replace(":", "_").Replace(".", "_"), mva);

            AppointmentMovedEventArgs ea = new AppointmentMovedEventArgs();
            ea.Appointment = apt;
            // The old start and end reported here are the previous day's date rather than the
            // appointment's old times.
            ea.OldStartDate = prev.DisplayDate;
            ea.OldEndDate = prev.DisplayDate;
            ea.NewStartDate = apt.StartTime.Value;
            ea.NewEndDate = apt.EndTime.Value;
            this.AppointmentMoved(this, ea);
          }
        }
      }
    }

    private void WeekRowGrid_PreviewDrop(object sender, DragEventArgs e)
    {
      // The drop's original source may be a child element, so the enclosing day box is looked up
      // through the visual tree.
      MonthViewDayBox dayBox = FindAncestor<MonthViewDayBox>(e.OriginalSource as DependencyObject);
      HandleObjectDroppedOnGrid(dayBox, e.Data);
      e.Handled = true;
    }

    private void MultiDayAppointmentGrid_PreviewDrop(object sender, DragEventArgs e)
    {
      Grid g = (Grid)sender;
      Point p = e.GetPosition(g);
      double columnWidth = g.ActualWidth / 7;

      int i = (int)(p.X / columnWidth);
      MonthViewWeek parent = FindAncestor<MonthViewWeek>(g);

      // A drop whose column falls outside 0 to 6 is left unhandled.
      if (i >= 0 && i < parent.DayBoxes.Count)
      {
        HandleObjectDroppedOnGrid(parent.DayBoxes[i], e.Data);
        e.Handled = true;
      }
    }

    /// <summary>
    /// Meant to be attached to an appointment's property change notification; when its ID changes,
    /// the element registered under the old ID is re-registered under the new one so the lookups by
    /// ID in HandleObjectDroppedOnGrid still find it.
    /// </summary>
    public void Appointment_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "AppointmentID")
      {
        Appointment a = (Appointment)sender;
        string oldAppointmentID = a.PreviousAppointmentID;
        string newAppointmentID = a.AppointmentID;

        MonthViewDayBox d = null;
        MonthViewAppointment mva = null;
        // Only the day boxes' scopes are searched, which is where timed appointments are
        // registered; the search stops at the first day that holds the old name.
        foreach (MonthViewDayBox day in _dayBoxes)
        {
          mva = (MonthViewAppointment)day.FindName("Apt" + oldAppointmentID.Replace(":", "_").Replace(".", "_"));
          if (mva != null)
          {
            d = day;
            break;
          }
        }
        if (d != null)
        {
          d.UnregisterName("Apt" + oldAppointmentID.Replace(":", "_").Replace(".", "_"));
          d.RegisterName("Apt" + newAppointmentID.Replace(":", "_").Replace(".", "_"), mva);
        }
      }
    }

    #endregion Control Events

    #region Helper Methods
    public static bool IsDragMovementBigEnough(Point initialMousePosition, Point currentPosition)
    {
      // Movement on either axis alone is enough once it reaches the system's minimum drag
      // distance.
      return (Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance ||
              Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance);
    }

    /// <summary>
    /// The starting element itself is checked first, then each visual parent; null is returned once
    /// the root is passed without a match.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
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
      // Only the first day box showing that date is changed, nothing happens when the date is
      // outside the view, and the brush is lost at the next BuildCalendarUI because the day boxes
      // are recreated.
      foreach (MonthViewDayBox d in _dayBoxes)
      {
        if (d.DisplayDate == date.Date)
        {
          d.DayBrush = brush;
          break;
        }
      }
    }

    #endregion Helper Methods

    /// <summary>
    /// After each layout pass, each day's appointment stack is pushed down by the actual height of
    /// the bar rows above it. Example: AllDayRowsOffset 2 with rows 20 and 18 high gives a top
    /// margin of 38.
    /// </summary>
    private void MonthViewGrid_LayoutUpdated(object sender, EventArgs e)
    {
      if (_weekRows != null)
      {
        foreach (MonthViewWeek w in _weekRows)
        {
          foreach (MonthViewDayBox box in w.DayBoxes)
          {
            double offset = 0;
            for (int i = 0; i < box.AllDayRowsOffset; i++)
            {
              offset += w.MultiDayAppointmentGrid.RowDefinitions[i].ActualHeight;
            }
            box.DayAppointmentsStack.Margin = new Thickness(0, offset, 0, 0);
          }
        }
      }
    }
    /// <summary>
    /// Recomputes the range with the same settings, so SetupDates reads the checkbox again and adds
    /// or drops the extra week.
    /// </summary>
    private void ShowFirstWeekOfNextMonthCheckbox_CheckedChanged(object sender, RoutedEventArgs e)
    {
      this.UpdateDateRange(this.RepresentativeDate, this.NumberOfWeeks);
    }
  }
}
