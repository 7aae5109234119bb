/*
 * Checks DriveReader.ReadAll and MainForm against machines built with Machine. The tests cover
 * which disks are listed and how they are labeled, how ATA tables and NVMe health pages become
 * readings, and which rating and reason each set of readings gets. Parallel runs are off because
 * Machine.Use sets STUB_MACHINE for the whole process.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenneRia.Tests
{
    public class Tests
    {
        static (int, string)[] Rated(Machine m) { return m.Read().Select(d => (d.Rating, d.Why)).ToArray(); }

        [Fact]
        public void DiskList()
        {
            // Disks are declared out of order, and disk 1, the only one on bus 7, is dropped, so
            // the rest come back sorted by number. Health 5 reads as -1, and 500,107,862,016 bytes
            // shows as 500.1 GB.
            var l = new Machine().Disk(3, 8, 4, 1).Disk(0, 17, 0, 2).Disk(1, 7, 3).Disk(2, 11, 3, 5, 500107862016).Read();

            Assert.Equal(new[] { 0, 2, 3 }, l.Select(d => d.Num));
            Assert.Equal(new[] { "NVMe SSD", "SATA HDD", "RAID SSD" }, l.Select(d => d.Bus + " " + d.Kind));
            Assert.Equal(new[] { 2, -1, 1 }, l.Select(d => d.WinHealth));
            Assert.Equal("Model 2", l[1].Model);
            Assert.Equal(500.1, l[1].SizeGB, 1);
        }

        [Fact]
        public void AtaSmart()
        {
            // disk 1's table comes first and must not be taken for disk 0's
            var l = new Machine().Disk(0, 11, 4).Disk(1, 11, 3)
                .Ata(1, true, 5, 100, 7, 231, 50, 0)
                .Ata(0, false, 5, 100, 2, 9, 100, 0x100002EE0, 12, 100, 1500, 194, 40, 0x2D001426,
                     197, 100, 1, 198, 100, 3, 177, 90, 0, 233, 0, 0, 231, 70, 0)
                .Read();

            // Hours of 12000 is 0x2EE0, with the 1 in byte 4 of raw 0x100002EE0 ignored. The
            // temperature of 38 is the low raw byte 0x26 of 0x2D001426. LifeLeft of 70 is
            // attribute 231's current value, not 177's 90 or 233's 0.
            var d = l[0];
            Assert.True(d.Smart);
            Assert.Equal(new long[] { 2, 12000, 1500, 38, 1, 3, 70 },
                         new long[] { d.Realloc, d.Hours, d.Cycles, d.TempC, d.Pending, d.Uncorr, d.LifeLeft });
            Assert.False(d.PredictFail);
            // Disk 1, media type 3, keeps LifeLeft at -1 despite attribute 231 at 50, and its set
            // PredictFailure flag supplies its reason.
            Assert.Equal((7L, -1, true), (l[1].Realloc, l[1].LifeLeft, l[1].PredictFail));
            Assert.Equal("الهارد نفسه بيبلّغ إنه قرّب يبوظ", l[1].Why);
        }

        [Fact]
        public void Nvme()
        {
            var d = new Machine().Disk(0, 17, 4)
                .Log(0, crit: 0, kelvin: 310, spare: 90, thr: 10, used: 12, written: 2000000, cycles: 150, hours: 1200)
                .Read()[0];

            Assert.True(d.Smart);
            // 310 kelvin gives 37 °C, and 12 percent used leaves 88 left.
            Assert.Equal(new long[] { 37, 90, 10, 88, 150, 1200, 0 },
                         new long[] { d.TempC, d.Spare, d.SpareThr, d.LifeLeft, d.Cycles, d.Hours, d.MediaErr });
            Assert.Equal(1.024, d.WrittenTB, 3);
            Assert.Equal((3, "مفيش أي علامات تعب"), (d.Rating, d.Why));
        }

        [Fact]
        public void Window()
        {
            // Disk 0 has Windows health 2 but no drive table, so its temperature cell stays blank
            // while its row is still red. Disk 1's temperature of 35 fills cell 5.
            new Machine().Disk(0, 11, 3, 2).Disk(1, 11, 3).Ata(1, false, 194, 100, 35).Use();

            using (var f = new MainForm())
            {
                var rows = f.Controls.OfType<ListView>().Single().Items;
                Assert.Equal(2, rows.Count);
                Assert.Equal(Color.Red, rows[0].BackColor);
                Assert.Equal("ويندوز شايف إن الهارد فيه مشكلة", rows[0].SubItems[10].Text);
                Assert.Equal("", rows[0].SubItems[5].Text);
                Assert.Equal("35 °C", rows[1].SubItems[5].Text);
                Assert.Equal(Color.LightGreen, rows[1].BackColor);
                Assert.Equal(!DriveReader.IsAdmin(), f.Controls.OfType<Label>().Any());
            }
        }

        [Fact]
        public void RatingRules()
        {
            var m = new Machine()
                .Disk(0, 11, 3, 2).Disk(1, 11, 3, 1)
                .Disk(2, 11, 3, 1).Ata(2, false)
                .Disk(3, 11, 3).Ata(3, false, 197, 100, 1)
                .Disk(4, 11, 3).Ata(4, false, 5, 100, 101)
                .Disk(5, 11, 4).Ata(5, false, 231, 79, 0)
                .Disk(6, 11, 3).Ata(6, false, 9, 100, 15000)
                .Disk(7, 11, 3).Ata(7, false, 9, 100, 14999)
                .Disk(8, 11, 4, 2).Ata(8, false, 5, 100, 5);

            // Health 1 alone rates -1 unless a drive table was read, while health 2 rates 0 even
            // without one and wins over reallocated sectors. 15000 hours is rated 2, 14999 still
            // rates 3, and an SSD's attribute 231 at 79 rates 2.
            Assert.Equal(new[] {
                (0, "ويندوز شايف إن الهارد فيه مشكلة"), (-1, ""),
                (1, "ويندوز مدّي تحذير على الهارد"),
                (0, "فيه قطاعات تالفة مش متصلّحة"),
                (0, "قطاعات تالفة كتير"),
                (2, "استعمال عادي"),
                (2, "اشتغل ساعات كتير"),
                (3, "مفيش أي علامات تعب"),
                (0, "ويندوز شايف إن الهارد فيه مشكلة") }, Rated(m));
        }

        [Fact]
        public void NvmeRatingRules()
        {
            var m = new Machine()
                .Disk(0, 17, 4).Log(0, crit: 0x02)
                .Disk(1, 17, 4).Log(1, crit: 0x04)
                .Disk(2, 17, 4).Log(2, spare: 5, thr: 10)
                .Disk(3, 17, 4).Log(3, spare: 0, thr: 0)
                .Disk(4, 17, 4).Log(4, mediaErr: 11)
                .Disk(5, 17, 4).Log(5, mediaErr: 1)
                .Disk(6, 17, 4).Log(6, used: 120)
                .Disk(7, 17, 4).Log(7, used: 40);

            // Critical-warning bit 0x02 rates 1 and 0x04 rates 0. Spare below its threshold rates
            // 0, but 0 against 0 does not. 11 media errors rate 0 and one rates 1. 120 percent
            // used rates 0, and 40 rates 1.
            Assert.Equal(new[] {
                (1, "الهارد سجّل حرارة عالية قبل كده"),
                (0, "الهارد مدّي تحذير خطير"),
                (0, "المساحة الاحتياطية خلصت"),
                (3, "مفيش أي علامات تعب"),
                (0, "فيه أخطاء كتير في البيانات"),
                (1, "فيه أخطاء في البيانات"),
                (0, "الـ SSD استهلك أكتر من نص عمره"),
                (1, "الـ SSD استهلك جزء كبير من عمره") }, Rated(m));
        }
    }
}
