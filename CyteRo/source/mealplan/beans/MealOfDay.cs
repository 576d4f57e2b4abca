/*
 * Holds one named, colored, ordered meal slot and raises PropertyChanged when Name, Order or
 * DisplayColor is set to a different value, so bound views refresh. An edit dialog can call
 * SaveStateForEdit before changes and RevertChanges to restore the name and color. Order is not
 * captured in that snapshot, so reverting leaves it as edited. PopupTitleBarText chooses the
 * dialog title from whether Name is empty.
 */
using System;
using System.Windows.Media;
using CyteRo.source.common.utility;
using System.ComponentModel;

namespace CyteRo.source.mealplan.beans
{
    public class MealOfDay : INotifyPropertyChanged
    {
        // PUBLIC PROPERTIES
        public String ID { get; set; }
        /// <summary>
        /// Backing fields; assign through the properties so listeners are notified.
        /// </summary>
        private string _name;
        private int _order;
        private Color _displayColor;

        // TRANSIENT PUBLIC PROPERTIES
        public String OriginalName { get; set; }
        /// <summary>
        /// Color captured by SaveStateForEdit and read back by RevertChanges.
        /// </summary>
        public Color OriginalDisplayColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            // No event is raised when nothing has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // PUBLIC PROPERTIES
        public String Name
        {
            get { return _name; }
            set
            {
                // Assigning the value already held raises no event, which avoids redundant
                // refreshes.
                if (_name != value)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public int Order
        {
            get { return this._order; }
            set
            {
                if (value != this._order)
                {
                    this._order = value;
                    NotifyPropertyChanged("Order");
                }
            }
        }

        public Color DisplayColor
        {
            get { return _displayColor; }
            set
            {
                if (_displayColor != value)
                {
                    _displayColor = value;
                    NotifyPropertyChanged("DisplayColor");
                }
            }
        }
        // TRANSIENT PUBLIC PROPERTIES
        public string PopupTitleBarText
        {
            get
            {
                // A name that StringUtils.IsEmpty accepts is treated as a new meal and gives "Add
                // Meal"; any other name gives "Edit Meal".
                if (StringUtils.IsEmpty(Name))
                {
                    return "Add Meal";
                }
                return "Edit Meal";
            }
        }

        // PUBLIC METHODS
        public void SaveStateForEdit()
        {
            this.OriginalName = this.Name;
            this.OriginalDisplayColor = this.DisplayColor;
        }

        /// <summary>
        /// Assigns through the properties, so notifications fire only for values that differ.
        /// Without an earlier SaveStateForEdit call this sets a null name and the default Color.
        /// </summary>
        public void RevertChanges()
        {
            this.Name = this.OriginalName;
            this.DisplayColor = this.OriginalDisplayColor;
        }
    }
}
