using System.Runtime.InteropServices;

namespace FocusReporting
{
    /// <summary>
    /// The COM event (source) interface of ExporterClass; the exporter raises no events.
    /// </summary>
    [Guid("3B1C1E52-7D0A-4C58-9A65-2E0F4B8C6D17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IExporterEvents
    {
    }
}
