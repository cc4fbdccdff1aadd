/*
 * Numeric scanner communication error codes. MESSAGE_NOERROR and MESSAGE_DEFAULT share 0, and
 * UNKNOWN_INDEX and UNHANDLED_INDEX share 9, so ToString on those values may give either name.
 */
namespace ScannerConfig
{
    internal enum ScannerCommunicationError : uint
    {
        MESSAGE_NOERROR = 0,
        MESSAGE_DEFAULT = 0,
        MESSAGE_TOO_SHORT = 1,
        UNSUPPORTED_CCS = 2,
        WRITE_BYTE_MESSAGE_TOO_SHORT = 3,
        WRITE_WORD_MESSAGE_TOO_SHORT = 4,
        WRITE_DWORD_MESSAGE_TOO_SHORT = 5,
        UNKNOWN_SUBINDEX = 6,
        READONLY = 7,
        WRONG_WRITE_DATA_SIZE = 8,
        UNKNOWN_INDEX = 9,
        UNHANDLED_INDEX = 9,
        INVALID_RANGE = 10,
        VARLEN_MESSAGE_TOO_SHORT = 11,
    }
}
