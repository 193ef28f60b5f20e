/*
 * Drives a device on a serial COM port with a three-byte exchange: each frame is the device
 * address followed by two command bytes, and a reply counts only when three bytes come back
 * starting with that same address. The read and write commands open the port if needed, send one
 * or more frames through SafeSendBytes, decode reply bits into the public properties, and then
 * close the port. SafeSendBytes closes the port whenever SendBytes reports failure. Longer writes
 * are built from four-frame nibble transfers (sendData) and single fault frames (sendFault). The
 * port settings are fixed when the object is built.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace CalveRel
{
    class AlphaInterface
    {
        #region Variables

        /// <summary>
        /// COM port number; setup puts "COM" in front of it to form the port name, so 3 becomes
        /// COM3.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Sent as the first byte of every frame, and the first reply byte must equal it for
        /// SendBytes to succeed; it is 0 when the one-argument constructor is used.
        /// </summary>
        private int Address { get; set; }
        private SerialPort SerialDevice { get; set; }

        /// <summary>
        /// Set by ReadMain from bit 0x20 of reply byte 2: 0 when the bit is set and 1 when it is
        /// clear.
        /// </summary>
        public int DC { get; set; }
        /// <summary>
        /// Set by ReadMain from bit 0x10 of reply byte 2, using the same inverted rule as DC.
        /// </summary>
        public int Monitor { get; set; }
        public int Selector { get; set; }
        /// <summary>
        /// Holds 5, 12 or 24, decoded by ReadExternal from the low three bits; any pattern other
        /// than 0x02 or 0x04 reads as 5.
        /// </summary>
        public int Voltage { get; set; }
        /// <summary>
        /// ReadExternal sets PC1 from bit 0x08 and PC2 from bit 0x10, giving 1 when the bit is set.
        /// </summary>
        public int PC1 { get; set; }
        public int PC2 { get; set; }

        public string ErrorText { get; set; }

        #endregion Variables

        #region Constructor

        public AlphaInterface( int port )
        {
            setup( port, 0 );
        }

        public AlphaInterface( int port, int address )
        {
            setup( port, address );
        }

        public bool SetAddress( int address )
        {
            return true;
        }

        /// <summary>
        /// Only builds the SerialPort object. Nothing is opened until Open or a command's safeOpen
        /// runs, so a port that cannot be used shows up there as a failed open rather than here.
        /// </summary>
        private void setup( int port, int address )
        {
            Port = port;
            Address = address;

            SerialDevice = new SerialPort()
            {
                PortName = "COM" + port.ToString(),
                BaudRate = 9600,
                Parity = Parity.Odd,
                DataBits = 8,
                StopBits = StopBits.One,
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                Handshake = Handshake.None
            };
        }

        /// <summary>
        /// Open
        /// </summary>
        public bool Open()
        {
            // Any exception from opening becomes false, including the one thrown when this
            // instance already has the port open.
            try
            {
                SerialDevice.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Close
        /// </summary>
        public void Close()
        {
        }

        #endregion Constructor

        #region Methods

        public bool FindTrainerDevice( int model, int address )
        {
            return true;
        }

        /// <summary>
        /// Unlike Open, an already open port counts as success, so commands run whether or not the
        /// caller opened the port first.
        /// </summary>
        private bool safeOpen()
        {
            try
            {
                if( !SerialDevice.IsOpen )
                {
                    SerialDevice.Open();
                }
            }
            catch( Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Guarded so it can run after SafeSendBytes has already closed the port, as happens when a
        /// fault in SendFaults fails and the port is then closed again.
        /// </summary>
        private void safeClose()
        {
            if( SerialDevice.IsOpen )
            {
                SerialDevice.Close();
            }
        }

        #region Serial Methods

        /// <summary>
        /// rxData must hold at least three bytes. After a fixed pause the method polls until three
        /// bytes are buffered and then reads them. A short read, a timeout or a wrong address
        /// returns false.
        /// </summary>
        public bool SendBytes( int sleep, byte b0, byte b1, byte[] rxData )
        {
            // Setup TX
            byte[] txData = new byte[8];

            txData[0] = (byte)Address;
            txData[1] = b0;
            txData[2] = b1;

            // Drops stale bytes from an earlier exchange so that the three bytes read below belong
            // to this frame.
            SerialDevice.DiscardInBuffer();
            SerialDevice.DiscardOutBuffer();
            // Only the first three bytes of the eight-byte buffer are written: address, b0, b1.
            SerialDevice.Write( txData, 0, 3 );

            Thread.Sleep( 100 );

            try
            {
                // Read result
                DateTime start = DateTime.Now;

                // The loop stops once three bytes are buffered or 500 ms have passed. If nothing
                // has arrived, Read can still wait up to the one-second ReadTimeout, and the
                // TimeoutException it throws is caught as a failure.
                while( (SerialDevice.BytesToRead < 3) && ((DateTime.Now - start).TotalMilliseconds < 500) )
                {
                    Thread.Sleep( 5 );
                }

                // Example: with Address 5, the reply 05 xx yy passes, while 06 xx yy, or only two
                // bytes, returns false.
                if( SerialDevice.Read( rxData, 0, 3 ) != 3 || rxData[0] != Address )
                {
                    return false;
                }

                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Every frame the commands send passes through here, so a reported failure leaves the port
        /// closed until the next safeOpen reopens it.
        /// </summary>
        public bool SafeSendBytes( int sleep, byte b0, byte b1, byte[] rxData )
        {
            bool bResult = SendBytes( sleep, b0, b1, rxData );

            if( !bResult )
            {
                safeClose();
            }

            return bResult;
        }

        /// <summary>
        /// Sends the low four bits of code as one frame per bit, bit 0 first, with second bytes 24
        /// to 27. A set bit sends 0xF0 and a clear bit sends 0xE0. Example: code 0x05 sends F0/24,
        /// E0/25, F0/26, E0/27. The first failed frame stops the rest.
        /// </summary>
        private bool sendData( byte code )
        {
            byte b0;
            byte[] data = new byte[8];

            if( (code & 0x01) == 0 )
            {
                b0 = 0xE0;
            }
            else
            {
                b0 = 0xF0;
            }
            if( !SafeSendBytes( 50, b0, 24, data ) )
            {
                return false;
            }

            if( (code & 0x02) == 0 )
            {
                b0 = 0xE0;
            }
            else
            {
                b0 = 0xF0;
            }
            if( !SafeSendBytes( 50, b0, 25, data ) )
            {
                return false;
            }

            if( (code & 0x04) == 0 )
            {
                b0 = 0xE0;
            }
            else
            {
                b0 = 0xF0;
            }
            if( !SafeSendBytes( 50, b0, 26, data ) )
            {
                return false;
            }

            if( (code & 0x08) == 0 )
            {
                b0 = 0xE0;
            }
            else
            {
                b0 = 0xF0;
            }
            if( !SafeSendBytes( 50, b0, 27, data ) )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends three nibbles in order, four frames each, so twelve frames in all; the first
        /// failure stops the remaining frames.
        /// </summary>
        private bool sendData( byte code1, byte code2, byte code3 )
        {
            if( !sendData( code1 ) )
            {
                return false;
            }

            if( !sendData( code2 ) )
            {
                return false;
            }

            if( !sendData( code3 ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes one character followed by one or two digits, such as "F7" or "E12"; any other
        /// length fails without sending anything. F sends 0xF0 and any other first character sends
        /// 0xE0. The number is sent zero-based, so "E12" gives 12 - 1 = 11, and a number of 0 wraps
        /// to 255 through byte arithmetic.
        /// </summary>
        private bool sendFault( string fault )
        {
            if( fault.Length != 2 && fault.Length != 3 )
            {
                return false;
            }

            byte b0;
            if( fault[0] == 'F' )
            {
                b0 = 0xF0;
            }
            else
            {
                b0 = 0xE0;
            }


            byte num = (byte)(fault[1] - '0');
            if( fault.Length == 3 )
            {
                num *= 10;
                num += (byte)(fault[2] - '0');
            }
            num--;

            byte[] data = new byte[8];

            return SafeSendBytes( 200, b0, num, data );
        }
        #endregion Serial Methods

        #region Commands

        /// <summary>
        /// Sends one B0/00 frame and does not decode the reply, so success only shows that the
        /// device answered with its address. checkAlphaPort uses this as its probe.
        /// </summary>
        public bool GetInfo()
        {
            byte[] data = new byte[8];

            if( !safeOpen() )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xB0, 0x00, data ) )
            {
                return false;
            }

            safeClose();

            return true;
        }

        /// <summary>
        /// StartCai and EndCai both do exactly what ClearFaults does.
        /// </summary>
        public bool StartCai()
        {
            return ClearFaults();
        }

        public bool EndCai()
        {
            return ClearFaults();
        }

        /// <summary>
        /// Sends three frames in a fixed order: F0/16, then B0/00, whose reply byte 2 is decoded,
        /// then E0/16. The shared data buffer is decoded before the last frame overwrites it.
        /// </summary>
        public bool ReadMain()
        {
            byte[] data = new byte[8];

            if( !safeOpen() )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xF0, 0x16, data ) )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xB0, 0x00, data ) )
            {
                return false;
            }

            DC = ((data[2] & 0x20) == 0x20) ? 0 : 1;
            Monitor = ((data[2] & 0x10) == 0x10) ? 0 : 1;

            // The low nibble is read as one-hot: 0x01, 0x02, 0x04 and 0x08 map to selector 1 to 4,
            // while 0 or a mixed pattern such as 0x03 gives 0.
            switch( data[2] & 0x0F )
            {
                case 0x00:
                    Selector = 0;
                    break;

                case 0x01:
                    Selector = 1;
                    break;

                case 0x02:
                    Selector = 2;
                    break;

                case 0x04:
                    Selector = 3;
                    break;

                case 0x08:
                    Selector = 4;
                    break;

                default:
                    Selector = 0;
                    break;
            }

            if( !SafeSendBytes( 200, 0xE0, 0x16, data ) )
            {
                return false;
            }

            safeClose();

            return true;
        }

        /// <summary>
        /// Uses the same three-frame pattern as ReadMain, with 0x17 as the second byte.
        /// </summary>
        public bool ReadExternal()
        {
            byte[] data = new byte[8];

            if( !safeOpen() )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xF0, 0x17, data ) )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xB0, 0x00, data ) )
            {
                return false;
            }

            PC1 = ((data[2] & 0x08) == 0x08) ? 1 : 0;
            PC2 = ((data[2] & 0x10) == 0x10) ? 1 : 0;
            // Example: byte 2 = 0x1A has 0x08 and 0x10 set, so PC1 and PC2 are both 1, and its low
            // bits are 0x02, so Voltage is 12.
            switch( data[2] & 0x07 )
            {
                case 0x01:
                    Voltage = 5;
                    break;

                case 0x02:
                    Voltage = 12;
                    break;

                case 0x04:
                    Voltage = 24;
                    break;

                default:
                    Voltage = 5;
                    break;
            }

            if( !SafeSendBytes( 200, 0xE0, 0x17, data ) )
            {
                return false;
            }

            safeClose();

            return true;
        }

        public bool SetSelector( int selector )
        {
            if( !safeOpen() )
            {
                return false;
            }

            // Not Valid

            return true;
        }

        /// <summary>
        /// Sends the low 16 bits of process most significant first: 6 for a one, 5 for a zero, with
        /// 7 between bits, framed by 1,3,7 before and 3,2,0 after. The first failed frame fails it.
        /// </summary>
        public bool SetProcess( int process )
        {
            if( !safeOpen() )
            {
                return false;
            }

            // Setup selector
            if( !sendData( 0x01, 0x03, 0x07 ) )
            {
                return false;
            }

            // In all, 3 + 16 + 15 + 3 = 37 nibbles are sent, or 148 frames, each waiting for its
            // own reply.
            for( int i = 0; i < 16; i++ )
            {
                bool bResult;
                // Shifting left by i moves bit 15-i into bit 0x8000, so bits go out most
                // significant first. Example: 0x8001 sends 6, then fourteen 5s, then 6.
                if( ((process << i) & 0x8000) == 0x8000 )
                {
                    bResult = sendData( 0x06 );
                }
                else
                {
                    bResult = sendData( 0x05 );
                }
                if( !bResult || ((i < 15) && !sendData( 0x07 )) )
                {
                    return false;
                }
            }
            if( !sendData( 0x03, 0x02, 0x00 ) )
            {
                return false;
            }

            safeClose();

            return true;
        }

        public bool ClearFaults()
        {
            byte[] data = new byte[8];

            if( !safeOpen() )
            {
                return false;
            }

            if( !SafeSendBytes( 200, 0xC0, 0x00, data ) )
            {
                return false;
            }

            safeClose();

            return true;
        }

        public bool SendFaults( string faults )
        {
            if( !safeOpen() )
            {
                return false;
            }

            // Faults are comma separated; empty entries are skipped, so "" or "," sends nothing
            // and succeeds. The first bad entry aborts and closes the port.
            string[] fault = faults.Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
            foreach( var f in fault )
            {
                if( !sendFault( f ) )
                {
                    safeClose();
                    return false;
                }
            }

            safeClose();

            return true;
        }

        #endregion Commands

        #endregion Methods
    }
}
