/*
 * Shows one ISO 14443A tag's memory as a list of four-byte pages and lets the user pick a page to
 * write. The constructor reads the tag's block values once and turns them into rows through
 * LoadData and CustomBlock. It also fills the ID, ATQA and SAK labels. Tapping a row from page 2
 * upward opens a CommonInputDialog prefilled with that page's bytes, while pages 0 and 1 are
 * refused with an alert. When the list data changes, any open popups are closed.
 */
using BlueTooth1.Controls;
using BlueTooth1.Model;
using BlueTooth1.Utility;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BlueTooth1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ISO14443A_CommonTagDetail : ContentPage
    {

        ITag mISO14443A_TAG;
        /// <summary>
        /// Flat list of byte strings, four per page, taken from the tag once at construction;
        /// LoadData indexes it directly.
        /// </summary>
        List<string> mBlockValues;
        public ISO14443A_CommonTagDetail(ITag mtag)
        {
            InitializeComponent();
            this.mISO14443A_TAG        = mtag;
            mBlockValues               = mtag.getBlockValues();
            listView1.ItemsSource      = LoadData();
            // The UID is passed with ":" to TagUtility for display, while ATQA and SAK only get a
            // "0x" prefix.
            IDLabel.Text               = " ID : " + TagUtility.InsertInteralStrToOriginalStr(mISO14443A_TAG.UID, ":");
            ATQALabel.Text             = " ATQA : 0x" + mISO14443A_TAG.ATQA;
            SAKLabel.Text              = " SAK : 0x" + mISO14443A_TAG.SAK;
        }

        private void ListDataChanged(object sender, System.EventArgs e)
        {
            if (PopupNavigation.PopupStack.Count > 0)
            {
                // Pops every popup without animation, so an open input dialog closes once the rows
                // change.
                PopupNavigation.PopAllAsync(false);
            }
        }

        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection keeps no row highlighted; taps are handled in
            // Handle_ItemTapped instead.
            listView1.SelectedItem = null;

        }

        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            BlockClass value =e.Item as BlockClass ;
            // Pages 0 and 1 are rejected, and LoadData marks these two rows as locked.
            if (value.Seq<2)
            {
                TagDetailsPage.mTagDetailsPage.DisplayAlert("ERROR","You Cannot Write Value To The Page","OK");
                return;
            }

            // The page number is shown as two hex digits, so page 10 reads "[0A]". The dialog
            // starts with the page's current four bytes joined by spaces.
            CommonInputDialog inputDialog =new CommonInputDialog(mISO14443A_TAG, value,"You Can Write Value To The Page ["+value.Seq.ToString("X2")+"]",
                value.Byte_1 + " " + value.Byte_2 + " " + value.Byte_3 + " " + value.Byte_4,true);

            Navigation.PushPopupAsync(inputDialog);
        }
        #region Memory rows

        public void CustomBlock(List<BlockClass> mBlockValues,int mSeqCount, bool mLock,  string mByte_1, string mByte_2 ,  string mByte_3,  string mByte_4,string mASCIIContent )
        {
            mBlockValues.Add( new BlockClass() { Seq = mSeqCount, Lock = mLock,  Byte_1 = mByte_1, Byte_2 = mByte_2, Byte_3 = mByte_3, Byte_4 = mByte_4, ASCIIContent = mASCIIContent });
        }

        public IList<BlockClass> LoadData()
        {
            List<BlockClass> mBlockList = new List<BlockClass>();
            int mSeqCount = 0;
            // Each pass reads four entries and advances the page number with them, so 16 values
            // give pages 0 to 3. The count is expected to be a multiple of four.
            for (int i = 0; i < this.mBlockValues.Count; i+= 4,mSeqCount++)
            {
                switch (i)
                {
                    case 0:
                    case 4:
                    case 8:
                    case 12:
                        // The first four pages get fixed descriptions instead of decoded text, and
                        // only pages 0 and 1 are flagged as locked.
                        if (i == 0)
                            CustomBlock(mBlockList, mSeqCount, true, this.mBlockValues[i], this.mBlockValues[i + 1], this.mBlockValues[i + 2], this.mBlockValues[i + 3], "(UID0-UID2, BCD0)");
                        else if (i == 4)
                            CustomBlock(mBlockList, mSeqCount, true, this.mBlockValues[i], this.mBlockValues[i + 1], this.mBlockValues[i + 2], this.mBlockValues[i + 3], "(UID3-UID6)");
                        else if (i == 8)
                            CustomBlock(mBlockList, mSeqCount, false, this.mBlockValues[i], this.mBlockValues[i + 1], this.mBlockValues[i + 2], this.mBlockValues[i + 3], "(BCC1, INT, LOCK0-LOCK1)");
                        else if (i == 12)
                            CustomBlock(mBlockList, mSeqCount, false, this.mBlockValues[i], this.mBlockValues[i + 1], this.mBlockValues[i + 2], this.mBlockValues[i + 3], "(OTP0-OTP3)");

                        // continue still runs the loop's increment, so i and mSeqCount advance
                        // just as they would after break.
                        continue;
                    default:
                        // Other pages show their four bytes passed through
                        // TagUtility.HexStrCovertToChar, wrapped in bars.
                        string content = "|" + TagUtility.HexStrCovertToChar(this.mBlockValues[i]) + TagUtility.HexStrCovertToChar(this.mBlockValues[i + 1]) +
                            TagUtility.HexStrCovertToChar(this.mBlockValues[i + 2]) + TagUtility.HexStrCovertToChar(this.mBlockValues[i + 3])+"|";//每個block內容
 
                        CustomBlock(mBlockList, mSeqCount, false, this.mBlockValues[i], this.mBlockValues[i + 1], this.mBlockValues[i + 2], this.mBlockValues[i + 3], content);
                        break;
                }
                    
            }

            return mBlockList;
        }
        #endregion
    }
}
