/*
 * A page that connects to a BLE tag reader and keeps polling it for ISO14443A and ISO15693 tags
 * until one is found. On first appearance it attaches adapter handlers and connects.
 * OnDeviceConnected then resolves the service's notify and write characteristics and sends the
 * first poll. Each poll is a "DETECT" MessagingCenter message that DetectTagHandle turns into an
 * RWManipulate write. Each notification parsed by CharacteristicNotifyOnValueUpdated either sends
 * a new "DETECT" message, so the loop never stops, or raises "JumpToPage" to push a
 * TagDetailsPage. DeviceConnectEnable links OnDisappearing and OnAppearing so the connection is
 * kept while a details page is shown and is torn down otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rg.Plugins.Popup.Extensions;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.Extensions;
using Xamarin.Forms;
using BlueTooth1.Utility;

namespace BlueTooth1 {
    public partial class DetectTagPage : ContentPage {
        IBluetoothLE bluetoothLe;
        IAdapter adapter;
        IDevice device;
        ICharacteristic notifyCharacteristics;
        ICharacteristic writeCharacteristics;
        /// <summary>
        /// Shared with TagUtility.isLengthCheck and isCRCCheck across notifications; it is cleared
        /// only after the firmware-version alert closes.
        /// </summary>
        List<string> tempList = new List<string>();
        /// <summary>
        /// Built one character per hex token from a firmware reply, then reset after the alert
        /// closes.
        /// </summary>
        string firmVersionStr = "";

        /// <summary>
        /// Kept across notifications so a "04" reply can reuse the tag object built from an earlier
        /// "03" reply.
        /// </summary>
        ISO14443A_TAG mISO14443A_TAG;
        ISO15693_TAG mISO15693_TAG;
        /// <summary>
        /// True only between JumpToPage and the next OnAppearing. It makes OnDisappearing keep the
        /// link open and makes OnAppearing reattach handlers instead of reconnecting.
        /// </summary>
        bool DeviceConnectEnable;

        public DetectTagPage(IBluetoothLE bluetoothLe, IAdapter adapter, IDevice device) {
            InitializeComponent();
            this.bluetoothLe = bluetoothLe;
            this.adapter = adapter;
            this.device = device;
        }

        protected override async void OnAppearing() {
            myActivityIndicator.IsVisible = true;
            myActivityIndicator.IsRunning = true;
            // Subscriptions are made on every appearance and removed in OnDisappearing, so
            // handlers are not registered twice when the page returns.
            MessagingCenter.Subscribe<DetectTagPage, MessageEnum>(this, "DETECT", DetectTagHandle);
            MessagingCenter.Subscribe<DetectTagPage, TagClassifyEnum>(this, "JumpToPage", JumpToPage);
            MessagingCenter.Subscribe<DetectTagPage, string>(this, "ShowDialog", ShowDialog);

            // False on first arrival and after a lost connection; true when returning from a
            // TagDetailsPage pushed by JumpToPage.
            if(!DeviceConnectEnable) {
                try {
                    if(adapter != null) {
                        //指定帶入Function來建立EventHandler連結 (Function帶入OnDeviceConnected, OnDeviceConnectionLost)
                        adapter.DeviceConnected += OnDeviceConnected;
                        adapter.DeviceConnectionLost += OnDeviceConnectionLost;

                        // These popups stay until a PopAllAsync clears the popup stack, for
                        // example in OnDeviceConnected or DisconnectLeave.
                        MyProgressDialog myDialog = new MyProgressDialog(string.Format("Connecting to  {0}...", device.Name), false);
                        await Navigation.PushPopupAsync(myDialog);
                        //若未連線到BLE則嘗試連線
                        await adapter.ConnectToDeviceAsync(device);
                        await Navigation.PushPopupAsync(new LoadSuccessDialog());
                    } else {
                        // Without an adapter nothing can connect, so the page returns to the root.
                        DisconnectLeave();
                    }
                } catch(DeviceConnectionException ex) {
                    // The action sheet has only "OK" as its cancel choice, and choosing it leaves
                    // the page.
                    string result = await DisplayActionSheet("Error : " + ex.Message, "OK", null);
                    if(result.Equals("OK")) {
                        DisconnectLeave();
                    }
                }
            } else {
                // Reset here so that leaving later by any route other than JumpToPage disconnects
                // the device.
                DeviceConnectEnable = false;
                // The link may have dropped while the details page was shown; in that case the
                // user is sent back to the root.
                if(device.State != DeviceState.Connected) { 
                    await Navigation.PopToRootAsync();
                } else {
                    // Reattaches the two handlers OnDisappearing removed. DeviceConnected was not
                    // detached on this path, so it is not added again.
                    notifyCharacteristics.ValueUpdated += CharacteristicNotifyOnValueUpdated;
                    //指定帶入Function來建立EventHandler連結 (Function帶入OnDeviceConnected, OnDeviceConnectionLost)
                    adapter.DeviceConnectionLost += OnDeviceConnectionLost;
                    // Restarts the polling loop that stopped when the details page was pushed.
                    MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                }
            }
        }

        protected async override void OnDisappearing() {
            myActivityIndicator.IsVisible = false;
            myActivityIndicator.IsRunning = false;
            MessagingCenter.Unsubscribe<DetectTagPage, MessageEnum>(this, "DETECT");
            MessagingCenter.Unsubscribe<DetectTagPage, TagClassifyEnum>(this, "JumpToPage");
            MessagingCenter.Unsubscribe<DetectTagPage, string>(this, "ShowDialog");

            // notifyCharacteristics stays null if OnDeviceConnected never completed.
            if(notifyCharacteristics != null) {
                notifyCharacteristics.ValueUpdated -= CharacteristicNotifyOnValueUpdated;
            }
            // Detached on every departure; OnAppearing adds it again on either branch.
            adapter.DeviceConnectionLost -= OnDeviceConnectionLost;

            // DeviceConnected is detached whenever the page leaves, so returning to this page does
            // not attach OnDeviceConnected twice and connect twice.
            if(device.State != DeviceState.Connected) {
                //解除 EventHandler 連結 (Function帶入OnDeviceConnected, OnDeviceConnectionLost) -> 防止重複連線
                adapter.DeviceConnected -= OnDeviceConnected;
            } else {
                // Clears any progress or result popups so they do not stay over the next page.
                if(Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0) {
                    await Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                }
                // Only a departure not caused by JumpToPage ends the session: notifications are
                // stopped and the device is disconnected.
                if(!DeviceConnectEnable) {
                    if(notifyCharacteristics != null) {
                        await notifyCharacteristics.StopUpdatesAsync();
                    }
                    //解除 EventHandler 連結 (Function帶入OnDeviceConnected, OnDeviceConnectionLost) -> 防止重複連線
                    adapter.DeviceConnected -= OnDeviceConnected;
                    DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// 連續點擊斷線按鈕問題
        /// </summary>
        async void DisconnectDevice() {
            // Disconnects only a connected device. Errors are shown on the UI thread, and popups
            // are cleared whether or not the call failed.
            try {
                if(device.State == DeviceState.Connected) {
                    await adapter.DisconnectDeviceAsync(device);
                }
            } catch(Exception ex) {
                //主線程 -> UI Thread
                Device.BeginInvokeOnMainThread(() => {
                    DisplayAlert("Disconnect error", ex.Message, "OK");
                });
            } finally {
                if(Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0) {
                    await Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                }
            }
        }

        async void DisconnectButtonClicked(object sender, System.EventArgs e) {
            // The RF power-off command goes out while "DETECT" is still subscribed, so
            // DetectTagHandle writes it before the page leaves.
            MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.RFPowerOff);
            if(notifyCharacteristics != null) {
                // Detached so that replies arriving during shutdown cannot send further polls.
                notifyCharacteristics.ValueUpdated -= CharacteristicNotifyOnValueUpdated;
            }
            myActivityIndicator.IsVisible = false;
            myActivityIndicator.IsRunning = false;
            //解除 EventHandler 連結 (Function帶入OnDeviceConnected, OnDeviceConnectionLost) -> 防止重複連線
            adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
            MyProgressDialog mydialog = new MyProgressDialog("Safe To Closing ...", false);
            await Navigation.PushPopupAsync(mydialog);
            DisconnectLeave();
        }

        async void DisconnectLeave() {
            if(Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0) {
                await Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
            }
            // Popping to the root triggers OnDisappearing, which stops notifications and
            // disconnects because DeviceConnectEnable is false.
            await Navigation.PopToRootAsync();
        }

        async void OnDeviceConnected(object sender, DeviceEventArgs e) {
            // The event's device instance replaces the one passed to the constructor, and all
            // later reads and writes use it.
            device = e.Device;
            try {
                var service_get = await device.GetServiceAsync(Guid.Parse("0003cdd0-0000-1000-8000-00805f9b0131"));
                notifyCharacteristics = await service_get.GetCharacteristicAsync(Guid.Parse("0003cdd1-0000-1000-8000-00805f9b0131"));
                // Notifications are started before the handler is attached; every reader reply
                // reaches CharacteristicNotifyOnValueUpdated.
                await notifyCharacteristics.StartUpdatesAsync();
                notifyCharacteristics.ValueUpdated += CharacteristicNotifyOnValueUpdated;
                writeCharacteristics = await service_get.GetCharacteristicAsync(Guid.Parse("0003cdd2-0000-1000-8000-00805f9b0131"));

                // The first poll is sent on the UI thread, because MessagingCenter subscribers
                // here touch page state.
                Device.BeginInvokeOnMainThread(() => {
                    MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                });

                // Closes the "Connecting" popup and any popup pushed after it.
                await Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
            } catch(Exception ex) {
                // Any failure in resolving the service or characteristics is shown, and confirming
                // it leaves the page.
                Device.BeginInvokeOnMainThread(async () => {
                    string result = await DisplayActionSheet("DeviceDiscovered Error" + ex.Message, "OK", null);
                    if(result.Equals("OK")) {
                        DisconnectLeave();
                    }
                });
            }
        }

        /// PN532判讀解碼
        void CharacteristicNotifyOnValueUpdated(object sender, CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs) {
            //byte[] = UInt8 = {96 77 92 02 C4 00 0A} -> StackLayout {0x96, 0x4D, 0x5C, 0x02, 0xC4, 0x00, 0x0A}
            byte[] receiveBytes = characteristicUpdatedEventArgs.Characteristic.Value;
            // The Replace turns the dash separators into spaces, so Split yields one two-digit
            // token per byte. For 7 bytes there are 7 tokens, and the last one carries the added
            // "\n".
            String HEX_Str = receiveBytes.ToHexString().Replace("-", " ") + "\n";
            String[] tagStr = HEX_Str.Split(' ');
            // A reply needs at least four bytes before the token at index 1 is read as its
            // response code.
            if(tagStr.Length >= 4) {
                // Codes "03" and "04" are treated as ISO14443A replies, and "FC" switches polling
                // to ISO15693.
                if(tagStr[1].Equals("03") ||
                        tagStr[1].Equals("FC") ||
                        tagStr[1].Equals("04")) {
                    if(tagStr[1].Equals("FC")) {
                        MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO15693);
                        return;
                    } else {
                        // A "03" reply always builds a new tag object; a "04" reply reuses the
                        // existing one unless none exists yet.
                        if(mISO14443A_TAG == null || tagStr[1].Equals("03")) {
                            mISO14443A_TAG = new ISO14443A_TAG(device, notifyCharacteristics, writeCharacteristics, tagStr);
                        }
                        mISO14443A_TAG.DetectClassifyTag(this, tagStr);
                        return;
                    }
                } else if(tagStr[1].Equals("0B") ||
                              tagStr[1].Equals("F4")) {
                    // "0B" builds the ISO15693 tag and opens its page; "F4" switches polling back
                    // to ISO14443A.
                    if(tagStr[1].Equals("0B")) {
                        mISO15693_TAG = new ISO15693_TAG(device, notifyCharacteristics, writeCharacteristics, tagStr);
                        MessagingCenter.Send<DetectTagPage, TagClassifyEnum>(this, "JumpToPage", TagClassifyEnum.ISO15693);
                        return;
                    } else {
                        MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                        return;
                    }
                } else {
                    // Any other code is passed to the length and CRC checks. Whatever the outcome,
                    // the loop resumes with a new ISO14443A poll unless a firmware reply is
                    // recognised.
                    if(TagUtility.isLengthCheck(receiveBytes, tempList)) {
                        if(TagUtility.isCRCCheck(tempList)) {
                            // A token of "01" at index 1 marks a firmware reply; tokens from index
                            // 2 onward are converted to characters.
                            if(tempList[1].Equals("01")) {
                                for(int i = 2; i < tempList.Count; i++) {
                                    firmVersionStr += TagUtility.HexStrCovertToCharLowerCase(tempList[i]);
                                }
                                // DisplayAlert with a null accept and "OK" as cancel returns false
                                // when "OK" is pressed. That resubscribes "DETECT", which
                                // AboutButtonClicked removed, and restarts polling.
                                Device.BeginInvokeOnMainThread(async () => {
                                    bool result = await DisplayAlert("ABOUT", "Software Version :" + getAppBuildVersion() + "\nFirmware Version :" + firmVersionStr, null, "OK");
                                    if(!result) {
                                        myActivityIndicator.IsVisible = true;
                                        myActivityIndicator.IsRunning = true;
                                        MessagingCenter.Subscribe<DetectTagPage, MessageEnum>(this, "DETECT", DetectTagHandle);
                                        MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                                    }
                                    // Both buffers are reset so the next firmware request starts
                                    // empty.
                                    firmVersionStr = "";
                                    tempList.Clear();
                                });
                            } else {
                                MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                            } //不需判讀cmd是否為"02"因內容有reader eeprom write or read                  
                        } else {
                            MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                        }
                    } else {
                        MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
                    }
                }
            } else {
                // Short replies are shown with their hex text and the popups are cleared; polling
                // still continues after the alert.
                Device.BeginInvokeOnMainThread(() => {
                    DisplayAlert("Message Received", "Less than 4 byte" + HEX_Str, "OK");
                    if(Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0) {
                        Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                    }
                });
                MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
            }
        }

        protected override bool OnBackButtonPressed() {
            // Returning true blocks the hardware back button, so the page is left only through the
            // disconnect button or error dialogs.
            return true;
        }

        void OnDeviceConnectionLost(object sender, DeviceErrorEventArgs e) {
            // Clearing the flag makes the next OnAppearing reconnect instead of reattaching
            // handlers.
            DeviceConnectEnable = false;
            Device.BeginInvokeOnMainThread(() => {
                myActivityIndicator.IsVisible = false;
                myActivityIndicator.IsRunning = false;
            });
            Device.BeginInvokeOnMainThread(async () => {
                if(Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0) {
                    await Rg.Plugins.Popup.Services.PopupNavigation.PopAllAsync();
                }
                // Choosing the single "Comfirm" option returns that same string, which sends the
                // user back to the root.
                var result = await DisplayActionSheet("BLE Device Is LOST, Please Retry To Connect", "Comfirm", null);
                if(result.Equals("Comfirm")) {
                    DisconnectLeave();
                }
            });
        }

        /// <summary>
        /// Each listed MessageEnum value becomes one RWManipulate write on writeCharacteristics;
        /// any value not listed is ignored.
        /// </summary>
        void DetectTagHandle(object sender, MessageEnum arg) {
            switch(arg) {
                case MessageEnum.DetectISO14443A:
                    RWManipulate.DetectISO14443A(device, writeCharacteristics);
                    break;
                case MessageEnum.DetectISO15693:
                    RWManipulate.DetectISO15693(device, writeCharacteristics);
                    break;
                case MessageEnum.DetectUltralight:
                    RWManipulate.DetectUltralight(device, writeCharacteristics);
                    break;
                case MessageEnum.Get_OTP_BLOCK03:
                    RWManipulate.getOTPBLOCK03(device, writeCharacteristics);
                    break;
                case MessageEnum.RFPowerOff:
                    RWManipulate.RFPowerOff(device, writeCharacteristics);
                    break;
                case MessageEnum.getFirmwareVersion:
                    RWManipulate.getFirmwareVersion(device, writeCharacteristics);
                    break;
            }
        }

        void JumpToPage(object sender, TagClassifyEnum arg) {
            // Set before the push so the resulting OnDisappearing keeps the connection open. It is
            // set even for a TagClassifyEnum value that pushes no page.
            DeviceConnectEnable = true;
            Device.BeginInvokeOnMainThread(() => {
                TagDetailsPage tagDetailsPage = null;
                switch(arg) {
                    case TagClassifyEnum.ISO14443A_Ultralight:
                    case TagClassifyEnum.ISO14443A_Ultralight_C:
                    case TagClassifyEnum.ISO14443A_MiFare_1K_4Byte:
                    case TagClassifyEnum.ISO14443A_MiFare_1K_7Byte:
                    case TagClassifyEnum.ISO14443A_NTAG_2X3:
                    case TagClassifyEnum.ISO14443A_NTAG_2X5:
                    case TagClassifyEnum.ISO14443A_NTAG_2X6:
                        // Every ISO14443A variant shares one details page built from the stored
                        // ISO14443A tag; ISO15693 uses the stored ISO15693 tag.
                        tagDetailsPage = new TagDetailsPage(adapter, notifyCharacteristics, writeCharacteristics, mISO14443A_TAG);
                        Navigation.PushAsync(tagDetailsPage, true);
                        break;
                    case TagClassifyEnum.ISO15693:
                        tagDetailsPage = new TagDetailsPage(adapter, notifyCharacteristics, writeCharacteristics, mISO15693_TAG);
                        Navigation.PushAsync(tagDetailsPage, true);
                        break;
                }
            });
        }

        /// <summary>
        /// Shows a message of a tag class (e.g. an unknown ATQA/SAK); polling resumes once it is closed.
        /// </summary>
        void ShowDialog(object sender, string message) {
            // Polling resumes only after the user closes the alert.
            Device.BeginInvokeOnMainThread(async () => {
                await DisplayAlert("Message", message, "OK");
                MessagingCenter.Send<DetectTagPage, MessageEnum>(this, "DETECT", MessageEnum.DetectISO14443A);
            });
        }

        void AboutButtonClicked(object sender, System.EventArgs e) {
            myActivityIndicator.IsVisible = false;
            myActivityIndicator.IsRunning = false;
            // Unsubscribing "DETECT" stops the polling loop, because later sends from the
            // notification handler reach no subscriber. The firmware reply handler subscribes
            // again.
            MessagingCenter.Unsubscribe<DetectTagPage, MessageEnum>(this, "DETECT");
            RWManipulate.getFirmwareVersion(device, writeCharacteristics);
        }

        public String getAppBuildVersion() {
            // The second comma-separated part of the assembly full name has the form " Version=…".
            // Splitting it on '=' and taking index 1 returns the version number text.
            return typeof(DetectTagPage).GetTypeInfo().Assembly.FullName.Split(',')[1].Split('=')[1];
        }
    }
}
