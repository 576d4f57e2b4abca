using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace CyteRo.ui.common
{
    /// <summary>
    /// A window kept as one instance per type: closing it only hides it, so its content stays,
    /// unless ReallyClose was set first (the main window does so when the program exits).
    /// </summary>
    public class HideOnCloseWindow : Window
    {
        private static readonly Dictionary<Type, HideOnCloseWindow> instances = new Dictionary<Type, HideOnCloseWindow>();

        public bool ReallyClose { get; set; }

        protected static T GetInstance<T>() where T : HideOnCloseWindow, new()
        {
            HideOnCloseWindow instance;
            if (!instances.TryGetValue(typeof(T), out instance))
            {
                instance = new T();
                instances[typeof(T)] = instance;
            }
            return (T)instance;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!ReallyClose)
            {
                e.Cancel = true;
                Hide();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            instances.Remove(GetType());
        }
    }
}
