// Stand-in for the Windows SetupAPI, HID and CreateFile calls that TrainerDevice makes; the real
// ones are not on this machine. The device interfaces are the entries of the folder "usb" in the
// working directory (stubs/devices.py links a trainer there), and an entry's path is its
// DevicePath. Only the members TrainerDevice uses are here.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CalveRel.Trainer
{
    public class Win32Usb
    {
        public const uint GENERIC_READ = 0x80000000;
        public const uint GENERIC_WRITE = 0x40000000;
        public static readonly IntPtr InvalidHandleValue = new IntPtr( -1 );

        [Flags]
        public enum DIGCF
        {
            PRESENT = 0x02,
            INTERFACEDEVICE = 0x10
        }

        public struct DeviceInterfaceData
        {
            public int Size;
            public int Index;
        }

        public struct DeviceInterfaceDetailData
        {
            public int Size;
            public string DevicePath;
        }

        public static void HidD_GetHidGuid( out Guid gHid )
        {
            gHid = Guid.Empty;
        }

        /// <summary>
        /// The info set is the sorted list of the entries of "usb", held behind a GCHandle until
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        public static IntPtr SetupDiGetClassDevs( ref Guid gClass, string strEnumerator, IntPtr hParent, DIGCF nFlags )
        {
            string[] entries = Directory.Exists( "usb" ) ? Directory.GetFileSystemEntries( "usb" ) : new string[0];
            Array.Sort( entries );
            return GCHandle.ToIntPtr( GCHandle.Alloc( entries ) );
        }

        public static bool SetupDiEnumDeviceInterfaces( IntPtr lpDeviceInfoSet, uint nDeviceInfoData, ref Guid gClass, uint nIndex, ref DeviceInterfaceData oInterfaceData )
        {
            oInterfaceData.Index = (int)nIndex;
            return nIndex < entries( lpDeviceInfoSet ).Length;
        }

        public static bool SetupDiGetDeviceInterfaceDetail( IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, IntPtr lpDeviceInterfaceDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData )
        {
            nRequiredSize = (uint)entries( lpDeviceInfoSet )[oInterfaceData.Index].Length;
            return false;
        }

        public static bool SetupDiGetDeviceInterfaceDetail( IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, ref DeviceInterfaceDetailData oDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData )
        {
            oDetailData.DevicePath = entries( lpDeviceInfoSet )[oInterfaceData.Index];
            return true;
        }

        public static int SetupDiDestroyDeviceInfoList( IntPtr lpInfoSet )
        {
            GCHandle.FromIntPtr( lpInfoSet ).Free();
            return 1;
        }

        /// <summary>
        /// Opens the path read/write and hands its handle over: the FileStream that opened it lets
        /// go of it. InvalidHandleValue when the open fails. Mono's FileStream does not close a
        /// handle it is given, so the handle stays open until its SafeFileHandle is finalized, and
        /// the share mode is not enforced, or the next open would fail.
        /// </summary>
        public static IntPtr CreateFile( string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile )
        {
            try
            {
                FileStream stream = new FileStream( lpFileName, (FileMode)dwCreationDisposition, FileAccess.ReadWrite, FileShare.ReadWrite );
                IntPtr handle = stream.SafeFileHandle.DangerousGetHandle();
                stream.SafeFileHandle.SetHandleAsInvalid();
                GC.SuppressFinalize( stream );
                return handle;
            }
            catch( Exception )
            {
                return InvalidHandleValue;
            }
        }

        private static string[] entries( IntPtr lpDeviceInfoSet )
        {
            return (string[])GCHandle.FromIntPtr( lpDeviceInfoSet ).Target;
        }
    }
}
