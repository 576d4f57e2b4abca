/*
 * Represents one meal placed in a meal plan, linked by MealPlanID, with its components in an
 * observable collection so lists can track additions and removals. Only Servings, IsNoteVisible
 * and Note raise PropertyChanged. ID, Name, MealPlanID, ExternalCalendarEventID and the Components
 * reference change without notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CyteRo.source.mealplan.interfaces;

namespace CyteRo.source.mealplan.beans
{
    public class MealPlanMeal : INotifyPropertyChanged
    {
        // PUBLIC PROPERTIES
        public String ID { get; set; }
        public String Name { get; set; }
        public String MealPlanID { get; set; }
        /// <summary>
        /// Nullable so servings can be left unset.
        /// </summary>
        private double? _servings;
        private String _note;
        private bool _noteVisible;
        public String ExternalCalendarEventID { get; set; }
        public ObservableCollection<MealPlanComponent> Components { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public MealPlanMeal()
        {
            // Starts with an empty collection so Components is not null on a new object, though
            // the public setter can still replace it without any event.
            Components = new ObservableCollection<MealPlanComponent>();
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // PUBLIC PROPERTIES
        public Double? Servings
        {
            get { return this._servings; }
            set
            {
                // Lifted comparison: null against 2.0 counts as a change and notifies, while null
                // against null does not.
                if (this._servings != value)
                {
                    this._servings = value;
                    NotifyPropertyChanged("Servings");
                }
            }
        }
        /// <summary>
        /// Independent of Note, so setting or clearing Note does not change visibility.
        /// </summary>
        public bool IsNoteVisible
        {
            get { return _noteVisible; }
            set
            {
                if (_noteVisible != value)
                {
                    _noteVisible = value;
                    NotifyPropertyChanged("IsNoteVisible");
                }
            }
        }

        public String Note
        {
            get { return _note; }
            set
            {
                if (_note != value)
                {
                    _note = value;
                    NotifyPropertyChanged("Note");
                }
            }
        }
    }
}
