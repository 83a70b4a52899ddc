// The app's own start, as MainActivity is on a phone: the console host stands in for the phone,
// and Plugin.BLE's CrossBluetoothLE hands out the BLE of this machine.
using BlueTooth1;
using ConsolePlatform;
using Plugin.BLE;

var host = new ConsoleHost(System.Console.Out);
App.SetAdapter(CrossBluetoothLE.Current.Adapter);
App.SetBle(CrossBluetoothLE.Current);
host.Start(() => new App());
host.Run(System.Console.In);
