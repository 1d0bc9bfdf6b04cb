/*
 * Carries a numeric result, a message and a handle from an operation.
 */
namespace BleLib
{
    public class HandleResult
    {
        public long Result = 0;
        public string Message = "";
        public int Handle = 0;
    }
}
