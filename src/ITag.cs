/*
 * Sets out what each tag type provides: identifying strings, a collection of key data, reading all
 * blocks, writing one block chosen by a byte index, and a handler for Bluetooth LE characteristic
 * updates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Plugin.BLE.Abstractions.EventArgs;
using Rg.Plugins.Popup.Services;
using BlueTooth1.Utility;

namespace BlueTooth1
{
    public interface ITag
    {
        string ClassName { get; set; }
        string ATQA { get; set; }
        string SAK { get; set; }
        string AFI { get; set; }
        string DSFID { get; set; }
        string UID { get; set; }
        string State { get; set; }
        ObservableCollection<KeyData> KeyDataList { get; set; }
        List<string> getBlockValues();
        /// <summary>
        /// The signature matches Plugin.BLE's characteristic updated event, so the method can be
        /// subscribed directly.
        /// </summary>
        void OnNotifyUpdated(object sender, CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs);
        void ReadAllBlocks();
        void WriteOneBlock(byte specifyBlock, string writeValue);
    }
}
