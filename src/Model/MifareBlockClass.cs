/*
 * Holds values matching MifareBlockCell's bindable properties by name, plus a SectorNum for the
 * block's sector.
 */
namespace BlueTooth1.Model
{
    public class MifareBlockClass
    {
        public string FirstValue { set; get; }
        public string Data { set; get; }
        public string ASCIIContent { set; get; }
        public string BlockAllData { get; set; }
        public byte BlockNum { set; get; }
        public bool KeyBlock { set; get; }
        public byte SectorNum { get; set; }
    }
}
