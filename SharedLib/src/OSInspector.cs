/*
 * Reports whether the running Windows is Vista or older by reading the OS version: any major below
 * 6 counts, and major 6 counts only with minor 0, so 6.1 and later do not.
 */
using System;

namespace SharedLib
{
    public static class OSInspector
    {
        public static bool IsVistaOrPrior
        {
            get
            {
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;

                if (majorVersion < 6)
                {
                    return true;
                }
                else if (majorVersion == 6)
                {
                    return (minorVersion < 1);
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
