/*
 * Helpers for the hex byte strings exchanged with the BLE reader: reassembling notification
 * fragments into one reply, computing and appending XOR checksums, hex and integer conversions,
 * and turning hex bytes into display text. isLengthCheck keeps the expected reply length in a
 * static field, so one reply's fragments must all arrive before the next reply starts, and every
 * caller shares that state.
 */
using BlueTooth1.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Plugin.BLE.Abstractions.Extensions;

namespace BlueTooth1.Utility
{
    class TagUtility
    {

        /// <summary>
        /// Every entry is removed by UpperRemoveSpecifyStr; after upper-casing, only digits, A to F
        /// and characters not listed here survive.
        /// </summary>
        public static string[] SpecifyStr = { " ",  "*", ".", "~", "`", "!", "@", "#", "$", "%", "^", "&", "(", ")", "_", "-", "+", "{", "}", "[", "]", ":", ";", "\"", "'", ",", "=", "<", ">", "?", "/", "|", "\\", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

        /// <summary>
        /// Zero means no reply is in progress; otherwise this holds the length byte of the reply
        /// being assembled.
        /// </summary>
        private static int UpdatedMessageLength = 0;
        public static bool isLengthCheck(byte[] bytes, List<string> mList)
        {
            string temp = bytes.ToHexString().Replace("-", " ");
            string[] packages = temp.Split(' ');  //透過空白來做分隔，將每個byte分開
            // Only the first byte of a reply's first fragment is read as the length; later
            // fragments are appended whole.
            if (UpdatedMessageLength == 0)
            {
                UpdatedMessageLength = TagUtility.HEXStrtoINT(packages[0]);
            }
            for (int i = 0; i < packages.Length; i++)
            {
                mList.Add(packages[i]);
            }
            // A fragment that overshoots the expected count (e.g. two replies in one notification)
            // completes the reply too, instead of leaving the length stale.
            if (mList.Count >= (UpdatedMessageLength + 1))
            {
                UpdatedMessageLength = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The last entry is removed from the caller's list as a side effect, whether or not the
        /// check passes.
        /// </summary>
        public static bool isCRCCheck(List<String> tempList)
        {
            string CRCByte = tempList[tempList.Count - 1];
            tempList.RemoveAt(tempList.Count - 1);
            string crcCheck = getCheckSum(tempList);
            if (CRCByte.Equals(crcCheck))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// XOR of all bytes as two uppercase hex digits: "05" and "02" give "07"; an empty list
        /// gives "00".
        /// </summary>
        public static string getCheckSum(List<String> tempList)
        {
            String[] mArray = tempList.ToArray();
            byte[] tempByteData = new byte[mArray.Length];
            byte crc_Byte_Value = 0x00;
            for (int j = 0; j < mArray.Length; j++)
            {
                tempByteData[j] = Convert.ToByte(mArray[j], 16);
                crc_Byte_Value = (byte)(crc_Byte_Value ^ tempByteData[j]);
            }
            return crc_Byte_Value.ToString("X2");
        }

        public static string INTtoHEXStr(Int32 num)
        {
            // "X2" pads to at least two digits: 10 gives "0A".
            return num.ToString("X2");
        }

        public static byte INTtoHEXByte(Int32 num)
        {
            // The value goes through two hex digits, so num must be between 0 and 255. For larger
            // values, "X2" produces more than two digits and Convert.ToByte throws.
            return Convert.ToByte(num.ToString("X2"), 16);
        }

        public static int HEXStrtoINT(string str)
        {
            return Convert.ToInt32(str, 16);
        }



        /// <summary>
        /// Example: "ab:12 g" becomes "AB:12 G", then "AB12" once the space, colon and "G" are
        /// removed.
        /// </summary>
        public static string UpperRemoveSpecifyStr(string valueStr)
        {
            valueStr = valueStr.ToUpper();
            for (int i = 0; i < SpecifyStr.Length; i++)
            {
                valueStr = valueStr.Replace(SpecifyStr[i], "");
            }
            return valueStr;
        }

        /// <summary>
        /// A space becomes the ideographic space, and other characters below 127 are shifted by
        /// 65248 into the fullwidth range: 'A' (65) becomes 65313.
        /// </summary>
        public static string ToWide(string input)
        {
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == ' ')
                {
                    array[i] = '　';
                }
                else if (array[i] < 127)
                {
                    array[i] = (char)(array[i] + 65248);
                }
            }
            return new string(array);
        }

        /// <summary>
        /// Printable ASCII 0x21 to 0x7E becomes fullwidth: "41" gives 'Ａ'; space gives four spaces
        /// and any other value gives " ·  ".
        /// </summary>
        public static string HexStrCovertToChar(string valueStr)
        {
            string valueStrChange;
            int CharInt = Convert.ToInt32(valueStr, 16);
            if (CharInt < '!')
            {
                if (CharInt == ' ')
                {
                    valueStrChange = "    ";
                }
                else
                {
                    valueStrChange = " ·  ";
                }
            }
            else if (CharInt >= '!' && CharInt <= '~')
            {
                valueStrChange = char.ConvertFromUtf32(CharInt + 65248);
            }
            else
            {
                valueStrChange = " ·  ";
            }

            return valueStrChange;
        }

        /// <summary>
        /// Printable ASCII is returned as is: "41" gives "A"; every other value gives a single
        /// space.
        /// </summary>
        public static string HexStrCovertToCharLowerCase(string valueStr)
        {
            string valueStrChange;
            int CharInt = Convert.ToInt32(valueStr, 16);
            if (CharInt < '!')
            {
                if (CharInt == ' ')
                {
                    valueStrChange = " ";
                }
                else
                {
                    valueStrChange = " ";
                }
            }
            else if (CharInt >= '!' && CharInt <= '~')
            {
                valueStrChange = char.ConvertFromUtf32(CharInt);
            }
            else
            {
                valueStrChange = " ";
            }

            return valueStrChange;
        }



        /// <summary>
        /// A new array one byte longer ends with the XOR of all input bytes: {0x01, 0x02} gives
        /// {0x01, 0x02, 0x03}.
        /// </summary>
        public static byte[] addXORChecksum(byte[] temp)
        {
            byte[] tempArrary = new byte[temp.Length + 1];
            temp.CopyTo(tempArrary, 0);
            for (int i = 0; i < temp.Length; i++)
            {
                tempArrary[temp.Length] ^= temp[i];
            }
            return tempArrary;
        }

        public static StringBuilder InsertInteralStrToOriginalStr(string temp, string interal)
        {
            //**********加入字元test**********//
            StringBuilder strBuilderForWrite = new StringBuilder(temp);
            // Each pass moves i by three, one step for the inserted text and two for the next
            // pair, so this suits a one-character separator: "A1B2C3" with " " gives "A1 B2 C3".
            for (int i = 2; i < strBuilderForWrite.Length; i++, i += 2)
            {
                strBuilderForWrite.Insert(i, interal);
            }
            return strBuilderForWrite;
        }

        public static byte[] StringArrayToByteArray(StringBuilder temp)
        {
            // Each space-separated piece is parsed as hex: "A1 B2" gives {0xA1, 0xB2}.
            return temp.ToString().Split(' ').Select(s => Convert.ToByte(s, 16)).ToArray();
        }

    }
}
