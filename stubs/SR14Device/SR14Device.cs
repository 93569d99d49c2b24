//Stand-in for the SR14 reader (a device): takes the frames that SR14 sends on a
//serial line, keeps the firmware segments in its flash, checks length and CRC16,
//writes the file to an image file and answers each frame.
//Start: mono SR14Device.exe <port> <image file>
using System;
using System.IO;
using System.IO.Ports;

namespace SR14Device
{
    static class Device
    {
        static SerialPort Port;

        static void Main(string[] args)
        {
            Port = new SerialPort(args[0], 115200, Parity.None, 8);
            Port.Open();
            MemoryStream Flash = new MemoryStream();
            int Lowest = int.MaxValue;
            while (true)
            {
                byte[] Data = ReadFrame();
                byte Status = 0;
                if (Data[0] == 0x11 && Data[1] == 0x2D && Data[2] == 0x01)
                {
                    //Segment: address, size, data
                    int Address = BitConverter.ToInt32(Data, 3);
                    Flash.Position = Address;
                    Flash.Write(Data, 11, BitConverter.ToInt32(Data, 7));
                    Lowest = Math.Min(Lowest, Address);
                }
                else if (Data[0] == 0x11 && Data[1] == 0x2D && Data[2] == 0x02)
                {
                    //Firmware: length, CRC16, flash
                    int Length = BitConverter.ToInt32(Data, 3);
                    int Crc = Data[7] | (Data[8] << 8);
                    byte[] Image = new byte[Length];
                    Array.Copy(Flash.ToArray(), Lowest, Image, 0, Length);
                    if (CRC16(Image) != Crc)
                    {
                        Status = 1;
                    }
                    File.WriteAllBytes(args[1], Image);
                    Console.WriteLine("flash {0}: {1} bytes at 0x{2:X}, CRC {3:X4} {4}", Data[9], Length, Lowest, Crc, Status == 0 ? "ok" : "error");
                    Lowest = int.MaxValue;
                }
                else
                {
                    Console.WriteLine("command {0}", BitConverter.ToString(Data));
                }
                //Answer: 00 CA, length, length checksum, command, status, one closing byte
                byte[] Answer = { 0x00, 0xCA, 4, 0, 4, Data[0], Data[1], Data[2], Status, 0x00 };
                Port.Write(Answer, 0, Answer.Length);
            }
        }

        //Frame: 00 C5, length LSB, length MSB, their XOR, data, 00 00
        static byte[] ReadFrame()
        {
            int Last = -1, Now;
            while ((Now = Port.ReadByte()) != 0xC5 || Last != 0x00)
            {
                Last = Now;
            }
            int Lsb = Port.ReadByte(), Msb = Port.ReadByte();
            Port.ReadByte();
            byte[] Data = new byte[Lsb | (Msb << 8)];
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = (byte)Port.ReadByte();
            }
            Port.ReadByte();
            Port.ReadByte();
            return Data;
        }

        //CRC16, reflected polynomial 0x8408, preset 0xFFFF
        static int CRC16(byte[] Buffer)
        {
            int Crc = 0xFFFF;
            foreach (byte b in Buffer)
            {
                Crc ^= b;
                for (int j = 0; j < 8; j++)
                {
                    Crc = (Crc & 1) == 1 ? (Crc >> 1) ^ 0x8408 : Crc >> 1;
                }
            }
            return Crc;
        }
    }
}
