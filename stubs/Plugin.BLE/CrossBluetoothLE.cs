// Stand-in for Plugin.BLE (not served here): CrossBluetoothLE hands out the simulated BLE of this machine,
// whose one device is the simulated NFC reader living in the folder NFC_READER_DIR (default "reader").
using System;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Simulated;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> current = new Lazy<IBluetoothLE>(
            () => new SimulatedBluetoothLE(Environment.GetEnvironmentVariable("NFC_READER_DIR") ?? "reader"));

        public static IBluetoothLE Current => current.Value;
    }
}
