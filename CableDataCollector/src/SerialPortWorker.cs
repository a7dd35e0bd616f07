using System.Globalization;
using System.Windows;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace CableDataCollector
{
    /// <summary>
    /// Wraps one SerialPort plus a 5000-byte receive buffer that keeps bytes across reads until
    /// whole frames can be cut out. Frames start with 0x3A and end with 0x2E. Byte 4 gives the
    /// payload size as (n + 1) 16-bit words.
    /// </summary>
    class SerialPortWorker : IDisposable
    {
        #region Private Members
        SerialPort mSerialPort = new SerialPort();
        List<string> mPortNames = new List<string>();
        int mPortIndex = -1;
        string mLastError = "Unspeficied communications error occured. Please contact the support team for assistance.";
        /// <summary>
        /// Expected reply length byte per command code. Send uses it to check and copy reply
        /// payloads. Commands missing from it get no length check at all.
        /// </summary>
        private Dictionary<byte, byte> replyLengthsDict = new Dictionary<byte, byte>();
        #region read buffering
        private int mDefaultReadTimeout = 0;
        private int mDefaultWriteTimeout = 0;
        private Log logObj = null;
        private const int RESPONSE_BUFFER_LENGTH = 5000;
        private byte[] mResponseBuffer = new byte[RESPONSE_BUFFER_LENGTH];
        /// <summary>
        /// Number of valid bytes at the front of mResponseBuffer. It is also the offset where the
        /// next read lands.
        /// </summary>
        private int mResponseBufferNextFreeByte = 0;
        #endregion
        #endregion
        #region Public Properties
        public string LastError
        {
            get { return mLastError; }
        }
        #endregion
        #region Public Methods
        public SerialPortWorker(int baudRate, int dataBits, string parity, string stopBits, int defaultReadTimeout, int defaultWriteTimeout, Log log)
        {
            #region Set up serial port settings from parameters
           mSerialPort.BaudRate = baudRate;
            mSerialPort.DataBits = dataBits;
            mDefaultReadTimeout = defaultReadTimeout;
            // Values below 1, including -1 for infinite, become 1 ms, so a read or write never
            // blocks indefinitely.
            if (mDefaultReadTimeout < 1)
                mDefaultReadTimeout = 1;
            mDefaultWriteTimeout = defaultWriteTimeout;
            if (mDefaultWriteTimeout < 1)
                mDefaultWriteTimeout = 1;

            // An unrecognised parity or stop-bit string leaves the SerialPort default in place. A
            // null string throws here.
            switch (parity.ToUpper())
            {
                case "NONE":
                    mSerialPort.Parity = Parity.None;
                    break;
                case "EVEN":
                    mSerialPort.Parity = Parity.Even;
                    break;
                case "ODD":
                    mSerialPort.Parity = Parity.Odd;
                    break;
                case "MARK":
                    mSerialPort.Parity = Parity.Mark;
                    break;
                case "SPACE":
                    mSerialPort.Parity = Parity.Space;
                    break;
            }
            switch (stopBits.ToUpper())
            {
                case "NONE":
                    mSerialPort.StopBits = StopBits.None;
                    break;
                case "1":
                    mSerialPort.StopBits = StopBits.One;
                    break;
                case "1.5":
                    mSerialPort.StopBits = StopBits.OnePointFive;
                    break;
                case "2":
                    mSerialPort.StopBits = StopBits.Two;
                    break;
            }
            // This must be set before Open, because SerialPort rejects buffer size changes on an
            // open port.
            mSerialPort.ReadBufferSize = 20000;
            #endregion
            logObj = log;

            // Reply lengths count words minus one: 5 means (5 + 1) * 2 = 12 payload bytes, and 0
            // means 2.
            replyLengthsDict.Add(Messages.MESSAGE_ALC_SETUP, Messages.MESSAGE_ALC_SETUP_REPLY_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_GAIN_SETUP, Messages.MESSAGE_GAIN_SETUP_REPLY_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_GET_WAVEFORM_COMMAND, Messages.MESSAGE_GET_WAVEFORM_REPLY_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_ENABLE_EVENTS, Messages.MESSAGE_ENABLE_EVENTS_REPLY_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_AUTO_GAIN_SETUP, Messages.MESSAGE_AUTO_GAIN_SETUP_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_STATUS_CHECK_COMMAND, Messages.MESSAGE_STATUS_CHECK_COMMAND_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_GET_SYSTEM_INFO, Messages.MESSAGE_GET_SYSTEM_INFO_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_GET_SOFTWARE_VERSION, Messages.MESSAGE_GET_SOFTWARE_VERSION_LENGTH);
            replyLengthsDict.Add(Messages.MESSAGE_FSMC_READ, Messages.MESSAGE_FSMC_READ_REPLY_LENGTH);
        }
        public bool Open(string comPort)
        {
            try
            {
                // Assigning PortName on an already open port throws, which lands in the catch and
                // returns false.
                mSerialPort.PortName = comPort;
                mSerialPort.Open();
                logObj.AddEntry("Opened Serial Port");
                if (mSerialPort.IsOpen)
                {
                    return true;
                }
                else
                {
                    mLastError = "Failed to open port: " + comPort;
                    return false;
                }
            }
            catch (Exception exc)
            {

                mLastError = "Error opening port: " + comPort + " - " + exc.Message;
                return false;
            }
        }
        public bool CheckPortOpen()
        {
            return mSerialPort.IsOpen;
        }
        public void Close()
        {
            if (mSerialPort.IsOpen)
            {
                mSerialPort.Close();
            }
        }
        public bool Write(byte[] data, int length)
        {
            mSerialPort.WriteTimeout = mDefaultWriteTimeout;
            try
            {
                mSerialPort.Write(data, 0, length);
                return true;
            }
            catch (TimeoutException e)
            {
                mLastError = "Timeout writing to port - " + e.Message;
                return false;
            }
            catch (Exception exc)
            {

                mLastError = "Error writing to port - " + exc.Message;
                return false;
            }
        }
        /// <summary>
        /// Reads a number of bytes from the SerialPort input buffer and writes those bytes into a byte array at the specified offset.
        /// </summary>
        /// <param name="data"> The byte array to write the input to</param>
        /// <param name="offset">The offset in data at which to begin writing</param>
        /// <param name="maxLength">The maximum number of bytes to read </param>
        /// <param name="timeout">The read timeout in milliseconds</param>
        /// <returns>the number of bytes read (0 if a timeout occurs, -1 on error)</returns>
        public int Read(byte[] data, int offset, int maxLength, int timeout)
        {
            if (timeout < 1)
            {
                timeout = 1;
            }
            mSerialPort.ReadTimeout = timeout;
            return PrivateRead(data, offset, maxLength);
        }
        public int Read(byte[] data, int offset, int maxLength)
        {
            mSerialPort.ReadTimeout = mDefaultReadTimeout;
            return PrivateRead(data, offset, maxLength);
        }
        private int PrivateRead(byte[] data, int offset, int maxLength)
        {
            try
            {
                int bytesRead = mSerialPort.Read(data, offset, maxLength);
                return bytesRead;
            }
            catch (TimeoutException)
            {
                // A timeout is not an error. It reports 0 bytes and leaves LastError unchanged.
                return 0;
            }
            catch (Exception exc)
            {
                mLastError = "Error reading from port - " + exc.Message;
                return -1;
            }

        }
        /// <summary>
        /// Clears the serial port's read buffer - any outstanding data that should be inside the buffer
        /// will be lost
        /// </summary>
        public void FlushBuffer()
        {
            if (mSerialPort.IsOpen == true)
            {
                mSerialPort.DiscardInBuffer();
            }
        }
        /// <summary>
        /// Fills the list that GetNextPort walks and rewinds to its first entry. Returns false when
        /// the system reports no ports.
        /// </summary>
        public bool GetPorts()
        {
            bool foundone = false;
            mPortNames.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                foundone = true;
                mPortNames.Add(port);
            }
            if (foundone)
            {
                mPortIndex = 0;
                return true;
            }
            else
            {
                mPortIndex = -1;
                return false;
            }
        }
        public string GetNextPort()
        {
            if (mPortIndex != -1 && mPortIndex < mPortNames.Count)
            {
                // Post-increment returns the current port and advances, so successive calls walk
                // the list once. An empty string marks the end.
                return mPortNames[mPortIndex++];
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Reads from the serial port input buffer. Currently uses an exception raised whoen the timeout is exceeded. Could modify to use status
        /// returned if we make a non dot net Read implementation
        /// </summary>
        /// <param name="timeOut"> the number of milliseconds to set the read timeout of the serial port to</param>
        /// <returns>bytes actually read (0 if no new bytes and time out occurred)</returns>
        public int ReadFromInstrument(int timeOut)
        {
            int readCount = 0;
            if (timeOut > 0)
            {
                // Reads append after the bytes already buffered and are capped at the space left
                // in mResponseBuffer.
                readCount = Read(mResponseBuffer, mResponseBufferNextFreeByte, RESPONSE_BUFFER_LENGTH - mResponseBufferNextFreeByte, timeOut);
            }
            else
            {
                readCount = Read(mResponseBuffer, mResponseBufferNextFreeByte, RESPONSE_BUFFER_LENGTH - mResponseBufferNextFreeByte);
            }
            if (readCount > 0)
            {
                if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
                {
                    logObj.AddEntry("Received " + readCount.ToString(CultureInfo.CurrentCulture) + " bytes (index was " + mResponseBufferNextFreeByte.ToString(CultureInfo.CurrentCulture) + ")",
                        BufferToString(mResponseBuffer, mResponseBufferNextFreeByte, readCount));
                }
                // The fill index is advanced only after logging, because the logged slice starts
                // at the old index.
                mResponseBufferNextFreeByte += readCount;
            }
            if (readCount == 0)
            {
                if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
                {
                    logObj.AddEntry("Received 0 bytes");
                }
            }
            // Errors are logged and reported as 0, so callers only ever see a byte count.
            if (readCount == -1)
            {
                logObj.AddEntry("Error Reading from instrument", LastError);
                readCount = 0;
            }
            return readCount;
        }
        /// <summary>
        /// Drops the first amount bytes and moves the rest to the front. Example: with fill 20 and
        /// amount 8, bytes 8..19 move to 0..11 and fill becomes 12. amount must not exceed the
        /// fill.
        /// </summary>
        private void ShuffleResponseBuffer(int amount)
        {
            if (mResponseBufferNextFreeByte == amount)
            {
                mResponseBufferNextFreeByte = 0;
                return;
            }
            for (int i = 0; i < mResponseBufferNextFreeByte - amount; i++)
            {
                mResponseBuffer[i] = mResponseBuffer[i + amount];
            }
            mResponseBufferNextFreeByte -= amount;
        }
        /// <summary>
        /// Takes a buffer (with the length and type set) and extracts 1st complete response from the buffer of response data 
        /// This buffer is assumed to be internally managed and contain all the data received but not yet processed.
        /// This assumes the contents exclude (and any responsibility for) any byte stuffing
        /// </summary>
        /// <param name="response"></param>
        /// <returns>length of 1st complete response (0 of none were present)</returns>
        public int GetNextResponse(ref byte[] response)
        {
            //Check we have enough to check if we have a full response
            while ((this.mResponseBufferNextFreeByte) > 7)
            {
                // Every failed check drops bytes through DumpResponse before looping, so each pass
                // shrinks the buffer and the loop ends.
                if (mResponseBuffer[0] != Messages.MESSAGE_START_BYTE)
                {
                    DumpResponse("No Start character");
                    continue;
                }

                byte responseType = mResponseBuffer[1];
                // Five header bytes, the payload and the stop byte. Example: a length byte of 0
                // gives an 8-byte frame, and 5 gives 5 + 12 + 1 = 18.
                int responseLength = mResponseBuffer[4] * 2 + 8;//Padded to even byte and with checksum
                // An incomplete frame stays buffered untouched so a later read can complete it.
                if (responseLength > this.mResponseBufferNextFreeByte)
                {
                    return 0;//Valid response type header but payloadnot all in buffer
                }
                int end_char_pos = responseLength - 1;

                if (mResponseBuffer[end_char_pos] != Messages.MESSAGE_END_BYTE)
                {
                    DumpResponse("Incorrect Length or End byte");
                    continue;
                }

                //We have found a valid response
                //Copy the memory to the parsing buffer
                response = new byte[end_char_pos + 1];
                string debug = "";
                for (int i = 0; i <= end_char_pos; i++)
                {
                    response[i] = mResponseBuffer[i];
                    debug += response[i].ToString("X2", CultureInfo.CurrentCulture) + " ";
                }
                // The frame is removed only after it is copied out, since shuffling overwrites the
                // front of the buffer.
                ShuffleResponseBuffer(end_char_pos + 1);
                if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
                {
                    debug = "Buffer fill = " + mResponseBufferNextFreeByte.ToString(CultureInfo.CurrentCulture) + ". Response found = " + debug;
                    logObj.AddEntry("Got Response type: 0x" + response[3].ToString("X2", CultureInfo.CurrentCulture), debug);
                }
                return end_char_pos + 1;
            }
            return 0;
        }
        private void DumpResponse(string problem)
        {
            string rxBuff = "";
            logObj.AddEntry(problem);
            //Drop bytes upto the next start
            OutputReadBufferContents("*** Buffer Before Dropping Bytes");
            // The search starts at 1, so the bad start byte is always dropped and a 0x3A just after
            // it is kept. With no later start the whole buffer is discarded.
            int start_of_next = 1;
            while ((start_of_next < mResponseBufferNextFreeByte) && (mResponseBuffer[start_of_next] != Messages.MESSAGE_START_BYTE))
            {
                ++start_of_next;
            }
            if (start_of_next >= mResponseBufferNextFreeByte)
            { //reached end of buffer without finding next start - Drop all contents
                rxBuff = "Bytes: " + BufferToString(mResponseBuffer, 0, mResponseBufferNextFreeByte);
                logObj.AddEntry("*** Dropping Bytes: " + rxBuff);
                mResponseBufferNextFreeByte = 0;
            }
            else
            {
                rxBuff = "Bytes: " + BufferToString(mResponseBuffer, 0, start_of_next);
                logObj.AddEntry("*** Dropping bytes: " + rxBuff);
                ShuffleResponseBuffer(start_of_next);
            }
            OutputReadBufferContents("*** Buffer After Dropping Bytes");
        }
        /// <summary>
        /// Builds a frame of adjustedLen + 6 bytes: start, 0x08, 0xFC, command, word count minus
        /// one, payload padded to even length, stop. Example: dataLength 3 pads to 4, the length
        /// byte is 1, and the 10-byte frame has a 0x00 pad at index 8. dataLength above 264
        /// overruns the 270-byte array.
        /// </summary>
        public bool SendCommand(byte command, byte[] data, int dataLength, ref byte[] responseData, int timeout = 0)
        {

            if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
            {
                logObj.AddEntry("Sending Command: 0x" + command.ToString("X2", CultureInfo.CurrentCulture));
            }
            byte[] messageToSend = new byte[Messages.MAX_MESSAGE_LENGTH]; //224+2 command + padding + start + reserved + length + checksum little overboard but fine.
            messageToSend[0] = Messages.MESSAGE_START_BYTE;// start
            messageToSend[1] = 0x08;
            messageToSend[2] = 0xFC;
            messageToSend[3] = command;
            int adjustedLen = dataLength;
            if ((adjustedLen) % 2 == 1)
            {
                //dataLength should be even
                ++adjustedLen;//add padding bit at end
            }
            // An empty payload still sends one zero word, so the shortest frame is 8 bytes.
            if (adjustedLen >= 2)
            {//send reserved in all cases
                messageToSend[4] = (byte)((adjustedLen / 2) - 1);//Length -1
            }
            else
            {//No payload bytes but still a reserved byte
                adjustedLen = 2;//
                messageToSend[4] = 0;//length -1
            }

            if (data == null || dataLength == 0)
            {
                messageToSend[5] = 0x00;//reserved
                messageToSend[6] = 0x00;//checksum
                messageToSend[7] = Messages.MESSAGE_END_BYTE;//stop
            }
            else
            {
                for (int i = 0; i < dataLength; i++)
                {
                    messageToSend[5 + i] = data[i];
                }
                if (dataLength == adjustedLen)
                {
                    messageToSend[5 + dataLength] = Messages.MESSAGE_END_BYTE;//checksum and stop
                }
                else
                {//padded so make reserved 0x00
                    messageToSend[5 + dataLength] = 0x00;//reserved
                    messageToSend[6 + dataLength] = Messages.MESSAGE_END_BYTE;//checksum and stop
                }
            }
            return Send(command, messageToSend, adjustedLen + 6, ref responseData, timeout);
        }

        //Sends commands where there is no length or reserved bytes. 
        public bool SendCommandNoLength(byte command, byte[] data, ref byte[] responseData, int timeout = 0) {
            if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
            {
                logObj.AddEntry("Sending Command: 0x" + command.ToString("X2", CultureInfo.CurrentCulture));
            }
            byte[] messageToSend = new byte[Messages.MAX_MESSAGE_LENGTH]; //224+2 command + padding + start + reserved + length + checksum little overboard but fine.
            messageToSend[0] = Messages.MESSAGE_START_BYTE;// start
            messageToSend[1] = 0x08;
            messageToSend[2] = 0xFC;
            messageToSend[3] = command;
            messageToSend[4] = 0x00;

            if (data == null)
            {
                messageToSend[5] = 0x00;//reserved
                messageToSend[6] = 0x00;//checksum
                messageToSend[7] = Messages.MESSAGE_END_BYTE;//stop
            }
            else
            {
                messageToSend[5] = data[0];
                messageToSend[6] = data[1];
                messageToSend[7] = Messages.MESSAGE_END_BYTE;
            }
            return Send(command, messageToSend, 8, ref responseData, timeout);
        }

        private bool Send(byte command, byte[] messageToSend, int totalMessageLength, ref byte[] responseData, int timeout)
        {
            if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
            {
                logObj.AddEntry("Sent Command", BufferToString(messageToSend, 0, totalMessageLength));
            }
            if (!Write(messageToSend, totalMessageLength))
            {
                logObj.AddEntry("Send Command: Failed to send: 0x" + command.ToString("X2", CultureInfo.CurrentCulture) + " (" + mLastError + ")");
                return false;
            }
            // A positive timeout overrides the 3000 ms default. For the micro reset with no
            // timeout the wait is 0, so the loop is skipped and Send returns false right after
            // writing.
            DateTime start = DateTime.Now;
            int totalTimeOut = 0;
            if (timeout > 0)
            {
                totalTimeOut = timeout;
            }
            else if (command != Messages.MESSAGE_MICRO_RESET)
            {
                totalTimeOut = 3000;//3000 mS is the longest we should expect for a command responses
            }

            int timeSoFar = 0;

            while (timeSoFar < totalTimeOut)
            {
                // Each pass reads with the default read timeout, so the overall wait can run past
                // totalTimeOut by up to one read timeout.
                if (ReadFromInstrument(0) > 0)
                {//Bytes received - should look for a valid response in the buffer
                    byte[] response = null;
                    int responseLength = GetNextResponse(ref response);//0 if none

                    while (responseLength > 0)
                    {

                        // The success check must come before the failure check below. For commands
                        // under 0x40, command | 0x80 masked with 0x3F equals command again.
                        if (response[3] == (command | Messages.MESSAGE_SUCCESS_MASK))
                        {
                            //Received expected response
                            if (response[1] != Messages.MESSAGE_SOURCE_BYTE || response[2] != Messages.MESSAGE_DEST_BYTE)
                            {
                                logObj.AddEntry("Bad Source or Destination byte in command response: " + BufferToString(response, 0, responseLength));
                                return false;
                            }
                            if (logObj.LogLevel == Constants.LogLevelValues.Verbose)
                            {
                                logObj.AddEntry("Command: " + command.ToString("X2", CultureInfo.CurrentCulture) + " - success");
                            }
                            if (replyLengthsDict.ContainsKey(command))
                            {
                                if (response[4] == replyLengthsDict[command])
                                {//the length byte matches the valid length set for the particular status response
                                    if (responseData != null)
                                    {//Copy valid response data to responseData array buffer
                                        // Copies (length byte + 1) * 2 payload bytes starting at
                                        // offset 5. responseData must be at least that long, for
                                        // example 12 bytes for 0x24.
                                        for (int i = (Convert.ToInt16(replyLengthsDict[command]) + 1) * 2, j = 5; i + 5 > j; j++)
                                        {
                                            responseData[j - 5] = response[j];
                                        }
                                    }
                                    return true;
                                }

                                // A length mismatch is still accepted when the reply payload
                                // exactly fills responseData.
                                if (responseData != null && GetPayloadLength(response[4]) == responseData.Length)
                                {
                                    logObj.AddEntry("Using alternative response length workaround...");
                                    for (int i = 5; i < responseData.Length + 5; i++)
                                    {
                                        responseData[i - 5] = response[i];
                                    }
                                    return true;
                                }
                                // For the get waveform command, messageToSend[6] is the second
                                // payload byte. When it is nonzero, a reply with length byte 0 is
                                // accepted.
                                if (command == Messages.MESSAGE_GET_WAVEFORM_COMMAND && messageToSend[6] != 0 && response[4] == 0)
                                {//Channel 1 & Short Circuit set
                                    return true;
                                }
                                // Anything else is dropped and the next buffered frame examined,
                                // still within the same read pass.
                                logObj.AddEntry("Discarded a message, waiting for a real response");
                                responseLength = GetNextResponse(ref response);
                                continue;
                            }
                            else
                            {
                                // Commands with no expected length accept any success reply and
                                // leave responseData untouched.
                                return true;//valid command and nothing more to check (although possible we don't check order byte)
                            }
                        }
                        else
                        {
                            // The command code without the 0x80 bit is a rejection. Frames for
                            // other commands are consumed and lost to any later caller.
                            if ((response[3] & 0x3F) == command)
                            {//Failed response - parameter invalid
                                logObj.AddEntry("Send Command: Got response but not success to command: 0x" + command.ToString("X2", CultureInfo.CurrentCulture) + "response[3]: 0x" + response[3].ToString("X2", CultureInfo.CurrentCulture) + "response[4]: 0x" + response[4].ToString("X2", CultureInfo.CurrentCulture));


                                return false;
                            }
                            else
                            {
                                //Valid but not ours - strip and check next in buffer
                                responseLength = GetNextResponse(ref response);
                                continue;
                            }
                        }
                    }//End while loop to parse buffer
                }//End Serial port read did get data
                TimeSpan elapsed = DateTime.Now - start;
                timeSoFar = (int)elapsed.TotalMilliseconds;
            }//End while loop waiting for result
            mLastError = "Send Command: Failed to get response (after " + timeSoFar.ToString(CultureInfo.CurrentCulture) + " ms) to command: 0x" + command.ToString("X2", CultureInfo.CurrentCulture);
            logObj.AddEntry(mLastError);
            return false;
        }
        /// <summary>
        /// Converts a length byte to payload bytes: 0 gives 2, and 5 gives 12.
        /// </summary>
        private int GetPayloadLength(byte length)
        {
            return (length + 1) * 2;
        }
        private void OutputReadBufferContents(string s)
        {
            s = s + " Next Free byte: " + mResponseBufferNextFreeByte.ToString(CultureInfo.CurrentCulture) + " - Read buffer contents: ";
            if (mResponseBufferNextFreeByte == 0)
            {
                s = s + "EMPTY";
                return;
            }
            s = s + BufferToString(mResponseBuffer, 0, mResponseBufferNextFreeByte);
        }
        private string BufferToString(byte[] b, int start, int length)
        {
            string result = "";
            if (length > 0)
            {
                for (int i = start; i < start + length; i++)
                {
                    result = result + b[i].ToString("X2", CultureInfo.CurrentCulture) + " ";
                }
            }
            return result;
        }
        /// <summary>
        /// Discards only this class's receive buffer. FlushBuffer clears the SerialPort's own input
        /// buffer instead.
        /// </summary>
        public void IgnoreAllBufferContent()
        {
            mResponseBufferNextFreeByte = 0;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }


        #endregion
    }


}
