using System;
using System.IO.Ports;
using System.Text;

namespace ELRARIO
{
    public delegate void StreamHandler(byte[] buffer);

    public class SerialReader : IDisposable
    {
        public StreamHandler Callback
        {
            get;
            set;
        }

        SerialPort _port;

        byte _readBufferIndex = 0; //current position in the read buffer
        byte[] _readBuffer = new byte[80]; //read buffer is statically initialised

        /// <summary>
        /// True means the serial port will respond to input
        /// </summary>
        bool _processInput = false; //default to false - port will not process serial input at startup.

        UTF8Encoding _encoding = new UTF8Encoding();

        /// <summary>
        /// Create a new SerialReader listening on a serial port.
        /// 
        /// Set the serial port up to listen in - but do not process commands until Start() is called.
        /// </summary>
        /// <param name="port">The port to listen on</param>
        /// <param name="baudRate">The baud rate of the serial port</param>
        public SerialReader(string port, int baudRate)
        {
            Callback = null;

            //create the port, initialising with default settings
            _port = new SerialPort(port, baudRate, Parity.None, 8, StopBits.One);

            //set timeouts for writing/reading
            _port.ReadTimeout = 1000; //set the read timeout to one second
            // A 20 ms write timeout means a long Send at a low baud rate can time out before all
            // bytes are written.
            _port.WriteTimeout = 20; //set the write timeout to 20ms.

            //wire up the serial port callbacks
            _port.DataReceived += DataReceivedHandler;
            _port.ErrorReceived += ErrorOccurredHandler;

            _port.Open(); //start the port

            // The port is open and receiving, but input is discarded until Start() is called.
            Stop();
        }

        public void Send(String line)
        {
            byte[] bytes = _encoding.GetBytes(line);

            _port.Write(bytes, 0, bytes.Length);
        }

        public void Send(byte[] buffer)
        {
            _port.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Start processing the commands coming in.
        /// Any previous or partial messages are discarded at this point.
        /// </summary>
        public void Start()
        {
            // Start() clears the port input and restarts the line at index zero, so anything
            // received while stopped never reaches the handler.
            _port.DiscardInBuffer(); //discard any junk in the input buffer

            _readBufferIndex = 0; //Make the current read index zero
            _readBuffer[_readBufferIndex] = 0; //zero out the buffer

            _processInput = true; //allow the read task to actually do something
        }

        /// <summary>
        /// Stop processing the serial port - Start() can be called to restart the console read.
        /// </summary>
        public void Stop()
        {
            _processInput = false; //switch off input processing
        }

        /// <summary>
        /// Stop processing the serial port and close it.
        /// </summary>
        public void Dispose()
        {
            // Flush runs before Close so pending output is sent first. Calling any member after
            // Dispose fails because the port is set to null.
            _port.Flush(); //cleanup the port
            _port.Close();

            _port = null; //destroy references to the objects - just in case.
            _readBuffer = null;
            _encoding = null;
            Callback = null;
        }

        /// <summary>
        /// Read incoming serial data.
        /// 
        /// Data is read into the buffer until a new line is read.
        /// The original line end char is discarded and replaced with a null.
        /// </summary>
        void DataReceivedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;

            if (_processInput)
            {
                // Only the count taken here is read; bytes arriving during the loop wait for the
                // next DataReceived event.
                int bytesLeft = port.BytesToRead; //record how many bytes there are left to read.

                while (bytesLeft > 0) //while there are bytes left to be read....
                {
                    // _readBufferIndex is a byte, which is enough only because the buffer length
                    // is 80; a buffer over 255 bytes would let the index wrap to zero.
                    if (_readBufferIndex < _readBuffer.Length) //are we still not filled our buffer?
                    {
                        port.Read(_readBuffer, _readBufferIndex, 1); //read a single byte into the buffer at the specified offset

                        if (_readBuffer[_readBufferIndex] == 13) //have we read a CR - the line end char - NOTE: as VT100 is sending CR/LF we ignore the LF.
                        {
                            // The whole 80-byte buffer is passed, not just this line; bytes past
                            // the CR are left over from earlier, longer lines, so the handler must
                            // find the line end itself. A null Callback throws here.
                            Callback(_readBuffer); //process the command.
                            _readBuffer[_readBufferIndex] = 0; //clear the end char ready for next command.
                            // This also drops any complete lines already received behind this one,
                            // so only one line per burst reaches the handler.
                            port.DiscardInBuffer(); //clear the port buffer, just in case there was a \n or other junk, or too much arrived and wasn't processed as a command
                            _readBufferIndex = 0; //the next line starts at the beginning of the buffer
                            break; //the bytes counted above were discarded - do not read them.
                        }
                    }
                    else //we've read too many bytes since the last line end char - overloading the buffer.
                    {
                        port.DiscardInBuffer(); //reset the port to clear out the junk.
                        _readBufferIndex = 0; //reset the read buffer index
                        _readBuffer[_readBufferIndex] = 0; //zero the read buffer to reset it.
                        break; //break the while loop - do not process any further.
                    }

                    ++_readBufferIndex; //increase the read bytes index
                    --bytesLeft; //reduce the bytes remaining.
                }
            }
            else //reset the read buffers, we don't want to read the data.
            {
                // While stopped, incoming bytes are thrown away instead of queuing up for later.
                port.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Handle serial port errors.
        /// 
        /// For now just dump them to the debug output.
        /// </summary>
        void ErrorOccurredHandler(Object sender, SerialErrorReceivedEventArgs e)
        {
            string eventType;

            switch (e.EventType) //get a friendly description of the event reported.
            {
                case SerialError.Frame:
                    eventType = "frame";
                    break;
                case SerialError.Overrun:
                    eventType = "overrun";
                    break;
                case SerialError.RXOver:
                    eventType = "RX overflow";
                    break;
                case SerialError.RXParity:
                    eventType = "RX parity error";
                    break;
                case SerialError.TXFull:
                    eventType = "TX buffer full";
                    break;
                default:
                    // Unlisted error types fall back to the event args' text.
                    eventType = e.ToString();
                    break;
            }

            Microsoft.SPOT.Debug.Print("Error received : " + eventType);
        }
    }
}
