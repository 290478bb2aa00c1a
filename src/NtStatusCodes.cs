/*
 * Maps an exception code to its status name, and gives the code in hex when the table has no entry
 * for it.
 */
namespace Torritix.TechHub.Plugins.EventLog.Common
{
    /// <summary>
    /// Names the status codes that an application crash reports as its exception code.
    /// </summary>
    public static class NtStatusCodes
    {
        private static readonly IReadOnlyDictionary<uint, string> ErrorStrings = new Dictionary<uint, string>
        {
            {0xC0000005, "STATUS_ACCESS_VIOLATION"},
            {0xC0000409, "STATUS_STACK_BUFFER_OVERRUN"},
            {0xC00000FD, "STATUS_STACK_OVERFLOW"},
            {0xC0000374, "STATUS_HEAP_CORRUPTION"},
            {0xC000001D, "STATUS_ILLEGAL_INSTRUCTION"},
            {0xC0000094, "STATUS_INTEGER_DIVIDE_BY_ZERO"},
            {0x80000003, "STATUS_BREAKPOINT"},
            {0xC0000006, "STATUS_IN_PAGE_ERROR"},
            {0xC0000417, "STATUS_INVALID_CRUNTIME_PARAMETER"},
            {0x40000015, "STATUS_FATAL_APP_EXIT"},
            {0xE0434352, "CLR exception"}
        };

        public static string GetErrorString(uint code)
        {
            // For example, 0xC0000005 gives "STATUS_ACCESS_VIOLATION", and 0xABC gives "Unknown
            // exception code 0x00000ABC" (eight upper-case digits, zero-padded).
            return ErrorStrings.TryGetValue(code, out var errorString) ? errorString : $"Unknown exception code 0x{code:X8}";
        }
    }
}
