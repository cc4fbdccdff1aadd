/*
 * One-byte status codes under CCS_ and SCS_ names. CCS_ABORT and SCS_ABORT share 0x80, so ToString
 * on that value may give either name.
 */
namespace ScannerConfig
{
    internal enum ScannerCommunicationStatus : byte
    {
        CCS_EPX_WRITE_BYTE = 0x2F,
        CCS_EPX_WRITE_WORD = 0x2B,
        CCS_EPX_WRITE_DWORD = 0x23,
        CCS_EPX_WRITE_VARLEN = 0x22,
        CCS_EPX_READ = 0x40,
        CCS_ABORT = 0x80,
        SCS_EPX_READ_BYTE = 0x4F,
        SCS_EPX_READ_WORD = 0x4B,
        SCS_EPX_READ_DWORD = 0x43,
        SCS_EPX_READ_VARLEN = 0x42,
        SCS_EPX_WRITE_OK = 0x60,
        SCS_ABORT = 0x80,
    }
}
