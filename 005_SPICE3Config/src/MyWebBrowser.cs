/*
 * Hosts a WinForms web browser and hooks a COM event sink onto the browser control's
 * DWebBrowserEvents2 connection point, so .NET handlers get document-complete, file-download and
 * navigate-error events. CreateSink connects the sink after the base sink and keeps the cookie.
 * DetachSink disconnects it before the base detaches. EventSink forwards each COM call to the
 * matching event on its browser, passing ref arguments through so that a handler can set Cancel.
 */
namespace SPICE3Config;

using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The browser of <see cref="Webinterface"/>: a WebBrowser that also raises the events of the
/// browser control's DWebBrowserEvents2 interface that Webinterface handles.
/// </summary>
public class MyWebBrowser : WebBrowser
{
    private AxHost.ConnectionPointCookie _cookie;

    /// <summary>
    /// Hides WebBrowser's own FileDownload with a handler type that carries Cancel.
    /// </summary>
    public new event SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler FileDownload;
    public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
    public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;

    protected override void CreateSink()
    {
        base.CreateSink();
        _cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, new EventSink(this), typeof(DWebBrowserEvents2));
    }

    protected override void DetachSink()
    {
        // The null check covers a detach that comes with no sink connected.
        _cookie?.Disconnect();
        _cookie = null;
        base.DetachSink();
    }

    /// <summary>
    /// Receives the browser control's events and raises them on the browser.
    /// </summary>
    public class EventSink : StandardOleMarshalObject, DWebBrowserEvents2
    {
        private readonly MyWebBrowser _browser;

        public EventSink(MyWebBrowser browser)
        {
            _browser = browser;
        }

        /// <summary>
        /// With no subscriber, the call does nothing and the ref values go back unchanged.
        /// </summary>
        public void DocumentComplete(object pDisp, ref object URL) => _browser.DocumentComplete?.Invoke(pDisp, ref URL);

        public void FileDownload(bool ActiveDocument, ref bool Cancel) => _browser.FileDownload?.Invoke(ActiveDocument, ref Cancel);

        public void NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
            => _browser.NavigateError?.Invoke(pDisp, ref URL, ref Frame, ref StatusCode, ref Cancel);
    }
}

public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);

/// <summary>
/// The browser control's event interface, with the events <see cref="MyWebBrowser"/> raises.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
public interface DWebBrowserEvents2
{
    /// <summary>
    /// The sink is called through IDispatch by these IDs, so each one must match the event's ID in
    /// the control.
    /// </summary>
    [DispId(259)]
    void DocumentComplete([In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object URL);

    [DispId(270)]
    void FileDownload([In] bool ActiveDocument, [In] [Out] ref bool Cancel);

    [DispId(271)]
    void NavigateError([In] [MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object URL, [In] ref object Frame,
        [In] ref object StatusCode, [In] [Out] ref bool Cancel);
}
