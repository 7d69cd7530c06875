/*
 * COM-visible interface whose ReceiveEvent, under dispatch id 1, accepts string data from script.
 */
using System.Runtime.InteropServices;

namespace RalnoRa.TaxFree.GlobalBlue
{
    [ComVisible(true)]
    [Guid("77FF1953-D815-4901-82F0-C8519E4EFCF0")]
    public interface IGlobalBlueWebViewScriptingObject
    {
        [DispId(1)]
        void ReceiveEvent(string data);
    }
}
