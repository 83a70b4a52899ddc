/*
 * Shows a MIFARE tag's identity and, when its block data holds exactly 1024 hex values, a
 * row-per-line dump of its sectors in a list. LoadData turns the flat list of byte values into
 * rows: a header row per 64-value sector, two rows of eight values for each of the three data
 * blocks, and three trailer rows for Key A, access bits and Key B. Tapping a row opens a write
 * popup for that block, and Refresh stores the typed Key A on the tag and asks it to read every
 * block again while a progress popup is shown.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Mifare_CommonTagDetail : ContentPage
	{
        public ITag mMifare_TAG;

        /// <summary>
        /// Flat list of per-byte values taken from the tag once, in the constructor; LoadData
        /// indexes it in 64-value sectors of four 16-value blocks.
        /// </summary>
        List<string> mBlockValues;

        public Mifare_CommonTagDetail(ITag mtag)
		{
			InitializeComponent ();

            mMifare_TAG = mtag;
            mBlockValues = mtag.getBlockValues();

            // Exactly 1024 values (16 sectors of 64) shows the list and hides the key entry area;
            // any other count hides the list instead.
            if (mBlockValues.Count != 1024)
            {
                listView1.IsVisible = false;
            }
            else
            {
                Key_Content.IsVisible = false;
                listView1.ItemsSource = LoadData();
            }
                
            IDLabel.Text = " ID : " + Utility.TagUtility.InsertInteralStrToOriginalStr(mMifare_TAG.UID, ":");
            ATQALabel.Text = " ATQA : 0x" + mMifare_TAG.ATQA;
            SAKLabel.Text = " SAK : 0x" + mMifare_TAG.SAK;

            // Closes every open popup without awaiting.
            PopupNavigation.PopAllAsync(false);
        }

        private void ListDataChanged(object sender, EventArgs e)
        {
            // Pops every popup only when at least one is on the popup stack.
            if (Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0)
            {
                PopupNavigation.PopAllAsync(false);
            } 
        }
        
        async private void RefreshEvent(object sender, EventArgs e)
        {
            MyProgressDialog refreshingDialog = new MyProgressDialog("Refreshing ...", false);
            await Navigation.PushPopupAsync(refreshingDialog);

            // The text in Key_A_Value becomes the first key entry before ReadAllBlocks runs, so
            // the read uses the key just typed.
            mMifare_TAG.KeyDataList[0].Value = Key_A_Value.Text;
            mMifare_TAG.ReadAllBlocks();
        }

        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			((ListView)sender).SelectedItem = null; // de-select the row
		}

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Model.MifareBlockClass block = (e.Item as Model.MifareBlockClass);
            // Sector header rows carry block number 0, and so does the first data block of sector
            // 0, so none of them opens the write popup.
            if (block.BlockNum < 1)
            {
                await TagDetailsPage.mTagDetailsPage.DisplayAlert("ERROR", "You Cannot Write Value To The Page", "OK");

            }
            else
            {
                MifareWriteAlert writeAlert = new MifareWriteAlert(mMifare_TAG, block);
                await Navigation.PushPopupAsync(writeAlert);
            }
        }
        /// <summary>
        /// Appends one display row to the given list; several rows of one block share its block
        /// number and full 16-value data.
        /// </summary>
        public void CustomBlock(List<Model.MifareBlockClass> mBlockValues, string mFirstValue, string mData, string mASCIIContent, byte mBlockNum,
                                        string mBlockAllData, bool mKeyBlock, Byte mSectorNum)
        {
            mBlockValues.Add(new Model.MifareBlockClass { FirstValue = mFirstValue, Data = mData, ASCIIContent = mASCIIContent,
                                                            KeyBlock = mKeyBlock, BlockAllData = mBlockAllData, BlockNum = mBlockNum, SectorNum = mSectorNum });
        }
        /// <summary>
        /// Block numbers run on across sectors: sector 1 (i = 64) holds data blocks 4, 5 and 6 and
        /// trailer block 7.
        /// </summary>
        public IList<Model.MifareBlockClass> LoadData()
        {
            List<Model.MifareBlockClass> tags = new List<Model.MifareBlockClass>();

            UInt16 SectorIndex = 0;
            int mBlockNum = 0;

            for (int i = 0; i < mBlockValues.Count; i += 64)
            {
                if (i + 64 <= mBlockValues.Count)
                {
                    String sectorIndexHex = Utility.TagUtility.INTtoHEXStr(SectorIndex);
                    // Header row, with the sector index in decimal and hex, block number 0 and no
                    // block data.
                    CustomBlock(tags, "Sec", SectorIndex + " ( 0x" + sectorIndexHex + " )", "", 0, "NULL", false, BitConverter.GetBytes(SectorIndex)[0]);

                    String mBlockAllData = "";
                    byte mBlockNumTemp = 0;

                    // Walks the first 48 values of the sector in steps of 8, giving six rows, two
                    // per data block.
                    for (int j = i; j < i + 3 * 16; j += 8)
                    {
                        String lineValue = "";
                        String lineASCIIValue = "|";

                        for (int k = j; k < j + 8; k++)
                        {
                            lineValue += mBlockValues[k] + " ";
                            lineASCIIValue += Utility.TagUtility.HexStrCovertToChar(mBlockValues[k]);
                        }
                        lineASCIIValue += "|";

                        // Because i is a multiple of 64, j % 16 == 0 marks a block's first half.
                        // That row also collects all 16 of the block's values and takes the next
                        // block number.
                        if (j % 16 == 0)
                        {
                            for (int k = j; k < j + 16; k++)
                            {
                                mBlockAllData += mBlockValues[k] + " ";
                            }
                            String mBlockNumHex = Utility.TagUtility.INTtoHEXStr(mBlockNum);
                            mBlockNumTemp = Utility.TagUtility.INTtoHEXByte(mBlockNum);
                            CustomBlock(tags, "[" + mBlockNumHex + "]", lineValue, lineASCIIValue, mBlockNumTemp, mBlockAllData, false, BitConverter.GetBytes(SectorIndex)[0]);

                            mBlockNum++;//add block number;
                        }
                        else
                        {
                            // The second half row reuses the block number and 16-value string from
                            // the first half, then clears the string so the next block starts
                            // empty.
                            CustomBlock(tags, "", lineValue, lineASCIIValue, mBlockNumTemp, mBlockAllData, false, BitConverter.GetBytes(SectorIndex)[0]);
                            mBlockAllData = "";
                        }

                    }
                    // Values 48 to 63 of the sector form the trailer block, stored whole on each
                    // of its three rows.
                    for (int j = i + 3 * 16; j < i + 3 * 16 + 16; j++)
                    {
                        mBlockAllData += mBlockValues[j] + " ";
                    }

                    String keyAValue = "";
                    for (int j = i + 3 * 16; j < i + 3 * 16 + 6; j++)
                    {
                        keyAValue = keyAValue + mBlockValues[j] + " ";
                    }
                    // For block 7 this gives "07", which Convert parses back to byte 7.
                    String keyNumHex = mBlockNum.ToString("X2");
                    mBlockNumTemp = Convert.ToByte(keyNumHex, 16);
                    CustomBlock(tags, "[" + keyNumHex + "]", keyAValue, "Key A", mBlockNumTemp, mBlockAllData, true, BitConverter.GetBytes(SectorIndex)[0]);
                    mBlockNum++;//add block number;

                    String accessBitsValue = "";
                    // Values 54 to 57 of the sector are shown as the access bits.
                    for (int j = i + 3 * 16 + 6; j < i + 3 * 16 + 10; j++)
                    {
                        accessBitsValue = accessBitsValue + mBlockValues[j] + " ";
                    }
                    CustomBlock(tags, "", accessBitsValue, "Access Bits", mBlockNumTemp, mBlockAllData, true, BitConverter.GetBytes(SectorIndex)[0]);

                    String keyBValue = "";
                    // Values 58 to 63 are shown as Key B. Values 48 to 53 were shown as Key A.
                    for (int j = i + 3 * 16 + 10; j < i + 3 * 16 + 16; j++)
                    {
                        keyBValue = keyBValue + mBlockValues[j] + " ";
                    }
                    CustomBlock(tags, "", keyBValue, "Key B", mBlockNumTemp, mBlockAllData, true, BitConverter.GetBytes(SectorIndex)[0]);

                    SectorIndex++;
                }
                else
                {
                    // A final run shorter than 64 values is shown as "incomplete data" rows with
                    // block number 0.
                    String tempValue = "";
                    for (int j = i; j < mBlockValues.Count; j++)
                    {
                        // A row closes at each later index divisible by 8, and that index's value
                        // is included, so the first row holds nine values and later rows eight.
                        if (j > i && j % 8 == 0)
                        {
                            tempValue += mBlockValues[j] + " ";
                            CustomBlock(tags, "XXX", tempValue, "incomplete data", 0, "NULL", false, BitConverter.GetBytes(SectorIndex)[0]);
                            tempValue = "";
                        }
                        else
                        {
                            tempValue += mBlockValues[j] + " ";
                        }
                    }
                }
            }   


            return tags;
        }
    }    
}
