/*
 * Builds the main navigation stack around a device-scanning page, handing that page a Bluetooth LE
 * object and an adapter held in static fields. SetBle and SetAdapter must be called before the
 * constructor runs, because the constructor reads both fields once when it creates ScanDevicePage.
 */
using Xamarin.Forms;

using Plugin.BLE.Abstractions.Contracts;

namespace BlueTooth1
{
    public partial class App : Application
    {
        static IAdapter Adapter;
        static IBluetoothLE bluetoothLe;

        public App()
        {
            InitializeComponent();

            // The fields are read only here, so setting them after construction does not reach the
            // scan page.
            MainPage = new NavigationPage(new ScanDevicePage(bluetoothLe, Adapter));
        }
        
        public static void SetAdapter(IAdapter adapter)
        {
            Adapter = adapter;
        }

        public static void SetBle(IBluetoothLE _bluetoothLe)
        {
            bluetoothLe = _bluetoothLe;
        }

        protected override void OnStart()
        {

        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
