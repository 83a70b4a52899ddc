/*
 * Connects to a Bluetooth LE device, shows what it notifies as hex text, and writes hex typed by
 * the user back to it. OnAppearing subscribes to the adapter's DeviceConnected event and then
 * connects behind a progress popup. The event handler looks up one service and two characteristics
 * within it, starts notifications and closes the popups. Notified values build up in a log string
 * shown in a label. Send turns the input text into bytes for the write characteristic. Leaving the
 * page unsubscribes and disconnects.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;
using BlueTooth1.Utility;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using System.Runtime.CompilerServices;

namespace BlueTooth1 {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class RWPage : ContentPage {

        IAdapter adapter;
        IDevice device;

        ICharacteristic notifyCharacteristics;
        ICharacteristic writeCharacteristics;

        /// <summary>
        /// Log text shared by the notification handler and Clear; both change it only on the main
        /// thread.
        /// </summary>
        string temp = "";

        public RWPage(IAdapter adapter, IDevice device) {
            InitializeComponent();

            this.adapter = adapter;
            this.device = device;

            // DisconnectDevice is async void and is not awaited, so the pop to the root page
            // starts before the disconnect finishes.
            DisconnectButton.Clicked += (sender, e) => {
                DisconnectDevice();
                Navigation.PopToRootAsync();
            };
        }

        void Send(object sender, EventArgs e) {
            string hexText = InputText.Text;
            // Removes every occurrence of each SpecifyStr entry from the input. The cleaned text
            // then gets spaces inserted and is converted to bytes.
            for(int i = 0; i < TagUtility.SpecifyStr.Length; i++) {
                hexText = hexText.Replace(TagUtility.SpecifyStr[i], "");
            }
            System.Text.StringBuilder spacedHex = TagUtility.InsertInteralStrToOriginalStr(hexText, " ");
            byte[] data = TagUtility.StringArrayToByteArray(spacedHex);
            writeCharacteristics.WriteAsync(data);
        }
        void Clear(object sender, EventArgs e) {
            show.Text = "";
            temp = "";
        }

        async void OnDeviceConnected(object sender, DeviceEventArgs e) {
            // The device is replaced by the one named in the event.
            device = e.Device;

            try {
                var service = await device.GetServiceAsync(Guid.Parse("0003cdd0-0000-1000-8000-00805f9b0131"));
                notifyCharacteristics = await service.GetCharacteristicAsync(Guid.Parse("0003cdd1-0000-1000-8000-00805f9b0131"));

                await notifyCharacteristics.StartUpdatesAsync();

                notifyCharacteristics.ValueUpdated += CharacteristicNotifyOnValueUpdated;
                writeCharacteristics = await service.GetCharacteristicAsync(Guid.Parse("0003cdd2-0000-1000-8000-00805f9b0131"));
        
                // Once both characteristics are found, the popups are cleared, whether they are
                // the connecting popup or the success popup.
                if(PopupNavigation.PopupStack.Count > 0) {
                    await PopupNavigation.PopAllAsync(false);
                }
            } catch(Exception ex) {
                await DisplayAlert("StartUpdate error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Raised off the UI thread, so the log and the label are updated on the main thread, where
        /// Clear resets them. A value of 01-0A becomes "01 0A" plus a newline.
        /// </summary>
        void CharacteristicNotifyOnValueUpdated(object sender, CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs) {
            string data = characteristicUpdatedEventArgs.Characteristic.Value.ToHexString().Replace("-", " ") + "\n";
            Device.BeginInvokeOnMainThread(() => { temp += data; show.Text = temp; });
        }

        async void DisconnectDevice() {
            try {
                // Returning here still runs the finally block, so the popups are cleared even when
                // no disconnect is needed.
                if(device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                    return;

                await adapter.DisconnectDeviceAsync(device);
            } catch(Exception ex) {
                await DisplayAlert("DeviceDiscovered error", ex.Message, "OK");
            } finally {
                if(PopupNavigation.PopupStack.Count > 0) {
                    await PopupNavigation.PopAllAsync(false);
                }
            }
        }

        protected override async void OnAppearing() {
            // Subscribed before connecting, so the handler is in place when the adapter raises
            // DeviceConnected.
            adapter.DeviceConnected += OnDeviceConnected;
           
            try {
                var progressDialog = new MyProgressDialog($"Connecting to  {device.Name}...", false);
                 await Navigation.PushPopupAsync(progressDialog);

                await adapter.ConnectToDeviceAsync(device);

                await Navigation.PushPopupAsync(new LoadSuccessDialog());
            } catch(Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException ex) {
                await PopupNavigation.PopAllAsync(false);
                await Navigation.PopToRootAsync();
            }
        }

        protected override void OnDisappearing() {
            // The notify characteristic is set only after the connected handler finds it, so it
            // may still be null here.
            if(notifyCharacteristics != null)
                notifyCharacteristics.ValueUpdated -= CharacteristicNotifyOnValueUpdated;
            adapter.DeviceConnected -= OnDeviceConnected;
            // Not awaited, so the page can go away before the disconnect and popup cleanup finish.
            DisconnectDevice();
        }
    }
}
