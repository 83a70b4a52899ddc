/*
 * These tests drive the app through an AppSession and check the messages shown when the reader
 * refuses a read or a write. SampleTag loads a sample tag file from the tags folder beside the
 * test binary. It keeps the lines up to and including the "memory" line and lets the test edit the
 * memory lines after it. The edited lines are written to s.TagPath before the scan. Other tests
 * delete that file partway through a scripted s.Do sequence, so the next reader command finds no
 * tag.
 */
using System;
using System.IO;
using System.Linq;
using BlueTooth1.Utility;
using Xamarin.Forms;
using Xunit;

namespace BlueTooth1.Tests
{
    /// <summary>The failure answers of the reader that the tag classes turn into messages.</summary>
    public class FailureTests
    {
        /// <summary>A sample tag file, changed by edit (memory lines numbered from 0).</summary>
        static string[] SampleTag(string name, Func<string[], string[]> edit)
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "tags", name));
            int memory = Array.IndexOf(lines, "memory") + 1;
            return lines.Take(memory).Concat(edit(lines.Skip(memory).ToArray())).ToArray();
        }

        [Fact]
        public void Type2ReadRefusedMidwayDropsThePartialMemory()
        {
            using (var s = new AppSession())
            {
                // An NTAG215 whose memory ends at page 100: the read of page 100 is refused (04 FB).
                File.WriteAllLines(s.TagPath, SampleTag("ntag215.tag", memory => memory.Take(100).ToArray()));
                s.Do("tap SCAN THE DEVICE", "wait Read Incompleted, Please Try Again ! 15", "tap OK", "wait Memory Content");
                Assert.Contains("== < NTAG 2X5 ==", s.Host.Screen);
                // No memory row is listed, so the pages read before the refusal are not shown on
                // the details page.
                Assert.DoesNotContain("row 0:", s.Host.Screen);
            }
        }

        [Theory]
        [InlineData(23)]
        [InlineData(63)]
        public void MifareSectorRefusedAbortsTheReadAndAsksForTheKey(int trailer)
        {
            using (var s = new AppSession())
            {
                // Sector 5 (or the last, 15) has another key A: its read is refused (04 F8) after the sectors before it were read.
                File.WriteAllLines(s.TagPath, SampleTag("mifare1k_4byte.tag", memory =>
                {
                    // With one memory line per block and four blocks per sector, each sector's
                    // last block is its trailer. Sector 5 gives 5*4+3=23 and sector 15 gives
                    // 15*4+3=63. The first six bytes replace key A.
                    memory[trailer] = "A0 A1 A2 A3 A4 A5 FF 07 80 69 FF FF FF FF FF FF";
                    return memory;
                }));
                s.Do("tap SCAN THE DEVICE", "wait Read Incompleted, Please Try Again ! 15", "tap OK", "wait [Sector 0 KeyA]");
                // The key entry for sector 0 comes up holding the FF bytes of the default key, not
                // the key that was refused.
                Assert.Contains("Key_A_Value=FFFFFFFFFFFF", s.Host.Screen);
                Assert.DoesNotContain("row 0:", s.Host.Screen);
            }
        }

        [Fact]
        public void Iso15693ReadRefusedWhenTheTagIsLiftedAfterDetection()
        {
            using (var s = new AppSession("slix.tag"))
            {
                object lifter = new object();
                // MessagingCenter calls this handler when DetectTagPage sends "JumpToPage".
                // Deleting the tag file then means detection succeeded but the following block
                // read finds no tag.
                MessagingCenter.Subscribe<DetectTagPage, TagClassifyEnum>(lifter, "JumpToPage", (page, kind) => File.Delete(s.TagPath));
                try
                {
                    s.Do("tap SCAN THE DEVICE", "wait Read  Multiple Blocks Fail, Please Try Again !");
                }
                finally
                {
                    // MessagingCenter subscriptions are static. Unsubscribing in finally keeps
                    // this handler from deleting tag files in later tests, even when Do throws.
                    MessagingCenter.Unsubscribe<DetectTagPage, TagClassifyEnum>(lifter, "JumpToPage");
                }
                Assert.Contains("== < ISO15693 ==", s.Host.Screen);
            }
        }

        [Theory]
        [InlineData("ntag213.tag", "row 39: [27]", "41 42 43 44", "Write Fail, Please Back To Previous Page And Tag It Again !")]
        [InlineData("slix.tag", "row 27: [1B]", "31 32 33 34", "Write Single Block Fail !!")]
        public void WriteRefusedWhenTheTagIsLifted(string tag, string lastRow, string value, string message)
        {
            using (var s = new AppSession(tag))
            {
                s.OpenDetails(lastRow);
                s.Do("row 5", "type InputEntry " + value);
                // The tag is removed only after the value is typed, so the write itself is the
                // reader command that gets refused.
                File.Delete(s.TagPath);
                s.Do("tap Confirm", "wait " + message);
            }
        }
    }
}
