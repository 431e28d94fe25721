using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the patch file beside the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Mono posts every BackgroundWorker event to the first thread that created a Control, so every
// form of the tests lives on this one thread, and the tests hand their work to it.
static class Ui
{
    static Control c;

    static Ui()
    {
        // The thread must not touch Ui's statics while this constructor waits for it.
        var ready = new ManualResetEvent(false);
        Control made = null;
        var t = new Thread(() => {
            made = new Control();
            var h = made.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        c = made;
    }

    public static T Do<T>(Func<T> f) { return (T)c.Invoke(f); }
    public static void Do(Action a) { c.Invoke(a); }

    // Patcher as Main makes it: the class is internal and its constructor private.
    public static Form NewPatcher()
    {
        return Do(() => (Form)Activator.CreateInstance(Type.GetType("Patcher, Program"), true));
    }
    public static T Get<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
    public static string Text(Form p, string name) { return Do(() => Get<Control>(p, name).Text); }
    public static bool On(Form p, string name) { return Do(() => Get<Control>(p, name).Enabled); }
}
