namespace TrackPixel;

/// <summary>
/// Start-up progress shared between the thread building the main window and the splash.
/// </summary>
public sealed class SplashProgress
{
    readonly object gate = new();
    double progress; string stage = "Démarrage";
    public void Report(double value, string text) { lock (gate) { progress = Math.Clamp(value, 0, 100); stage = text; } }
    public (double Progress, string Stage) Read() { lock (gate) return (progress, stage); }
}

/// <summary>
/// Shows the splash on its own UI thread, so it keeps painting while the main window is built.
/// </summary>
public sealed class SplashHost : IDisposable
{
    readonly SplashProgress progress = new();
    readonly ManualResetEventSlim shown = new();
    readonly Thread thread;
    SplashScreen? screen;
    int disposed;
    public Action<double, string> Report => progress.Report;

    public SplashHost()
    {
        // Mono's Windows Forms context posts every continuation to one control made by the first
        // thread that uses it; made here, awaits in the main window come back to the main thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        thread = new Thread(() =>
        {
            screen = new SplashScreen(progress);
            screen.Shown += (_, _) => shown.Set();
            Application.Run(screen);
            screen.Dispose();
            shown.Set();
        }) { IsBackground = true, Name = "Splash" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait(TimeSpan.FromSeconds(10));
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { if (screen is { IsHandleCreated: true } s) s.BeginInvoke(s.Close); } catch (InvalidOperationException) { }
        thread.Join(TimeSpan.FromSeconds(5));
    }
}
