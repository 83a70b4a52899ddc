/*
 * Classifies tags into eight kinds, seven under ISO14443A and one ISO15693, numbered zero to seven
 * in order.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace BlueTooth1.Utility
{
    public enum TagClassifyEnum
    {
        ISO14443A_Ultralight,
        ISO14443A_Ultralight_C,
        ISO14443A_MiFare_1K_4Byte,
        ISO14443A_MiFare_1K_7Byte,
        ISO14443A_NTAG_2X3,
        ISO14443A_NTAG_2X5,
        ISO14443A_NTAG_2X6,
        ISO15693
    }
}
