// Stand-in for Windows' mshtml COM interop assembly, which no package registry serves here. Only
// what CyteRo calls: GoogleLoginWindow casts WebBrowser.Document to mshtml.HTMLDocument and reads
// its title. Declared from the documented IHTMLDocument2 COM contract, so on Windows the cast
// queries the browser's document object for that interface and title is read through IDispatch.
using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// The HTML document shown by the browser control (IHTMLDocument2).
    /// </summary>
    [ComImport]
    [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        /// <summary>
        /// Text of the document's title element (DISPID_IHTMLDOCUMENT2_TITLE).
        /// </summary>
        [DispId(1012)]
        string title { get; }
    }
}
