/*
 * Holds one disk's identity, drive readings and computed Rating and Why, as returned by
 * DriveReader.ReadAll and shown by MainForm as one row.
 */
namespace FenneRia
{
    internal class Drive
    {
        public int Num;
        public string Model, Serial, Bus, Kind, Why;
        public double SizeGB, WrittenTB;
        public bool Nvme, Ssd, Smart, PredictFail;
        // -1 = no reading
        public int WinHealth, CritWarn, TempC = -1, Spare = -1, SpareThr, LifeLeft = -1, Rating;
        public long Cycles, Hours, MediaErr, Realloc, Pending, Uncorr;
    }
}
