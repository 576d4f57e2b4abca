/*
 * Holds one instruction step of a recipe. ID, RecipeID, Text and Order are plain auto-properties,
 * while Highlighted alone raises PropertyChanged so a bound view can follow it. DeepCopy clones
 * every property, and the two comparison methods decide whether two steps match, with or without
 * their keys.
 */
using System;
using System.ComponentModel;
using System.Linq;

using CyteRo.source.common.utility;

namespace CyteRo.source.recipe.common.beans
{
    public class RecipeInstruction : INotifyPropertyChanged
    {
        private Boolean _highlighted;

        /// <summary>
        /// These auto-properties raise no change notification, so bindings do not see later changes
        /// to them.
        /// </summary>
        public String ID { get; set; }
        public String RecipeID { get; set; }
        public String Text { get; set; }
        public Int64 Order { get; set; }

        /* For use in GUI */
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public Boolean Highlighted
        {
            get { return this._highlighted; }
            set
            {
                if (this._highlighted != value)
                {
                    this._highlighted = value;
                    NotifyPropertyChanged("Highlighted");
                }
            }
        }

        /* Copy */
        public RecipeInstruction DeepCopy()
        {
            RecipeInstruction copy = new RecipeInstruction();
            copy.ID = this.ID;
            copy.RecipeID = this.RecipeID;
            copy.Text = this.Text;
            copy.Order = this.Order;
            copy.Highlighted = this.Highlighted;

            return copy;
        }

        /* Equals */

        public Boolean Equals(RecipeInstruction r)
        {
            // Needs a non-null argument unless it is this same object. Highlighted is not
            // compared, so a copy that differs only in highlighting counts as equal.
            if ((object)this == (object)r)
            {
                return true;
            }

            if (r.ID != this.ID)
            {
                return false;
            }
            if (r.RecipeID != this.RecipeID)
            {
                return false;
            }
            if (!StringUtils.Equals(r.Text, this.Text))
            {
                return false;
            }
            if (r.Order != this.Order)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares only Text and Order, ignoring ID and RecipeID, so steps with different keys but
        /// the same text and position match.
        /// </summary>
        public Boolean EqualsImportingInstruction(RecipeInstruction r)
        {
            if ((object)this == (object)r)
            {
                return true;
            }

            if (!StringUtils.Equals(r.Text, this.Text))
            {
                return false;
            }
            if (r.Order != this.Order)
            {
                return false;
            }
            return true;
        }
    }
}
