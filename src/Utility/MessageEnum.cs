/*
 * Names the message kinds as constants; with no explicit values, the nine members number zero to
 * eight.
 */
namespace BlueTooth1.Utility
{
    public enum MessageEnum
    {
        ShowDialog,
        DetectISO14443A,
        DetectMiFare1K,
        DetectISO15693,
        DetectUltralight,
        Get_OTP_BLOCK03,
        WriteOneBlock,
        RFPowerOff,
        getFirmwareVersion
    }
}
