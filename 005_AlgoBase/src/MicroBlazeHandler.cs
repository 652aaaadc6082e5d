/*
 * Puts a MicroBlaze program image into the FPGA and then confirms through a status and command
 * handshake that the code is running. LoadByteCode holds the processor in reset, writes the image
 * by the path its first four bytes select, then releases reset. HandshakeWithMbCodeAtStartup
 * expects that code to be running already, so it belongs after loading. Both methods are static
 * and share only the logger, and every failure surfaces as an exception.
 */
using System;
using System.Text;
using AlgoFoundation;
using AlgoPhy;
using AlbeRo.Logger;
using ViperExceptions;

namespace AlgoBase
{
    public class MicroBlazeHandler
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public static void LoadByteCode(IMicroBlaze microBlaze, IAlgoFpgaApi api)
        {

            var byteCode = microBlaze.GetByteCode();
            // Check for Signature
            byte[] signature = new byte[64];
            // Copies bytes 48 to 111 of the image, so an image shorter than 112 bytes makes
            // Array.Copy throw.
            Array.Copy(byteCode, 48, signature, 0, 64);
            byte[] checkMBAPP = new byte[] { 0x4D, 0x42, 0x41, 0x50, 0x50 };         //MBAPP identification
            bool matchFlag = true;
            // Only the first five bytes of the copied field are compared, and a mismatch just
            // skips the log line without failing the load.
            for (int i = 0; i < checkMBAPP.Length; i++)
            {
                if (signature[i] != checkMBAPP[i]) matchFlag = false;
            }
            if (matchFlag) Logger.Info("Microblaze-App Signature found: {0}", Encoding.Default.GetString(signature));

            // Hold MB reset and load MB code
            api.MBControl(MBControlE.Reset, true);
            // The first four bytes, read in machine byte order, choose the write path; any value
            // other than the two handled ones throws.
            uint Start_Addr = BitConverter.ToUInt32(byteCode, 0);
            if (Start_Addr == 0xB0000000)
            {
                api.MBWriteMemory(byteCode, 0, true);
            }
            else if (Start_Addr == 0xB0003E00)
            {
                // This path needs the DRAM writer, so an api lacking IAlgoFpgaMB3_V03 gets an
                // ArgumentException while the processor is still held in reset.
                if (!(api is IAlgoFpgaMB3_V03)) throw new ArgumentException("LoadByteCode: api IAlgoFpgaMB3_V03 required");
                ((IAlgoFpgaMB3_V03)api).MBWriteDRAM(byteCode, 0);
            }
            else    
            {
                throw new ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, string.Format("unknown Microblaze-App Start-code"));
            }
            api.MBControl(MBControlE.Reset, false);
            System.Threading.Thread.Sleep(10);

        }

        public static void HandshakeWithMbCodeAtStartup(uint addressData, uint addressStatus, uint addressCommand, IAlgoFpgaApi api)
        {
            // Check 0x120055AA - expected status after Microblaze is up and running
            var checkValue = api.MBReadMemory(addressData, false);
            // Each wait is at most ten reads with no delay between them, so slow start-up code
            // fails the handshake.
            for (int i = 0; i < 10; i++)
            {
                checkValue = api.MBReadMemory(addressStatus, false);
                if (checkValue == 0x120055AA) break;
            }
            if (checkValue != 0x120055AA)
            {
                throw new ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, " MB - ByteCode did not start up. ");
            }

            api.MBWriteMemory(0x0000_000F, addressCommand, false);
            for (int i = 0; i < 10; i++)
            {
                checkValue = api.MBReadMemory(addressStatus, false);
                if (checkValue == 0x6700AA55) break;
            }
            if (checkValue != 0x6700AA55)
            {
                throw new ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, " MB - ByteCode did not react to first initial handshake. ");
            }

            // Clearing the command and waiting for a zero status completes the handshake.
            api.MBWriteMemory(0x0000_0000, addressCommand, false);
            for (int i = 0; i < 10; i++)
            {
                checkValue = api.MBReadMemory(addressStatus, false);
                if (checkValue == 0) break;
            }
            if (checkValue != 0)
            {
                throw new ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, " MB - ByteCode did not react to second initial handshake. ");
            }
        }
    }
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }
}
