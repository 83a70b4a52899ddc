/*
 * Represents an ISO 14443A tag reached through a BLE reader. The constructor parses the reader's
 * detection reply into ATQA, SAK and UID, and DetectClassifyTag sets ClassName from ATQA+SAK or
 * from the contents of block 3. ReadAllBlocks then walks the tag memory one request at a time.
 * Each reply arrives in notification fragments at OnNotifyUpdated, which reassembles it and hands
 * it to the MiFare handler or the Ultralight/NTAG handler; these check the XOR checksum, store
 * bytes in myBlockValues and send the next request until their counter runs out. ClassName must be
 * set before reading, writing or handling notifications, since all of them call Equals on it.
 */
using BlueTooth1.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using BlueTooth1.Utility;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace BlueTooth1
{
    public class ISO14443A_TAG : ITag
    //****************************************************//
    //********************** ISO14443A *******************//
    //****************************************************//
    {
        /// <summary>
        /// Set once a first block 3 reply shows an Ultralight-style value; afterwards OTP_BLOCK03
        /// keeps its first value and that early check is skipped, and nothing in this class clears
        /// it.
        /// </summary>
        private bool setOTP_BLOCK03Enable;
        private IDevice device;
        private ICharacteristic notifyCharacteristics;
        private ICharacteristic writeCharacteristics;
        /// <summary>
        /// Six hex digits, the two ATQA bytes followed by SAK, compared with ATQA + SAK in
        /// DetectClassifyTag.
        /// </summary>
        public static readonly string CommonATQA_SAK = "004400";
        public static readonly string MiFare4ByteATQA_SAK = "000408";
        public static readonly string MiFare7ByteATQA_SAK = "004408";
        /// <summary>
        /// Block 3 values matched in DetectClassifyTag; the first two start another detection
        /// round, and the NTAG ones choose a class directly.
        /// </summary>
        public static readonly string UltrlightOTPBLOCK03Str = "00000000";
        public static readonly string UltrlightFakeNTAGOTPBLOCK03Str = "E1100600";
        public static readonly string NTAG2X3OTPBLOCK03Str = "E1101200";
        public static readonly string NTAG2X5OTPBLOCK03Str = "E1103E00";
        public static readonly string NTAG2X6OTPBLOCK03Str = "E1106D00";

        /// <summary>
        /// Memory sizes in 4-byte blocks, used to set BlockCounts; Mifare1KAllSectors is the MiFare
        /// sector count and also the length of KeyDataList.
        /// </summary>
        private int UltralightAllBlocks = 16;
        private int Ultralight_C_NTAG_2X3AllBlocks = 40;
        private int NTAG2X5AllBlocks = 130;
        private int NTAG2X6AllBlocks = 226;
        private int Mifare1KAllSectors = 16;

        public string ClassName
        {
            get;
            set;
        }

        public int ResponseStrLength
        {
            get;
            set;
        }

        public string OTP_BLOCK03
        {
            get;
            set;
        }
        public string ATQA
        {
            get;
            set;
        }

        public string SAK
        {
            get;
            set;
        }

        public string UID
        {
            get;
            set;
        }
        public string State
        {
            get;
            set;
        }
        public string AFI
        {
            get;
            set;
        }

        public string DSFID
        {
            get;
            set;
        }

        /// <summary>
        /// keyId and keyValue are read only by the MiFare branch of WriteOneBlock, so they must be
        /// set before a MiFare write.
        /// </summary>
        public byte keyId
        {
            get;
            set;
        }
        public string keyValue
        {
            get;
            set;
        }

        /// <summary>
        /// One key per sector, indexed by sector number; each sector read passes that entry's Type
        /// and Value.
        /// </summary>
        public ObservableCollection<KeyData> KeyDataList
        {
            get;
            set;
        }

        /// <summary>
        /// Block count of the current non-MiFare class; the Ultralight/NTAG handler stops storing
        /// bytes after BlockCounts * 4.
        /// </summary>
        private int BlockCounts;
        /// <summary>
        /// updatedFixedTimes is the total number of reads in the current pass and updatedTimes is
        /// how many remain; their difference is the index of the next sector or four-block group.
        /// </summary>
        private int updatedFixedTimes;
        private int updatedTimes;
        /// <summary>
        /// Start block of the last four-block request, kept so a reply with a bad checksum can be
        /// requested again.
        /// </summary>
        private int specifyblockToRead;
        /// <summary>
        /// Tag memory as hex byte strings in read order; getBlockValues hands out this same list
        /// object.
        /// </summary>
        private List<string> myBlockValues = new List<string>();
        /// <summary>
        /// Reassembly buffer filled by TagUtility.isLengthCheck and cleared after each whole reply
        /// is handled.
        /// </summary>
        private List<string> getACompleteBleReturn = new List<string>();

        /// <summary>
        /// tempStr is the detection reply split into hex byte strings, with the length in entry 0
        /// and a checksum in the last entry.
        /// </summary>
        public ISO14443A_TAG(IDevice mDevice, ICharacteristic notify, ICharacteristic write, string[] tempStr)
        {
            this.device = mDevice;
            this.notifyCharacteristics = notify;
            this.writeCharacteristics = write;
            //KeyDataList初始化 default = 0xff
            KeyDataList = new ObservableCollection<KeyData>();
            for (int i = 0; i < Mifare1KAllSectors; i++)
            {
                KeyDataList.Add(new KeyData { Type = 0, Value = "FFFFFFFFFFFF" });
            }

            //取得原始資訊Req LenState Card IC of Request SN_Str和 CRC 總長度
            this.ResponseStrLength = TagUtility.HEXStrtoINT(tempStr[0]);
            // For a 10-entry reply, ATQA joins entries 2 and 3, SAK is entry 4, and UID joins
            // entries 5 to 8, leaving out the final checksum entry.
            if (ResponseStrLength >= 9)
            {
                this.ATQA = tempStr[2] + tempStr[3];
                this.SAK = tempStr[4];
                for (int i = 5; i < tempStr.Length - 1; i++)//從第五bytes開始為uid，直到全部uid取完停止
                {
                    // UID starts as null, and C# string concatenation treats null as empty, so the
                    // first byte needs no special case.
                    UID += tempStr[i];
                }
                this.State = "Read_SUCCESS";
            }
            else
            {
                this.State = "Read_FAIL";
            }
        }

        /// <summary>
        /// Only the first request is sent here; every later request is issued from the notification
        /// handlers as replies come in.
        /// </summary>
        public void ReadAllBlocks()
        {
            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWPROGRESSDIALOG");

            myBlockValues.Clear();
            // A ClassName outside these four leaves BlockCounts at its previous value.
            if (ClassName.Equals("NTAG 2X3") || ClassName.Equals("Ultralight C"))
            {
                this.BlockCounts = Ultralight_C_NTAG_2X3AllBlocks;
            }
            else if (ClassName.Equals("Ultralight"))
            {
                this.BlockCounts = UltralightAllBlocks;
            }
            else if (ClassName.Equals("NTAG 2X5"))
            {
                this.BlockCounts = NTAG2X5AllBlocks;
            }
            else if (ClassName.Equals("NTAG 2X6"))
            {
                this.BlockCounts = NTAG2X6AllBlocks;
            }

            if (ClassName.Equals("MiFare 1K 4Byte") || ClassName.Equals("MiFare 1K 7Byte"))
            {
                this.updatedTimes = Mifare1KAllSectors;
                this.updatedFixedTimes = this.updatedTimes;
                // MiFare reads go one sector per request, starting at sector 0 with that sector's
                // key.
                RWManipulate.readMiFareSector(device, this.writeCharacteristics, KeyDataList[0].Type, 0x00, KeyDataList[0].Value, this.UID);
            }
            else
            {
                // One request covers four blocks, so the count is rounded up: 130 blocks give
                // 32.5, so 33 requests; 16 blocks give 4.
                this.updatedTimes = (Convert.ToInt16(Math.Ceiling((double)BlockCounts / 4)));
                this.updatedFixedTimes = this.updatedTimes;
                this.specifyblockToRead = 0;
                RWManipulate.readISO14443AFourBlocks(device, this.writeCharacteristics, 0x00);
            }
        }

        /// <summary>
        /// The reply is handled later in the notification handlers, where a success status starts a
        /// full re-read.
        /// </summary>
        public void WriteOneBlock(byte specifyBlock, String writeValue)
        {
            if (ClassName.Equals("MiFare 1K 4Byte") || ClassName.Equals("MiFare 1K 7Byte"))
            {
                RWManipulate.WriteMifareOneBlock(device, this.writeCharacteristics, keyId, specifyBlock, keyValue, UID, writeValue);
            }
            else
            {
                RWManipulate.WriteISO14443AOneBlock(device, this.writeCharacteristics, specifyBlock, writeValue);
            }

        }

        public void OnNotifyUpdated(object sender, CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs)
        {
            // Fragments accumulate until the length from the first byte is reached; only a
            // complete reply is dispatched.
            if (TagUtility.isLengthCheck(characteristicUpdatedEventArgs.Characteristic.Value, getACompleteBleReturn))
            {
                if (ClassName.Equals("MiFare 1K 4Byte") || ClassName.Equals("MiFare 1K 7Byte"))
                {
                    HandleMiFareUpdated(getACompleteBleReturn);
                }
                else
                {
                    HandleISO14443AUpdated(getACompleteBleReturn);
                }
                // The handlers have already removed the checksum entry from this same list through
                // isCRCCheck; clearing it lets the next reply start empty.
                getACompleteBleReturn.Clear();
            }
        }

        private void HandleMiFareUpdated(List<String> tempList)
        //****************************************************//
        //******************Mifare_1K*************************//
        //****************************************************//
        {
            // On a checksum mismatch during a read, the sector being read is asked for again.
            if (TagUtility.isCRCCheck(tempList))
            {
                // Status pairs: 02 08 is a write success, 04 F7 a write failure, and anything else
                // is handled as a sector read reply.
                if (tempList[0].Equals("02") && tempList[1].Equals("08"))
                {
                    MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Write Message", "Write Success !!"));
                    myBlockValues.Clear();
                    ReadAllBlocks();
                }
                else if (tempList[0].Equals("04") && tempList[1].Equals("F7"))
                {
                    MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Write Message", "Write Fail, Please Back To Previous Page And Tag It Again !"));
                    myBlockValues.Clear();
                }
                else
                {
                    // The checksum entry is already gone, so this copies everything after the
                    // first two bytes.
                    for (int i = 2; i < tempList.Count; i++)
                    {
                        myBlockValues.Add(tempList[i]);
                    }
                    updatedTimes--;
                    if (updatedTimes > 0 || (tempList[0].Equals("04") && tempList[1].Equals("F8")))
                    {
                        // A 04 F8 status on any sector aborts the whole read and discards the
                        // partial data.
                        if (tempList[0].Equals("04") && tempList[1].Equals("F8"))
                        {
                            updatedTimes = 0;
                            myBlockValues.Clear();
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Read Message", "Read Incompleted, Please Try Again !"));
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "CLOSEPROGRESSDIALOG");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "TAGHANDLER", MessageEnum.DetectMiFare1K);
                            });
                            return;
                        }
                        // Example: with 16 sectors, the first reply leaves updatedTimes at 15, so
                        // sector 1 is requested next; the sixteenth reply brings it to 0 and ends
                        // the read.
                        int needHandleIndex = updatedFixedTimes - updatedTimes;
                        // BitConverter.GetBytes(int)[0] is the low byte on little-endian hardware,
                        // which holds sector numbers 0 to 15 unchanged.
                        RWManipulate.readMiFareSector(device, this.writeCharacteristics, KeyDataList[needHandleIndex].Type, BitConverter.GetBytes(needHandleIndex)[0], KeyDataList[needHandleIndex].Value, UID);
                    }
                    else
                    {
                        //ISO 14443A Mifare 1K READ OK
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "TAGHANDLER", MessageEnum.DetectMiFare1K);
                        });
                    }
                }
            }
            else if (updatedTimes > 0)
            {
                // updatedTimes was not decremented, so this asks for the same sector again.
                int needHandleIndex = updatedFixedTimes - updatedTimes;
                RWManipulate.readMiFareSector(device, this.writeCharacteristics, KeyDataList[needHandleIndex].Type, BitConverter.GetBytes(needHandleIndex)[0], KeyDataList[needHandleIndex].Value, UID);
            }
        }

        private void HandleISO14443AUpdated(List<String> tempList)
        //*****************************************************//
        //*************Ultralight  2X NTAG***************//
        //*****************************************************//
        {
            if (TagUtility.isCRCCheck(tempList))
            {
                for (int i = 2; i < tempList.Count; i++)
                {
                    // The cap trims the last four-block read when the block count is not a
                    // multiple of four: 130 blocks store at most 520 bytes.
                    if (myBlockValues.Count < (BlockCounts * 4))
                    {
                        myBlockValues.Add(tempList[i]);
                    }
                }

                updatedTimes--;
                // updatedTimes reaches -1 only when a reply arrives after a read pass has already
                // brought it to 0, so this branch treats the reply as the answer to WriteOneBlock.
                if (updatedTimes == -1)
                {
                    if (tempList[0].Equals("02") && tempList[1].Equals("05"))
                    {
                        MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Write Message", "Write Success !!"));
                        myBlockValues.Clear();
                        updatedTimes = 0;
                        ReadAllBlocks();
                    }
                    else
                    {
                        MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Write Message", "Write Fail, Please Back To Previous Page And Tag It Again !"));
                        myBlockValues.Clear();
                        // Putting the counter back to 0 lets the next write reply land on -1
                        // again.
                        updatedTimes = 0;
                    }
                }
                else
                {
                    if (updatedTimes > 0 || (tempList[0].Equals("04") && tempList[1].Equals("FB")))
                    {
                        if (tempList[0].Equals("04") && tempList[1].Equals("FB"))
                        {
                            updatedTimes = 0;
                            myBlockValues.Clear();
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "SHOWDIALOG", new MessageClass("Read Message", "Read Incompleted, Please Try Again !"));
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "CLOSEPROGRESSDIALOG");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "TAGHANDLER", MessageEnum.DetectISO14443A);
                            });
                            return;
                        }
                        // Example for Ultralight: 4 requests; after the first reply updatedTimes
                        // is 3, so the next read starts at block (4 - 3) * 4 = 4.
                        this.specifyblockToRead = (updatedFixedTimes - updatedTimes) * 4;
                        RWManipulate.readISO14443AFourBlocks(device, this.writeCharacteristics, BitConverter.GetBytes(specifyblockToRead)[0]);
                    }
                    else
                    {
                        //ISO 14443A READ OK
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            MessagingCenter.Send(TagDetailsPage.mTagDetailsPage, "TAGHANDLER", MessageEnum.DetectISO14443A);
                        });
                    }
                }
            }
            else
            {
                // On a checksum failure the last request is repeated and the counters stay
                // unchanged.
                RWManipulate.readISO14443AFourBlocks(device, this.writeCharacteristics, BitConverter.GetBytes(specifyblockToRead)[0]);
            }
        }

        /// <summary>
        /// Classification runs in stages keyed by temp[1]: "03" uses the ATQA and SAK parsed in the
        /// constructor, and "04" uses block 3 data.
        /// </summary>
        public void DetectClassifyTag(DetectTagPage mDetectTagPage, string[] temp)
        {
            if (temp[1].Equals("03"))
            {
                if (this.State.Equals("Read_SUCCESS"))
                {
                    string tempATQA_SAK = ATQA + SAK;
                    if (tempATQA_SAK.Equals(CommonATQA_SAK))
                    {
                        // Ultralight and NTAG tags share this ATQA+SAK, so the page is asked to
                        // fetch block 3 and the "04" branch finishes classification.
                        MessagingCenter.Send(mDetectTagPage, "DETECT", MessageEnum.Get_OTP_BLOCK03);
                    }
                    else if (tempATQA_SAK.Equals(MiFare4ByteATQA_SAK)) //MiFare 1K 
                    {
                        ClassName = "MiFare 1K 4Byte";
                        MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_MiFare_1K_4Byte);
                    }
                    else if (tempATQA_SAK.Equals(MiFare7ByteATQA_SAK))  //MiFare 1K 
                    {
                        ClassName = "MiFare 1K 7Byte";
                        MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_MiFare_1K_7Byte);
                    }
                    else  //ATQA_SAK EXCEPTION
                    {
                        MessagingCenter.Send(mDetectTagPage, "ShowDialog", "ISO14443A : ATQA_SAK EXCEPTION");
                    }
                }
                else
                {
                    // The detection reply was too short to parse, so detection is requested again.
                    MessagingCenter.Send(mDetectTagPage, "DETECT", MessageEnum.DetectISO14443A);
                }
            }
            else if (temp[1].Equals("04"))
            {
                string CheckType = "";
                if (!setOTP_BLOCK03Enable)
                {
                    OTP_BLOCK03 = temp[2] + temp[3] + temp[4] + temp[5];
                }
                // CheckType joins temp[6] up to temp[Length - 6], leaving out temp[9], and is
                // compared with UID below to choose between Ultralight and Ultralight C.
                for (int i = 6; i < temp.Length - 5; i++)
                {
                    if (i != 9)
                    {
                        CheckType += temp[i];
                    }
                }

                string tempOTP_BLOCK03Str = temp[2] + temp[3] + temp[4] + temp[5];
                if (!setOTP_BLOCK03Enable)
                {
                    // On the first "04" reply, an Ultralight-style value starts a DetectUltralight
                    // round and returns; the flag makes the second reply fall through to the
                    // checks below.
                    if (tempOTP_BLOCK03Str.Equals(UltrlightOTPBLOCK03Str) || tempOTP_BLOCK03Str.Equals(UltrlightFakeNTAGOTPBLOCK03Str))
                    {
                        setOTP_BLOCK03Enable = true;
                        MessagingCenter.Send(mDetectTagPage, "DETECT", MessageEnum.DetectUltralight);
                        return;
                    }
                }
                if (tempOTP_BLOCK03Str.Equals(NTAG2X3OTPBLOCK03Str))
                {
                    ClassName = "NTAG 2X3";
                    MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_NTAG_2X3);
                }
                else if (tempOTP_BLOCK03Str.Equals(NTAG2X5OTPBLOCK03Str))
                {
                    ClassName = "NTAG 2X5";
                    MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_NTAG_2X5);
                }
                else if (tempOTP_BLOCK03Str.Equals(NTAG2X6OTPBLOCK03Str))
                {
                    ClassName = "NTAG 2X6";
                    MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_NTAG_2X6);
                }
                else if (CheckType.Equals(UID))
                {
                    ClassName = "Ultralight";
                    MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_Ultralight);
                }
                else  //Ultralight C
                {
                    ClassName = "Ultralight C";
                    MessagingCenter.Send(mDetectTagPage, "JumpToPage", TagClassifyEnum.ISO14443A_Ultralight_C);
                }
            }
        }

        /// <summary>
        /// This returns the live list, so a later Clear in the handlers also empties what the
        /// caller holds.
        /// </summary>
        public List<string> getBlockValues()
        {
            return myBlockValues;
        }
    }

    /// <summary>
    /// Type is passed as the key type and Value as the key in hex, twelve digits in the defaults,
    /// for each MiFare sector read.
    /// </summary>
    public class KeyData
    {
        public byte Type
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
    }


}
