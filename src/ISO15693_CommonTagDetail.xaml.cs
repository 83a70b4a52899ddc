/*
 * Shows a tag's memory as a list of four-byte block rows, with the tag's ID, AFI and DSFID in
 * header labels, and opens a write dialog when a row is tapped. The constructor stores the tag,
 * reads its flat list of byte strings and builds the rows through LoadData, which uses CustomBlock
 * for each row. It then clears any open popups after a short delay.
 */
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ISO15693_CommonTagDetail : ContentPage
	{
		private List<string> mBlockValues;
		public ITag mISO15693_TAG;

		public ISO15693_CommonTagDetail(ITag mtag)
		{
			InitializeComponent();
			mISO15693_TAG = mtag;
			// The values are read once here. The list shown is built from this snapshot.
			mBlockValues = mtag.getBlockValues();
			listView1.ItemsSource = LoadData();
			this.IDLabel.Text = " ID : "+BlueTooth1.Utility.TagUtility.InsertInteralStrToOriginalStr(mISO15693_TAG.UID, ":");
			this.ATQALabel.Text = " AFI : 0x"+ mISO15693_TAG.AFI;
			this.SAKLabel.Text = " DSFID : 0x"+ mISO15693_TAG.DSFID;
			// removeAllDialog is not awaited, so the constructor returns before its delay ends.
			removeAllDialog();

		}
				


		private void ListDataChanged(object sender, EventArgs e)
		{
			if (PopupNavigation.PopupStack.Count > 0)
			{
				PopupNavigation.PopAllAsync(false);
			}
		}
		private async void removeAllDialog()
		{
			// Waits 500 ms, then pops every popup on the stack without animation.
			await Task.Delay(500);
			if (PopupNavigation.PopupStack.Count > 0)
			{
				await PopupNavigation.PopAllAsync(false);
			}
		}


		 /// <summary>
		 /// Clearing the selection keeps a tapped row from staying highlighted.
		 /// </summary>
		 void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			((ListView)sender).SelectedItem = null;
		}



		void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			BlueTooth1.Model.BlockClass selectItem = e.Item as BlueTooth1.Model.BlockClass;
			// For a row with Seq 10, the title shows page [0A], and the initial text is its four
			// bytes joined by spaces.
			CommonInputDialog inputDialog = new CommonInputDialog( mISO15693_TAG, selectItem, "You Can Write Value To The Page [" + selectItem.Seq.ToString("X2") + "]", selectItem.Byte_1 + " " + selectItem.Byte_2 + " " + selectItem.Byte_3 + " " + selectItem.Byte_4, true);
			Navigation.PushPopupAsync(inputDialog);
		}


		/// <summary>
		/// The list parameter hides the field of the same name, so the row goes only into the list
		/// passed in.
		/// </summary>
		public void CustomBlock(List<BlueTooth1.Model.BlockClass> mBlockValues,int mSeqCount, bool mLock, string mByte_1, string mByte_2, string mByte_3, string mByte_4, string mASCIIContent)
		{
			mBlockValues.Add(new BlueTooth1.Model.BlockClass
			{
				Seq = mSeqCount,
				Lock = mLock,
				Byte_1 = mByte_1,
				Byte_2 = mByte_2,
				Byte_3 = mByte_3,
				Byte_4 = mByte_4,
				ASCIIContent = mASCIIContent
			});
		}

		public IList<BlueTooth1.Model.BlockClass> LoadData()
		{
			List<BlueTooth1.Model.BlockClass> mBlockList = new List<BlueTooth1.Model.BlockClass>();
			int mSeqCount = 0;
			// Each step consumes four values as one row, so eight values give rows with Seq 0 and
			// 1.
			for (int i = 0; i < mBlockValues.Count; i += 4)

			{
				// Puts the four decoded characters between pipe marks for the ASCII column.
				string mASCIIContent = "|"+
				BlueTooth1.Utility.TagUtility.HexStrCovertToChar(mBlockValues[i + 0]) 
				+ BlueTooth1.Utility.TagUtility.HexStrCovertToChar(mBlockValues[i + 1]) 
				+ BlueTooth1.Utility.TagUtility.HexStrCovertToChar(mBlockValues[i + 2]) 
				+ BlueTooth1.Utility.TagUtility.HexStrCovertToChar(mBlockValues[i + 3]) + "|";
				CustomBlock(mBlockList,mSeqCount, false, mBlockValues[0 + i], mBlockValues[1 + i], mBlockValues[2 + i], mBlockValues[3 + i], mASCIIContent);
				mSeqCount++;

			}
			return mBlockList;

		}
	}
}
