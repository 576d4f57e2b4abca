using System.Windows.Input;

namespace CyteRo.ui.shopping
{
    /// <summary>
    /// The shopping list's own list commands, raised with the Delete key: in a store's list it
    /// removes the selected entry, in the "don't buy" list it puts the selected entries back to buy.
    /// </summary>
    public static class CommonControlCommands
    {
        private static RoutedUICommand _entryDelete = new RoutedUICommand("Delete Entry", "EntryDelete", typeof(CommonControlCommands),
            new InputGestureCollection { new KeyGesture(Key.Delete) });
        private static RoutedUICommand _decideToBuyEntry = new RoutedUICommand("Buy Entry", "DecideToBuyEntry", typeof(CommonControlCommands),
            new InputGestureCollection { new KeyGesture(Key.Delete) });

        public static RoutedUICommand EntryDelete
        {
            get { return _entryDelete; }
        }

        public static RoutedUICommand DecideToBuyEntry
        {
            get { return _decideToBuyEntry; }
        }
    }
}
