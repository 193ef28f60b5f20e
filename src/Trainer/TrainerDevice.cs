/*
 * Finds a USB HID trainer among the present HID interfaces by matching vendor and product text in
 * each interface path, then exchanges fixed 17-byte reports with it. Both search methods enumerate
 * interfaces with SetupDi and resolve each path through GetDevicePath. For each match they call
 * Open, probe the device with SetAddress or CheckAddress (both built on SendBytes), then Close.
 * The found path stays in DevicePath but the stream is left closed, so callers must call Open
 * again before sending.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.IO;

namespace CalveRel.Trainer {

    public class TrainerDevice : HIDDevice
    {
        /// <summary>
        /// Set by the search methods to the most recently matched interface path; Open reads it.
        /// </summary>
        string DevicePath { get; set; }
        IntPtr HidHandle { get; set; }
        /// <summary>
        /// Non-null exactly while the device is open; IsOpen, Open and Close all test it.
        /// </summary>
        FileStream HidStream { get; set; }

        /// <summary>
        /// Cleared at the start of each search, then filled with every enumerated device path
        /// followed by a semicolon, whether or not it matched.
        /// </summary>
        public string ErrorText
        {
            get;
            set;
        }

        private static string GetDevicePath(IntPtr hInfoSet, ref Win32Usb.DeviceInterfaceData oInterface)
        {
            // The first call passes no buffer only to learn the required size; it reports false
            // when the buffer is too small, so the real detail request happens only in that
            // branch.
            UInt32 uRequiredLength = 0;
            if (!Win32Usb.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref uRequiredLength, IntPtr.Zero))
            {
                Win32Usb.DeviceInterfaceDetailData oDetail = new Win32Usb.DeviceInterfaceDetailData();

                oDetail.Size = 5; // hardcode to 5 for 32-bit environment

                if (Win32Usb.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, uRequiredLength, ref uRequiredLength, IntPtr.Zero))
                    return oDetail.DevicePath;
            }

            // Reached when the size query unexpectedly succeeds or the detail request fails.
            return null;
        }


        public bool IsOpen
        {
            get
            {
                return (HidStream != null);
            }
        }

        public TrainerDevice()
        {
            HidHandle = Win32Usb.InvalidHandleValue;
            HidStream = null;
        }

        public bool SetAddress(int address)
        {
            byte[] rxData = new byte[32];

            bool bSuccess = SendBytes(0, 3, 0x41, 0xFF, (byte)address, 2, rxData);

            // rxData[0] holds byte 1 of the reply, and the address was cast to byte when sent, so
            // a value above 255 never matches; 256 sends 0 but compares against 256 and fails.
            if (rxData[0] != address)
                bSuccess = false;

            return bSuccess;
        }

        public bool AddressTrainerDevice(int model, int address)
        {
            Int32 idVendor = 0x0E64;
            Int32 idProduct = model;

            ErrorText = "";

            // With model 0 only the vendor part is matched, so any product of that vendor
            // qualifies; model 0x10 instead gives "vid_0e64&pid_0010".
            string szDevicePid = String.Format("vid_{0:x4}", idVendor);

            if (model != 0)
                szDevicePid = String.Format("vid_{0:x4}&pid_{1:x4}", idVendor, idProduct);

            Guid oGuid;
            Win32Usb.HidD_GetHidGuid(out oGuid);
            IntPtr hInfoSet = Win32Usb.SetupDiGetClassDevs(ref oGuid, null, IntPtr.Zero, (Win32Usb.DIGCF.PRESENT | Win32Usb.DIGCF.INTERFACEDEVICE));

            try
            {
                Win32Usb.DeviceInterfaceData oInterface = new Win32Usb.DeviceInterfaceData();
                // SetupDiEnumDeviceInterfaces requires Size to hold the structure size before it
                // fills the structure.
                oInterface.Size = Marshal.SizeOf(oInterface);
                // The loop ends at the first index for which no interface is returned.
                for (int index = 0; Win32Usb.SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref oGuid, (uint)index, ref oInterface); index++)
                {
                    string szDevicePath = GetDevicePath(hInfoSet, ref oInterface);
                    ErrorText += szDevicePath + ";";

                    if (szDevicePath.IndexOf(szDevicePid) >= 0)
                    {
                        DevicePath = szDevicePath;
                        // Found candidate
                        if (Open())
                        {
                            if (SetAddress(address))
                            {
                                // Found trainer
                                Close();
                                // The stream is closed, but DevicePath still names the device, so
                                // a later Open reconnects to it.
                                return true;
                            }
                            else
                            {
                                Close();
                            }
                        }
                    }
                }
            }
            finally
            {
                // Release system resources when you are finished
                Win32Usb.SetupDiDestroyDeviceInfoList(hInfoSet);
            }

            return false;
        }


        /// <summary>
        /// Sends a two-byte payload, 0x4B and 0x4C, to the given address; 0x58 is written into the
        /// report but lies outside the stated count. SendBytes rejects replies from another nonzero
        /// address.
        /// </summary>
        public bool CheckAddress(int address)
        {
            byte[] rxData = new byte[32];
            return SendBytes((byte)address, 0x02, 0x4B, 0x4C, 0x58, 2, rxData);
        }

        public bool FindTrainerDevice(int model, int address)
        {
            Int32 idVendor = 0x0E64;
            Int32 idProduct = model;

            ErrorText = "";

            // Unlike AddressTrainerDevice, the product part is always included, so model 0 matches
            // only pid_0000.
            string szDevicePid = String.Format("vid_{0:x4}&pid_{1:x4}", idVendor, idProduct);

            Guid oGuid;
            Win32Usb.HidD_GetHidGuid(out oGuid);
            IntPtr hInfoSet = Win32Usb.SetupDiGetClassDevs(ref oGuid, null, IntPtr.Zero, (Win32Usb.DIGCF.PRESENT | Win32Usb.DIGCF.INTERFACEDEVICE));

            try
            {
                Win32Usb.DeviceInterfaceData oInterface = new Win32Usb.DeviceInterfaceData();
                oInterface.Size = Marshal.SizeOf(typeof(Win32Usb.DeviceInterfaceData));
                // Enumeration stops at the first missing interface or after 1000 indices,
                // whichever comes first.
                for (int index = 0; index < 1000; index++)
                {
                    bool enumResult = Win32Usb.SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref oGuid, (uint)index, ref oInterface);
                    if (!enumResult)
                        break;

                    string szDevicePath = GetDevicePath(hInfoSet, ref oInterface);
                    ErrorText += szDevicePath + ";";

                    if (szDevicePath.IndexOf(szDevicePid) >= 0)
                    {
                        DevicePath = szDevicePath;
                        // Found candidate
                        if (Open())
                        {
                            if (CheckAddress(address))
                            {
                                // Found trainer
                                Close();
                                return true;
                            }
                            else
                            {
                                Close();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Release system resources when you are finished
                Win32Usb.SetupDiDestroyDeviceInfoList(hInfoSet);
            }

            return false;
        }

        public bool Open()
        {
            // Any existing stream is closed first, so only one stream is held at a time.
            if(HidStream != null)
            {
                HidStream.Close();
                HidStream = null;
            }

            // Share mode 0 asks for exclusive access, and FileMode.Open has the same value as the
            // Win32 OPEN_EXISTING disposition.
            HidHandle = Win32Usb.CreateFile(DevicePath, Win32Usb.GENERIC_READ | Win32Usb.GENERIC_WRITE, 0,
                                        IntPtr.Zero, (uint)FileMode.Open, 0, IntPtr.Zero);
            if (HidHandle == Win32Usb.InvalidHandleValue)
            {
                return false;
            }
            else
            {
                // The stream owns the handle, so closing the stream closes the handle; HidHandle
                // keeps its old value afterwards.
                HidStream = new FileStream(new SafeFileHandle(HidHandle, true), FileAccess.ReadWrite, 17, false);
            }

            return true;
        }

        protected override void Dispose(bool bDisposing)
        {
            Close();
            base.Dispose(bDisposing);
        }

        public void Close()
        {
            if(HidStream != null)
            {
                HidStream.Close();
                HidStream = null;
            }
        }

        /// <summary>
        /// Byte 0 of the report is report ID 0, byte 1 the address, byte 2 the count and bytes 3 to
        /// 5 the payload; the rest stays zero.
        /// </summary>
        public bool SendBytes(byte address, byte txCount, byte b0, byte b1, byte b2, byte rxCount, byte[] rxData)
        {
            int bytesRead;
            byte[] txBytes = new byte[17];
            byte[] rxBytes = new byte[17];

            txBytes[0] = 0;
            txBytes[1] = address;
            txBytes[2] = txCount;
            txBytes[3] = b0;
            txBytes[4] = b1;
            txBytes[5] = b2;

            try
            {
                HidStream.Write(txBytes, 0, 17);
                // Gives the device 100 ms to answer before the read.
                Thread.Sleep(100);
                bytesRead = HidStream.Read(rxBytes, 0, 17);
                if (bytesRead < 17)
                    return false;

                // Address 0 skips this check, which is how SetAddress can read back the address it
                // just assigned.
                if ((address != 0x00) && (rxBytes[1] != address))
                    return false;

                // rxData must hold at least rxCount bytes and rxCount at most 16; with rxCount 2,
                // reply bytes 1 and 2 are copied.
                for (int i = 0; i < rxCount; i++)
                {
                    rxData[i] = rxBytes[i + 1];
                }

                return true;
            }
            catch (Exception)
            {
                // Any I/O failure, including a call while HidStream is null, is reported as false.
                return false;
            }
        }
    }
}
