/*
 * Checks FileSysProtocol's frame check and answer parsers on hand-built byte arrays, with no
 * device attached. Frame builds a binary frame in the layout given by its comment, writing
 * multi-byte fields with DownloadUtil.SetBuffFromInt and ending with a CRC-32 over everything
 * before it. Answer builds an ASCII answer in a 1024-byte buffer for the text parsers. The private
 * CreateSendDataHost is reached through reflection to check the text request for model
 * information.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using InfoSOSA_Platform;
using SytaRex.Model;
using Xunit;

namespace SytaRex.Tests
{
    public class ProtocolTests
    {
        // 80 81 Lenx ~Lenx seq msg mode cmd type data CRC-32
        private static byte[] Frame(int seq, int msg, int mode, int cmd, int type, byte[] data)
        {
            // Lenx counts the 2-byte seq, the four one-byte fields and the data: 64 bytes of data
            // give 70.
            int lenx = data.Length + 6;
            // Adds 2 start bytes, 2 for Lenx, 2 for ~Lenx and 4 for the CRC: Lenx 70 gives an
            // 80-byte frame.
            byte[] frame = new byte[lenx + 10];
            frame[0] = 0x80;
            frame[1] = 0x81;
            DownloadUtil.SetBuffFromInt(ref frame, 2, lenx, 2);
            // The bitwise complement of Lenx, kept to its low 2 bytes, lets the receiver check the
            // length field.
            DownloadUtil.SetBuffFromInt(ref frame, 4, ~lenx, 2);
            DownloadUtil.SetBuffFromInt(ref frame, 6, seq, 2);
            frame[8] = (byte)msg;
            frame[9] = (byte)mode;
            frame[10] = (byte)cmd;
            frame[11] = (byte)type;
            data.CopyTo(frame, 12);
            // The CRC covers the first lenx + 6 bytes, all but itself: for Lenx 70 it covers bytes
            // 0 to 75 and is written at 76 to 79.
            DownloadUtil.SetBuffFromInt(ref frame, lenx + 6, (int)CommonUtilBase.GetCalcCRC32(frame, (uint)(lenx + 6)), 4);
            return frame;
        }

        [Fact]
        public void ReceiveDataCheckAcceptsOnlyAWellFormedAnswer()
        {
            // 97 is the result for an accepted frame; each case below changes one thing and
            // expects 102.
            Assert.Equal(97, FileSysProtocol.ReceiveDataCheck(Frame(5, 0x11, 33, 50, 0x41, new byte[64]), 1, 33, 50, 80, 5));

            byte[] badCrc = Frame(5, 0x11, 33, 50, 0x41, new byte[64]);
            // Flipping one bit in the data leaves the CRC wrong.
            badCrc[20] ^= 1;
            Assert.Equal(102, FileSysProtocol.ReceiveDataCheck(badCrc, 1, 33, 50, 80, 5));
            // Sequence 6 where 5 is expected.
            Assert.Equal(102, FileSysProtocol.ReceiveDataCheck(Frame(6, 0x11, 33, 50, 0x41, new byte[64]), 1, 33, 50, 80, 5));
            // Mode 34 where 33 is expected.
            Assert.Equal(102, FileSysProtocol.ReceiveDataCheck(Frame(5, 0x11, 34, 50, 0x41, new byte[64]), 1, 33, 50, 80, 5));
            // 60 bytes of data instead of 64.
            Assert.Equal(102, FileSysProtocol.ReceiveDataCheck(Frame(5, 0x11, 33, 50, 0x41, new byte[60]), 1, 33, 50, 80, 5));
            // A frame with msg 0x12, checked with 2 in place of 1, returns 110, distinct from both
            // results above.
            Assert.Equal(110, FileSysProtocol.ReceiveDataCheck(Frame(5, 0x12, 35, 51, 0x43, new byte[12]), 2, 35, 51, 84, 5));

            // A 4-byte count followed by 12-byte entries, with room for 2.
            byte[] list = new byte[4 + 2 * 12];
            DownloadUtil.SetBuffFromInt(ref list, 0, 2, 4);
            // Count 2 matches the 24 bytes of entries, so the frame is accepted.
            Assert.Equal(97, FileSysProtocol.ReceiveDataCheck(Frame(7, 0x11, 34, 50, 0x49, list), 1, 34, 50, 87, 7));
            DownloadUtil.SetBuffFromInt(ref list, 0, 3, 4);
            // Count 3 claims more entries than the 28-byte payload holds.
            Assert.Equal(102, FileSysProtocol.ReceiveDataCheck(Frame(7, 0x11, 34, 50, 0x49, list), 1, 34, 50, 87, 7));
        }

        [Fact]
        public void ModelInfoRequestIsAnAsciiTextFrame()
        {
            FileSysProtocol protocol = new FileSysProtocol();
            protocol.usbPortParam.portType = CommUtil.PortType.Serial;
            MethodInfo create = typeof(FileSysProtocol).GetMethod("CreateSendDataHost", BindingFlags.NonPublic | BindingFlags.Instance);
            byte[] frame = (byte[])create.Invoke(protocol, new object[] { FileSysProtocol.CommandType.CMD_GMI, 0, FileSysProtocol.COMMAND_GET_INFO });

            // The checksum is the plain sum of the 15 bytes after STX, kept to 16 bits and written
            // as four uppercase hex digits.
            int sum = frame.Skip(1).Take(15).Sum(b => b);
            Assert.Equal("\u000200D0000" + "0004GMI\r" + (sum & 0xFFFF).ToString("X4") + "\u0003", Encoding.ASCII.GetString(frame));
            // No STX or ETX byte appears between the two delimiters.
            Assert.DoesNotContain(frame.Skip(1).Take(frame.Length - 2), b => b == 0x02 || b == 0x03);
        }

        private static byte[] Answer(string text)
        {
            byte[] buffer = new byte[1024];
            // The length counts the text plus the CR; the checksum field is the fixed text 1234,
            // and the accepting cases below still pass with it.
            Encoding.ASCII.GetBytes("\u000200d0000" + (text.Length + 1).ToString("X4") + text + "\r1234\u0003").CopyTo(buffer, 0);
            return buffer;
        }

        [Fact]
        public void AnswersAreParsedFieldByField()
        {
            FileSysProtocol protocol = new FileSysProtocol();
            string serial = "", model = "", code = "", osd = "";
            // Comma-separated fields in order: serial, model, model code, OSD version.
            Assert.True(protocol.ParseResponseGMI(Answer("GMI,00000042,IS701-4,0007010400000001,2.6.0.1"), ref serial, ref model, ref code, ref osd));
            Assert.Equal(new[] { "00000042", "IS701-4", "0007010400000001", "2.6.0.1" }, new[] { serial, model, code, osd });
            serial = "";
            // Too few fields return false and leave serial empty.
            Assert.False(protocol.ParseResponseGMI(Answer("GMI,00000042,IS701-4"), ref serial, ref model, ref code, ref osd));
            Assert.Equal("", serial);

            int result = -1;
            string runtime = "";
            Assert.True(protocol.ParseResponseUSD(Answer("USD,1,1.0.0.0"), ref result, ref runtime));
            Assert.Equal(1, result);
            Assert.Equal("1.0.0.0", runtime);
            // A non-numeric result returns false and sets result to 0.
            Assert.False(protocol.ParseResponseUSD(Answer("USD,x,1.0.0.0"), ref result, ref runtime));
            Assert.Equal(0, result);
            Assert.False(protocol.ParseResponseUSD(Answer("USD"), ref result, ref runtime));

            // The same single-field result parse applies to other commands, such as GPH here.
            Assert.True(protocol.ParseResponseResult(Answer("GPH,1"), ref result));
            Assert.Equal(1, result);
            Assert.False(protocol.ParseResponseResult(Answer("GPH"), ref result));
        }
    }
}
