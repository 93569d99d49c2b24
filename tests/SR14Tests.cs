/*
 * Drives the SR14 class through a socat pseudo-terminal pair in a fresh temporary current folder.
 * The reader opens the end linked as COM1, and the other end, SR14, goes to a device process or to
 * a SerialPort that writes answer frames. Tests that use the line start socat first and kill it in
 * finally. The refusal and CRC tests need no line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace CDDownload.Tests
{
    public class SR14Tests
    {
        static string TempFolder()
        {
            // A GUID-named folder keeps each test's links and image file apart.
            string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        static Process Start(string File, string Args)
        {
            // Output is redirected so the device's flash report can be read line by line.
            ProcessStartInfo Info = new ProcessStartInfo(File, Args) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(Info);
        }

        //A socat pseudo-terminal pair in a new current folder: link COM1 for SR14, link SR14 for the reader
        static Process Line()
        {
            Environment.CurrentDirectory = TempFolder();
            Process Line = Start("socat", "pty,raw,echo=0,link=COM1 pty,raw,echo=0,link=SR14");
            // socat creates the links after it starts, so this polls every 100 ms with no time
            // limit.
            while (!File.Exists("COM1") || !File.Exists("SR14"))
            {
                Thread.Sleep(100);
            }
            return Line;
        }

        //Open, download file 2, REQA and close, through the reader stand-in; open again after close
        [Fact]
        public void LineDownloadAndReqa()
        {
            Environment.CurrentDirectory = TempFolder();
            // With no COM1 link in the new empty folder, opening returns 1 for both constructors.
            Assert.Equal(1, new SR14("SR14 class", "test").SR14_OpenComm());
            Assert.Equal(1, new SR14().SR14_OpenComm());

            Process Line = SR14Tests.Line();
            // The device reads from the SR14 end and writes the checked image to image.bin in the
            // current folder.
            Process Device = Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SR14Device.exe") + "\" SR14 image.bin");
            try
            {
                SR14 Reader = new SR14("SR14 class", "test");
                Assert.Equal(0, Reader.SR14_OpenComm());

                byte[] Firmware = new byte[600];
                new Random(1).NextBytes(Firmware);
                Reader.FirmwareCurrentFile = 2;
                Assert.True(Reader.SR14_CD_ReadFirmwareBin(new MemoryStream(Firmware)));
                // This fixes what the reader must send: byte 1 at offset 9 of the firmware frame,
                // length 600, lowest segment address 0x71000, and a CRC16 the device recomputes as
                // equal.
                Assert.Matches("^flash 1: 600 bytes at 0x71000, CRC [0-9A-F]{4} ok$", Device.StandardOutput.ReadLine());
                Assert.Equal(Firmware, File.ReadAllBytes("image.bin"));

                Assert.Equal(0, Reader.SR14_ISO14443_REQA());
                // The device echoes the first three bytes of the REQA frame and status 0, so this
                // expects 83 00 01 followed by 00.
                Assert.Equal(new byte[] { 0x83, 0x00, 0x01, 0x00 }, SR14.SerialPortData.Take(4).ToArray());
                Reader.SerialPortClose();

                // Reopening after close must return 0.
                Assert.Equal(0, Reader.SR14_OpenComm());
                Assert.Equal(0, Reader.SR14_ISO14443_REQA());
                Reader.SerialPortClose();
            }
            finally
            {
                Device.Kill();
                Line.Kill();
            }
        }

        //REQA on a reader that does not answer, then answers with no data, then with data
        [Fact]
        public void ReqaAnswers()
        {
            Process Line = SR14Tests.Line();
            SerialPort Device = new SerialPort("SR14", 115200, Parity.None, 8);
            try
            {
                Device.Open();
                SR14 Reader = new SR14("SR14 class", "test");
                Assert.Equal(0, Reader.SR14_OpenComm());
                // Nothing has been written to the device end yet, so REQA gets no answer and
                // returns 1.
                Assert.Equal(1, Reader.SR14_ISO14443_REQA());

                // This frame is 00 CA, length 0 0, XOR 0 and a closing 00, with no data. The pty
                // holds it until the reader reads.
                Device.Write(new byte[] { 0x00, 0xCA, 0, 0, 0, 0x00 }, 0, 6);
                Assert.Equal(0, Reader.SR14_ISO14443_REQA());
                // Length 1 with XOR 1 carries data byte 0x90, which becomes SerialPortData[0].
                Device.Write(new byte[] { 0x00, 0xCA, 1, 0, 1, 0x90, 0x00 }, 0, 7);
                Assert.Equal(0, Reader.SR14_ISO14443_REQA());
                Assert.Equal(0x90, SR14.SerialPortData[0]);
                Reader.SerialPortClose();
            }
            finally
            {
                Device.Close();
                Line.Kill();
            }
        }

        //No download for a file number outside 1~5 or a stream that cannot be read
        [Fact]
        public void DownloadRefused()
        {
            SR14 Reader = new SR14("SR14 class", "test");
            Reader.FirmwareCurrentFile = 6;
            Assert.False(Reader.SR14_CD_ReadFirmwareBin(new MemoryStream(new byte[10])));
            Reader.FirmwareCurrentFile = 1;
            // File.OpenWrite gives a stream that cannot be read, so the download fails even for
            // file 1.
            Assert.False(Reader.SR14_CD_ReadFirmwareBin(File.OpenWrite(Path.Combine(TempFolder(), "fw.bin"))));
        }

        [Fact]
        public void Crc16()
        {
            byte[] Check = Encoding.ASCII.GetBytes("123456789");
            // The preset is a short, so 0xFFFF needs unchecked. For ASCII 123456789 the expected
            // result is 0x6F91.
            Assert.Equal(0x6F91, new SR14().SR14_CD_CRC16(0, Check, 9, unchecked((short)0xFFFF)));
        }
    }
}
