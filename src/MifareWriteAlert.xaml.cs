/*
 * Shows a popup for editing and writing one MIFARE block of an ISO14443A tag. The constructor
 * takes the block number, sector, key-block flag and data from the given block object and splits
 * the data into entry fields; a data value of "NULL" disables writing instead. The picker and
 * switch choose the authentication key and its type, which WriteData copies onto the tag before
 * joining the entries back into block data, calling WriteOneBlock and closing the popup. For a key
 * block, WriteData also stores Entry1 as the sector's Key A in the tag's key list.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using BlueTooth1.Utility;
using BlueTooth1.Model;

namespace BlueTooth1
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MifareWriteAlert : PopupPage
	{
        private ISO14443A_TAG tag;
        private byte specifyblock, sectorNum;
        /// <summary>
        /// True for a sector's key block; it selects the three-field layout here and the key-list
        /// update in WriteData.
        /// </summary>
        private bool KeyBlockEnable;
        private string blockData = "";
        private ObservableCollection<PickerItems> keyItemList;

		public MifareWriteAlert (ITag tag , MifareBlockClass myMifareBlockClass)
        {
			InitializeComponent();
            this.tag = (ISO14443A_TAG)tag;
            specifyblock = myMifareBlockClass.BlockNum;
            blockData = myMifareBlockClass.BlockAllData;
            KeyBlockEnable = myMifareBlockClass.KeyBlock;
            sectorNum = myMifareBlockClass.SectorNum;

            // Plain data is split at fixed offsets into two 16-character halves, so the normalized
            // string must hold at least 32 characters or Substring throws.
            if (!blockData.Equals("NULL") && KeyBlockEnable == false)
            {
                blockData = TagUtility.UpperRemoveSpecifyStr(blockData);
                Entry1.Text = TagUtility.InsertInteralStrToOriginalStr(blockData.Substring(0, 16), " ").ToString();
                Entry2.Text = TagUtility.InsertInteralStrToOriginalStr(blockData.Substring(16, 16), " ").ToString();
            }
            else if(!blockData.Equals("NULL") && KeyBlockEnable == true)
            {
                // Key block layout: characters 0–11 are Key A, 12–19 the access bits, and 20–31
                // Key B, so 32 characters split 12 + 8 + 12.
                blockData = TagUtility.UpperRemoveSpecifyStr(blockData);

                Label1.Text = "Key A : ";
                Entry1.Text = TagUtility.InsertInteralStrToOriginalStr(blockData.Substring(0, 12), " ").ToString();

                Label2.Text = "Access Bits : ";
                Label2.Opacity = 1;
                Entry2.Text = TagUtility.InsertInteralStrToOriginalStr(blockData.Substring(12, 8), " ").ToString();

                Label3.IsVisible = true;
                Label3.Opacity = 1;
                Label3.Text = "Key B : ";
                Entry3.IsVisible = true;
                Entry3.Text = TagUtility.InsertInteralStrToOriginalStr(blockData.Substring(20, 12), " ").ToString();
            }
            else
            {
                // A "NULL" data value leaves nothing to edit, so the write button is disabled and
                // WriteData cannot be reached.
                Entry1.Text = "Cannot Write The Block!!";
                Entry2.Text = "Cannot Write The Block!!";
                WriteButton.IsEnabled = false;
            }

            //PickList
            this.keyItemList = new ObservableCollection<PickerItems>();
            this.keyItemList.Add(new PickerItems() { Name = "Default Key", Value = "FFFFFFFFFFFF" });
            this.keyItemList.Add(new PickerItems() { Name = "Zero Key", Value = "000000000000" });
            this.keyItemList.Add(new PickerItems() { Name = "NFC Key", Value = "010203040506" });

            ObservableCollection<String> keyNameList = new ObservableCollection<String>();

            foreach (var item in this.keyItemList)
            {
                keyNameList.Add(item.Name);
            }
            // The picker lists only the names. PickerSelectKey maps the chosen index back to
            // keyItemList, so both lists must keep the same order.
            PickerKey.ItemsSource = keyNameList;

        }

        /// <summary>
        /// Maps the picker index back into keyItemList and shows that key's hex value in KeyValue,
        /// which WriteData later reads as the key.
        /// </summary>
        void PickerSelectKey(Object sender, EventArgs e)
        {
            int index = ((Picker)sender).SelectedIndex;
            KeyValue.Text = this.keyItemList[index].Value;
        }

        void OnKeyChanged(object sender, System.EventArgs e)
        {
            if (KeySwitch.IsToggled)
            {
                KeyContent.Text = "KEY Type : KEY B ";
            }
            else
            {
                KeyContent.Text = "KEY Type : KEY A ";
            }

        }

        void OnClose(Object sender, EventArgs e)
        {
            PopupNavigation.PopAsync();
        }

        void WriteData(Object sender, EventArgs e)
        {

            // keyId 0 selects Key A and 1 selects Key B, matching the label that OnKeyChanged
            // shows for the switch.
            if(KeySwitch.IsToggled == false)
                tag.keyId = 0;
            else
                tag.keyId = 1;

            tag.keyValue = this.KeyValue.Text;

            if(KeyBlockEnable == false)
                blockData = Entry1.Text + Entry2.Text;
            else
            {
                // Rejoins the three key-block fields in the order they were split: Key A, access
                // bits, Key B.
                blockData = (Entry1.Text + Entry2.Text + Entry3.Text);

                //update Key Value
                var keyData = tag.KeyDataList[sectorNum];
                // Records the entered Key A for this sector in the tag's key list, with type 0
                // marking Key A.
                keyData.Type = 0; //KEY A
                keyData.Value = this.Entry1.Text;
            }
            //write data to Selected Block
            tag.WriteOneBlock(specifyblock, blockData);
            //close the MessageAlert
            PopupNavigation.PopAsync();
        }
	}
}
