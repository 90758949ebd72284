using System;
using System.Runtime.InteropServices;
using Resources;

namespace Calculator;

internal static partial class HardwareFingerprint
{
    /// <summary>
    /// 'RSMB': the raw SMBIOS firmware table provider.
    /// </summary>
    private const uint SmbiosProvider = 0x52534D42;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, byte[] firmwareTableBuffer, uint bufferSize);

    /// <summary>
    /// The board serial from the SMBIOS tables, else the system serial. Placeholder serials that
    /// vendors leave in the tables (InvalidSerials) count as none. Gives empty when neither is
    /// usable or the tables cannot be read.
    /// </summary>
    private static string ReadHardwareSerial()
    {
        try
        {
            uint size = GetSystemFirmwareTable(SmbiosProvider, 0, null, 0);
            if (size <= 8)
            {
                return Strings.q();
            }

            byte[] table = new byte[size];
            if (GetSystemFirmwareTable(SmbiosProvider, 0, table, size) != size)
            {
                return Strings.q();
            }

            // Structure type 2 is the base board and type 1 the system; both keep the serial
            // number's string index at offset 7.
            foreach (byte type in new byte[] { 2, 1 })
            {
                string serial = Clean(ReadSmbiosString(table, type, 7));
                if (serial.Length > 0 && Array.FindIndex(InvalidSerials, s => string.Equals(s, serial, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    return serial;
                }
            }
        }
        catch
        {
        }

        return Strings.q();
    }

    /// <summary>
    /// Walks the structures after the 8-byte raw header. Each one has its formatted area (type,
    /// length, handle, fields) followed by its strings, each NUL-terminated, the set ending with
    /// an extra NUL. String indexes start at 1; 0 means no string.
    /// </summary>
    private static string ReadSmbiosString(byte[] table, byte type, int offset)
    {
        int position = 8;
        while (position + 4 <= table.Length)
        {
            byte structureType = table[position];
            int length = table[position + 1];
            if (length < 4)
            {
                break;
            }

            int stringsStart = position + length;
            int end = stringsStart;
            while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0))
            {
                end++;
            }

            if (structureType == type && length > offset)
            {
                int index = table[position + offset];
                int start = stringsStart;
                for (int i = 1; index > 0 && start < end; i++)
                {
                    int stop = Array.IndexOf(table, (byte)0, start);
                    if (stop < 0 || stop > end)
                    {
                        stop = end;
                    }

                    if (i == index)
                    {
                        return System.Text.Encoding.ASCII.GetString(table, start, stop - start);
                    }

                    start = stop + 1;
                }

                return Strings.q();
            }

            // Type 127 ends the table.
            if (structureType == 127)
            {
                break;
            }

            position = end + 2;
        }

        return Strings.q();
    }
}
