/*
 * These tests check the byte helpers in TagUtility. addXORChecksum appends the XOR of all bytes.
 * isCRCCheck works on a list of hex strings and drops the last entry whether or not it matches.
 * isLengthCheck appends each notification's bytes to a caller-owned list and tells whether a whole
 * reply has arrived. The hex helpers clean typed text, space it out and turn it into bytes.
 */
using System.Collections.Generic;
using System.Linq;
using BlueTooth1.Utility;
using Xunit;

namespace BlueTooth1.Tests
{
    public class TagUtilityTests
    {
        [Fact]
        public void ChecksumIsAppendedAndVerifiedThenRemoved()
        {
            // 04^0B^00^00 = 0F, so 0F is appended.
            Assert.Equal(new byte[] { 0x04, 0x0B, 0x00, 0x00, 0x0F }, TagUtility.addXORChecksum(new byte[] { 0x04, 0x0B, 0x00, 0x00 }));

            var good = new List<string> { "02", "05", "07" };
            // 02^05 = 07 matches the last entry, while 06 below does not. The last entry is
            // removed in both cases.
            Assert.True(TagUtility.isCRCCheck(good));
            Assert.Equal(new[] { "02", "05" }, good);

            var bad = new List<string> { "02", "05", "06" };
            Assert.False(TagUtility.isCRCCheck(bad));
            Assert.Equal(new[] { "02", "05" }, bad);
        }

        [Fact]
        public void ReplyInSeveralNotificationsIsJoinedThenTheNextStartsAfresh()
        {
            // 2 header bytes plus 64 data bytes plus the checksum make 67 bytes. These arrive in
            // notifications of 20, 20, 20 and 7 bytes, and only the last one completes the reply.
            byte[] reply = new byte[] { 0x42, 0x07 }.Concat(Enumerable.Repeat((byte)0xAB, 64)).ToArray();
            reply = TagUtility.addXORChecksum(reply);
            var joined = new List<string>();
            Assert.False(TagUtility.isLengthCheck(reply.Take(20).ToArray(), joined));
            Assert.False(TagUtility.isLengthCheck(reply.Skip(20).Take(20).ToArray(), joined));
            Assert.False(TagUtility.isLengthCheck(reply.Skip(40).Take(20).ToArray(), joined));
            Assert.True(TagUtility.isLengthCheck(reply.Skip(60).ToArray(), joined));
            Assert.Equal(67, joined.Count);
            Assert.True(TagUtility.isCRCCheck(joined));

            var two = new List<string>();
            // One notification holding two three-byte replies still counts as complete.
            Assert.True(TagUtility.isLengthCheck(new byte[] { 0x02, 0x05, 0x07, 0x02, 0x08, 0x0A }, two));

            var next = new List<string>();
            // A new list starts empty, so the next reply holds only its own three bytes.
            Assert.True(TagUtility.isLengthCheck(new byte[] { 0x02, 0x05, 0x07 }, next));
            Assert.Equal(new[] { "02", "05", "07" }, next);
        }

        [Fact]
        public void TypedHexIsCleanedSpacedAndTurnedIntoBytes()
        {
            Assert.Equal("12AB34CD", TagUtility.UpperRemoveSpecifyStr("12 ab-34.cd"));
            // Characters that are not hex digits are dropped, here g, z, the space and the
            // underscore.
            Assert.Equal("12", TagUtility.UpperRemoveSpecifyStr("gz 1_2"));

            Assert.Equal("04:A1:B2", TagUtility.InsertInteralStrToOriginalStr("04A1B2", ":").ToString());
            // The spaced string is split into two-digit pairs and each pair is parsed as a hex
            // byte.
            Assert.Equal(new byte[] { 0xFF, 0x01, 0x0A }, TagUtility.StringArrayToByteArray(TagUtility.InsertInteralStrToOriginalStr("FF010A", " ")));
        }
    }
}
