using System.Reflection;

namespace RapidTagger.Tests;

/// <summary>
/// Runs the main window as Main starts it (settings loaded, then the form) so a test can act on it.
/// Every window lives on one UI thread that keeps running; each starts with default settings, kept
/// in a fresh application-data folder (Mono reads XDG_DATA_HOME).
/// </summary>
internal sealed class ExploreHost : IDisposable
{
    private static readonly Control Pump = StartPump();
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public readonly frmExplore Form;

    // Mono's WinForms hands every await's continuation to one control, made on the first thread that
    // made a control; it is pointed at this thread, which keeps pumping messages.
    private static Control StartPump()
    {
        Control? pump = null;
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            Application.EnableVisualStyles();
            pump = new Control();
            pump.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, pump);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        return pump!;
    }

    public ExploreHost(params string[] args)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.NewFolder());
        var shown = new ManualResetEventSlim();
        Form = (frmExplore)Pump.Invoke(new Func<frmExplore>(() =>
        {
            SettingsManager.Load();
            var form = new frmExplore(args);
            form.Shown += (s, e) => shown.Set();
            form.Show();
            return form;
        }));
        if (!shown.Wait(60000))
            throw new InvalidOperationException("The main window did not open");
    }

    /// <summary>Runs the action on the UI thread.</summary>
    public T Do<T>(Func<T> action) => (T)Form.Invoke(action);

    public void Do(Action action) => Form.Invoke(action);

    /// <summary>A private field of the window, read on the UI thread.</summary>
    public T Get<T>(string field) => Do(() => (T)typeof(frmExplore)
        .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(Form)!);

    /// <summary>Raises a control's event as the user's action would, through its protected On... method, on the UI thread.</summary>
    public void Raise(Control control, string onMethod, EventArgs e)
        => Do(() => control.GetType().GetMethod(onMethod, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]));

    /// <summary>The file names of the listed rows, in grid order.</summary>
    public string[] Names() => Do(() => Form._virtualRows.Select(v => Path.GetFileName(v.Path)).ToArray());

    /// <summary>Waits until the condition, checked on the UI thread, holds; fails after 30 s.</summary>
    public void WaitFor(Func<bool> condition)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 30000; Thread.Sleep(100))
        {
            if (Do(condition))
                return;
        }
        throw new TimeoutException("The window never reached the state waited for");
    }

    public void Dispose()
    {
        Do(Form.Close);
        // The window set itself as the receiver of later launches; with it gone, they wait again.
        SingleInstance.SetReceiver(null!);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }
}
