/*
 * Lists IPv4 TCP connections and listeners with their owning process, like netstat. getstat_tcp
 * fills an unmanaged buffer kept in a field, walks its 24-byte rows and names each PID from one
 * process snapshot; Dispose releases the buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace netstatNET
{
    // One row of the IPv4 TCP table; size is the row count of the whole table.
    public struct statTCPROW_NET
    {
        public int size;
        public string LocalAddr;
        public int LocalPort;
        public string RemoteAddr;
        public int RemotePort;
        public int PID;
        public string ProcessName;
        public string Statestr;
    }

    // Reads the TCP table with owning processes from the IP Helper API.
    public class netstatNET : IDisposable
    {
        [DllImport("iphlpapi.dll")]
        private static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int TableClass, int Reserved);

        private static readonly string[] states = { "", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1", "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB" };
        private IntPtr buffer = IntPtr.Zero;

        public statTCPROW_NET[] getstat_tcp()
        {
            // Starting at 0 makes the call report the needed size, so a buffer left from an
            // earlier call is replaced too.
            int len = 0;
            // AF_INET, TCP_TABLE_OWNER_PID_ALL; grow the buffer while ERROR_INSUFFICIENT_BUFFER.
            while (GetExtendedTcpTable(buffer, ref len, false, 2, 5, 0) == 122)
            {
                // Repeats because the table can grow between sizing and filling; freeing
                // IntPtr.Zero on the first pass does nothing.
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(len);
            }
            // One snapshot of the processes serves every row.
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (Process p in Process.GetProcesses())
            {
                names[p.Id] = p.ProcessName;
            }
            int count = Marshal.ReadInt32(buffer);
            // With no rows the array still holds one default entry, with size 0.
            statTCPROW_NET[] table = new statTCPROW_NET[Math.Max(count, 1)];
            for (int i = 0; i < count; i++)
            {
                // Rows follow the 4-byte count: state, local address, local port, remote address,
                // remote port, PID, 4 bytes each.
                int row = 4 + i * 24;
                table[i].size = count;
                table[i].Statestr = states[Marshal.ReadInt32(buffer, row)];
                table[i].LocalAddr = new IPAddress((uint)Marshal.ReadInt32(buffer, row + 4)).ToString();
                // The port sits big-endian in the first two bytes: 0x01,0xBB gives 1<<8|187 = 443.
                table[i].LocalPort = Marshal.ReadByte(buffer, row + 8) << 8 | Marshal.ReadByte(buffer, row + 9);
                table[i].RemoteAddr = new IPAddress((uint)Marshal.ReadInt32(buffer, row + 12)).ToString();
                table[i].RemotePort = Marshal.ReadByte(buffer, row + 16) << 8 | Marshal.ReadByte(buffer, row + 17);
                table[i].PID = Marshal.ReadInt32(buffer, row + 20);
                string name;
                // A PID missing from the snapshot gets an empty name.
                table[i].ProcessName = names.TryGetValue(table[i].PID, out name) ? name : "";
            }
            return table;
        }

        public void Dispose()
        {
            // Zeroing the field makes a second Dispose free nothing.
            Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
        }
    }
}
