using System;
using System.ComponentModel;

namespace CyteRo.source.shopping.grocery.beans
{
    /// <summary>
    /// A shared department as one grocery store lays it out: its place comes from the list order,
    /// and IsHidden keeps it off that store's shopping list.
    /// </summary>
    public class GroceryStoreDepartment : INotifyPropertyChanged
    {
        public String ID { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private String _name;
        public String Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        private bool _isHidden;
        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                    NotifyPropertyChanged("IsHidden");
                }
            }
        }
    }
}
