using System.Collections.Concurrent;
using System.Reflection;
using Xunit.Abstractions;
using Xunit.Sdk;

// WinForms state is shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welmetia.Tests;

/// <summary>A test that runs on the test run's one UI thread (UiTestCase).</summary>
[XunitTestCaseDiscoverer("Welmetia.Tests.UiFactDiscoverer", "Welmetia.Tests")]
public sealed class UiFactAttribute : FactAttribute;

public sealed class UiFactDiscoverer(IMessageSink sink) : IXunitTestCaseDiscoverer
{
    public IEnumerable<IXunitTestCase> Discover(ITestFrameworkDiscoveryOptions options, ITestMethod method, IAttributeInfo attribute) =>
        [new UiTestCase(sink, options.MethodDisplayOrDefault(), options.MethodDisplayOptionsOrDefault(), method)];
}

/// <summary>
/// WinForms under Mono binds message queues, timers and its synchronisation context to the thread
/// that made them. So every test runs on one dedicated STA thread that pumps its messages while the
/// test runs, as the program's own UI thread does.
/// </summary>
public sealed class UiTestCase : XunitTestCase
{
    private static BlockingCollection<Action>? _work;

    private static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        var ui = new Thread(() =>
        {
            foreach (var run in work.GetConsumingEnumerable()) run();
        }) { IsBackground = true, Name = "UI" };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return work;
    }

    [Obsolete("For the deserializer only", true)]
    public UiTestCase() { }

    public UiTestCase(IMessageSink sink, TestMethodDisplay display, TestMethodDisplayOptions options, ITestMethod method)
        : base(sink, display, options, method) { }

    public override Task<RunSummary> RunAsync(IMessageSink sink, IMessageBus bus, object[] args, ExceptionAggregator aggregator, CancellationTokenSource cts)
    {
        var done = new TaskCompletionSource<RunSummary>();
        (_work ??= Start()).Add(() =>
        {
            // A fault here fails the test instead of ending the thread that every test waits for.
            try
            {
                if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var run = base.RunAsync(sink, bus, args, aggregator, cts);
                while (!run.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                done.SetResult(run.Result);
            }
            catch (Exception e) { done.TrySetException(e); }
        });
        return done.Task;
    }
}

/// <summary>Reaches the forms' own members the way the program's events do.</summary>
internal static class FormDriver
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            if (t.GetField(name, All) is { } f) return (T)f.GetValue(o)!;
            if (t.GetProperty(name, All) is { } p) return (T)p.GetValue(o)!;
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    /// <summary>Raises a protected On* event method of a control (OnClick, OnKeyDown …).</summary>
    public static void Raise(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, All)!.Invoke(c, [e]);

    public static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length) is { } m)
            {
                try { return m.Invoke(m.IsStatic ? null : target, args); }
                catch (TargetInvocationException e) { throw e.InnerException!; }
            }
        throw new MissingMethodException(type.Name, name);
    }

    /// <summary>Runs the awaits of async click handlers on the test thread (Mono's
    /// WindowsFormsSynchronizationContext posts to the first thread that used it).</summary>
    private sealed class PumpContext : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Posted = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    [ThreadStatic] private static PumpContext? _pump;

    private sealed class Restore(SynchronizationContext? old) : IDisposable
    {
        public void Dispose() => SynchronizationContext.SetSynchronizationContext(old);
    }

    /// <summary>Until disposed, what the code under test awaits comes back through Until.</summary>
    public static IDisposable UiContext()
    {
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_pump ??= new PumpContext());
        return new Restore(old);
    }

    /// <summary>Clicks b so that what its handler awaits comes back through Until.</summary>
    public static void Click(PillButton b)
    {
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_pump ??= new PumpContext());
        try { b.PerformClick(); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    /// <summary>Pumps the message loop and the awaited work until cond holds or ms pass.</summary>
    public static bool Until(Func<bool> cond, int ms = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            while (_pump?.Posted.TryDequeue(out var p) == true) p.Item1(p.Item2);
            if (cond()) return true;
            Thread.Sleep(20);
        }
        return cond();
    }

    /// <summary>Mono's Timer.Dispose leaves the timer ticking: it is stopped first.</summary>
    private sealed class Stopping(System.Windows.Forms.Timer timer) : IDisposable
    {
        public void Dispose() { timer.Stop(); timer.Dispose(); }
    }

    /// <summary>Answers every message box with r until the result is disposed.</summary>
    public static IDisposable Answer(DialogResult r)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && !f.InvokeRequired).ToList())
                f.DialogResult = r;
        };
        t.Start();
        return new Stopping(t);
    }

    public static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welmetia-test-" + Guid.NewGuid().ToString("N"))).FullName;
}
