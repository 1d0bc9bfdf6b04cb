// Stand-in for the WinRT Windows.Foundation, Windows.Storage.Streams, Windows.Security.Cryptography and
// Windows.Devices.Radios members the library calls; the one Bluetooth radio follows "radio" in the devices file.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader
    {
        readonly byte[] _bytes;
        int _position;

        DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public uint UnconsumedBufferLength => (uint)(_bytes.Length - _position);

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            if (value.Length > UnconsumedBufferLength)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }

    public sealed class DataWriter : IDisposable
    {
        readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer(value);
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Bluetooth = 3
    }

    public enum RadioState
    {
        Unknown = 0,
        On = 1,
        Off = 2,
        Disabled = 3
    }

    public sealed class Radio
    {
        internal static readonly Radio Bluetooth = new Radio();

        public RadioKind Kind => RadioKind.Bluetooth;

        public RadioState State => Simulation.World.RadioState;

        public event TypedEventHandler<Radio, object> StateChanged;

        /// <summary>
        /// Lists only the Bluetooth radio; Windows lists every radio on the machine, such as Wi-Fi.
        /// </summary>
        public static Task<IReadOnlyList<Radio>> GetRadiosAsync() => Task.FromResult<IReadOnlyList<Radio>>(new[] { Bluetooth });

        internal void RaiseStateChanged() => StateChanged?.Invoke(this, null);
    }
}
