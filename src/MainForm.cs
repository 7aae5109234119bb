/*
 * Shows every disk from DriveReader.ReadAll as one row of a right-to-left details ListView. Each
 * row's readings are formatted through Val and its background is colored by Rating. When the
 * process isn't elevated, a red label above the list asks the user to run it as Administrator.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenneRia
{
    internal class MainForm : Form
    {
        public MainForm()
        {
            Text = "FenneRia - صحة الهاردات";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Size = new Size(1350, 320);

            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            foreach (var c in new[] { "رقم", "الموديل", "السيريال", "المساحة (جيجا)", "النوع", "الحرارة",
                                      "العمر الباقي", "ساعات التشغيل", "مرات التشغيل", "اتكتب عليه (تيرا)", "السبب" })
                lv.Columns.Add(c, c == "السبب" ? 260 : c == "الموديل" || c == "السيريال" ? 160 : 90);
            Controls.Add(lv);

            if (!DriveReader.IsAdmin())
                Controls.Add(new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Color.DarkRed,
                    Text = "شغّل البرنامج كـ Administrator علشان يقدر يقرا بيانات الهارد نفسه" });

            // 0 أحمر  1 أصفر  2 عادي  3 تمام  -1 من غير تقييم
            foreach (var d in DriveReader.ReadAll())
                lv.Items.Add(new ListViewItem(new[] {
                    d.Num.ToString(), d.Model, d.Serial, d.SizeGB.ToString("0.0"), (d.Kind + " " + d.Bus).Trim(),
                    Val(d, d.TempC, "0 °C"), Val(d, d.LifeLeft, "0\\%"), Val(d, d.Hours, "0"),
                    Val(d, d.Cycles, "0"), Val(d, d.WrittenTB, "0.00"), d.Why })
                {
                    // Ratings 2 and -1 both fall through to the default window color, so only 0, 1
                    // and 3 are highlighted.
                    BackColor = d.Rating == 0 ? Color.Red : d.Rating == 1 ? Color.Yellow
                              : d.Rating == 3 ? Color.LightGreen : SystemColors.Window
                });
        }

        // -1, or a disk without drive data, stays blank
        static string Val(Drive d, double v, string f)
        {
            // Ints and longs widen to double here. In the "0\%" format the backslash escapes the
            // percent sign, so a LifeLeft of 70 prints "70%" rather than being multiplied by 100
            // to "7000%".
            return d.Smart && v >= 0 ? v.ToString(f) : "";
        }
    }
}
