/*
 * Builds command frames for a card reader reached over Bluetooth LE and writes them to the
 * characteristic the caller passes in. Every method first returns silently unless the device
 * reports Connected, turns any hex string arguments into bytes through TagUtility, lays out a
 * frame whose first byte is its length, runs it through TagUtility.addXORChecksum and writes the
 * result. Nothing is kept between calls and no reply is read here. Most methods start the write
 * without awaiting it; the two async void Mifare methods await their writes, one to send a detect
 * frame before a sector read, the other to split a long frame into three writes.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BlueTooth1.Utility
{
    class RWManipulate
    {
        //RF Power 開關
        public static void RFPowerOff(IDevice device, ICharacteristic Characteristics)
        {
            // A device that is not Connected gets nothing sent, and the caller gets no signal of
            // it since the method returns void.
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            // A null characteristic is skipped the same way; WriteAsync is not awaited, so the
            // method returns before the write finishes and does not observe its outcome.
            if (Characteristics != null)
            {
                Characteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x02, 0x02 }));
            }
        }

        //取得韌體版本
        public static void getFirmwareVersion(IDevice device, ICharacteristic Characteristics)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            if (Characteristics != null)
            {
                // Same two-byte layout as RFPowerOff, differing only in the second byte.
                Characteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x02, 0x01 }));
            }
        }

        //搜尋 ISO 14443A 卡片
        public static void DetectISO14443A(IDevice device, ICharacteristic writeCharacteristics)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            if (writeCharacteristics != null)
            {
                // The first byte of each frame is its length without the checksum: three bytes
                // here, four in the 15693 detect frame.
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x03, 0x00 }));
            }
        }

        //搜尋 ISO 15693 卡片
        public static void DetectISO15693(IDevice device, ICharacteristic writeCharacteristics)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            if (writeCharacteristics != null)
            {
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x04, 0x0B, 0x00, 0x00 }));
            }
        }

        /// <summary>
        /// Sends the same 0x03 0x04 frame as readISO14443AFourBlocks, with 0x0F in the block
        /// position.
        /// </summary>
        public static void DetectUltralight(IDevice device, ICharacteristic writeCharacteristics)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            if (writeCharacteristics != null)
            {
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x04, 0x0F }));
            }
        }

        //取得 OTP Block03 內容
        public static void getOTPBLOCK03(IDevice device, ICharacteristic writeCharacteristics)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }
            if (writeCharacteristics != null)
            {
                // This frame is exactly what readISO14443AFourBlocks builds for specifyBlock 3.
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x04, 0x03 }));
            }
        }

        //讀取 ISO 14443A說定 block 開頭的 4 個 blocks 
        public static void readISO14443AFourBlocks(IDevice device, ICharacteristic writeCharacteristics, byte specifyBlock)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            if (writeCharacteristics != null)
            {
                // The length byte stays 0x03 for any specifyBlock, since the frame always has
                // three bytes before the checksum.
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x04, specifyBlock }));
            }
        }

        //寫入 ISO 14443A 指定 block 的內容
        public static void WriteISO14443AOneBlock(IDevice device, ICharacteristic writeCharacteristics, byte specifyBlock, string writeValue)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            // Unlike the Mifare methods, writeValue is not passed through UpperRemoveSpecifyStr
            // first; only the first four converted bytes are sent, and fewer than four make the
            // indexing below throw.
            byte[] writeValueBytes = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(writeValue, " "));

            if (writeCharacteristics != null)
            {
                // Length 0x07 counts the two header bytes, the block number and the four data
                // bytes.
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x07, 0x05, specifyBlock, writeValueBytes[0], writeValueBytes[1], writeValueBytes[2], writeValueBytes[3] }));
            }
        }

        //寫入 Mifare
        public static async void WriteMifareOneBlock(IDevice device, ICharacteristic writeCharacteristics, byte keyId, byte specifyBlock,
            string keyValue, string uid, string writeValue)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }
            //設定Key
            //設定UID
            //設定hexdata
            keyValue = TagUtility.UpperRemoveSpecifyStr(keyValue);
            // The key must yield at least six bytes and the UID at least four; only those counts
            // are copied into the frame, and shorter arrays make the indexing throw. The UID
            // string is converted as given, without the UpperRemoveSpecifyStr step the key and
            // data get.
            byte[] keyValueBytes = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(keyValue, " "));
            byte[] uidValueBytes = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(uid, " "));

            writeValue = TagUtility.UpperRemoveSpecifyStr(writeValue);
            // The data must yield at least sixteen bytes; bytes past the sixteenth are dropped.
            // With the four header bytes and six key bytes that gives 4 + 6 + 4 + 16 = 30, the
            // 0x1E length.
            byte[] writeValueBytes = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(writeValue, " "));

            // The frame is 30 bytes (0x1E) plus the one checksum byte, so it is 31 bytes long.
            byte[] writeAllCommand = TagUtility.addXORChecksum(new byte[] {   0x1E , 0x08 , keyId ,specifyBlock , keyValueBytes[0], keyValueBytes[1], keyValueBytes[2], keyValueBytes[3], keyValueBytes[4], keyValueBytes[5],
                                    uidValueBytes[0], uidValueBytes[1], uidValueBytes[2], uidValueBytes[3],
                                    writeValueBytes[0], writeValueBytes[1], writeValueBytes[2], writeValueBytes[3], writeValueBytes[4], writeValueBytes[5], writeValueBytes[6], writeValueBytes[7],
                                    writeValueBytes[8], writeValueBytes[9], writeValueBytes[10], writeValueBytes[11], writeValueBytes[12], writeValueBytes[13], writeValueBytes[14], writeValueBytes[15] });

            // The frame goes out in three writes of 12, 12 and 7 bytes: indexes 0 to 11, 12 to 23
            // and 24 to 30.
            byte[] writeCommandTemp = new byte[12];

            for (int i = 0; i < 12; i++)
            {
                writeCommandTemp[i] = writeAllCommand[i];
            }

            if (writeCharacteristics != null)
            {
                await writeCharacteristics.WriteAsync(writeCommandTemp);
            }
            // Each write is awaited and then followed by a 10 ms pause before the next piece; the
            // pauses run even when the characteristic is null.
            await Task.Delay(10);

            // The same 12-byte array is refilled for the second piece, only after the await on the
            // first write has returned.
            for (int i = 12; i < 24; i++)
            {
                writeCommandTemp[i-12] = writeAllCommand[i];
            }
            if (writeCharacteristics != null)
            {
                await writeCharacteristics.WriteAsync(writeCommandTemp);
            }
            await Task.Delay(10);

            // Seven bytes are what is left of the 31-byte checksummed frame.
            writeCommandTemp = new byte[7];

            // Copying runs to writeAllCommand.Length, so indexes 24 to 30 land in positions 0 to 6
            // of the new array.
            for (int i = 24; i < writeAllCommand.Length; i++)
            {
                writeCommandTemp[i - 24] = writeAllCommand[i];
            }

            if (writeCharacteristics != null)
            {
                await writeCharacteristics.WriteAsync(writeCommandTemp);
            }
        }

        //讀取 MIFARE 卡片
        public static async void readMiFareSector(IDevice device, ICharacteristic writeCharacteristics, byte KeyID, byte specifySectorNum, string KeyData, string uid)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }
            // The UID length picks the frame: more than four bytes sends seven UID bytes,
            // otherwise four; a UID of five or six bytes takes the seven-byte branch and makes the
            // indexing throw. The key must yield six bytes.
            byte[] uidData = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(uid, " "));
            KeyData = TagUtility.UpperRemoveSpecifyStr(KeyData);
            byte[] KeyDataArray = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(KeyData, " "));
            if (uidData.Length > 4)
            {
                if (writeCharacteristics != null)
                {
                    // The detect frame that DetectISO14443A sends goes first, and its write is
                    // awaited before the read frame is written.
                    await writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x03, 0x00 }));
                    // Length 0x11 is 17: four header bytes, six key bytes and seven UID bytes.
                    await writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x11, 0x07, 0x00, specifySectorNum,
                                    KeyDataArray[0], KeyDataArray[1], KeyDataArray[2], KeyDataArray[3], KeyDataArray[4], KeyDataArray[5],
                                    uidData[0], uidData[1], uidData[2], uidData[3], uidData[4], uidData[5], uidData[6]}));
                }
            }
            else
            {
                if (writeCharacteristics != null)
                {
                    await writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x03, 0x03, 0x00 }));
                    // Length 0x0E is 14: the same four header bytes and six key bytes, with four
                    // UID bytes.
                    await writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x0E, 0x07, 0x00, specifySectorNum,
                                    KeyDataArray[0], KeyDataArray[1], KeyDataArray[2], KeyDataArray[3], KeyDataArray[4], KeyDataArray[5],
                                    uidData[0], uidData[1], uidData[2], uidData[3]}));
                }
            }

        }

        //讀取 ISO 15693 卡片中指定的 block 
        //0X0C 0X0D  flag    blockid   id 
        public static void readISO15693Blocks(IDevice device, ICharacteristic writeCharacteristics, byte specifyBlock, string uid)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            // The UID must yield at least eight bytes; all eight are sent, giving the length 0x0C,
            // that is 4 + 8 = 12.
            byte[] uidData = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(uid, " "));
            if (writeCharacteristics != null)
            {
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x0C, 0x0D, 0x00, specifyBlock,
                                    uidData[0], uidData[1], uidData[2], uidData[3], uidData[4], uidData[5], uidData[6], uidData[7]}));
            }
        }

        //寫入 ISO 15693 卡片中指定的 block 
        //0X0F 0X0E  blockid    id    content
        public static void WriteISO15693OneBlocks(IDevice device, ICharacteristic writeCharacteristics, byte specifyBlock, string uid, string writeValue)
        {
            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                return;
            }

            // The UID must yield at least eight bytes and the data at least four; extra bytes are
            // dropped and fewer make the indexing throw.
            byte[] uidData = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(uid, " "));
            byte[] writeData = TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr(writeValue, " "));
            if (writeCharacteristics != null)
            {
                // Length 0x0F is 3 + 8 + 4 = 15: two header bytes and the block number, the UID,
                // then the data.
                writeCharacteristics.WriteAsync(TagUtility.addXORChecksum(new byte[] { 0x0F, 0x0E, specifyBlock,
                                    uidData[0], uidData[1], uidData[2], uidData[3], uidData[4], uidData[5], uidData[6], uidData[7],
                                    writeData[0],writeData[1],writeData[2],writeData[3]}));
            }
        }
    }
}
