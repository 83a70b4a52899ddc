/*
 * Represents an ISO 15693 tag reached through a BLE reader. The constructor parses the reader's
 * detection response into DSFID and UID, and the read and write methods send block commands
 * through RWManipulate on the write characteristic. Replies arrive through OnNotifyUpdated, which
 * hands each complete response to HandleISO15693Updated. That handler checks the CRC, appends
 * payload bytes to myBlockValues and reports the result to TagDetailsPage through MessagingCenter.
 * myBlockValues is shared state: it is cleared before each request and exposed through
 * getBlockValues.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using BlueTooth1.Utility;
using BlueTooth1.Model;

namespace BlueTooth1
{
    public class ISO15693_TAG : ITag
    {
        IDevice device;
        ICharacteristic notifyCharacteristics, writeCharacteristics;

        public string ClassName { get; set; }
        public int ResponseStrLength { get; set; }
        public string AFI { get; set; }
        public string DSFID { get;set; }
        public string ATQA { get;set; }
        public string SAK { get;set; }
        public string UID { get; set; }
        public string State { get; set; }

        public ObservableCollection<KeyData> KeyDataList { get; set; }

        /// <summary>
        /// A complete read is recognized when myBlockValues holds exactly SLIXAllBlocks * 4 = 112
        /// byte strings.
        /// </summary>
        int SLIXAllBlocks = 28;
        int updatedFixedTimes, updatedTimes;//每次存取時，保存當前的updated次數，用來判斷第幾包
        List<string> myBlockValues = new List<string>();
        List<string> getACompleteBleReturn = new List<string>();

        public ISO15693_TAG(IDevice mDevice, ICharacteristic notify, ICharacteristic write, string[] tempStr)
        {
            device = mDevice;
            notifyCharacteristics = notify;
            writeCharacteristics = write;

            ClassName = "ISO15693";
            // The first hex field is the response length. Only 0x0B (11) is accepted; any other
            // value leaves DSFID and UID unset.
            ResponseStrLength = HEXStrtoINT(tempStr[0]);
			if(ResponseStrLength != 0x0B)
			{
				State = "Read_FAIL";
			}
			else
			{
				AFI = "00";
				DSFID = tempStr[2];
				// UID joins the fields from index 3 up to, but not including, the last one. For
				// example, a 12-field response gives the 8 fields at indices 3 to 10. UID starts
				// as null, which concatenates as an empty string.
				for (int i = 3; i < tempStr.Length -1; i++)
				{
					UID = UID + tempStr[i];
				}
				State = "Read_SUCCESS";
			}
        }



        /// <summary>
        /// Parses a hex string such as "0B" to 11. Convert throws a FormatException on non-hex
        /// input.
        /// </summary>
        public int HEXStrtoINT(string str)
        {
            return Convert.ToInt32(str, 16);
        }

        public void ReadAllBlocks()
        {
            // Shows the progress dialog before the request. HandleISO15693Updated later closes it
            // or shows the outcome.
            MessagingCenter.Send<TagDetailsPage>(TagDetailsPage.mTagDetailsPage, "SHOWPROGRESSDIALOG");
            // Clearing is needed because the full-read test counts every appended byte, so
            // leftovers from an earlier reply would keep the count from reaching 112.
            myBlockValues.Clear();

            updatedTimes = 0;
            updatedFixedTimes = updatedTimes;
            RWManipulate.readISO15693Blocks(device, writeCharacteristics, 0x28, UID);//讀取SLIX28之全部Block內容
        }



        public void WriteOneBlock(byte specifyBlock, string writeValue)
        {
            myBlockValues.Clear();
            RWManipulate.WriteISO15693OneBlocks(device, writeCharacteristics, specifyBlock, UID, writeValue);
        }

        public void OnNotifyUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs)
        {
            // A response is processed only once the length check reports it complete. The list is
            // then cleared so the next response starts empty.
            if (TagUtility.isLengthCheck(characteristicUpdatedEventArgs.Characteristic.Value, getACompleteBleReturn))
            {
                HandleISO15693Updated(getACompleteBleReturn);//收到完整每一包後才做處理
                getACompleteBleReturn.Clear();
            }
        }

        private void HandleISO15693Updated(List<string> tempList)
        {

            if (TagUtility.isCRCCheck(tempList))
            {
                // Indices 0 and 1 hold the status codes tested below; only the fields after them
                // are stored as block data.
                for (int i = 2; i < tempList.Count; i++)
                {
                    myBlockValues.Add(tempList[i]);
                }
                // Any count other than 112 means this reply is a write status, an error or an
                // incomplete read.
                if (myBlockValues.Count != SLIXAllBlocks * 4)//傳回來的BLE Data資料筆數不等於每個Block有4個Bytes的筆數時
                {
                    if (tempList[0].Equals("02") && tempList[1].Equals("0E"))//Single寫入成功
                    {
                        MessagingCenter.Send<TagDetailsPage, MessageClass>(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG",
                      new MessageClass("Write Message", "Write Single Block Success !!"));
                        // Re-reads all blocks after a successful write. ReadAllBlocks clears the
                        // write reply's bytes before requesting.
                        ReadAllBlocks();
                    }
                    else if (tempList[0].Equals("04") && tempList[1].Equals("F1"))//Single寫入失敗
                    {
                        MessagingCenter.Send<TagDetailsPage, MessageClass>(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG",
                      new MessageClass("Write Message", "Write Single Block Fail !!"));
                        MessagingCenter.Send<TagDetailsPage>(TagDetailsPage.mTagDetailsPage, "CLOSEPROGRESSDIALOG");
                    }
                    else if (tempList[0].Equals("04") && tempList[1].Equals("F2"))//被鎖住狀態
                    {

                        MessagingCenter.Send<TagDetailsPage, MessageClass>(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG",
                      new MessageClass("Read Message", "Read  Multiple Blocks Fail, Please Try Again !"));
                        MessagingCenter.Send<TagDetailsPage>(TagDetailsPage.mTagDetailsPage, "CLOSEPROGRESSDIALOG");
                        // The buffer is cleared and DetectISO15693 is posted on the UI thread so
                        // the page handles the failed read there.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            myBlockValues.Clear();
                            MessagingCenter.Send<TagDetailsPage, MessageEnum>(TagDetailsPage.mTagDetailsPage, "TAGHANDLER",
                                MessageEnum.DetectISO15693);
                        });
                    }
                    else
                    {
                        MessagingCenter.Send<TagDetailsPage, MessageClass>(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG",
                            new MessageClass("Exception", "Read Incompleted, Please Try Again !"));
                        MessagingCenter.Send<TagDetailsPage>(TagDetailsPage.mTagDetailsPage, "CLOSEPROGRESSDIALOG");
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            myBlockValues.Clear();
                            MessagingCenter.Send<TagDetailsPage, MessageEnum>(TagDetailsPage.mTagDetailsPage, "TAGHANDLER",
                                MessageEnum.DetectISO15693);
                        });
                    }
                }
                else
                {
                    // A full 112-byte read is reported by posting DetectISO15693 on the UI thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessagingCenter.Send<TagDetailsPage, MessageEnum>(TagDetailsPage.mTagDetailsPage, "TAGHANDLER", MessageEnum.DetectISO15693);
                    });
                }
            }
            else
            {
                // A CRC failure resends the full read request without clearing myBlockValues or
                // showing a dialog.
                RWManipulate.readISO15693Blocks(device, writeCharacteristics, 0x28, UID);
            }
        }

        public List<string> getBlockValues()
        {
            // Returns the live list rather than a copy, so later clears and appends are visible to
            // the caller.
            return myBlockValues;
        }
    }
}
