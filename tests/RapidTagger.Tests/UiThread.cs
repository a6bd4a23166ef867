using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>The tests' one Windows Forms thread, and driving windows on it the way a user does.</summary>
internal static class UiThread
{
    public static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    // A step: once the newest open window is a T (and the condition holds), act on it.
    public static (Func<bool> Ready, Action Act) When<T>(Action<T> act, Func<bool>? also = null) where T : Form =>
        (() => Top() is T && (also?.Invoke() ?? true), () => act((T)Top()!));

    public static (Func<bool>, Action) CloseWhenDone<T>() where T : Form => When<T>(f => f.Close(), ShowsClose);

    // The top window's run is done: it shows its Close button.
    public static bool ShowsClose() => Top()!.Controls.OfType<Button>().Any(b => b.Text == "Close" && b.Visible);

    // Notes what the message says, then answers it with the named button.
    public static (Func<bool>, Action) Answer(string button, List<string>? said = null) =>
        When<frmFancyMessage>(m =>
        {
            said?.Add(Field<Control>(m, "body").Text);
            m.Controls.OfType<FluentButton>().Single(b => b.Text == button).PerformClick();
        });

    // A window's controls, nested ones included.
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    public static Form? Top() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !f.IsDisposed);

    // Opens a window with start, and runs the steps in order, each once it is ready; a step may open a modal window,
    // and the following steps then run inside that window's loop. Any failure closes the windows.
    public static void Drive(Action start, params (Func<bool> Ready, Action Act)[] steps)
    {
        int next = 0;
        Exception? failure = null;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        void Fail(Exception ex)
        {
            failure ??= ex;
            next = steps.Length;
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList()) form.Close();
        }
        using var poster = new Control();
        poster.CreateControl();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            try
            {
                if (clock.ElapsedMilliseconds > 60000) throw new TimeoutException($"Step {next + 1} never became ready; the top window is {Top()?.GetType().Name}: "
                    + string.Join(" | ", All(Top()!).OfType<Label>().Select(l => l.Text).Where(t => t.Length > 0)));
                if (next >= steps.Length || !steps[next].Ready()) return;
                Action act = steps[next++].Act;
                // Posted, so the tick ends first: Mono's timer does not tick again while its handler runs.
                poster.BeginInvoke(new Action(() =>
                {
                    try { act(); }
                    catch (Exception ex) { Fail(ex); }
                }));
            }
            catch (Exception ex) { Fail(ex); }
        };
        timer.Start();
        start();
        timer.Stop();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        Assert.Equal(steps.Length, next);
    }

    // Windows Forms work runs on one UI thread of its own, shared by these tests and the main window's (ExploreHost).
    // Mono's Windows Forms context posts every await's continuation to one control, made on the first thread that
    // used Windows Forms in the process (maybe another test's, long ended); it is pointed at this thread's host.
    private static readonly Lazy<Control> UiHost = new(() =>
    {
        Control? host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            host = new Control();
            host.CreateControl();
            RuntimeHelpers.RunClassConstructor(typeof(WindowsFormsSynchronizationContext).TypeHandle);
            PostTarget.SetValue(null, host);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host!;
    });

    public static Control Host => UiHost.Value;

    private static readonly FieldInfo PostTarget = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!;

    // The main window MainWindow opened.
    public static frmExplore Main() => Application.OpenForms.OfType<frmExplore>().Single();

    // Clicks the control as the user's click does, whether or not it can take the focus.
    public static void Press(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    // Runs the action on the UI thread and waits for it.
    public static void Ui(Action action)
    {
        Exception? failure = null;
        var done = new ManualResetEventSlim();
        Host.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        }));
        Assert.True(done.Wait(120000), "The windows did not close");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Runs the action on a UI thread of its own, as a program's first thread, with the awaits' continuations posted to
    // it: for code that runs a message loop of its own (its end takes the thread's Windows Forms state with it).
    public static void OwnThread(Action action)
    {
        Exception? failure = null;
        Control host = Host;
        var thread = new Thread(() =>
        {
            using var poster = new Control();
            poster.CreateControl();
            PostTarget.SetValue(null, poster);
            try { action(); }
            catch (Exception ex) { failure = ex; }
            finally { PostTarget.SetValue(null, host); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(120000), "The windows did not close");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Opens the main window as Main does (settings loaded, then the window with the command line's files) and runs the
    // steps while it is open; the last step closes it.
    public static void MainWindow(string[] args, params (Func<bool> Ready, Action Act)[] steps) => Ui(() =>
    {
        SettingsManager.Load();
        var main = new frmExplore(args);
        try { Drive(() => { main.Show(); while (!main.IsDisposed) { Application.DoEvents(); Thread.Sleep(10); } }, steps); }
        finally
        {
            if (!main.IsDisposed) main.Close();
            // The window set itself as the receiver of later launches; with it gone, they wait again.
            SingleInstance.SetReceiver(null!);
        }
    });
}
