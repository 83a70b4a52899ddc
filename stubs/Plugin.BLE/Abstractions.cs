// Stand-in for Plugin.BLE (not served here): the abstractions the app calls, with only the members it uses.
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Two states only; Plugin.BLE's DeviceState also has Connecting and Limited.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connected
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Only LowLatency; Plugin.BLE's ScanMode also has Passive, LowPower and Balanced.
    /// </summary>
    public enum ScanMode
    {
        LowLatency
    }

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        bool IsScanning { get; }
        ScanMode ScanMode { get; set; }
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        string Name { get; }
        DeviceState State { get; }
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string deviceName, string message) : base(message)
        {
            DeviceName = deviceName;
        }

        public string DeviceName { get; }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>Bytes as upper-case hex pairs joined by '-', e.g. 01-0A-FF.</summary>
        public static string ToHexString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes);
        }
    }
}
