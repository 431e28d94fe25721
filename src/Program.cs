/*
 * Applies a binary patch file kept beside the executable to a disc image the user picks, and
 * writes the result as a new image in the same folder. The constructor builds a fixed
 * right-to-left dialog; picking a file enables the apply button, which calls Run. Run does all the
 * work on a BackgroundWorker: it reads the patch header, checks the image's length and MD5, copies
 * the image, overwrites regions from compressed records, then checks the copy's MD5. Each stage's
 * progress shares one 0–1000 bar, and any exception ends in an error box that re-enables file
 * picking.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

class Patcher : Form
{
    Label info, status;
    ProgressBar bar;
    Button pick, go;
    /// <summary>
    /// Set only by the file dialog; Run assumes it is non-null because the apply button stays
    /// disabled until a file is chosen.
    /// </summary>
    string isoPath;
    /// <summary>
    /// Resolved against the executable's folder rather than the current directory, so launching
    /// from elsewhere still finds the patch.
    /// </summary>
    string patchPath = 
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenchu3_ar.patch");

    Patcher()
    {
        Text = "تعريب Tenchu: Wrath of Heaven — سليم";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Tahoma", 10f);
        ClientSize = new Size(580, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 14, 16);
        ForeColor = Color.White;

        var title = new Label {
            Text = "تعريب سليم — Tenchu: Wrath of Heaven",
            Font = new Font("Tahoma", 15f, FontStyle.Bold),
            ForeColor = Color.FromArgb(230, 60, 60),
            AutoSize = false, Size = new Size(540, 40), Location = new Point(20, 15),
            TextAlign = ContentAlignment.MiddleCenter };
        info = new Label {
            Text = "اختر ملف اللعبة الأصلي (النسخة الأمريكية SLUS-20397) بصيغة ISO.\n"
                 + "سيُنشأ ملف جديد معرَّب بجانبه، والملف الأصلي لا يُمس.",
            AutoSize = false, Size = new Size(540, 60), Location = new Point(20, 65),
            TextAlign = ContentAlignment.MiddleCenter };
        pick = new Button {
            Text = "اختيار ملف اللعبة…", Size = new Size(250, 40),
            Location = new Point(300, 135), BackColor = Color.FromArgb(60, 30, 34),
            FlatStyle = FlatStyle.Flat };
        go = new Button {
            Text = "تطبيق التعريب", Size = new Size(250, 40),
            Location = new Point(30, 135), BackColor = Color.FromArgb(150, 20, 28),
            FlatStyle = FlatStyle.Flat, Enabled = false };
        bar = new ProgressBar { Size = new Size(540, 22), Location = new Point(20, 195),
            Maximum = 1000 };
        status = new Label { Text = "", AutoSize = false, Size = new Size(540, 50),
            Location = new Point(20, 228), TextAlign = ContentAlignment.MiddleCenter };

        Controls.AddRange(new Control[] { title, info, pick, go, bar, status });
        pick.Click += (s, e) => {
            var d = new OpenFileDialog {
                Filter = "ملف ISO|*.iso|كل الملفات|*.*",
                Title = "اختر ملف Tenchu: Wrath of Heaven الأصلي" };
            if (d.ShowDialog() == DialogResult.OK) {
                isoPath = d.FileName;
                status.Text = Path.GetFileName(isoPath);
                go.Enabled = true;
            }
        };
        go.Click += (s, e) => Run();

        // Without the patch file nothing can work, so file picking is disabled for the whole
        // session; the apply button is already disabled.
        if (!File.Exists(patchPath)) {
            status.Text = "ملف tenchu3_ar.patch غير موجود بجانب البرنامج. "
                        + "فك الضغط كاملاً ثم أعد المحاولة.";
            pick.Enabled = false;
        }
    }

    // Hex string helper and file hash (chunked)
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Feeds the file to MD5 in 8 MiB blocks so large images are never held in memory, and reports
    /// the fraction read against the caller's expected size. Calling TransformFinalBlock with zero
    /// bytes closes the hash after the last block.
    /// </summary>
    static string HashFile(string path, long size, Action<double> prog)
    {
        using (var md5 = MD5.Create()) {
            using (var fs = File.OpenRead(path)) {
                byte[] buf = new byte[8 * 1024 * 1024];
                long done = 0; int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    md5.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    prog(done / (double)size);
                }
                md5.TransformFinalBlock(buf, 0, 0);
                return Hex(md5.Hash);
            }
        }
    }
    /// <summary>
    /// Streams a byte-for-byte copy in 8 MiB blocks, overwriting any existing target, and reports
    /// the fraction against the source length.
    /// </summary>
    static void CopyWithProgress(string a, string b, Action<double> prog)
    {
        using (var src = File.OpenRead(a))
        using (var dst = File.Create(b)) {
            byte[] buf = new byte[8 * 1024 * 1024];
            long done = 0, total = src.Length; int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                dst.Write(buf, 0, n); done += n;
                prog(done / (double)total);
            }
        }
    }

    void Run()
    {
        // Both buttons stay disabled while the worker runs; only the error path re-enables
        // picking, so a finished run needs a new file choice.
        pick.Enabled = go.Enabled = false;
        var w = new BackgroundWorker { WorkerReportsProgress = true };
        // This handler runs on the UI thread, so it can touch controls; the clamp keeps the bar
        // from throwing if a stage overshoots 1000.
        w.ProgressChanged += (s, e) => { bar.Value = Math.Min(1000, e.ProgressPercentage); status.Text = (string)e.UserState; };
        w.RunWorkerCompleted += (s, e) => {
            if (e.Error != null) {
                status.Text = e.Error.Message;
                MessageBox.Show(e.Error.Message, "تعذّر التطبيق",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                pick.Enabled = true;
            } else {
                status.Text = "تم! الملف المعرّب: " + e.Result;
                MessageBox.Show("تم تطبيق التعريب بنجاح.\nشغّل الملف الجديد في المحاكي:\n" + e.Result,
                    "تعريب سليم", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        };
        // Stages map to bar ranges: source check 0–300, copy 300–600, patching 600–900, result
        // check 900–1000.
        w.DoWork += (s, e) => {
            using (var br = new BinaryReader(File.OpenRead(patchPath))) {
                // Header layout: six magic characters, two skipped bytes, a 16-byte source MD5, a
                // 16-byte result MD5, the source length as Int64, and the record count as Int32.
                if (new string(br.ReadChars(6)) != "TCHAR1") throw new Exception("ملف الترقيع تالف.");
                br.ReadBytes(2);
                string srcMd5 = Hex(br.ReadBytes(16));
                string dstMd5 = Hex(br.ReadBytes(16));
                long srcSize = br.ReadInt64();
                int count = br.ReadInt32();

                var f = new FileInfo(isoPath);
                // The length check runs before hashing, so a wrong file is rejected at once
                // instead of after reading it all.
                if (f.Length != srcSize)
                    throw new Exception("حجم الملف لا يطابق النسخة الأمريكية الأصلية من اللعبة (SLUS-20397).");

                w.ReportProgress(0, "جاري التحقق من الملف الأصلي…");
                string h = HashFile(isoPath, srcSize, p => w.ReportProgress((int)(p * 300), "جاري التحقق من الملف الأصلي…"));
                if (h != srcMd5)
                    throw new Exception("الملف ليس النسخة الأمريكية الأصلية غير المعدّلة (SLUS-20397). "
                        + "التعريب يُطبَّق عليها فقط.");

                // Create the patched file by copying the original, then patching it.
                string dir = Path.GetDirectoryName(isoPath);
                // Fixed output name: a second run in the same folder overwrites the previous
                // output.
                string dst = Path.Combine(dir, "Tenchu - Wrath of Heaven (Arabic).iso");
                w.ReportProgress(300, "جاري نسخ الملف…");
                CopyWithProgress(isoPath, dst, p => w.ReportProgress(300 + (int)(p * 300), "جاري نسخ الملف…"));

                // Now apply the diff on top of the copy.
                using (var o = new FileStream(dst, FileMode.Open, FileAccess.Write)) {
                    byte[] buf = new byte[4 * 1024 * 1024];
                    // Each record is an Int64 target offset, an Int32 decompressed length, an
                    // Int32 compressed length, and then that many compressed bytes.
                    for (int r = 0; r < count; r++) {
                        long offset = br.ReadInt64();
                        int srcLen = br.ReadInt32();
                        int compLen = br.ReadInt32();
                        byte[] comp = br.ReadBytes(compLen);
                        // The first two bytes of each blob are skipped, and DeflateStream decodes
                        // the rest as raw Deflate data.
                        using (var ms = new MemoryStream(comp, 2, compLen - 2))
                        using (var ds = new DeflateStream(ms, CompressionMode.Decompress)) {
                            o.Position = offset;
                            int remaining = srcLen;
                            // Deflate can return fewer bytes than requested, so this loops until
                            // the record's full length is written; a zero read before that means
                            // the record is truncated.
                            while (remaining > 0) {
                                int n = ds.Read(buf, 0, Math.Min(buf.Length, remaining));
                                if (n <= 0) throw new Exception("ملف الترقيع تالف.");
                                o.Write(buf, 0, n);
                                remaining -= n;
                            }
                        }
                        // Progress is reported only every 20th record to limit UI updates; for
                        // example, with 1000 records, r = 500 gives 600 + 150 = 750.
                        if (r % 20 == 0) w.ReportProgress(600 + (int)(300.0 * r / count), "جاري تطبيق التعريب…");
                    }
                }

                w.ReportProgress(900, "جاري التحقق من الملف المعرّب…");
                string h2 = HashFile(dst, srcSize, p => w.ReportProgress(900 + (int)(p * 100), "جاري التحقق من الملف المعرّب…"));
                // A mismatch here means the patched copy differs from the expected result; the
                // output file is left on disk.
                if (h2 != dstMd5) throw new Exception("فشل التحقق من الملف الناتج. أعد المحاولة.");
                // The output path becomes e.Result, which the completion handler shows to the
                // user.
                e.Result = dst;
            }
        };
        w.RunWorkerAsync();
    }

    /// <summary>
    /// Windows Forms and OpenFileDialog need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Patcher());
    }
}
