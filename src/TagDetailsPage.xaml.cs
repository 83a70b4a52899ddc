/*
 * Shows the details of one tag read over a BLE connection and swaps in a view for the tag type
 * once that type is reported. The constructor stores the adapter, the notify and write
 * characteristics and the tag, and publishes the page through a static field. While the page is
 * visible it listens for four MessagingCenter messages, routes notify-characteristic updates to
 * the tag and then asks the tag to read all blocks. OnDisappearing removes those same
 * subscriptions and handlers. Dialog and popup work runs on the main thread.
 */
using BlueTooth1.Model;
using BlueTooth1.Utility;
using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Pages;
using System.Threading.Tasks;

namespace BlueTooth1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TagDetailsPage : ContentPage
	{
        /// <summary>
        /// Holds the most recently constructed page; set in the constructor and never cleared here.
        /// </summary>
        public static TagDetailsPage mTagDetailsPage;
        ICharacteristic notifyCharacteristics;
        ICharacteristic writeCharacteristics;
        ContentPage contentPage;
        ITag mTAG;
        IAdapter adapter;
		public TagDetailsPage (IAdapter adapter,ICharacteristic notify,ICharacteristic write ,ITag mtag)
		{
			InitializeComponent ();
            this.adapter = adapter;
            mTagDetailsPage = this;
            notifyCharacteristics = notify;
            writeCharacteristics = write;
            mTAG = mtag;
            Title = mtag.ClassName;
        }
        override protected void OnAppearing()
        {
            // Each subscription only receives messages whose sender is a TagDetailsPage, and all
            // are removed in OnDisappearing.
            MessagingCenter.Subscribe<TagDetailsPage, MessageClass>(this, "SHOWDIALOG", ShowDialogHandler);
            MessagingCenter.Subscribe<TagDetailsPage, MessageEnum>(this, "TAGHANDLER", TagHandler);
            MessagingCenter.Subscribe<TagDetailsPage>(this, "SHOWPROGRESSDIALOG", ShowProgressDialogHandler);
            MessagingCenter.Subscribe<TagDetailsPage>(this, "CLOSEPROGRESSDIALOG", CloseProgressDialogHandler);
            notifyCharacteristics.ValueUpdated += mTAG.OnNotifyUpdated;
            adapter.DeviceConnectionLost += OnDeviceConnectionLost;
            // Runs after both handlers are attached, so a notification arriving during the read
            // already reaches the tag.
            mTAG.ReadAllBlocks();
        }

        override protected void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<TagDetailsPage, MessageClass>(this, "SHOWDIALOG");
            MessagingCenter.Unsubscribe<TagDetailsPage, MessageEnum>(this, "TAGHANDLER");
            MessagingCenter.Unsubscribe<TagDetailsPage>(this, "SHOWPROGRESSDIALOG");
            MessagingCenter.Unsubscribe<TagDetailsPage>(this, "CLOSEPROGRESSDIALOG");
            // Detaching the same method group matters: without it, showing the page again would
            // attach a second handler and the tag would get every update twice.
            notifyCharacteristics.ValueUpdated -= mTAG.OnNotifyUpdated;
            adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
        }

        void OnDeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Any open popup, such as the progress dialog, is closed first so the action sheet
                // is not hidden behind it.
                if (PopupNavigation.PopupStack.Count > 0)
                {
                    await PopupNavigation.PopAllAsync(false);
                }
                string answer = await DisplayActionSheet("BLE Device Is LOST, Please Retry To Connect", "Comfirm", null);
                // The page is popped only when the answer equals the string passed as the cancel
                // button.
                if (answer.Equals("Comfirm"))
                {
                    await Navigation.PopAsync(true);
                }
            });
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the hardware back press, so the page is left only through
            // code such as the connection-lost path.
            return true;
        }

        private void ShowProgressDialogHandler(object sender)
        {
            Device.BeginInvokeOnMainThread(()=> {
                MyProgressDialog dialog = new MyProgressDialog("Loading Tag's Content ...", false);
                Navigation.PushPopupAsync(dialog, true);
            });
        }

        private void CloseProgressDialogHandler(object sender)
        {
            Device.BeginInvokeOnMainThread(async ()=> {
                // Waits 100 ms before checking the popup stack, then removes every popup, not only
                // the progress dialog.
                await Task.Delay(100);
                if (PopupNavigation.PopupStack.Count > 0)
                {
                    await PopupNavigation.PopAllAsync(false);
                }
            });
        }

        private void ShowDialogHandler(object sender, MessageClass message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayAlert(message.Title, message.Message,"OK");
            });
        }

        /// <summary>
        /// Builds a page for the detected tag type and reuses only its Content inside the
        /// placeholder; any other value leaves the placeholder unchanged.
        /// </summary>
        void TagHandler(object sender, MessageEnum arg)
        {
            switch (arg)
            {
                case MessageEnum.DetectISO14443A:
                    contentPage = new ISO14443A_CommonTagDetail(mTAG);
                    cvContentPlaceHolder.Content = contentPage.Content;
                    break;
                case MessageEnum.DetectISO15693:
                    contentPage = new ISO15693_CommonTagDetail(mTAG);
                    cvContentPlaceHolder.Content = contentPage.Content;
                    break;
                case MessageEnum.DetectMiFare1K:
                    contentPage = new Mifare_CommonTagDetail(mTAG);
                    cvContentPlaceHolder.Content = contentPage.Content;
                    break;
            }
        }
	}
}
