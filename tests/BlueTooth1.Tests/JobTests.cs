/*
 * Each test opens an AppSession, either empty or holding a sample tag, and scripts the UI with
 * s.Do steps such as tap, wait, type, pick, toggle, row and back. It then checks the screen text
 * in s.Host.Screen, the frames the simulated reader received in s.Ble.Reader.Frames, or the tag
 * file contents in s.Tag. SwitchOff makes the reader unreachable or reachable again, and PutTag
 * places a sample tag. OpenDetails is given the text of the last row expected on the details page.
 * Together the tests cover scanning, connecting, alternate polling, tag classification, writes and
 * lost links.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xunit;

namespace BlueTooth1.Tests
{
    /// <summary>One test a job of the app, run as BlueTooth1.Console runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheScanPage()
        {
            using (var s = new AppSession())
            {
                string screen = s.Host.Screen;
                Assert.Contains("Welcome to USE Ixsatro NFC Reader", screen);
                Assert.Contains("SCAN THE DEVICE", screen);
            }
        }

        [Fact]
        public void ScanTimesOutWhileTheReaderIsOffAndFindsItOnceOn()
        {
            using (var s = new AppSession())
            {
                // With the reader off before the scan starts, no device is found and the scan runs
                // into its timeout.
                s.SwitchOff(true);
                s.Do("tap SCAN THE DEVICE", "wait Scanning Device...", "wait Bluetooth scan timeout elapsed 6");
                string screen = s.Host.Screen;
                Assert.Contains("Timeout", screen);
                Assert.Contains("SCAN THE DEVICE", screen);
                // The scanning popup must be gone once the timeout message shows, leaving the scan
                // page usable for the retry below.
                Assert.DoesNotContain("Scanning Device...", screen);

                s.Do("tap OK");
                s.SwitchOff(false);
                s.Do("tap SCAN THE DEVICE", "wait == Detect Tag ==");
            }
        }

        [Fact]
        public void ConnectsAndPollsBothProtocolsInTurn()
        {
            using (var s = new AppSession())
            {
                s.Do("tap SCAN THE DEVICE", "wait Connecting to  Ixsatro BLE NFC Reader...", "wait (working ...)");
                // The pause lets polling run several rounds before the frames are checked.
                Thread.Sleep(500);
                Assert.DoesNotContain("-- popup --", s.Host.Screen);
                string[] frames = s.Ble.Reader.Frames.ToArray();
                Assert.True(frames.Length > 6, string.Join("\n", frames));
                for (int i = 0; i < frames.Length; i++)
                {
                    // The frames strictly alternate, starting with the 03 frame. Each one ends in
                    // the XOR of the bytes before it: 03^03^00=00 and 04^0B^00^00=0F.
                    Assert.Equal(i % 2 == 0 ? "03 03 00 00" : "04 0B 00 00 0F", frames[i]);
                }
            }
        }

        [Fact]
        public void ReaderOffAtConnectGoesBackToTheScanPage()
        {
            using (var s = new AppSession())
            {
                // Switching the reader off as soon as it is discovered makes the following connect
                // fail, after the scan itself has succeeded.
                s.Ble.Adapter.DeviceDiscovered += (sender, e) => s.SwitchOff(true);
                s.Do("tap SCAN THE DEVICE", "wait Error : ", "tap OK", "wait SCAN THE DEVICE");
                Assert.Contains("Welcome to USE Ixsatro NFC Reader", s.Host.Screen);
            }
        }

        [Theory]
        [InlineData("ultralight.tag", "Ultralight", 16)]
        [InlineData("ultralight_c.tag", "Ultralight C", 40)]
        [InlineData("ntag213.tag", "NTAG 2X3", 40)]
        [InlineData("ntag215.tag", "NTAG 2X5", 130)]
        [InlineData("ntag216.tag", "NTAG 2X6", 226)]
        public void Type2TagsAreClassifiedAndTheirPagesShown(string tag, string title, int pages)
        {
            using (var s = new AppSession(tag))
            {
                // The last row index is pages-1, in decimal and then in hex. For ntag213 with 40
                // pages this gives "row 39: [27]", since 39 is 0x27.
                s.OpenDetails("row " + (pages - 1) + ": [" + (pages - 1).ToString("X2") + "]");
                string screen = s.Host.Screen;
                Assert.Contains("== < " + title + " ==", screen);
                // With no row numbered pages, exactly pages rows are shown, rows 0 to pages-1.
                Assert.DoesNotContain("row " + pages + ":", screen);
                // The ID is seven bytes: 04 followed by six more colon-separated pairs.
                Assert.Matches(@" ID : 04(:[0-9A-F]{2}){6}\n", screen);
                Assert.Contains(" ATQA : 0x0044", screen);
                Assert.Contains(" SAK : 0x00", screen);
                Assert.Contains("row 0: [00] * 04 ", screen);
                // Row 4 shows four hex bytes followed by a text column between bars.
                Assert.Matches(@"row 4: \[04\] \. ([0-9A-F]{2} ){4}\|.+\|", screen);
            }
        }

        [Theory]
        [InlineData("mifare1k_4byte.tag", "MiFare 1K 4Byte", " ATQA : 0x0004", "row 1: [00] A1 B2 C3 D4 ")]
        [InlineData("mifare1k_7byte.tag", "MiFare 1K 7Byte", " ATQA : 0x0044", "row 1: [00] 04 5A 6B 7C 8D 9E AF ")]
        public void MifareClassicSectorsAreShown(string tag, string title, string atqa, string firstRow)
        {
            using (var s = new AppSession(tag))
            {
                // The asserted rows imply ten rows per sector. Row 10s is the sector header, row
                // 10s+7 is key A of block 4s+3, row 10s+8 holds the access bits and row 10s+9
                // holds key B. Row 159 is therefore key B of sector 15.
                s.OpenDetails("row 159: ");
                string screen = s.Host.Screen;
                Assert.Contains("== < " + title + " ==", screen);
                Assert.Contains(atqa, screen);
                Assert.Contains(" SAK : 0x08", screen);
                Assert.Contains("row 0: Sec 0 ( 0x00 )", screen);
                // Row 1 is block 0, which starts with the UID: four bytes for the 4-byte card and
                // seven, starting with 04, for the 7-byte card.
                Assert.Contains(firstRow, screen);
                Assert.Contains("row 7: [03] FF FF FF FF FF FF  Key A", screen);
                Assert.Contains("row 8: FF 07 80 69  Access Bits", screen);
                Assert.Contains("row 159: FF FF FF FF FF FF  Key B", screen);
            }
        }

        [Fact]
        public void Iso15693TagIsShown()
        {
            using (var s = new AppSession("slix.tag"))
            {
                s.OpenDetails("row 27: [1B]");
                string screen = s.Host.Screen;
                Assert.Contains("== < ISO15693 ==", screen);
                Assert.Contains(" ID : E0:04:01:50:12:34:56:78", screen);
                Assert.Contains(" AFI : 0x00", screen);
                Assert.Contains(" DSFID : 0x00", screen);
                Assert.Contains("row 0: [00] . 49 53 4F 31 |", screen);
                // No row 28 means the ISO15693 tag shows exactly 28 blocks, rows 0 to 27.
                Assert.DoesNotContain("row 28:", screen);
            }
        }

        [Fact]
        public void UnknownCardIsReportedAndPollingGoesOn()
        {
            using (var s = new AppSession("unknown.tag"))
            {
                s.Do("tap SCAN THE DEVICE", "wait ISO14443A : ATQA_SAK EXCEPTION");
                int frames = s.Ble.Reader.Frames.Count;
                s.Do("tap OK", "wait ISO14443A : ATQA_SAK EXCEPTION");
                // More frames after OK shows that polling carried on past the classify error
                // instead of stopping.
                Assert.True(s.Ble.Reader.Frames.Count > frames);
            }
        }

        [Fact]
        public void WritesAType2PageAndRefusesMistakes()
        {
            using (var s = new AppSession("ntag213.tag"))
            {
                s.OpenDetails("row 39: [27]");
                // Rows 0 and 1 are refused before any value is typed.
                s.Do("row 0", "wait You Cannot Write Value To The Page", "tap OK");
                s.Do("row 1", "wait You Cannot Write Value To The Page", "tap OK");
                s.Do("row 5", "wait You Can Write Value To The Page [05]");
                // Two bytes fall short of a four-byte page and are refused.
                s.Do("type InputEntry 12 34", "tap Confirm", "wait Your Value Cannot Less Than 4 Byte", "tap OK");
                // Seven hex digits cannot form whole bytes, so the value is refused as badly
                // formatted.
                s.Do("type InputEntry 12 34 56 7", "tap Confirm", "wait Your Value's Format Is Wrong", "tap OK");
                s.Do("type InputEntry 41 42 43 44", "tap Confirm", "wait Write Success !!", "tap OK");
                s.Do("wait row 5: [05] . 41 42 43 44 |");
                // s.Tag holds the tag file, so this confirms that the page was written to the tag
                // and not only to the screen.
                Assert.Contains("\n41 42 43 44\n", s.Tag);
            }
        }

        [Fact]
        public void WritesAnIso15693Block()
        {
            using (var s = new AppSession("slix.tag"))
            {
                s.OpenDetails("row 27: [1B]");
                s.Do("row 3", "type InputEntry 31 32 33 34", "tap Confirm", "wait Write Single Block Success !!", "tap OK");
                s.Do("wait row 3: [03] . 31 32 33 34 |");
                Assert.Contains("\n31 32 33 34\n", s.Tag);
            }
        }

        [Fact]
        public void WritesAMifareDataBlockWithTheRightKeyOnly()
        {
            using (var s = new AppSession("mifare1k_4byte.tag"))
            {
                s.OpenDetails("row 159: ");
                s.Do("row 0", "wait You Cannot Write Value To The Page", "tap OK");
                s.Do("row 1", "wait You Cannot Write Value To The Page", "tap OK");
                // The tag's key B is all FF, so writing with the zero key as key B is refused.
                s.Do("row 3", "wait Mifare Write Data", "toggle KeySwitch", "wait KEY Type : KEY B", "pick PickerKey Zero Key",
                    "wait KeyValue=000000000000", "tap Write", "wait Write Fail, Please Back To Previous Page And Tag It Again !", "tap OK");
                s.Do("row 3", "wait Mifare Write Data", "pick PickerKey Default Key", "type Entry1 11 22 33 44 55 66 77 88", "tap Write",
                    "wait Write Success !!", "tap OK", "wait row 3: [01] 11 22 33 44 55 66 77 88 ");
                // The tag line holds the eight typed bytes followed by eight 00 bytes, 16 in all.
                Assert.Contains("\n11 22 33 44 55 66 77 88 00 00 00 00 00 00 00 00\n", s.Tag);
            }
        }

        [Fact]
        public void WritesASectorTrailerAndReadsWithTheNewKey()
        {
            using (var s = new AppSession("mifare1k_4byte.tag"))
            {
                s.OpenDetails("row 159: ");
                // Row 17 is 10*1+7, the key A row of sector 1, which is block 07.
                s.Do("row 17", "wait Key A : ", "type Entry1 B0 B1 B2 B3 B4 B5", "tap Write", "wait Write Success !!", "tap OK");
                s.Do("wait row 17: [07] B0 B1 B2 B3 B4 B5  Key A", "wait row 159: ");
                // The reread after the write passes sector 1 without a refusal, so the new key A
                // B0..B5 was used for it.
                Assert.DoesNotContain("Read Incompleted", s.Host.Screen);
                Assert.Contains("\nB0 B1 B2 B3 B4 B5 FF 07 80 69 FF FF FF FF FF FF\n", s.Tag);
            }
        }

        [Fact]
        public void AnotherSector0KeyIsTypedAndRefreshed()
        {
            using (var s = new AppSession("mifare1k_otherkey.tag"))
            {
                // Sector 0 of this tag has another key A, so the read stops at once and the key
                // page for sector 0 comes up.
                s.Do("tap SCAN THE DEVICE", "wait Read Incompleted, Please Try Again ! 15", "tap OK", "wait [Sector 0 KeyA]");
                Assert.DoesNotContain("row 0:", s.Host.Screen);
                // Refresh rereads with the typed key, and the full 160 rows come back with that
                // key shown in row 7.
                s.Do("type Key_A_Value A0 A1 A2 A3 A4 A5", "tap Refresh", "wait row 159: ");
                Assert.Contains("row 7: [03] A0 A1 A2 A3 A4 A5  Key A", s.Host.Screen);
            }
        }

        [Fact]
        public void AboutShowsBothVersionsAndPollingResumes()
        {
            using (var s = new AppSession())
            {
                s.Connect();
                s.Do("tap About", "wait ABOUT");
                string screen = s.Host.Screen;
                Assert.Contains("Software Version :1.0.0.0", screen);
                Assert.Matches(@"Firmware Version :\S+", screen);
                // Polling is paused while the About popup is open.
                Assert.DoesNotContain("(working ...)", screen);
                int frames = s.Ble.Reader.Frames.Count;
                s.Do("tap OK", "wait (working ...)");
                Thread.Sleep(300);
                // More than two new frames in 300 ms shows that polling has resumed at its normal
                // pace after OK.
                Assert.True(s.Ble.Reader.Frames.Count > frames + 2);
            }
        }

        [Fact]
        public void DisconnectSwitchesRfOffAndClosesTheLink()
        {
            using (var s = new AppSession())
            {
                IDevice device = null;
                // The device is captured on discovery so that its link state can be checked after
                // Disconnect.
                s.Ble.Adapter.DeviceDiscovered += (sender, e) => device = e.Device;
                s.Connect();
                s.Do("tap Disconnect", "wait SCAN THE DEVICE");
                // 02 02 00 is 02 02 followed by its XOR 00, and it is sent before the link is
                // closed.
                Assert.Contains("02 02 00", s.Ble.Reader.Frames);
                Assert.Equal(DeviceState.Disconnected, device.State);
                Assert.Contains("Welcome to USE Ixsatro NFC Reader", s.Host.Screen);
            }
        }

        [Fact]
        public void LostLinkGoesBackToTheScanPage()
        {
            using (var s = new AppSession())
            {
                s.Connect();
                s.SwitchOff(true);
                // The first loss happens on the polling page after Connect. The second, below,
                // happens on the details page. Both must lead back to the scan page.
                s.Do("wait BLE Device Is LOST, Please Retry To Connect 3", "tap Comfirm", "wait SCAN THE DEVICE");

                s.SwitchOff(false);
                s.PutTag("ntag213.tag");
                s.OpenDetails("row 39: [27]");
                s.SwitchOff(true);
                s.Do("wait BLE Device Is LOST, Please Retry To Connect 3", "tap Comfirm", "wait SCAN THE DEVICE");
                Assert.Contains("Welcome to USE Ixsatro NFC Reader", s.Host.Screen);
            }
        }

        [Fact]
        public void BackFromTheDetailsPollsAgain()
        {
            using (var s = new AppSession("ntag213.tag"))
            {
                s.OpenDetails("row 39: [27]");
                // With the tag gone, going back must restart polling without classifying a tag.
                // Putting the tag back then opens its details again on its own.
                File.Delete(s.TagPath);
                s.Do("back", "wait == Detect Tag ==");
                Thread.Sleep(500);
                Assert.Contains("== Detect Tag ==", s.Host.Screen);
                Assert.Contains("(working ...)", s.Host.Screen);

                s.PutTag("ntag213.tag");
                s.Do("wait row 39: [27]");
                Assert.Contains("== < NTAG 2X3 ==", s.Host.Screen);
            }
        }
    }
}
