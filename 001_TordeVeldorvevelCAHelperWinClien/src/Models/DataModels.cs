/*
 * Defines power-of-two connection-state flags that can be combined, and a struct laid out like the
 * Win32 COPYDATASTRUCT for passing data between windows.
 */
using System;
using System.Runtime.InteropServices;

namespace TordeVel.dorvevel.CAHelper.WinClient.Models
{
    public enum ConnectionState : int
    {
        INTERNET_CONNECTION_MODEM = 1,
        INTERNET_CONNECTION_LAN = 2,
        INTERNET_CONNECTION_PROXY = 4,
        INTERNET_RAS_INSTALLED = 16,
        INTERNET_CONNECTION_OFFLINE = 32,
        INTERNET_CONNECTION_CONFIGURED = 64
    }
    public struct WndProcDataStruct
    {
        public IntPtr dwData;
        public int cbData;
        /// <summary>
        /// lpData is marshalled as a pointer to an ANSI string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string lpData;
    }
}
