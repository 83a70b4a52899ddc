/*
 * Scans for Bluetooth LE devices and opens a tag-detection page when a device with one exact name
 * is found. The discovery and timeout handlers are attached to the shared adapter only while the
 * page is visible. The scan button starts or stops a scan, showing a progress popup. A match
 * closes every popup, stops the scan and pushes DetectTagPage with the same Bluetooth, adapter and
 * device objects. A timeout closes the popups and shows an alert.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Rg.Plugins.Popup.Extensions;
using BlueTooth1;

namespace BlueTooth1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ScanDevicePage : ContentPage
    {
        /// <summary>
        /// The same adapter and Bluetooth objects are passed on to DetectTagPage.
        /// </summary>
        IAdapter adapter;
        IBluetoothLE bluetoothLe;

        public ScanDevicePage(IBluetoothLE bluetoothLe, IAdapter adapter)
        {
            InitializeComponent ();
            this.adapter = adapter;
            this.bluetoothLe = bluetoothLe;
        }

        protected override void OnAppearing()
        {
            // These handlers are removed in OnDisappearing, so discoveries made after leaving this
            // page do not trigger navigation from here.
            adapter.DeviceDiscovered += OnDeviceDiscovered;
            adapter.ScanTimeoutElapsed += OnScanTimeoutElapsed;
        }

        protected override void OnDisappearing()
        {
            adapter.DeviceDiscovered -= OnDeviceDiscovered;
            adapter.ScanTimeoutElapsed -= OnScanTimeoutElapsed;
        }

        void ScanDeviceEvent(object sender, EventArgs e)
        {
            StartScanning();
        }

        /// <summary>
        /// The scan button toggles: a running scan is stopped, otherwise a low-latency scan starts.
        /// The progress popup is pushed in both cases.
        /// </summary>
        async void StartScanning()
        {
            MyProgressDialog scanningDialog = new MyProgressDialog("Scanning Device...", false);
            await Navigation.PushPopupAsync(scanningDialog);

            if (adapter.IsScanning)
            {
                StopScanning();
            }
            else
            {
                ScanButton.Text = "STOP SCANNING";

                adapter.ScanMode = ScanMode.LowLatency;

                await adapter.StartScanningForDevicesAsync();
            }
        }

        async void StopScanning()
        {           
            ScanButton.Text = "SCAN THE DEVICE";

            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }
        }

        void OnDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            // Adapter events may arrive off the UI thread, so popup, button and navigation work
            // runs on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                IDevice device = args.Device;
                // Unnamed devices are skipped, and only an exact, case-sensitive name match
                // navigates.
                if (device.Name != null && device.Name.Equals("Ixsatro BLE NFC Reader"))
                {
                    Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                    StopScanning();

                    DetectTagPage detectTagPage = new DetectTagPage(bluetoothLe, adapter, device);

                    Navigation.PushAsync(detectTagPage);
                }
            });

        }

        void OnScanTimeoutElapsed(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopScanning();
                Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                DisplayAlert("Timeout", "Bluetooth scan timeout elapsed", "OK");
            });
        }
        /// <summary>
        /// Returning true swallows the hardware back button.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
