/*
 * Lets a type handle a closing event, which it may cancel through the event arguments.
 */
using System.ComponentModel;

namespace CyteRo.source.common.interfaces {
    internal interface IHandlesClosing {
        void Closing(object sender, CancelEventArgs e);
    }
}
