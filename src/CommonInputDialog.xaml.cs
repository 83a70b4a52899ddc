/*
 * Popup that takes a typed value and writes it to one block of a tag. Confirm checks the raw text
 * length, normalises the text through TagUtility, requires exactly 8 characters, then writes and
 * closes every popup. The text-changed handler caps input at MaxLength characters.
 */
using System;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin;
using Rg.Plugins.Popup.Animations.Base;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using BlueTooth1.Model;
using BlueTooth1.Utility;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CommonInputDialog : PopupPage
	{
		ITag mtag;
		BlockClass mBlockClass;
		/// <summary>
		/// Caps the raw entry at 11 characters, which leaves room for extra characters that the
		/// normalising call may strip down to the 8 required.
		/// </summary>
		int MaxLength = 11;

		public CommonInputDialog(ITag tag, BlockClass blockClass, string title, string input, bool BackgroundTouch)
		{
			InitializeComponent ();

			mtag = tag;
			mBlockClass = blockClass;
			CloseWhenBackgroundIsClicked = BackgroundTouch;

			LabelTitle.Text = title;
			InputEntry.Text = input;
		}

		async void CancelClicked(object sender, EventArgs e)
		{
			await Navigation.PopAllPopupAsync();
		}

        void ConfirmClicked(object sender, EventArgs e)
        {
			string data = InputEntry.Text;

			// Counts raw characters before normalising, so the text can pass this check and still
			// fail the exact-8 check below.
			if (data.Length < 8)
			{
				DisplayAlert("Write error", "Your Value Cannot Less Than 4 Byte", "OK");
				return;
			}

			string format_data = TagUtility.UpperRemoveSpecifyStr(data);

            if (format_data.Length != 8)
            {
                DisplayAlert("Write error", "Your Value's Format Is Wrong", "OK");
                return;
            }

			// Only the first byte of Seq's BitConverter bytes is used as the block number. On
			// little-endian platforms that is the low byte, so Seq 3 gives block 3.
			mtag.WriteOneBlock(BitConverter.GetBytes(mBlockClass.Seq)[0], format_data);
			PopupNavigation.PopAllAsync(false);
        }

		void OnEntryTextChanged (object sender, TextChangedEventArgs e) 
		{
			var entry = (Entry)sender;

			if (entry.Text.Length > MaxLength)
			{
				// The handler is detached while the old text is restored, so the assignment does
				// not run this handler again.
				entry.TextChanged -= OnEntryTextChanged;
				entry.Text = e.OldTextValue;
				entry.TextChanged += OnEntryTextChanged;
			}
		}
	}
}
