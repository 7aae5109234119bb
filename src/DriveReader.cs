/*
 * Collects a record for each internal physical disk and grades its health. ReadAll lists non-USB
 * disks from the Windows storage WMI namespace and sorts them by disk number. It then fills in
 * drive-reported data: NVMe disks through a storage property query sent to the raw device, and any
 * disk still without data through the ATA failure-prediction classes in root\wmi, matched by PnP
 * id. Each stage catches its own exceptions, so a failing source only leaves that disk's fields
 * unfilled. Rate must run last, because it uses the Smart flag set by the readers to decide which
 * checks apply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace FenneRia
{
    internal static class DriveReader
    {
        // ==================================================== ONLY IOCTL USED
        const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(
            string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(
            SafeFileHandle h, uint code,
            byte[] inBuf, int inSize, byte[] outBuf, int outSize,
            out int ret, IntPtr ov);

        // ==================================================== Admin check
        public static bool IsAdmin()
        {
            try
            {
                var p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ==================================================== READ EVERYTHING
        public static List<Drive> ReadAll()
        {
            var list = new List<Drive>();

            // ---- WHAT WINDOWS ALREADY KNOWS
            try
            {
                var sc = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                using (var s = new ManagementObjectSearcher(sc,
                    new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk")))
                    foreach (ManagementObject o in s.Get())
                    {
                        // A null BusType falls back to 0 rather than throwing, so the disk is kept
                        // with bus shown as "—".
                        int bus = Convert.ToInt32(o["BusType"] ?? 0);
                        if (bus == 7) continue; // USB — not the laptop disk

                        var d = new Drive();
                        // If DeviceId is not numeric, TryParse leaves Num at 0, which can collide
                        // with a real disk 0 in the sort and the PnP lookup.
                        int.TryParse(Convert.ToString(o["DeviceId"]), out d.Num);
                        d.Model  = (Convert.ToString(o["FriendlyName"]) ?? "").Trim();
                        d.Serial = (Convert.ToString(o["SerialNumber"]) ?? "").Trim();
                        // Size in bytes is divided by decimal 1e9, so a 512,110,190,592-byte disk
                        // reports about 512.1 GB.
                        d.SizeGB = Convert.ToDouble(o["Size"] ?? 0) / 1e9;

                        int media = Convert.ToInt32(o["MediaType"] ?? 0); // 3=HDD 4=SSD
                        // NVMe implies Ssd even when MediaType does not report 4.
                        d.Nvme = bus == 17;
                        d.Ssd  = media == 4 || d.Nvme;
                        d.Bus  = d.Nvme ? "NVMe"
                               : bus == 11 ? "SATA" : bus == 8 ? "RAID" : "—";
                        d.Kind = d.Ssd ? "SSD" : media == 3 ? "HDD" : "";

                        int health = Convert.ToInt32(o["HealthStatus"] ?? 5);
                        // Only 0, 1 and 2 are kept. A missing value defaults to 5 and maps to -1,
                        // like any other unknown code.
                        d.WinHealth = health == 0 ? 0 : health == 1 ? 1 : health == 2 ? 2 : -1;

                        list.Add(d);
                    }
            }
            catch { }

            // Sorting by Num before enrichment keeps the output in disk-number order.
            list.Sort((a, b) => a.Num.CompareTo(b.Num));

            // ---- PnP id per disk number (needed to find the right SMART block)
            var pnp = PnpIds();

            // ---- REAL TEMPERATURE + HEALTH from the drive itself
            foreach (var d in list)
            {
                // NVMe
                try { if (d.Nvme) ReadNvme(d); } catch { }

                // SATA / RAID
                try
                {
                    // Runs only when the NVMe read did not set Smart and Win32_DiskDrive gave a
                    // PnP id for this number.
                    if (!d.Smart && pnp.ContainsKey(d.Num))
                        ReadAta(d, pnp[d.Num]);
                }
                catch { }
            }

            // ---- JUDGE
            foreach (var d in list) Rate(d);

            return list;
        }

        // ==================================================== NVMe SMART
        static void ReadNvme(Drive d)
        {
            using (var h = Open(d.Num))
            {
                // Open returns null when neither access mode could open the device, and the disk
                // is then left without drive-reported data.
                if (h == null) return;

                // A 48-byte query header followed by a 512-byte data area. The same array serves
                // as input and output, so the driver's reply overwrites the header.
                var q = new byte[48 + 512];
                Put(q, 0, 50);
                Put(q, 4, 0);
                Put(q, 8, 3);
                Put(q, 12, 2);
                Put(q, 16, 2);
                Put(q, 20, 0);
                Put(q, 24, 40);
                Put(q, 28, 512);

                int ret;
                if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, q, q.Length, out ret, IntPtr.Zero))
                    return;

                // The data offset comes from the reply at byte 24, counted from byte 8. With 40
                // left there, data = 48 and 48 + 192 = 240 fits in 560, so every field read below
                // stays in bounds.
                int data = 8 + BitConverter.ToInt32(q, 24);
                if (data + 192 > q.Length) return;

                d.CritWarn = q[data];
                int t = BitConverter.ToUInt16(q, data + 1);
                // Values of 200 or less are ignored. Otherwise 273 is subtracted, so 318 gives 45
                // °C.
                if (t > 200) d.TempC = t - 273;
                d.Spare    = q[data + 3];
                d.SpareThr = q[data + 4];
                // The byte is a used percentage that can exceed 100, so 110 clamps to 0 rather
                // than -10.
                d.LifeLeft = Math.Max(0, 100 - q[data + 5]);
                // Each counted unit is 512,000 bytes, so 2,000,000 units give 1.024 TB.
                d.WrittenTB= BitConverter.ToUInt64(q, data + 48) * 512000.0 / 1e12;
                d.Cycles   = (long)BitConverter.ToUInt64(q, data + 112);
                d.Hours    = (long)BitConverter.ToUInt64(q, data + 128);
                d.MediaErr = (long)BitConverter.ToUInt64(q, data + 160);
                d.Smart = true;
            }
        }

        // ==================================================== open by number
        static SafeFileHandle Open(int n)
        {
            // Tries read/write access first, then zero access, which can still allow property
            // queries when write access is refused.
            uint[] acc = { 0xC0000000, 0 };
            foreach (var a in acc)
            {
                // Share mode 3 lets other handles keep reading and writing the disk while it is
                // open here.
                var h = CreateFile(@"\\.\PhysicalDrive" + n, a, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (!h.IsInvalid) return h;
                h.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Writes v as 4 bytes at offset at, in the machine's byte order.
        /// </summary>
        static void Put(byte[] b, int at, int v) { BitConverter.GetBytes(v).CopyTo(b, at); }

        // ==================================================== disk number -> PnP id
        static Dictionary<int, string> PnpIds()
        {
            var map = new Dictionary<int, string>();
            try
            {
                // Later rows with the same Index overwrite earlier ones. Ids are uppercased so
                // Same can compare them exactly.
                using (var s = new ManagementObjectSearcher(
                    "SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
                    foreach (ManagementObject o in s.Get())
                        map[Convert.ToInt32(o["Index"])] =
                            (Convert.ToString(o["PNPDeviceID"]) ?? "").ToUpperInvariant();
            }
            catch { }
            return map;
        }

        // ==================================================== ATA/SATA SMART
        static void ReadAta(Drive d, string pnp)
        {
            var sc = new ManagementScope(@"\\.\root\wmi");

            // ---- attribute table
            byte[] v = null;
            using (var s = new ManagementObjectSearcher(sc,
                new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictData")))
                foreach (ManagementObject o in s.Get())
                {
                    // The first matching instance wins. Its VendorSpecific bytes hold the
                    // attribute table.
                    if (!Same(Convert.ToString(o["InstanceName"]), pnp)) continue;
                    v = o["VendorSpecific"] as byte[];
                    break;
                }
            if (v == null) return; // virtual disk / no ATA sensors

            // ---- the drive's own yes/no
            try
            {
                using (var s = new ManagementObjectSearcher(sc,
                    new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictStatus")))
                    foreach (ManagementObject o in s.Get())
                    {
                        if (!Same(Convert.ToString(o["InstanceName"]), pnp)) continue;
                        // No match leaves PredictFail unchanged. A failure in this query does not
                        // stop attribute parsing.
                        d.PredictFail = Convert.ToBoolean(o["PredictFailure"]);
                    }
            }
            catch { }

            // ---- parse 12 byte attributes
            //  [0] id  [3] current value  [5..10] raw(little-endian)
            int ssdLife = -1;

            // wear-level attributes, most preferred first
            var pri = new[] { 231, 202, 233, 177, 169 };
            // 99 is above any index in pri, so the first qualifying wear attribute is always
            // accepted.
            int best = 99;

            // The table starts after a 2-byte header. A partial trailing entry is skipped by the
            // bound check.
            for (int i = 2; i + 12 <= v.Length; i += 12)
            {
                int id = v[i];
                if (id == 0) continue;
                int cur = v[i + 3];

                // 6-byte little-endian count
                long raw = 0;
                // Reads bytes 10 down to 5 so byte 5 ends lowest. Bytes 10 27 00 00 00 00 give
                // 0x2710 = 10000.
                for (int k = 5; k >= 0; k--) raw = (raw << 8) | v[i + 5 + k];
                long raw32 = raw & 0xFFFFFFFFL;

                switch (id)
                {
                    case 5:   d.Realloc  = raw32; break;
                    case 9:   d.Hours    = raw32; break;
                    case 12:  d.Cycles   = raw32; break;
                    // Only the lowest raw byte is used, because higher bytes can carry other
                    // readings.
                    case 194: d.TempC    = (int)(raw & 255); break;
                    case 197: d.Pending  = raw32; break;
                    case 198: d.Uncorr   = raw32; break;
                }

                var hit = Array.IndexOf(pri, id);
                // A lower index in pri replaces an earlier pick. With 177 at 90 followed by 231 at
                // 95, the result is 95 from 231.
                if (d.Ssd && hit >= 0 && hit < best && cur > 0 && cur <= 100)
                {
                    ssdLife = cur;
                    best = hit;
                }
            }

            // With no qualifying attribute this sets -1, which makes Rate skip the wear checks.
            d.LifeLeft = ssdLife;
            d.Smart = true;
        }

        // the WMI instance name is the PnP id followed by "_<n>"
        static bool Same(string inst, string pnp)
        {
            if (string.IsNullOrEmpty(inst) || string.IsNullOrEmpty(pnp)) return false;
            inst = inst.ToUpperInvariant();
            int cut = inst.LastIndexOf('_');
            // cut > 0 keeps a leading underscore. "ABC_0" becomes "ABC".
            if (cut > 0) inst = inst.Substring(0, cut);
            return inst == pnp;
        }

        // ==================================================== JUDGE
        static void Rate(Drive d)
        {
            // Without drive data the rating is 0 only when Windows reports status 2, and -1 means
            // unknown.
            if (!d.Smart)
            {
                d.Rating = d.WinHealth == 2 ? 0 : -1;
                d.Why = d.WinHealth == 2 ? "ويندوز شايف إن الهارد فيه مشكلة" : "";
                return;
            }

            // 0 أحمر  1 أصفر  2 عادي  3 تمام
            int r = 3;
            var why = new List<string>();
            // bad keeps the lowest level seen. Reasons are kept only below level 3, in the order
            // checks run.
            Action<int, string> bad = (lvl, s) =>
            {
                if (lvl < r) r = lvl;
                if (lvl < 3) why.Add(s);
            };

            if (d.WinHealth == 2) bad(0, "ويندوز شايف إن الهارد فيه مشكلة");
            else if (d.WinHealth == 1) bad(1, "ويندوز مدّي تحذير على الهارد");

            if (d.PredictFail) bad(0, "الهارد نفسه بيبلّغ إنه قرّب يبوظ");

            if (d.Nvme)
            {
                // Any bit in mask 0x1D is level 0. Bit 0x02 alone is level 1.
                if ((d.CritWarn & 0x1D) != 0) bad(0, "الهارد مدّي تحذير خطير");
                else if ((d.CritWarn & 0x02) != 0) bad(1, "الهارد سجّل حرارة عالية قبل كده");

                // Requires a positive threshold, so a zero threshold never triggers this check.
                if (d.Spare >= 0 && d.SpareThr > 0 && d.Spare < d.SpareThr)
                    bad(0, "المساحة الاحتياطية خلصت");

                if (d.MediaErr > 10) bad(0, "فيه أخطاء كتير في البيانات");
                else if (d.MediaErr > 0) bad(1, "فيه أخطاء في البيانات");
            }

            if (d.Pending > 0 || d.Uncorr > 0)
                bad(0, "فيه قطاعات تالفة مش متصلّحة");

            // Pending or uncorrectable counts above zero already forced level 0. This adds a
            // reason based on the reallocated count.
            if (d.Realloc > 100) bad(0, "قطاعات تالفة كتير");
            else if (d.Realloc > 0) bad(1, "فيه قطاعات تالفة اتبدّلت");

            // LifeLeft 70 falls into the below-80 band: level 2, and its reason is recorded.
            if (d.LifeLeft >= 0)
            {
                if (d.LifeLeft < 50) bad(0, "الـ SSD استهلك أكتر من نص عمره");
                else if (d.LifeLeft < 65) bad(1, "الـ SSD استهلك جزء كبير من عمره");
                else if (d.LifeLeft < 80) bad(2, "استعمال عادي");
            }
            else if (!d.Ssd && d.Hours >= 15000)
                bad(2, "اشتغل ساعات كتير");

            d.Rating = r;
            // Shows the first recorded reason, which comes from the earliest check that fired, not
            // necessarily the most severe.
            d.Why = why.Count > 0 ? why[0] : "مفيش أي علامات تعب";
        }
    }
}
