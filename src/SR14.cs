/*
 * Drives a reader device over a serial port, using length-prefixed frames with an XOR check on the
 * length. A background thread reads one byte at a time and feeds it to a static state machine,
 * which fills a shared receive buffer and raises a volatile ready flag. SR14_Frame wraps a
 * command, sends it, polls that flag for up to 3 s, then copies the reply back into the caller's
 * array under the same lock. The firmware loader and the REQA command are built on SR14_Frame, so
 * SR14_OpenComm must succeed before they are used. The port, the parser state and the buffer are
 * static, so every instance shares them.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace CDDownload
{
    class SR14
    {
        private string Classname;                   //This class name
        private string Classdate;                   //Modify date

        /// <summary>
        /// Starts out as an unstarted thread so that SerialPortClose can test IsAlive even if the
        /// port was never opened; SerialPortOpen replaces it.
        /// </summary>
        private Thread RecevingThread = new Thread(SerialPortReceive);


        //Firmware
        /* Firmware */
        private byte[] FirmwareBuffer;                    //Buffer

        /// <summary>
        /// Set from the stream length by SR14_CD_ReadFirmwareBin and sent as the total size in the
        /// final firmware command.
        /// </summary>
        public int FirmwareLength;                  //Fw Length: byte
        /// <summary>
        /// Must be 1 to 5 before calling SR14_CD_ReadFirmwareBin, which returns false for any other
        /// value.
        /// </summary>
        public byte FirmwareCurrentFile;            //Current FW files: 1~5

        //Serial Port
        private Boolean SerialPortStatus;           //Serial Port enable
        private int SerialPortBaud;                 //Serial Port baud 
        private String SerialPortNumber;            //Serial Port number : PC配置信息填入
        private Parity SerialPortParity;            //Serial Port Partiry
        private int SerialPortBit;                  //Serial Port Bit
        /// <summary>
        /// Number of payload bytes stored so far; SR14_Frame reads it as the reply length.
        /// </summary>
        public static int SerialPortDataCount = 0; //Serial Port rev data
        /// <summary>
        /// Parser state: 0 looks for the header, 1 and 2 read the length bytes, 3 checks the
        /// length, 4 stores payload and 5 marks the frame complete.
        /// </summary>
        private static int SerialPortFrameStatus = 0;
        /// <summary>
        /// Its length (520, set in the constructor) is the largest reply payload the parser
        /// accepts.
        /// </summary>
        public static byte[] SerialPortData;
        /// <summary>
        /// The last two received bytes, with host_data1 the newest, so the two-byte header can be
        /// matched across calls.
        /// </summary>
        private static byte host_data1;
        private static byte host_data2;
        private static byte SerialPortPacketLengthLSB;
        private static byte SerialPortPacketLengthMSB;
        private static byte SerialPortPacketLengthChecksum;
        /// <summary>
        /// Volatile because SR14_Frame polls it without taking the lock while the receive thread
        /// sets it.
        /// </summary>
        private static volatile Boolean SerialPortDataValid;
        /// <summary>
        /// Held by the parser on each byte and by SR14_Frame while it copies and resets, so a reply
        /// is never copied while it is still being written.
        /// </summary>
        private static Object SerialPortLock = new Object();    //Frame state: receiving thread and sender

        /// <summary> 
        /// 读取正在接收 
        /// </summary> 
        static bool _continue = false;
        /// <summary>
        /// Static, so the receive thread and all instances use the one port.
        /// </summary>
        static SerialPort _serialPort; //串口 

        //Class Initialization
        public SR14() : this("SR14 class", null)
        {
            Classname = "SR14 class";
        }

        //SR14 construct
        public SR14(String name, String date)
        {
            Classname = name;
            Classdate = date;
            if (SerialPortStatus)
            {
                SerialPortStatus = false;
            }
            // Fixed settings of 115200 baud, 8 data bits, no parity on COM1; SerialPortOpen
            // applies them when it creates the port.
            SerialPortBaud = 115200;
            SerialPortNumber = "COM1";
            SerialPortParity = Parity.None;
            SerialPortBit = 8;
            _continue = false;
            SerialPortData = new byte[520];
            SerialPortDataValid = false;
        }
        //Serial Port: Open
        /* Serial Port: Open serial port
         * input: none
         * output: 
         * 0    ok
         * 1    open fail
         */
        private int SerialPortOpen()
        {
            // A new port object is created on each open, so reopening needs a close first.
            _serialPort = new SerialPort();
            _serialPort.PortName = SerialPortNumber;                //Set SerialPort number
            _serialPort.BaudRate = SerialPortBaud;                  //Set SerialPort baud
            _serialPort.Parity = SerialPortParity;                  //Set SerialPort Parity-None
            _serialPort.DataBits = SerialPortBit;                   //Set SerialPort Bit
            // The 500 ms read timeout makes ReadByte throw regularly, so the receive loop gets
            // back to its _continue check even when no data arrives.
            _serialPort.ReadTimeout = 500;                          //time out : 500ms
            _serialPort.WriteTimeout = 500;
            try
            {
                _serialPort.Open();                                 //Open serial port
            }
            catch
            {
                return 1;
            }
            //Open serial port ok
            if (_serialPort.IsOpen.Equals(true))
            {
                SerialPortStatus = true;                            //Set Serialport status
                // The thread is started only when no receive loop is running, so calling open
                // again does not start a second reader.
                if (_continue == false)
                {
                    _continue = true;
                    RecevingThread = new Thread(SerialPortReceive);
                    RecevingThread.Start();//开始投递访问共享数据的线程
                }
                return 0;
            }
            else
            {
                //Open serial port fail
                SerialPortStatus = false;                           //Error, clear Serialport
                return 1;
            }
        }
        //Serial Port: Send Data
        public int SerialPortSend(byte[] buffer, int size)
        {
            _serialPort.Write(buffer, 0, size);
            return 0;
        }
        //Serial Port: Clear Ring
        private static void SerialPortClearRing()
        {
            // Resets the frame state and payload count but leaves the buffer contents; the header
            // history bytes are kept as well.
            SerialPortFrameStatus = 0;
            SerialPortPacketLengthLSB = 0;
            SerialPortPacketLengthMSB = 0;
            SerialPortPacketLengthChecksum = 0;
            SerialPortDataCount = 0;
        }
        //Serial Port: Parser
        private static void SerialPortDataParser(int data)
        {
            // Shift the history so the pair (host_data2, host_data1) is always the last two bytes,
            // in arrival order.
            host_data2 = host_data1;
            host_data1 = (byte)data;

            switch (SerialPortFrameStatus)
            {
                case 0:
                    // A reply starts with the bytes 0x00 then 0xCA; any other bytes in state 0 are
                    // dropped.
                    if ((host_data2 == 0x00) && (host_data1 == 0xCA))
                    {
                        SerialPortFrameStatus = 1;
                    }
                    break;
                case 1:
                    SerialPortPacketLengthLSB = (byte)data;
                    SerialPortFrameStatus = 2;
                    break;
                case 2:
                    SerialPortPacketLengthMSB = (byte)data;
                    SerialPortFrameStatus = 3;
                    // A length of LSB 0x00 with MSB 0xFF resets the parser at once, without
                    // waiting for the check byte.
                    if ((SerialPortPacketLengthMSB == 0xFF) && (SerialPortPacketLengthLSB == 0x00))
                    {
                        SerialPortClearRing();
                    }
                    break;
                case 3:
                    SerialPortPacketLengthChecksum = (byte)data;
                    // The check byte must equal LSB XOR MSB, and the little-endian length must fit
                    // the 520-byte buffer; for example 0x0B, 0x01 needs check 0x0A and gives
                    // length 267.
                    if ((SerialPortPacketLengthChecksum == (SerialPortPacketLengthLSB ^ SerialPortPacketLengthMSB))
                        && (((SerialPortPacketLengthMSB << 8) + (SerialPortPacketLengthLSB)) <= SerialPortData.Length))
                    {
                        // A zero-length reply skips payload collection and goes straight to the
                        // completion state.
                        SerialPortFrameStatus = (SerialPortPacketLengthMSB << 8) + SerialPortPacketLengthLSB == 0 ? 5 : 4;
                    }
                    else
                    {
                        //Packet length checksum error or packet length exceeds buffer
                        SerialPortClearRing();
                    }
                    break;
                case 4:
                    // Stores payload bytes in order; the length check in state 3 keeps the index
                    // inside the buffer.
                    SerialPortData[SerialPortDataCount++] = (byte)data;
                    if (SerialPortDataCount == ((SerialPortPacketLengthMSB << 8) + (SerialPortPacketLengthLSB)))
                    {
                        SerialPortFrameStatus = 5;
                    }
                    break;
                // The ready flag is raised only when one more byte arrives after the payload; the
                // state stays 5 until SR14_Frame clears the ring.
                case 5:
                    SerialPortDataValid = true;
                    break;
            }
        }

        //SR14 Thread Function
        private static void SerialPortReceive()
        {
            //从串口中读取
            while (_continue)
            {

                try
                {
                    // Timeouts and read errors throw here and are caught below, so the loop keeps
                    // going until _continue is cleared.
                    int data = _serialPort.ReadByte();
                    lock (SerialPortLock)
                    {
                        SerialPortDataParser(data);
                    }
                }
                catch
                {
                }
            }
        }

        //Serial Port: Close
        public int SerialPortClose()
        {
            // The port is closed first and the flag cleared next, so the read loop stops on its
            // next pass; Join then waits for it to end.
            _serialPort.Close();
            _continue = false;
            if (RecevingThread.IsAlive) { RecevingThread.Join(); }
            return 0;
        }
        //SR14: OpenComm
        //类对应 OpenComm
        public int SR14_OpenComm()
        {
            return SerialPortOpen();
        }
        //SR14 发送结构 Frame处理函数
        private int SR14_Frame(byte[] datain, int datasize)
        {
            //get data input
            int i;
            int j = 0;
            // Room for the 5-byte header, the payload and 2 trailing bytes.
            byte[] dataout = new byte[520];

            // Sends the header 0x00 0xC5, which differs from the 0x00 0xCA that the parser expects
            // in replies.
            dataout[j++] = 0x00;
            dataout[j++] = 0xC5;
            dataout[j++] = (byte)(datasize & 0xFF);
            dataout[j++] = (byte)((datasize >> 8) & 0xFF);
            // Length check byte, worked out the same way the parser checks replies: length LSB XOR
            // MSB.
            dataout[j++] = (byte)(dataout[2] ^ dataout[3]);
            for (i = 0; i < datasize; i++)
            {
                //get data
                dataout[j++] = datain[i];
            }

            // Two zero bytes end each sent frame.
            dataout[j++] = 0x00;
            dataout[j++] = 0x00;
            if (SerialPortSend(dataout, j) != 0)
            {
                return 1;
            }
            // Polls the ready flag every 1 ms; if no complete reply arrives within 3000 ms it
            // returns -1, and callers treat any negative value as failure.
            int start = Environment.TickCount;
            do
            {
                //Wait for data, time out : 3s
                if (Environment.TickCount - start > 3000)
                {
                    return -1;
                }
                Thread.Sleep(1);
            } while (SerialPortDataValid == false);
            // The reply is copied and the ring cleared in one locked step, so the next reply
            // starts from state 0.
            lock (SerialPortLock)
            {
                SerialPortDataValid = false;
                // The caller's input array is overwritten by the reply, up to the shorter of the
                // two lengths.
                for (i = 0; (i < SerialPortDataCount) && (i < datain.Length); i++)
                {
                    datain[i] = SerialPortData[i];
                }
                j = SerialPortDataCount;
                SerialPortClearRing();
            }

            // Returns the reply payload length, which may be larger than the number of bytes
            // copied.
            return j;
        }
        //CD ConnectionDriver
        public short SR14_CD_CRC16(byte offset, byte[] pointer, int length, short preset)
        {
            int i;
            short crc;
            byte j;
            int c = offset;

            crc = preset;
            for (i = 0; i < length; i++)
            {
                if (i == 257) { offset = 1; }
                // Reflected CRC-16 using polynomial 0x8408, one byte at a time, least significant
                // bit first, starting from preset.
                crc = (short)(crc ^ pointer[c++]);
                for (j = 8; j > 0; j--)
                {
                    if ((crc & 1) == 1)
                    {
                        // Masking with 0xffff widens the signed short to a non-negative int, so
                        // the shift brings in a zero bit instead of copying the sign bit.
                        crc = (short)((((crc) & 0xffff) >> 1) ^ 0x8408);
                    }
                    else
                    {
                        crc = (short)(((crc) & 0xffff) >> 1);
                    }
                }
            }
            return crc;
        }
        //Open firmware bin
        public Boolean SR14_CD_ReadFirmwareBin(System.IO.Stream FileStream)
        {
            //Create file buffer :清楚文件buffer
            int BaseOffset, j, k;
            int TempCRC = 0xFFFF;
            int SegSize = 256;
            int TempOffset = 0;
            byte Flash = 0;

            // The whole stream is read into memory; the MemoryStream over the fixed-size buffer
            // throws if the stream gives more bytes than its length, and this returns false.
            FirmwareLength = (int)FileStream.Length;
            FirmwareBuffer = new byte[FirmwareLength];  //Reset :清楚缓存数据

            //文件流读起始位置，读FirmwareLength个字节，读出来放到FirmwareBuffer字节数组里面
            try
            {
                FileStream.CopyTo(new System.IO.MemoryStream(FirmwareBuffer));
            }
            catch
            {
                return false;
            }
            FileStream.Close();

            //Get fw start address and flash
            byte[] Cmd_FW_Packet = new byte[520];
            // The file number picks the base write address and the flash id sent in the final
            // command; files 1 and 5 share address 0x1000 but use different flash ids.
            if (FirmwareCurrentFile == 1)
            {
                BaseOffset = 0x1000;
                Flash = 0;
            }
            else if (FirmwareCurrentFile == 2)
            {
                BaseOffset = 0x71000;
                Flash = 1;
            }
            else if (FirmwareCurrentFile == 3)
            {
                BaseOffset = 0x79000;
                Flash = 2;
            }
            else if (FirmwareCurrentFile == 4)
            {
                BaseOffset = 0xB5000;
                Flash = 3;
            }
            else if (FirmwareCurrentFile == 5)
            {
                Flash = 8;
                BaseOffset = 0x1000;
            }
            else
            {
                return false;
            }

            //Get size
            int FullSegs = FirmwareLength / SegSize;
            int LastSegSize = FirmwareLength % SegSize;
            if (LastSegSize != 0) { FullSegs++; }

            //Send segment
            for (k = 0; k < FullSegs; k++)
            {
                // Only the last segment of a file whose length is not a multiple of 256 uses the
                // shorter size; offsets always step by 256.
                if ((LastSegSize != 0) && (k == (FullSegs - 1)))
                {
                    SegSize = LastSegSize;
                }
                //Calculation Current Address      
                TempOffset = BaseOffset + (k * 256);
                // The header is rewritten for each segment because SR14_Frame copies the device
                // reply back into this array.
                Cmd_FW_Packet[0] = 0x11;
                Cmd_FW_Packet[1] = 0x2D;
                Cmd_FW_Packet[2] = 0x01;
                Cmd_FW_Packet[3] = (byte)(TempOffset & 0xFF);
                Cmd_FW_Packet[4] = (byte)((TempOffset >> 8) & 0xFF);
                Cmd_FW_Packet[5] = (byte)((TempOffset >> 16) & 0xFF);
                Cmd_FW_Packet[6] = (byte)((TempOffset >> 24) & 0xFF);

                Cmd_FW_Packet[7] = (byte)(SegSize & 0xFF);
                Cmd_FW_Packet[8] = (byte)((SegSize >> 8) & 0xFF);
                Cmd_FW_Packet[9] = (byte)((SegSize >> 16) & 0xFF);
                Cmd_FW_Packet[10] = (byte)((SegSize >> 24) & 0xFF);
                // Each segment packet is the 11-byte header (0x11, 0x2D, 0x01, 4-byte
                // little-endian address, 4-byte little-endian size) followed by the data.
                for (j = 0; j < SegSize; j++)
                {
                    Cmd_FW_Packet[11 + j] = FirmwareBuffer[j + (k * 256)];
                }
                // A reply timeout aborts the upload; later segments and the final command are not
                // sent.
                if (SR14_Frame(Cmd_FW_Packet, (11 + SegSize)) < 0) { return false; }
            }

            //Check CRC
            TempCRC = SR14_CD_CRC16(0, FirmwareBuffer, FirmwareLength, (Int16)TempCRC);

            //Send command SPI_Firmware
            //2d is firmware command
            Cmd_FW_Packet[0] = 0x11;
            // The final command, subcommand 0x02, carries the total length, the CRC-16 of the
            // whole file with a 0xFFFF preset, and the flash id.
            Cmd_FW_Packet[1] = 0x2D;
            Cmd_FW_Packet[2] = 0x02;
            Cmd_FW_Packet[3] = (byte)(FirmwareLength & 0xFF);
            Cmd_FW_Packet[4] = (byte)((FirmwareLength >> 8) & 0xFF);
            Cmd_FW_Packet[5] = (byte)((FirmwareLength >> 16) & 0xFF);
            Cmd_FW_Packet[6] = (byte)((FirmwareLength >> 24) & 0xFF);

            // Only the low 16 bits of the CRC are sent, little-endian.
            Cmd_FW_Packet[7] = (byte)(TempCRC & 0xFF);
            Cmd_FW_Packet[8] = (byte)((TempCRC >> 8) & 0xFF);

            Cmd_FW_Packet[9] = Flash;


            // Returns true only when the device has replied to every segment and to this command.
            if (SR14_Frame(Cmd_FW_Packet, 10) < 0) { return false; }
            return true;
        }
        //ISO14443_REQA
        public int SR14_ISO14443_REQA()
        {
            // REQA command bytes 0x83, 0x00, 0x01; the reply overwrites this array and is not
            // otherwise used.
            byte[] REQA_data_in = new byte[3];
            REQA_data_in[0] = 0x83;
            REQA_data_in[1] = 0x00;
            REQA_data_in[2] = 0x01;
            // Returns 1 when no reply comes within the 3 s timeout, and 0 otherwise.
            if (SR14_Frame(REQA_data_in, 3) < 0) { return 1; }

            return 0;
        }
        //ISO14443_ANTICOLLSELECT
        public int SR14_ISO14443_ANTICOLLSELECT()
        {
            return 0;
        }
        //ISO14443_HALTA
        public int SR14_ISO14443_HALTA()
        {
            return 0;
        }
        //ISO14443_RATS
        public int SR14_ISO14443_RATS()
        {
            return 0;
        }
    }
}
