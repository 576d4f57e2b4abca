/*
 * Holds a value paired with a display label for UI binding, and raises PropertyChanged so bound
 * views refresh. Value and Label notify on every assignment, while PopupTitleBarText notifies only
 * when the text actually changes. The edit methods snapshot Label into OriginalLabel on BeginEdit,
 * keep the new label on CommitEdit, and restore the snapshot on CancelEdit.
 */
using System;
using System.ComponentModel;

namespace CyteRo.source.common.beans
{
    [Serializable]
    public class SelectItem<T> : INotifyPropertyChanged 
    {
        private T _value;
        private string _label;

        /// <summary>
        /// Added Edit Mode Properties
        /// </summary>
        private bool _isInEditMode;
        public string OriginalLabel { get; set; }
        /// <summary>
        /// The [field:] target marks the event's backing field NonSerialized, so subscribed
        /// handlers are left out when the item is serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                NotifyPropertyChanged("Value");
            }
        }
        public string Label
        {
            get { return _label; }
            set
            {
                _label = value;
                NotifyPropertyChanged("Label");
            }
        }

        public bool IsInEditMode
        {
            get { return _isInEditMode; }
            set
            {
                _isInEditMode = value;
                NotifyPropertyChanged("IsInEditMode");
                // IsNotInEditMode is computed and has no setter, so bindings to it update only
                // because of this second notification.
                NotifyPropertyChanged("IsNotInEditMode");
            }
        }

        public bool IsNotInEditMode
        {
            get { return !IsInEditMode; }
        }

        private string _popupTitleBarText;

        public string PopupTitleBarText
        {
            get { return _popupTitleBarText; }
            set 
            {
                if (_popupTitleBarText != value)
                {
                    _popupTitleBarText = value;
                    NotifyPropertyChanged("PopupTitleBarText");
                }
            }
        }

        public SelectItem()
        {
            
        }

        public SelectItem(T value, string label)
        {
            // Handlers cannot be attached yet, so these setters raise no events here.
            Value = value;
            Label = label;
        }

        protected void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local means a handler unsubscribing after the null check cannot cause a
            // null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region "Edit Mode"

        public virtual void BeginEdit()
        {
            OriginalLabel = Label;
            IsInEditMode = true;
        }

        public virtual void CommitEdit()
        {
            // Refreshing the snapshot makes a later CancelEdit revert only to this committed
            // label.
            OriginalLabel = Label;
            IsInEditMode = false;
        }

        public virtual void CancelEdit()
        {
            // Without a prior BeginEdit, OriginalLabel is null on a new item, so Label becomes
            // null.
            Label = OriginalLabel;
            IsInEditMode = false;
        }

        #endregion


    }
}
