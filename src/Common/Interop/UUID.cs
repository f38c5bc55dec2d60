/*
 * Makes time-based GUIDs from the UTC clock, a random clock sequence and a network adapter's
 * hardware address. EUUID is the base exception type for failures.
 */
using System;
using System.Net.NetworkInformation;

namespace BrilaLix.renviNo.Common.Interop
{
    public static class UUID
    {
        public enum UUIDTYPE
        {
            GLOBAL
        }

        public class EUUID : Exception
        {
            public EUUID(string message) : base(message) { }
        }

        // No network adapter address: a UUID made here would be unique on this machine only.
        public class EUUIDLocalOnly : EUUID
        {
            public EUUIDLocalOnly(string message) : base(message) { }
        }

        private static readonly long sGregorianStart = new DateTime(1582, 10, 15, 0, 0, 0, DateTimeKind.Utc).Ticks;

        // A version 1 UUID: 100 ns intervals since 15 Oct 1582, a random clock sequence and the
        // first network adapter's address.
        public static Guid GenerateUUID(UUIDTYPE type)
        {
            byte[] node = null;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Picks the first adapter that is not loopback and has a six-byte address that is
                // not all zeros.
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && mac.Length == 6
                    && Array.Exists(mac, delegate(byte b) { return b != 0; }))
                {
                    node = mac;
                    break;
                }
            }
            if (node == null)
            {
                // Thrown instead of returning a GUID, so callers can choose a fallback.
                throw new EUUIDLocalOnly("No network adapter address found");
            }
            long time = DateTime.UtcNow.Ticks - sGregorianStart;
            int clockSeq = new Random().Next(0x4000);
            // The low 32 bits of time fill the first field and the next 16 bits the second. The
            // top 12 bits are masked and ORed with 0x1000, so that field's hex starts with 1. A
            // clockSeq of 0x2A5B gives the bytes 0xAA, 0x5B: its high bits are ORed with 0x80.
            return new Guid((int)time, (short)(time >> 32), (short)(((time >> 48) & 0x0FFF) | 0x1000),
                (byte)((clockSeq >> 8) | 0x80), (byte)clockSeq,
                node[0], node[1], node[2], node[3], node[4], node[5]);
        }
    }
}
