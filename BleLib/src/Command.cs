/*
 * Base for commands that run asynchronously to a long result code, with string constants naming
 * the command kinds and a settable ID.
 */
using System.Threading.Tasks;

using Serilog;


namespace BleLib
{
    public abstract class Command
    {
        public static string TAG = "Command";

        public abstract Task<long> Execute();
        public static string AutoDiscoverCommand = "AutoDiscoverCommand";
        public static string ManualDiscoverCommand = "ManualDiscoverCommand";
        public static string ConnectCommand = "ConnectCommand";
        public static string DisconnectCommand = "DisconnectCommand";
        public static string GattSessionCommand = "GattSessionCommand";
        public string ID { get; set; }
    }
}
