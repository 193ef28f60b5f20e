using System;
using System.Threading;
using System.IO.Ports;
using CalveRel.Trainer;

namespace CalveRel
{
    /// <summary>
    /// Talks to one 130E trainer: port 0 is the trainer on USB, through TrainerDevice; any other
    /// port is a serial port. Every command opens the device, exchanges frames of address, count
    /// and three bytes, and closes it again.
    /// </summary>
    class TrainerInterface
    {
        #region Variables

        private int Address { get; set; }
        private SerialPort SerialDevice { get; set; }
        private TrainerDevice UsbDevice { get; set; }

        public int Neg { get; set; }
        public int Pos { get; set; }
        public int AC1 { get; set; }
        public int DC1 { get; set; }
        public int AC2 { get; set; }
        public int DC2 { get; set; }
        public int SP3 { get; set; }
        public int AC3 { get; set; }
        public int DC3 { get; set; }
        public int Channel { get; set; }
        public int Model { get; set; }
        public int SubModel { get; set; }
        public int VersionEx { get; set; }

        // Switch names in the order of their bits, 0x01 to 0x20; the Ex commands call 0x10 AC3.
        private static readonly string[] Switches = { "ac1", "dc1", "ac2", "dc2", "sp3", "dc3" };
        private static readonly string[] SwitchesEx = { "ac1", "dc1", "ac2", "dc2", "ac3", "dc3" };

        #endregion Variables

        #region Constructor

        public TrainerInterface( int port, int address )
        {
            Address = address;

            if( port == 0 )
            {
                UsbDevice = new TrainerDevice();
                return;
            }

            // The serial settings are AlphaInterface's.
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

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Port 0 only: finds the trainer of this model on USB that answers the address.
        /// </summary>
        public bool FindTrainerDevice( int model, int address )
        {
            return UsbDevice.FindTrainerDevice( model, address );
        }

        #region Serial Methods

        /// <summary>
        /// Frame is address, count, b0, b1, b2. The 4-byte answer must echo the address, except
        /// for frames sent to address 0. The times are stretched by the plustime setting.
        /// </summary>
        private bool serialSendBytes( byte address, byte count, byte b0, byte b1, byte b2, byte[] rxData )
        {
            try
            {
                SerialDevice.DiscardInBuffer();
                SerialDevice.Write( new byte[] { address, count, b0, b1, b2 }, 0, 5 );

                Thread.Sleep( 100 + Program.WaitTime );

                DateTime start = DateTime.Now;
                while( (SerialDevice.BytesToRead < 4) && ((DateTime.Now - start).TotalMilliseconds < 500 + Program.ReadTime) )
                {
                    Thread.Sleep( 5 );
                }

                bool bResult = SerialDevice.BytesToRead >= 4 && SerialDevice.Read( rxData, 0, 4 ) == 4 && (address == 0 || rxData[0] == address);

                Thread.Sleep( Program.SleepTime );

                return bResult;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the device, exchanges one frame and closes it again, also when the exchange fails.
        /// </summary>
        private bool sendFrame( byte address, byte count, byte b0, byte b1, byte b2, byte[] rxData )
        {
            bool bResult = false;

            if( UsbDevice != null )
            {
                if( UsbDevice.Open() )
                {
                    bResult = UsbDevice.SendBytes( address, count, b0, b1, b2, 4, rxData );
                    UsbDevice.Close();
                }

                return bResult;
            }

            try
            {
                SerialDevice.Open();
                bResult = serialSendBytes( address, count, b0, b1, b2, rxData );
                SerialDevice.Close();
            }
            catch( Exception )
            {
                return false;
            }

            return bResult;
        }

        private bool sendCommand( byte count, char command, byte b1, byte b2, byte[] rxData )
        {
            return sendFrame( (byte)Address, count, (byte)command, b1, b2, rxData );
        }

        private bool sendCommand( byte count, char command, byte b1, byte b2 )
        {
            return sendCommand( count, command, b1, b2, new byte[4] );
        }

        #endregion Serial Methods

        #region Commands

        /// <summary>
        /// Sent to address 0, so any trainer on the port takes the address; it answers with it.
        /// </summary>
        public bool SetAddress( int address )
        {
            byte[] data = new byte[4];

            return sendFrame( 0, 3, (byte)'A', 0xFF, (byte)address, data ) && data[0] == address;
        }

        /// <summary>
        /// Reads the voltages and the switch bits; bit 0x10 fills SP3, or AC3 for GetInfoEx.
        /// </summary>
        public bool GetInfo()
        {
            return readInfo( false );
        }

        public bool GetInfoEx()
        {
            return readInfo( true );
        }

        private bool readInfo( bool ex )
        {
            byte[] data = new byte[4];

            if( !sendCommand( 1, 'I', 0, 0, data ) )
            {
                return false;
            }

            Neg = data[1];
            Pos = data[2];
            AC1 = data[3] & 0x01;
            DC1 = (data[3] >> 1) & 0x01;
            AC2 = (data[3] >> 2) & 0x01;
            DC2 = (data[3] >> 3) & 0x01;
            if( ex )
            {
                AC3 = (data[3] >> 4) & 0x01;
            }
            else
            {
                SP3 = (data[3] >> 4) & 0x01;
            }
            DC3 = (data[3] >> 5) & 0x01;

            return true;
        }

        public bool StartCai()
        {
            return sendCommand( 2, 'C', 1, 0 );
        }

        public bool EndCai()
        {
            return sendCommand( 2, 'C', 0, 0 );
        }

        public bool SetVoltages( int neg, int pos )
        {
            return sendCommand( 3, 'V', (byte)neg, (byte)pos );
        }

        public bool SetSwitches( bool ac1, bool dc1, bool ac2, bool dc2, bool sp3, bool dc3 )
        {
            bool[] on = { ac1, dc1, ac2, dc2, sp3, dc3 };
            byte bits = 0;

            for( int i = 0; i < on.Length; i++ )
            {
                if( on[i] )
                {
                    bits |= (byte)(1 << i);
                }
            }

            return sendCommand( 2, 'S', bits, 0 );
        }

        public bool SetSwitchesEx( bool ac1, bool dc1, bool ac2, bool dc2, bool ac3, bool dc3 )
        {
            return SetSwitches( ac1, dc1, ac2, dc2, ac3, dc3 );
        }

        public bool ChangeSwitch( string name, int value )
        {
            return changeSwitch( Switches, name, value );
        }

        public bool ChangeSwitchEx( string name, int value )
        {
            return changeSwitch( SwitchesEx, name, value );
        }

        /// <summary>
        /// Reads the switch bits, sets (value not 0) or clears the named one and writes them back.
        /// Names match case-insensitively; an unknown name fails.
        /// </summary>
        private bool changeSwitch( string[] names, string name, int value )
        {
            int bit = Array.IndexOf( names, name.ToLower() );
            byte[] data = new byte[4];

            if( bit < 0 || !sendCommand( 1, 'I', 0, 0, data ) )
            {
                return false;
            }

            byte bits = (value != 0) ? (byte)(data[3] | (1 << bit)) : (byte)(data[3] & ~(1 << bit));

            return sendCommand( 2, 'S', bits, 0 );
        }

        /// <summary>
        /// Faults are comma separated and parse as AlphaInterface's: a letter, 'F' sending 1 and
        /// any other 0, then one or two digits sent zero-based. The first bad entry fails.
        /// </summary>
        public bool SendFaults( string faults )
        {
            foreach( string fault in faults.Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                if( fault.Length != 2 && fault.Length != 3 )
                {
                    return false;
                }

                int num = fault[1] - '0';
                if( fault.Length == 3 )
                {
                    num = num * 10 + (fault[2] - '0');
                }

                if( !sendCommand( 3, 'F', (byte)((fault[0] == 'F') ? 1 : 0), (byte)(num - 1) ) )
                {
                    return false;
                }
            }

            return true;
        }

        public bool SetAux( int aux )
        {
            return sendCommand( 2, 'U', (byte)aux, 0 );
        }

        public bool SetBncs( int input, int output )
        {
            return sendCommand( 3, 'B', (byte)input, (byte)output );
        }

        public bool SetSpeaker( int speaker )
        {
            return sendCommand( 2, 'P', (byte)speaker, 0 );
        }

        /// <summary>
        /// The reading comes back high byte first.
        /// </summary>
        public bool ReadChannel( int pc, int channel )
        {
            byte[] data = new byte[4];

            if( !sendCommand( 3, 'R', (byte)pc, (byte)channel, data ) )
            {
                return false;
            }

            Channel = (data[1] << 8) | data[2];

            return true;
        }

        public bool ReadModel()
        {
            byte[] data = new byte[4];

            if( !sendCommand( 1, 'M', 0, 0, data ) )
            {
                return false;
            }

            Model = data[1];
            SubModel = data[2];
            VersionEx = data[3];

            return true;
        }

        #endregion Commands

        #endregion Methods
    }
}
