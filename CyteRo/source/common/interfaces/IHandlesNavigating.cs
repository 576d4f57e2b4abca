/*
 * Lets a type handle navigation before it completes, with arguments that can cancel it.
 */
using System.Windows.Navigation;

namespace CyteRo.source.common.interfaces {
    internal interface IHandlesNavigating {
        void Navigating(object sender, NavigatingCancelEventArgs e);
    }
}
