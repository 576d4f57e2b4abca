/*
 * Code-behind for one week row of the month view: it loads its XAML and exposes a replaceable list
 * of day box controls.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Calendar.UserControls.MonthView
{
    /// <summary>
    /// Interaction logic for MonthViewWeek.xaml
    /// </summary>
    public partial class MonthViewWeek : UserControl
    {
        private List<MonthViewDayBox> _dayBoxes = new List<MonthViewDayBox>();
        public MonthViewWeek()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter ignores reassigning the same list.
        /// </summary>
        public List<MonthViewDayBox> DayBoxes { get => _dayBoxes; set { if (_dayBoxes != value) { _dayBoxes = value; } } }
    }
}
