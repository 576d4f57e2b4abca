/*
 * Lets a type react after navigation, receiving the event and the page it came from.
 */
using System.Windows.Navigation;

namespace CyteRo.source.common.interfaces {
    internal interface IHandlesNavigated {
        void Navigated(object sender, NavigationEventArgs e, object fromPage);
    }
}
