/*
 * Share kinds as integers, with Special set in the sign bit.
 */
using System;

namespace SharedLib
{
    [Flags]
    public enum ShareType
    {
        Disk = 0x00000000,
        Printer = 0x00000001,
        Device = 0x00000002,
        IPC = 0x00000003,
        Special = unchecked((int)0x80000000),
    }
}
