/*
 * Declares a delegate for the FileDownload event; handlers can write Cancel, which is passed back
 * by reference.
 */
namespace SHDocVw;

using System.Runtime.InteropServices;

[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler")]
public delegate void DWebBrowserEvents2_FileDownloadEventHandler([In] bool ActiveDocument, [In] [Out] ref bool Cancel);
