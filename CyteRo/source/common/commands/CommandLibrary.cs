/*
 * Defines the Rename, Edit and Insert routed UI commands once, in the static constructor, and
 * exposes them through read-only static properties, so every binding and handler shares the same
 * instances.
 */
using System.Windows.Input;

namespace CyteRo.source.common.commands
{
    public static class CommandLibrary
    {
        public static RoutedUICommand Rename
        {
            get { return _rename; }
        }

        public static RoutedUICommand Edit
        {
            get { return _edit; }
        }

        public static RoutedUICommand Insert
        {
            get { return _insert; }
        }

        private static RoutedUICommand _rename;
        private static RoutedUICommand _edit;
        private static RoutedUICommand _insert;

        static CommandLibrary()
        {
            _rename = new RoutedUICommand("Rename", "Rename", typeof(CommandLibrary));
            _edit = new RoutedUICommand("Edit", "Edit", typeof(CommandLibrary));
            _insert = new RoutedUICommand("Insert", "Insert", typeof(CommandLibrary));
            // Rename also fires on F2 and Insert on the Insert key, while Edit has no default key
            // gesture.
            _rename.InputGestures.Add(new KeyGesture(Key.F2));
            _insert.InputGestures.Add(new KeyGesture(Key.Insert));
        }
    }
}
