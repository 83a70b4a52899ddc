/*
 * Popup page with a title label. The constructor sets the title text and whether tapping the
 * background dismisses the popup.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MyProgressDialog : PopupPage
	{
        public MyProgressDialog(string title,Boolean BackgroundTouch)
	    {
            InitializeComponent();
            this.CloseWhenBackgroundIsClicked = BackgroundTouch;
            LabelTitle.Text = title;
        }
    }
}
