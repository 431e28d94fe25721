using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PatchTests : IDisposable
{
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    string orig, trans, patch;
    byte[] a, b;

    // An original of a few hundred KB and a translation that differs in three runs and grows.
    public PatchTests()
    {
        Directory.CreateDirectory(dir);
        var rnd = new Random(1);
        a = new byte[300000]; rnd.NextBytes(a);
        b = new byte[310000]; rnd.NextBytes(b);
        Array.Copy(a, b, a.Length);
        b[10] ^= 1;
        for (int i = 5000; i < 9000; i++) b[i] ^= 0x55;
        b[299999] ^= 0xff;
        File.WriteAllBytes(orig = Path.Combine(dir, "orig.iso"), a);
        File.WriteAllBytes(trans = Path.Combine(dir, "trans.iso"), b);
        patch = Ui.Get<string>(Ui.NewPatcher(), "patchPath");
        MakePatch.Main(new[] { orig, trans, patch });
    }
    public void Dispose() { Directory.Delete(dir, true); }

    static Control Find(Control c, Func<Control, bool> f)
    {
        foreach (Control k in c.Controls) {
            if (f(k)) return k;
            var r = Find(k, f);
            if (r != null) return r;
        }
        return null;
    }

    // Picks the original in the file dialog, clicks apply and closes the message box; returns
    // the status and the box's caption as they were when the box showed.
    string[] Apply(Form p)
    {
        string[] seen = null;
        Form box = null;
        var done = new ManualResetEvent(false);
        Ui.Do(() => {
            p.Show();
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) => {
                // The file dialog or the message box; earlier tests leave their patchers open.
                var o = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (o == null) return;
                var name = Find(o, x => x is ComboBox && ((ComboBox)x).DropDownStyle == ComboBoxStyle.DropDown);
                if (name != null) {
                    name.Text = orig;
                    ((Button)Find(o, x => x is Button && x.Text == "Open")).PerformClick();
                } else {
                    seen = new[] { Ui.Get<Label>(p, "status").Text, o.Text };
                    t.Stop();
                    (box = o).Close();
                    done.Set();
                }
            };
            t.Start();
        });
        Ui.Do(() => Ui.Get<Button>(p, "pick").PerformClick());
        Assert.Equal(Path.GetFileName(orig), Ui.Text(p, "status"));
        Assert.True(Ui.On(p, "go"));
        Ui.Do(() => Ui.Get<Button>(p, "go").PerformClick());
        Assert.True(done.WaitOne(60000));
        // The box loses its handle once its ShowDialog has returned, so the handler is done.
        Assert.True(SpinWait.SpinUntil(() => Ui.Do(() => !box.IsHandleCreated), 5000));
        return seen;
    }

    [Fact]
    public void WritesVerifiedCopy()
    {
        var p = Ui.NewPatcher();
        var seen = Apply(p);
        string made = Directory.GetFiles(dir).Single(f => f != orig && f != trans);
        Assert.Contains(made, seen[0]);
        Assert.Equal(b, File.ReadAllBytes(made));
        Assert.Equal(a, File.ReadAllBytes(orig));
        // After success the patcher must be restarted to patch again.
        Assert.False(Ui.On(p, "pick"));
        Assert.False(Ui.On(p, "go"));
    }

    [Theory]
    [InlineData("tag", "ملف الترقيع تالف")]
    [InlineData("size", "حجم الملف لا يطابق")]
    [InlineData("md5", "غير المعدّلة")]
    [InlineData("short", "ملف الترقيع تالف")]
    [InlineData("result", "فشل التحقق")]
    public void ReportsErrors(string bad, string msg)
    {
        var x = File.ReadAllBytes(patch);
        if (bad == "tag") x[0] = (byte)'X';
        if (bad == "size") File.WriteAllBytes(orig, b.Take(a.Length + 1).ToArray());
        if (bad == "md5") { a[0] ^= 1; File.WriteAllBytes(orig, a); }
        // The first record's uncompressed length, one more than its data inflates to.
        if (bad == "short") x[60]++;
        // The first byte of the result's MD5.
        if (bad == "result") x[24] ^= 1;
        File.WriteAllBytes(patch, x);

        var p = Ui.NewPatcher();
        var seen = Apply(p);
        Assert.Contains(msg, seen[0]);
        Assert.Equal("تعذّر التطبيق", seen[1]);
        Assert.True(Ui.On(p, "pick"));
    }
}
