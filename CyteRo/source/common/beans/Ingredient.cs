/*
 * An ingredient that can be edited and then reverted, and that tells bound views when its fields
 * change. Each editable property setter raises PropertyChanged, but only when the new value
 * differs from the old one. Purchased stores nothing of its own and simply mirrors NonPurchased
 * inverted. SaveStateForEdit copies the current values into the Original properties, and
 * RevertChanges writes them back, so the save must happen before editing starts.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CyteRo.source.common.utility;

namespace CyteRo.source.common.beans
{
    public class Ingredient : INotifyPropertyChanged
    {
        /// <summary>
        /// PopupTitleBarText reads this to choose its text. Setting it raises no change event.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// These Original properties hold the snapshot taken by SaveStateForEdit. They are plain
        /// auto-properties and raise no events.
        /// </summary>
        public string OriginalName { get; set; }
        public bool OriginalNonPurchased { get; set; }
        public bool OriginalStocked { get; set; }
        public string OriginalDepartmentID { get; set; }
        public string OriginalDepartmentName { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Nothing is raised if no handler is attached. Each name passed in must match the property
        /// name exactly, or bindings will miss the change.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _name;
        public string Name
        {
            get { return this._name; }
            set
            {
                // Assigning an equal value raises no event, so reverting a field that never
                // changed stays silent.
                if (this._name != value)
                {
                    this._name = value;
                    this.NotifyPropertyChanged("Name");
                }
            }
        }
        
        private bool _nonPurchased; 
        /// <summary>
        /// The inverse of Purchased.
        /// </summary>
        public bool NonPurchased
        {
            get { return this._nonPurchased; }
            set
            {
                if (this._nonPurchased != value)
                {
                    this._nonPurchased = value;
                    this.NotifyPropertyChanged("NonPurchased");
                    // Purchased has no backing field, so its listeners are told about the change
                    // here.
                    this.NotifyPropertyChanged("Purchased");
                }
            }
        }

        private bool _stocked;
        public bool Stocked
        {
            get { return this._stocked; }
            set
            {
                if (this._stocked != value)
                {
                    this._stocked = value;
                    this.NotifyPropertyChanged("Stocked");
                }
            }
        }

        private string _departmentID;
        public string DepartmentID
        {
            get { return this._departmentID; }
            set
            {
                if (this._departmentID != value)
                {
                    this._departmentID = value;
                    this.NotifyPropertyChanged("DepartmentID");
                }
            }
        }

        private string _departmentName;
        public string DepartmentName
        {
            get { return this._departmentName; }
            set
            {
                if (this._departmentName != value)
                {
                    this._departmentName = value;
                    this.NotifyPropertyChanged("DepartmentName");
                }
            }
        }
        
        public bool Purchased { 
            get{
                return !this.NonPurchased;
            }
            set
            {
                // Setting Purchased to true stores false in NonPurchased, which raises events for
                // both properties.
                this.NonPurchased = !value;
            }
        }

        public string PopupTitleBarText
        {
            get
            {
                
                // Returns "Edit Ingredient" when StringUtils.IsNotEmpty accepts the ID, otherwise
                // "Add Ingredient".
                if (StringUtils.IsNotEmpty(this.ID))
                    return "Edit Ingredient";
                else
                    return "Add Ingredient";
            }
        }

        public void SaveStateForEdit()
        {
            OriginalName = this.Name;
            OriginalNonPurchased = this.NonPurchased;
            OriginalStocked = this.Stocked;
            OriginalDepartmentID = this.DepartmentID;
            OriginalDepartmentName = this.DepartmentName;
        }

        public void RevertChanges()
        {
            // Values go back through the setters, so only the fields that actually changed raise
            // events. Without an earlier SaveStateForEdit, this sets null and false.
            this.Name = OriginalName;
            this.NonPurchased = this.OriginalNonPurchased;
            this.Stocked = this.OriginalStocked;
            this.DepartmentID = this.OriginalDepartmentID;
            this.DepartmentName = OriginalDepartmentName;
        }
    }
}
