/*
 * Holds one row of a block listing: a sequence number, a lock flag, four byte values as text and
 * their ASCII rendering.
 */
namespace BlueTooth1.Model
{
    public class BlockClass
    {
        public int Seq { set; get; }
        public bool Lock { set; get; }
        public string Byte_1 { set; get; }
        public string Byte_2 { set; get; }
        public string Byte_3 { set; get; }
        public string Byte_4 { set; get; }
        public string ASCIIContent { set; get; }
    }
}
