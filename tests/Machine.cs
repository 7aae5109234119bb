/*
 * Builds a test machine in a fresh temp folder through chained calls. Disk and Ata append disk,
 * drive-table and failure-status elements to an in-memory XML buffer, while Log writes a 512-byte
 * NVMe health page straight to a PhysicalDriveN file. Use writes the buffer out as wmi.xml and
 * sets STUB_MACHINE, so every Disk and Ata call must come before it; Read calls Use and then
 * DriveReader.ReadAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenneRia.Tests
{
    // A machine folder for the stand-ins (wmi.xml, PhysicalDriveN); STUB_MACHINE points at it.
    class Machine
    {
        /// <summary>
        /// A random name gives each Machine its own folder, so one test's log files never reach
        /// another.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly StringBuilder xml = new StringBuilder("<wmi>");

        public Machine() { Directory.CreateDirectory(dir); }

        public Machine Disk(int num, int bus, int media, int health = 0, long size = 0)
        {
            xml.AppendFormat("<MSFT_PhysicalDisk DeviceId='{0}' FriendlyName=' Model {0} ' SerialNumber='S{0}' Size='{4}' " +
                             "BusType='{1}' MediaType='{2}' HealthStatus='{3}'/>", num, bus, media, health, size);
            return this;
        }

        // an ATA table of (id, current, raw) triples, under the disk's PnP id
        public Machine Ata(int num, bool predict, params long[] attrs)
        {
            // Two leading bytes precede the 12-byte entries: the id, two zero bytes, the current
            // value twice, six raw bytes in BitConverter order, then a zero. On a little-endian
            // machine, (194, 40, 0x2D001426) becomes C2 00 00 28 28 26 14 00 2D 00 00 00.
            var hex = new StringBuilder("10 00");
            for (int i = 0; i < attrs.Length; i += 3)
                hex.AppendFormat(" {0:X2} 00 00 {1:X2} {1:X2} {2} 00", attrs[i], attrs[i + 1],
                    string.Join(" ", BitConverter.GetBytes(attrs[i + 2]).Take(6).Select(b => b.ToString("X2"))));
            // The &amp; entities are needed because the text goes raw into XML. Once parsed for
            // disk 1, the instance name IDE\DISK&VEN_X\4&1_0 differs from PNPDeviceID
            // ide\disk&ven_x\4&1 in case and by its _0 suffix.
            var inst = "IDE\\DISK&amp;VEN_X\\4&amp;" + num + "_0";
            xml.AppendFormat("<Win32_DiskDrive Index='{0}' PNPDeviceID='ide\\disk&amp;ven_x\\4&amp;{0}'/>" +
                             "<MSStorageDriver_FailurePredictData InstanceName='{1}'><VendorSpecific>{2}</VendorSpecific>" +
                             "</MSStorageDriver_FailurePredictData><MSStorageDriver_FailurePredictStatus InstanceName='{1}' " +
                             "PredictFailure='{3}'/>", num, inst, hex, predict);
            return this;
        }

        // NVMe health log page 02h
        public Machine Log(int num, int crit = 0, int kelvin = 300, int spare = 100, int thr = 10, int used = 0,
                           long written = 0, long cycles = 0, long hours = 0, long mediaErr = 0)
        {
            var b = new byte[512];
            b[0] = (byte)crit;
            BitConverter.GetBytes((ushort)kelvin).CopyTo(b, 1);
            b[3] = (byte)spare;
            b[4] = (byte)thr;
            b[5] = (byte)used;
            // The Nvme test expects 2,000,000 of these written units to read as 1.024 TB, that is,
            // 512,000 bytes each.
            BitConverter.GetBytes(written).CopyTo(b, 48);
            BitConverter.GetBytes(cycles).CopyTo(b, 112);
            BitConverter.GetBytes(hours).CopyTo(b, 128);
            BitConverter.GetBytes(mediaErr).CopyTo(b, 160);
            File.WriteAllBytes(Path.Combine(dir, "PhysicalDrive" + num), b);
            return this;
        }

        public Machine Use()
        {
            File.WriteAllText(Path.Combine(dir, "wmi.xml"), xml + "</wmi>");
            Environment.SetEnvironmentVariable("STUB_MACHINE", dir);
            return this;
        }

        public List<Drive> Read() { Use(); return DriveReader.ReadAll(); }
    }
}
