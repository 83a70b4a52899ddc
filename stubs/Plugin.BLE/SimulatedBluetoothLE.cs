// Stand-in for Plugin.BLE (not served here): a simulated BLE adapter whose only device is the simulated
// NFC reader (SimulatedReader). Scan, connect, link loss and notifications behave as over a real link.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE.Simulated
{
    public class SimulatedBluetoothLE : IBluetoothLE
    {
        public SimulatedBluetoothLE(string readerFolder)
        {
            Reader = new SimulatedReader(readerFolder);
            Adapter = new SimulatedAdapter(Reader);
        }

        public IAdapter Adapter { get; }

        public SimulatedReader Reader { get; }
    }

    public class SimulatedAdapter : IAdapter
    {
        const int DiscoveryDelay = 300;
        /// <summary>
        /// Scans end after a fixed 3000 ms here, while Plugin.BLE's adapter uses its settable
        /// ScanTimeout, 10000 ms by default.
        /// </summary>
        const int ScanTimeout = 3000;
        readonly SimulatedDevice device;
        CancellationTokenSource scan;

        public SimulatedAdapter(SimulatedReader reader)
        {
            device = new SimulatedDevice(reader);
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public bool IsScanning => scan != null;

        /// <summary>
        /// Stored but never read: the simulated scan runs the same in every mode.
        /// </summary>
        public ScanMode ScanMode { get; set; }

        /// <summary>Completes when the scan ends: stopped, or timed out with ScanTimeoutElapsed.</summary>
        public Task StartScanningForDevicesAsync()
        {
            var cancel = new CancellationTokenSource();
            scan = cancel;
            return Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DiscoveryDelay, cancel.Token);
                    if (device.Reader.IsOn)
                    {
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                    }
                    await Task.Delay(ScanTimeout - DiscoveryDelay, cancel.Token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                if (Interlocked.CompareExchange(ref scan, null, cancel) == cancel)
                {
                    ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public Task StopScanningForDevicesAsync()
        {
            Interlocked.Exchange(ref scan, null)?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device)
        {
            await Task.Delay(100);
            if (!this.device.Reader.IsOn)
            {
                throw new DeviceConnectionException(device.Name, "Could not connect to " + device.Name + ": no answer");
            }
            this.device.Connect(() => DeviceConnectionLost?.Invoke(this,
                new DeviceErrorEventArgs { Device = device, ErrorMessage = "The link to " + device.Name + " was lost" }));
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            this.device.Disconnect();
            return Task.CompletedTask;
        }
    }

    public class SimulatedDevice : IDevice, IService
    {
        static readonly Guid ServiceId = Guid.Parse("0003cdd0-0000-1000-8000-00805f9b0131");
        static readonly Guid NotifyId = Guid.Parse("0003cdd1-0000-1000-8000-00805f9b0131");
        static readonly Guid WriteId = Guid.Parse("0003cdd2-0000-1000-8000-00805f9b0131");
        readonly SimulatedCharacteristic notify, write;
        Timer linkWatch;

        public SimulatedDevice(SimulatedReader reader)
        {
            Reader = reader;
            notify = new SimulatedCharacteristic(this);
            write = new SimulatedCharacteristic(this);
        }

        public SimulatedReader Reader { get; }

        public string Name => SimulatedReader.Name;

        public DeviceState State { get; private set; }

        internal void Connect(Action lost)
        {
            State = DeviceState.Connected;
            Reader.Start(notify.Notify);
            linkWatch = new Timer(_ =>
            {
                if (State == DeviceState.Connected && !Reader.IsOn)
                {
                    Disconnect();
                    lost();
                }
            }, null, 100, 100);
        }

        internal void Disconnect()
        {
            State = DeviceState.Disconnected;
            linkWatch?.Dispose();
            Reader.Stop();
        }

        public async Task<IService> GetServiceAsync(Guid id)
        {
            await Task.Delay(30);
            return id == ServiceId ? this : null;
        }

        public async Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            await Task.Delay(30);
            return id == NotifyId ? notify : id == WriteId ? write : null;
        }
    }

    public class SimulatedCharacteristic : ICharacteristic
    {
        readonly SimulatedDevice device;
        bool updating;

        public SimulatedCharacteristic(SimulatedDevice device)
        {
            this.device = device;
        }

        public byte[] Value { get; private set; }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        /// <summary>
        /// Only sets a flag, with no descriptor written to the device. While the flag is false, the
        /// reader's replies are dropped.
        /// </summary>
        public Task StartUpdatesAsync()
        {
            updating = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            updating = false;
            return Task.CompletedTask;
        }

        /// <summary>Hands the bytes to the reader and returns at once.</summary>
        public Task<bool> WriteAsync(byte[] data)
        {
            if (device.State != DeviceState.Connected)
            {
                return Task.FromResult(false);
            }
            device.Reader.Receive(data);
            return Task.FromResult(true);
        }

        internal void Notify(byte[] value)
        {
            if (updating)
            {
                Value = value;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
