/*
 * Updates a connected instrument's firmware from an update archive in two stages over a serial
 * port, reporting progress through the supplied BackgroundWorker. Start opens the port, has
 * UnzipImages fill in-memory micro and FPGA images and an optional release note, then runs the
 * micro stage and, only if it returns true, the FPGA stage, closing the port in a finally block.
 * Each stage pads its image to 256-byte blocks, sends a start message with block count and
 * checksum, one message per block and an end message, then soft-resets the instrument, waits and
 * reopens the port. Progress values up to 100 belong to stage one and 101 to 200 to stage two,
 * which the InstrumentUpdate window splits across two bars.
 */
using System;
using System.Linq;
using Ionic.Zip;
using System.Windows;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Threading;
using System.Security.Permissions;

namespace CableDataCollector
{
    /// <summary>
    /// Start blocks for the whole update through serial round trips and sleeps, up to 35 seconds
    /// per reboot wait, so the window runs it from its BackgroundWorker's DoWork handler rather
    /// than on the UI thread.
    /// </summary>
    public class InstrumentUpdateWorker : IDisposable
    {
        /// <summary>
        /// Used only for ReportProgress, which throws unless WorkerReportsProgress was set to true
        /// before Start runs.
        /// </summary>
        private BackgroundWorker bWorker;
        private RunData runData;
        private Worker cWorker;
        private SerialPortWorker serialPortWorker;
        private FileInfo updateFile;

        /// <summary>
        /// Receives the decrypted inner archive from the outer update file; ZipFile.Read then lists
        /// its entries from this stream.
        /// </summary>
        private MemoryStream internalZipStream = new MemoryStream();
        /// <summary>
        /// Raw contents of the .mon entry; UpdateMicroCode copies it into a block-padded buffer and
        /// disposes it only on success.
        /// </summary>
        private MemoryStream microStream = new MemoryStream();
        /// <summary>
        /// Text of the .mcs entry as Intel HEX records, which UpdateFPGA parses line by line.
        /// </summary>
        private MemoryStream fpgaStream = new MemoryStream();
        /// <summary>
        /// Set only when a .txt entry is extracted; the window opens this path from its
        /// release-note button and deletes it on OK or when closing, and treats empty as no note.
        /// </summary>
        public string releaseNotePath = "";

        /// <summary>
        /// Each data message carries a 4-byte header followed by exactly this many image bytes, and
        /// both image lengths are padded up to a multiple of it.
        /// </summary>
        private const int SEGMENT_SIZE = 256;

        // Instrument message identifiers
        private const int MESSAGE_NEW_FPGA_IMAGE = 1;
        private const int MESSAGE_FPGA_IMAGE_DATA = 2;
        private const int MESSAGE_FPGA_IMAGE_END = 3;
        private const int MESSAGE_FPGA_IMAGE_TOGGLE_DEFAULT = 4;
        private const int MESSAGE_FPGA_TEST_NON_DEFAULT = 5;
        private const int MESSAGE_PING_COMMAND = 10;
        private const int MESSAGE_NEW_MICRO_IMAGE = 19;
        private const int MESSAGE_MICRO_IMAGE_DATA = 20;
        private const int MESSAGE_MICRO_IMAGE_END = 21;
        private const int MESSAGE_SET_BOOT_FLAG = 22;
        private const int MESSAGE_GET_SOFTWARE_VERSION = 23;
        private const int MESSAGE_SOFT_RESET = 24;

        /// <summary>
        /// Only stores its arguments; no port is opened and nothing is unpacked until Start.
        /// </summary>
        public InstrumentUpdateWorker(BackgroundWorker backgroundWorker, RunData rundata, Worker worker, FileInfo file)
        {
            bWorker = backgroundWorker;
            cWorker = worker;
            runData = rundata;
            updateFile = file;
        }

        /// <summary>
        /// Under code access security, this link demand requires the immediate caller to hold
        /// unmanaged-code permission.
        /// </summary>
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void Start()
        {
            // Set when unpacking or either stage fails, and used to choose the final message.
            bool fail = false;

            // Open Port
            serialPortWorker = new SerialPortWorker(runData.CurrentConfiguration.SerialBaudRate, runData.CurrentConfiguration.SerialDataBits, runData.CurrentConfiguration.SerialParity,
                                    runData.CurrentConfiguration.SerialStopBits, runData.CurrentConfiguration.DefaultReadTimeout, runData.CurrentConfiguration.DefaultWriteTimeout, cWorker.Log);
            // Opened before the try so the finally always closes it; both stages close and reopen
            // this same port around each reboot, so the finally closes whichever connection is
            // open at the end.
            serialPortWorker.Open(runData.CurrentConfiguration.ActiveInstrumentPort);

            try
            {
                // Unzip Images
                if (UnzipImages())
                {
                    // Update Micro
                    if (!UpdateMicroCode())
                    {
                        // A stage failure shows its own error here and then the general warning
                        // below, so the user sees two messages.
                        Utils.ShowError("Stage 1 update of the instruments firmware failed. Please contact Contoso Instruments Product Support for assistance.");
                        fail = true;
                    }
                    else
                    {
                        // Update FPGA
                        if (!UpdateFPGA())
                        {
                            // Reached only after UpdateMicroCode returned true.
                            Utils.ShowError("Stage 2 update of the instruments firmware failed. Please contact Contoso Instruments Product Support for assistance.");
                            fail = true;
                        }
                    }
                }
                else
                {
                    Utils.ShowError("An error occured when processing the update files. Please contact Contoso Instruments Product Support for assistance.");
                    fail = true;
                }
            }
            finally
            {
                // Close Port
                serialPortWorker.Close();
            }


            // An exception thrown in the try skips this block entirely; the window's
            // RunWorkerCompleted handler reports e.Error instead.
            if(fail)
            {
                Utils.ShowWarning("Updating of your instrument failed. Please Contact Contoso Instruments Customer Support for assistance on this matter.", MessageBoxButton.OK);
            }else
            {
                Utils.ShowInformation("The instrument update is now complete.");
            }
        }

        /// <summary>
        /// Returns false on the first failed extraction, after logging it; returns true even when
        /// no image entries were found, leaving the matching stream empty.
        /// </summary>
        private bool UnzipImages()
        {
            // Unencrpyt and unzip files
            ZipFile z = ZipFile.Read(updateFile.FullName);
            if(z == null)
            {
                return false;
            }

            foreach(ZipEntry e in z)
            {
                // Only top-level entries whose names contain .zip are opened; any other top-level
                // entry is ignored.
                if(e.FileName.Contains(".zip"))
                {
                    try
                    {
                        // Decrypts the inner archive into memory; any failure, such as a wrong
                        // password or corrupt data, is logged and ends unpacking with false.
                        e.ExtractWithPassword(this.internalZipStream, AppDomain.CurrentDomain.FriendlyName);
                    }
                    catch (Exception)
                    {
                        cWorker.Log.AddEntry("Unable to extract Update File");
                        return false;
                    }

                    Stream istream = new ZipInputStream(internalZipStream);
                    istream.Seek(0, SeekOrigin.Begin);
                    // Inner entries are routed by name: .mcs and .mon match case-insensitively,
                    // .txt only in lower case, and the continue after each image extraction keeps
                    // one entry from reaching a later test.
                    foreach(ZipEntry i in ZipFile.Read(internalZipStream))
                    {
                        if(i.FileName.ToLower().Contains(".mcs"))
                        {
                            try
                            {
                                // Inner entries use a different password from the outer one, built
                                // with the update file's name, so a renamed update file fails
                                // extraction here.
                                i.ExtractWithPassword(this.fpgaStream, updateFile.Name + AppDomain.CurrentDomain.FriendlyName);
                                continue;
                            }
                            catch (Exception)
                            {
                                cWorker.Log.AddEntry("Unable to extract .mcs update file");
                                return false;
                            }
                        }
                        if (i.FileName.ToLower().Contains(".mon"))
                        {
                            try
                            {
                                i.ExtractWithPassword(this.microStream, updateFile.Name + AppDomain.CurrentDomain.FriendlyName);
                                continue;
                            }
                            catch (Exception)
                            {
                                cWorker.Log.AddEntry("Unable to extract .mon update file");
                                return false;
                            }
                        }
                        if (i.FileName.Contains(".txt"))
                        {
                            try
                            {
                                // An entry whose name resolves outside the working folder, such as
                                // one starting with ..\, is refused and fails the whole unpacking.
                                if (!IsWithinFolder(runData.CurrentConfiguration.WorkingFolder, i.FileName))
                                {
                                    cWorker.Log.AddEntry("Unable to extract update release note");
                                    return false;
                                }
                                i.ExtractWithPassword(runData.CurrentConfiguration.WorkingFolder, updateFile.Name + AppDomain.CurrentDomain.FriendlyName);
                                // Built from the entry name as stored, including any subfolder
                                // part, so it points at the file ExtractWithPassword just wrote.
                                releaseNotePath = runData.CurrentConfiguration.WorkingFolder + @"\" + i.FileName;
                            }
                            catch (Exception)
                            {
                                cWorker.Log.AddEntry("Unable to extract update release note");
                                return false;
                            }
                        }
                    }
                }
            }

            // Reached only when every extraction succeeded; the micro and FPGA streams stay open
            // for the two stages.
            internalZipStream.Dispose();
            z.Dispose();

            return true;
        }

        /// <summary>
        /// Resolves both paths to full form and checks the target lies under the base folder; for
        /// example base C:\work with entry notes.txt gives C:\work\notes.txt and true, while
        /// ..\x.txt gives C:\x.txt and false.
        /// </summary>
        private static bool IsWithinFolder(string folder, string entryName)
        {
            // A null or empty folder means the current directory.
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string target = Path.GetFullPath(Path.Combine(baseFolder, entryName));
            // Appending the separator stops a sibling such as C:\work2 from matching base C:\work.
            string prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? baseFolder
                : baseFolder + Path.DirectorySeparatorChar;
            // Ordinal comparison ignoring case, matching how Windows paths compare.
            return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stage one: brings the instrument back to its base image if needed, sends the .mon image
        /// block by block, sets the boot flag, reboots and accepts only when the version reply then
        /// reads 0x80; progress runs from 0 to 100.
        /// </summary>
        private bool UpdateMicroCode()
        {
            Int64 imageSize = 0;
            uint imageChecksum = 0;
            byte[] imageBuffer;
            // Room for the 4-byte header plus one block; the same buffer carries every command's
            // parameters.
            byte[] msgIn = new byte[SEGMENT_SIZE + 4];
            byte[] msgOut = new byte[10];

            // Starting
            bWorker.ReportProgress(0, "Preparing Instrument");
            cWorker.Log.AddEntry("Starting MicroCode update progress");

            // Check Version
            msgIn[0] = 0x00;
            msgIn[1] = 0;
            // Get Version
            if (false == serialPortWorker.SendCommand(MESSAGE_GET_SOFTWARE_VERSION, msgIn, 2, ref msgOut, 0))
            {
                cWorker.Log.AddEntry("MESSAGE_GET_SOFTWARE_VERSION failed");
                return false;
            }

            // See if we have to toggle...
            if (0x80 == msgOut[0])
            {
                cWorker.Log.AddEntry("Already running an update, need to toggle back to base image");
                msgIn[0] = 1;
                msgIn[1] = 0;
                if (false == serialPortWorker.SendCommand(MESSAGE_SET_BOOT_FLAG, msgIn, 2, ref msgOut, 9000))
                {
                    cWorker.Log.AddEntry("MESSAGE_SET_BOOT_FLAG failed");
                    return false;
                }

                // Reboot
                cWorker.Log.AddEntry("Resetting Instrument");
                // The reset's result is not checked and the port is closed straight after, before
                // the instrument restarts.
                serialPortWorker.SendCommand(MESSAGE_SOFT_RESET, msgIn, 1, ref msgOut, 0);

                // Close port
                serialPortWorker.Close();

                // Wait for reboot
                WaitForInstrumentReboot();

                // Open port
                serialPortWorker.Open(runData.CurrentConfiguration.ActiveInstrumentPort);
                cWorker.Log.AddEntry("Re-opened connection to instrument");

                // Ping Instrument
                if (false == serialPortWorker.SendCommand(MESSAGE_PING_COMMAND, msgIn, 1, ref msgOut, 0))
                {
                    cWorker.Log.AddEntry("MESSAGE_PING_COMMAND failed after toggle and reboot");
                    return false;
                }

                // Check version
                if (false == serialPortWorker.SendCommand(MESSAGE_GET_SOFTWARE_VERSION, msgIn, 2, ref msgOut, 0))
                {
                    cWorker.Log.AddEntry("MESSAGE_GET_SOFTWARE_VERSION failed");
                    return false;
                }

                // See if we had an issue...
                if (0x80 == msgOut[0])
                {
                    cWorker.Log.AddEntry("Failed to revert to base image");
                    return false;
                }
            }

            // Make a buffer to keep the new image in. Like the FPGA image it is rounded up to whole
            // blocks, so the last block is padded with zeros.
            imageBuffer = new byte[(microStream.Length + SEGMENT_SIZE - 1) / SEGMENT_SIZE * SEGMENT_SIZE];
            // Size is rounded up to whole blocks: a 1000-byte stream gives (1000 + 255) / 256 *
            // 256 = 1024 bytes.
            imageSize = imageBuffer.Length;

            // Get the image
            bWorker.ReportProgress(20, "Reading Image");
            cWorker.Log.AddEntry("Reading micro image");
            microStream.Seek(0, System.IO.SeekOrigin.Begin);
            // Only the stream's bytes are read in; the padding after them stays zero from
            // allocation and still counts in the checksums.
            microStream.Read(imageBuffer, 0, Convert.ToInt32(microStream.Length));

            // Calculate Checksum
            imageChecksum = 0;
            for (int i = 0; i < imageSize; i++)
            {
                imageChecksum += imageBuffer[i];
            }
            // Two's-complement of the low byte so the image bytes plus this value sum to zero mod
            // 256: a sum of 0x1234 has low byte 0x34 (52), giving 204; a low byte of 0 gives 256,
            // which the byte cast below turns into 0.
            imageChecksum = 256 - (imageChecksum & 0xFF);

            // Load buffer with image Length/Checksum
            msgIn[0] = (byte)((imageSize / 256) & 0xFF);
            // Length is sent as a block count, low byte first: 1024 bytes is 4 blocks, giving 4
            // then 0.
            msgIn[1] = (byte)((imageSize / 256) >> 8 & 0xFF);
            msgIn[2] = (byte)(imageChecksum & 0xFF);
            msgIn[3] = 0;

            cWorker.Log.AddEntry("Sending NEW_MICRO_IMAGE message");

            // Send Micro Image 
            if (false == serialPortWorker.SendCommand(MESSAGE_NEW_MICRO_IMAGE, msgIn, 4, ref msgOut, 10*1000))
            {
                cWorker.Log.AddEntry("MESSAGE_NEW_MICRO_IMAGE failed");
                return false;
            }

            cWorker.Log.AddEntry("Sending MICRO_IMAGE_DATA");
            // Send image
            for (int index = 0; index < imageSize; index += SEGMENT_SIZE)
            {
                // Offsets are multiples of 256, so index >> 8 is the block number and these two
                // bytes are its low and high byte: index 0x10200 is block 0x102, sent as 0x02,
                // 0x01.
                msgIn[0] = (byte)((index >> 8) & 0xFF);
                msgIn[1] = (byte)((index >> 16) & 0xFF);
                imageChecksum = 0;
                for (int j = 0; j < SEGMENT_SIZE; j++)
                {
                    // Each block gets its own checksum, computed the same way as the whole-image
                    // one.
                    imageChecksum += imageBuffer[index + j];
                }
                imageChecksum = 256 - (imageChecksum & 0xFF);
                msgIn[2] = (byte)(imageChecksum & 0xFF);
                msgIn[3] = 0;
                for (int j = 0; j < SEGMENT_SIZE; j++)
                {
                    msgIn[j + 4] = imageBuffer[index + j];
                }

                if (false == serialPortWorker.SendCommand(MESSAGE_MICRO_IMAGE_DATA, msgIn, SEGMENT_SIZE + 4, ref msgOut, 9000))
                {
                    cWorker.Log.AddEntry("MESSAGE_MICRO_IMAGE_DATA failed");
                    return false;
                }
                // Block sends fill 40 to just under 60: with a 1024-byte image, index 768 gives 40
                // + 15360 / 1024 = 55.
                bWorker.ReportProgress(40 + ((index * 20) / (int)imageSize), "Sending Image");
            }

            cWorker.Log.AddEntry("Sending MICRO_IMAGE_END");
            // Complete
            msgIn[0] = 0x00;
            if (false == serialPortWorker.SendCommand(MESSAGE_MICRO_IMAGE_END, msgIn, 1, ref msgOut, 9000))
            {
                cWorker.Log.AddEntry("MESSAGE_MICRO_IMAGE_END failed");
                return false;
            }

            // Toggle Images
            msgIn[0] = 0x80;
            msgIn[1] = 0x00;
            // 0x80 selects the new image for the next reset; the version byte read after the
            // reboot must then be 0x80 for the stage to pass.
            if (false == serialPortWorker.SendCommand(MESSAGE_SET_BOOT_FLAG, msgIn, 2, ref msgOut, 9000))
            {
                cWorker.Log.AddEntry("MESSAGE_SET_BOOT_FLAG failed after sending 0x80");
                return false;
            }

            Thread.Sleep(2000);

            cWorker.Log.AddEntry("About to reboot instrument");
            serialPortWorker.SendCommand(MESSAGE_SOFT_RESET, msgIn, 1, ref msgOut, 0);

            serialPortWorker.Close();

            // The instrument is reset and the port closed before this report, so the bar shows 80
            // during the reboot wait.
            bWorker.ReportProgress(80, "Rebooting Instrument");

            // Wait for reboot
            WaitForInstrumentReboot();

            // Re-open Port
            serialPortWorker.Open(runData.CurrentConfiguration.ActiveInstrumentPort);

            // Ping Instrument
            bWorker.ReportProgress(90, "Finding Instrument");
            if (false == serialPortWorker.SendCommand(MESSAGE_PING_COMMAND, msgIn, 1, ref msgOut, 0))
            {
                cWorker.Log.AddEntry("MESSAGE_PING_COMMAND failed");
                return false;
            }
            cWorker.Log.AddEntry("Found instrument after reboot");

            // Check version
            if (false == serialPortWorker.SendCommand(MESSAGE_GET_SOFTWARE_VERSION, msgIn, 2, ref msgOut, 0))
            {
                cWorker.Log.AddEntry("MESSAGE_GET_SOFTWARE_VERSION failed");
                return false;
            }

            // See if we made it
            if (0x80 != msgOut[0])
            {
                cWorker.Log.AddEntry("Failed to boot into new firmware");
                return false;
            }

            // Clear Flag
            msgIn[0] = 0x02;
            msgIn[1] = 0x00;
            // Flag value 0x02 is sent only after the version check passed; a failure here still
            // fails the stage.
            if (false == serialPortWorker.SendCommand(MESSAGE_SET_BOOT_FLAG, msgIn, 2, ref msgOut, 9000))
            {
                cWorker.Log.AddEntry("MESSAGE_SET_BOOT_FLAG failed after sending 0x20");
                return false;
            }

            cWorker.Log.AddEntry("MicroUpdate completed successfully");
            bWorker.ReportProgress(100, "Complete");
            microStream.Dispose();

            return true;
        }

        /// <summary>
        /// Stage two: parses the .mcs Intel HEX text into a zero-filled byte image, then sends it
        /// block by block with progress 100 to 200, runs the instrument's self test, switches its
        /// default image and reboots, succeeding once a ping answers.
        /// </summary>
        private bool UpdateFPGA()
        {
            UInt32 imageAddr = 0;
            UInt32 tempAddr = 0;
            UInt32 addr = 0;
            UInt32 checksum = 0;
            UInt32 length = 0;
            UInt32 imageLength = 0;
            byte[] lineIn;
            byte[] msgIn = new byte[SEGMENT_SIZE + 4];	// 4 bytes for Length + Addr (16 bit eash)
            byte[] msgOut = new byte[10];// Hopefully empty...

            fpgaStream.Seek(0, System.IO.SeekOrigin.Begin);
            StreamReader sr = new StreamReader(fpgaStream);

            bWorker.ReportProgress(100, "Reading image");

            string line = "";
            // First pass only sizes the image: it tracks the highest end address of any data
            // record and rounds it up to whole blocks.
            while ((line = sr.ReadLine()) != null)
            {
                if (":02000004" == line.Substring(0, 9))
                {
                    // Type 04 records carry the upper 16 address bits: ":020000040001..." sets the
                    // base to 0x10000 for the data records that follow.
                    imageAddr = Convert.ToUInt32(int.Parse(line.Substring(9, 4), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                    imageAddr <<= 16;
                }
                else if ("00" == line.Substring(7, 2))
                {
                    length = Convert.ToUInt32(int.Parse(line.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                    tempAddr = Convert.ToUInt32(int.Parse(line.Substring(3, 4), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                    // End address of the record: base 0, offset 0x0010 and 16 bytes give 32.
                    addr = imageAddr + tempAddr + length;
                    if (addr > imageLength)
                    {
                        imageLength = addr;
                    }

                }
                if ((imageLength % SEGMENT_SIZE) != 0)
                {
                    // Rounded after every line, so 32 becomes 256.
                    imageLength = ((imageLength / SEGMENT_SIZE) + 1) * SEGMENT_SIZE;
                }
            }

            // Make buffer
            lineIn = Enumerable.Repeat((byte)0, (int)imageLength).ToArray();

            // Make sure we start at the beginning of the file
            sr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            // The reader has buffered text from the first pass; without discarding it the second
            // pass would not restart at the first line.
            sr.DiscardBufferedData();

            // Line
            line = "";
            while ((line = sr.ReadLine()) != null)
            {
                // Check for start
                if (":" == line.Substring(0, 1))
                {
                    length = Convert.ToUInt32(int.Parse(line.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture));

                    checksum = 0;
                    // Sums the count, two address bytes, type, data and the record's own checksum
                    // byte, which must total zero mod 256: ":02000004" "0001F9" gives 0x02 + 0x04
                    // + 0x01 + 0xF9 = 0x100, so low byte 0.
                    for (int i = 0; i < length + 5; i++)
                    {
                        checksum += Convert.ToUInt32(int.Parse(line.Substring(i * 2 + 1, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture) & 0xFF);
                    }
                    if ((checksum & 0xFF) != 0)
                    {
                        // A bad record fails the stage before anything is sent to the instrument.
                        return false;
                    }

                    if (":02000004" == line.Substring(0, 9))
                    {
                        imageAddr = Convert.ToUInt32(int.Parse(line.Substring(9, 4), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                        imageAddr <<= 16;
                    }
                    else if ("00" == line.Substring(7, 2))
                    {
                        length = Convert.ToUInt32(int.Parse(line.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                        tempAddr = Convert.ToUInt32(int.Parse(line.Substring(3, 4), NumberStyles.HexNumber, CultureInfo.CurrentCulture));
                        addr = imageAddr + tempAddr;
                        if ((addr + length) > imageLength)
                        {
                            // Data past the size found in the first pass fails the stage rather
                            // than overrunning the buffer.
                            return false;
                        }

                        for (int i = 0; i < length; i++)
                        {
                            // Data bytes start at character 9, after the colon, count, address and
                            // type fields.
                            lineIn[((int)addr++)] = byte.Parse(line.Substring(i * 2 + 9, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture);
                        }
                    }
                }
                else
                {
                    // Any line not starting with a colon, including a blank line, fails the stage.
                    return false;
                }
            }
            sr.Close();

            checksum = 0;
            for (int i = 0; i < imageLength; i++)
            {
                checksum += lineIn[i];
            }
            checksum = 256 - (checksum & 0xFF);

            // Same start-message layout as the micro stage: block count low and high, then the
            // checksum in bytes 2 and 3.
            msgIn[0] = (byte)((imageLength / 256) & 0xFF);
            msgIn[1] = (byte)((imageLength / 256) >> 8 & 0xFF);
            msgIn[2] = (byte)(checksum & 0xFF);
            msgIn[3] = (byte)(checksum >> 8 & 0xFF);

            // Values above 100 go to the window's second bar minus 100, so this shows as 20.
            bWorker.ReportProgress(120, "Erasing old image");

            // Send FPGA Image 
            if (false == serialPortWorker.SendCommand(MESSAGE_NEW_FPGA_IMAGE, msgIn, 4, ref msgOut, 90000))
            {
                cWorker.Log.AddEntry("MESSAGE_NEW_FPGA_IMAGE error");
                return false;
            }

            // Blocks are framed exactly like the micro stage: block number in bytes 0 and 1, block
            // checksum in byte 2.
            for (int index = 0; index < imageLength; index += SEGMENT_SIZE)
            {
                msgIn[0] = Convert.ToByte(index >> 8 & 0xFF);
                msgIn[1] = Convert.ToByte(index >> 16 & 0xFF);
                checksum = 0;
                for (int j = 0; j < SEGMENT_SIZE; j++)
                {
                    checksum += lineIn[index + j];
                }
                checksum = 256 - (checksum & 0xFF);
                msgIn[2] = Convert.ToByte(checksum & 0xFF);
                msgIn[3] = 0x00;

                for (int j = 0; j < SEGMENT_SIZE; j++)
                {
                    msgIn[j + 4] = lineIn[index + j];
                }

                if (false == serialPortWorker.SendCommand(MESSAGE_FPGA_IMAGE_DATA, msgIn, SEGMENT_SIZE + 4, ref msgOut, 0))
                {
                    cWorker.Log.AddEntry("MESSAGE_FPGA_IMAGE_DATA error");
                    return false;
                }

                // Fills the second bar from 40 to just under 60: index 768 of 1024 gives 15 + 140
                // = 155, shown as 55.
                bWorker.ReportProgress((index * 20) / (int)imageLength + 140, "Sending Image");
            }

            System.Threading.Thread.Sleep(500);
            msgIn[0] = 0x00;
            msgIn[1] = 0x00;

            // Send FPGA Image 
            if (false == serialPortWorker.SendCommand(MESSAGE_FPGA_IMAGE_END, msgIn, 1, ref msgOut, 90000))
            {
                cWorker.Log.AddEntry("MESSAGE_FPGA_IMAGE_END error");
                return false;
            }

            bWorker.ReportProgress(180, "Self Test");

            System.Threading.Thread.Sleep(500);

            // The test is sent before the default switch, and either failing stops the stage
            // before the reboot.
            if (false == serialPortWorker.SendCommand(MESSAGE_FPGA_TEST_NON_DEFAULT, msgIn, 1, ref msgOut, 9000))
            {
                cWorker.Log.AddEntry("MESSAGE_FPGA_TEST_NON_DEFAULT error");
                return false;
            }

            if (false == serialPortWorker.SendCommand(MESSAGE_FPGA_IMAGE_TOGGLE_DEFAULT, msgIn, 1, ref msgOut, 9000))
            {
                cWorker.Log.AddEntry("MESSAGE_FPGA_IMAGE_TOGGLE_DEFAULT error");
                return false;
            }

            bWorker.ReportProgress(190, "Rebooting instrument");

            cWorker.Log.AddEntry("About to reboot instrument");
            // Reset result unchecked, as in stage one; the port is closed before waiting.
            serialPortWorker.SendCommand(MESSAGE_SOFT_RESET, msgIn, 1, ref msgOut, 0);

            serialPortWorker.Close();

            // Wait for reboot
            WaitForInstrumentReboot();

            // Re-open Port
            serialPortWorker.Open(runData.CurrentConfiguration.ActiveInstrumentPort);

            // Ping Instrument
            bWorker.ReportProgress(190, "Finding Instrument");
            // Unlike stage one, no version byte is checked after this reboot; an answered ping is
            // enough.
            if (false == serialPortWorker.SendCommand(MESSAGE_PING_COMMAND, msgIn, 1, ref msgOut, 0))
            {
                cWorker.Log.AddEntry("MESSAGE_PING_COMMAND failed");
                return false;
            }
            cWorker.Log.AddEntry("Found instrument after reboot");

            // Reaches 100 on the second bar.
            bWorker.ReportProgress(200, "Complete");
            fpgaStream.Dispose();

            return true;
        }

        /// <summary>
        /// Waits for the instrument to reboot by checking every 5 seconds if the instrument has reconnected.
        /// </summary>
        /// <returns>True if the instrument could be reached again</returns>
        private bool WaitForInstrumentReboot()
        {
            bool reconnected = false;
            // Seven tries, each after a 5-second sleep, so up to 35 seconds pass before it gives
            // up.
            for (int i = 0; i <= 6; i++)
            {
                System.Threading.Thread.Sleep(5000);
                // A successful open is taken as the instrument being back; the port is closed
                // again so the caller can reopen it.
                if (serialPortWorker.Open(runData.CurrentConfiguration.ActiveInstrumentPort))
                {
                    serialPortWorker.Close();
                    reconnected = true;
                    break;
                }
            }
            return reconnected;
        }

        #region IDisposable Implementation

        public void Dispose()
        {
        }

        public void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
