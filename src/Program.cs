/*
 * Runs one reader operation from the command line and returns its result as the exit code. With
 * two or more arguments it downloads the firmware file named by the first argument under the file
 * number given by the second. Otherwise it sends REQA. It opens the port first and closes it
 * before returning.
 */
using System;
using System.IO;

namespace CDDownload
{
    static class Program
    {
        //Start: CDDownload <firmware.bin> <file 1~5>, or CDDownload for REQA
        static int Main(string[] args)
        {
            SR14 Reader = new SR14("SR14 class", "2026-12-13");
            if (Reader.SR14_OpenComm() != 0)
            {
                Console.WriteLine("COM1 could not be opened");
                return 1;
            }
            int Result = 0;
            if (args.Length >= 2)
            {
                //Download firmware as file 1~5
                Reader.FirmwareCurrentFile = byte.Parse(args[1]);
                // The file number must be set before this call, because the download checks it.
                // byte.Parse throws on text outside 0~255.
                Boolean Ok = Reader.SR14_CD_ReadFirmwareBin(File.OpenRead(args[0]));
                Console.WriteLine("Download of file {0}: {1}, {2} bytes", args[1], Ok ? "ok" : "failed", Reader.FirmwareLength);
                Result = Ok ? 0 : 1;
            }
            else
            {
                //Wake cards
                Result = Reader.SR14_ISO14443_REQA();
                // The REQA result is also the exit code.
                Console.WriteLine("REQA: {0}", Result);
            }
            Reader.SerialPortClose();
            return Result;
        }
    }
}
