/*
 * Carriers for parsed property requests. The subclass alone tells DordavanCore a get from a set,
 * and Result holds the parse code, 0 on success.
 */
using Newtonsoft.Json;

using SocketMobile.Capture;

namespace BleLib
{
    public class DordavanPropertyRequest
    {
        public long handle;    // Dordavan Handle
        public string appId; // Arbitrary string supplied by the Developer
        public ICaptureProperty property;
        public long Result = 0;

    }

    public class DordavanGetPropertyRequest : DordavanPropertyRequest
    {
    }

    public class DordavanSetPropertyRequest : DordavanPropertyRequest
    {

    }
}
