// Stand-in for the one member of the Microsoft HTML interop assembly (mshtml) that this project
// uses; no package serves that assembly. It carries the real interface's COM identity, so a cast
// of a document object to it works on Windows.
using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// The IHTMLDocument dispatch interface of an HTML document.
    /// </summary>
    [ComImport]
    [Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument
    {
        /// <summary>
        /// The document's script object.
        /// </summary>
        object Script { [DispId(1001)] get; }
    }
}
