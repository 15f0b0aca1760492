// The headless stand-in for MAUI's Windows platform: starts a program's own MauiProgram.CreateMauiApp() with
// Essentials stand-ins, gives its window and pages handlers, answers alerts, and acts as the user (typed commands).
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Label = Microsoft.Maui.Controls.Label;

namespace MauiHost;

/// <summary>
/// Start disposes any running host, creates one with its own data and Documents folders, and boots
/// the program inside Act. Every later action also runs through Act. Act installs the PumpContext
/// and drains posted continuations and counted thread-pool work until none is left or 120 seconds
/// pass. Lookups search the current page's logical tree by name scope, StyleId or button text, and
/// each call builds list rows afresh from the ItemTemplate. Dispose restores the console writer and
/// the Documents variable, and leaves the folders to the exit handler.
/// </summary>
public sealed class Host : IDisposable
{
    const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;
    static readonly TimeSpan PumpTimeout = TimeSpan.FromSeconds(120);
    static Host? running;
    internal static bool KeepFolders;

    readonly PumpContext pump = new();
    readonly TextWriter oldOut = Console.Out;
    readonly string? oldDocs = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
    Window window = null!;
    readonly Queue<bool> answers = new();
    string? nextFile;

    public string DataDir { get; }
    public string DocumentsDir { get; }
    public List<string> Log { get; } = new();

    // Top modal page, else the window's page.
    public Page CurrentPage => window.Navigation.ModalStack.LastOrDefault() ?? window.Page!;

    Host(string? dataDir)
    {
        DataDir = dataDir ?? NewDir();
        // The typed-command program saves into the user's own Documents folder; tests get a fresh one each.
        DocumentsDir = KeepFolders ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents") : NewDir();
        Directory.CreateDirectory(DocumentsDir);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Path.Combine(DataDir, "cache"));
    }

    string NewDir()
    {
        var d = Directory.CreateTempSubdirectory("mauihost-").FullName;
        // Kept until the process ends (a test may start again on the same data folder); the typed-command
        // program keeps them, so what it saved stays.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (!KeepFolders) try { Directory.Delete(d, true); } catch (IOException) { }
        };
        return d;
    }

    // program: "Sistemainventario" or "DranoNex"; dataDir null = a fresh temp folder.
    public static Host Start(string program, string? dataDir = null)
    {
        running?.Dispose();
        Func<MauiApp> create = program switch
        {
            "Sistemainventario" => Sistemainventario.MauiProgram.CreateMauiApp,
            "DranoNex" => DranoNex.MauiProgram.CreateMauiApp,
            _ => throw new ArgumentException($"unknown program '{program}' (Sistemainventario or DranoNex)"),
        };
        var h = new Host(dataDir);
        running = h;
        try { h.Boot(create); }
        catch { h.Dispose(); throw; }
        return h;
    }

    void Boot(Func<MauiApp> create) => Act(() =>
    {
        Console.SetOut(new LogWriter(oldOut, Log));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DocumentsDir);   // SpecialFolder.MyDocuments on Linux
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
        const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
        // Here MainThread reports every thread as the main thread and runs each action inline at
        // once, unlike MAUI on Windows, which queues the action to the UI thread.
        typeof(MainThread).GetMethod("SetCustomImplementation", S)!
            .Invoke(null, new object[] { (Func<bool>)(() => true), (Action<Action>)(a => a()) });
        typeof(Preferences).GetMethod("SetDefault", S)!.Invoke(null, new object[] { new JsonPreferences(Path.Combine(DataDir, "preferences.json")) });
        typeof(FileSystem).GetMethod("SetCurrent", S)!.Invoke(null, new object[] { new DataFileSystem(DataDir) });
        typeof(FilePicker).GetMethod("SetDefault", S)!.Invoke(null, new object[] { new HostFilePicker(this) });
        typeof(Launcher).GetMethod("SetDefault", S)!.Invoke(null, new object[] { new PrintLauncher() });

        var mauiApp = create();
        var context = new MauiContext(new HostServices(mauiApp.Services, this));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        window = (Window)app.CreateWindow(new ActivationState(context));
        window.ModalPushing += (s, e) => e.Modal.ToHandler(context);
        window.ToHandler(context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    });

    // Runs queued continuations until no async work is left.
    void Pump()
    {
        if (!pump.Pump(PumpTimeout))
            throw new TimeoutException($"the program's async work did not finish within {PumpTimeout.TotalSeconds} s");
    }

    // The program's code runs on the pump's context only while acting, so a test blocking on a task between
    // actions does not wait for a pump that no one runs.
    void Act(Action a)
    {
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(pump);
        using var mark = pump.Enter();
        try { a(); Pump(); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    // What a person answers to an alert: the next of the answers given with `answer`, else yes.
    internal Task<bool> Alert(AlertArguments a)
    {
        var line = $"[alert] {a.Title}: {a.Message}";
        oldOut.WriteLine(line);
        Log.Add(line);      // one entry, even when the message spans lines
        // An alert with no accept button gives false at once, where MAUI would wait for it to be
        // dismissed. Otherwise the next queued answer is used, and yes once the queue is empty.
        if (a.Accept is null) return Task.FromResult(false);
        return Task.FromResult(!answers.TryDequeue(out var yes) || yes);
    }

    internal FileResult? TakeFile()
    {
        var f = nextFile;
        nextFile = null;
        return f is null ? null : PickedFile.For(f);
    }

    // ---- lookup ----

    public T Find<T>(string name) where T : Element => FindIn<T>(CurrentPage, name)
        ?? throw new InvalidOperationException($"no {typeof(T).Name} named '{name}' on {CurrentPage.GetType().Name}");

    static T? FindIn<T>(Element root, string name) where T : Element
    {
        foreach (var e in Tree(root))
        {
            if (NameScope.GetNameScope(e) is INameScope scope && scope.FindByName(name) is T found) return found;
            if (e is T t && t.StyleId == name) return t;
        }
        return null;
    }

    // Every element under root (logical children: sections, hidden parts and layouts included).
    static IEnumerable<Element> Tree(Element root)
    {
        yield return root;
        foreach (var c in ((IElementController)root).LogicalChildren)
            foreach (var e in Tree(c)) yield return e;
    }

    static string NameOf(Element e) => e.StyleId ?? "";

    // ---- actions ----

    public void Type(string name, string text) => Act(() => Find<InputView>(name).Text = text);

    public void Click(string textOrName) => Act(() => ((IButtonController)FindButton(CurrentPage, textOrName)).SendClicked());

    static Button FindButton(Element root, string textOrName) => FindIn<Button>(root, textOrName)
        ?? Tree(root).OfType<Button>().FirstOrDefault(b => b.Text == textOrName || ToolTipProperties.GetText(b) as string == textOrName)
        ?? throw new InvalidOperationException($"no button '{textOrName}' on {root.GetType().Name}");

    public void Tap(string name) => Act(() => SendTap(Find<View>(name)));

    static void SendTap(View v)
    {
        var tap = v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()
            ?? throw new InvalidOperationException($"'{NameOf(v)}' ({v.GetType().Name}) has no TapGestureRecognizer");
        typeof(TapGestureRecognizer).GetMethod("SendTapped", Internal)!.Invoke(tap, new object?[] { v, null });
    }

    public void Pick(string name, string textOrIndex) => Act(() =>
    {
        var p = Find<Picker>(name);
        var i = p.Items.IndexOf(textOrIndex);
        if (i < 0 && !int.TryParse(textOrIndex, out i))
            throw new InvalidOperationException($"picker '{name}' has no item '{textOrIndex}' ({string.Join(" | ", p.Items)})");
        p.SelectedIndex = i;
    });

    public void Date(string name, DateTime date) => Act(() => Find<DatePicker>(name).Date = date);

    public void Toggle(string name, bool on) => Act(() => Find<Switch>(name).IsToggled = on);

    public void RowClick(string list, int i, string text) => Act(() => ((IButtonController)FindButton(Row(list, i), text)).SendClicked());

    public void RowType(string list, int i, string name, string text) => Act(() =>
    {
        var row = Row(list, i);
        var input = FindIn<InputView>(row, name) ?? throw new InvalidOperationException($"row {i} of '{list}' has no entry '{name}'");
        ((IView)input).IsFocused = true;    // as the platform reports focus: Focused, then Unfocused
        input.Text = text;
        ((IView)input).IsFocused = false;
    });

    public void RowCheck(string list, int i) => Act(() =>
    {
        var c = Tree(Row(list, i)).OfType<CheckBox>().FirstOrDefault() ?? throw new InvalidOperationException($"row {i} of '{list}' has no CheckBox");
        c.IsChecked = !c.IsChecked;
    });

    public void RowTap(string list, int i) => Act(() =>
    {
        var v = Tree(Row(list, i)).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            ?? throw new InvalidOperationException($"row {i} of '{list}' has no TapGestureRecognizer");
        SendTap(v);
    });

    public void Drag(string list, int i, string target) => Act(() =>
    {
        var row = Row(list, i);
        var src = Tree(row).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<DragGestureRecognizer>().Any())
            ?? throw new InvalidOperationException($"row {i} of '{list}' has no DragGestureRecognizer");
        var drag = src.GestureRecognizers.OfType<DragGestureRecognizer>().First();
        var started = (DragStartingEventArgs)typeof(DragGestureRecognizer).GetMethod("SendDragStarting", Internal)!
            .Invoke(drag, new object?[] { src, null, null })!;
        if (started.Cancel) return;
        var to = Find<View>(target);
        var dropper = Tree(to).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<DropGestureRecognizer>().Any())
            ?? throw new InvalidOperationException($"'{target}' has no DropGestureRecognizer");
        var drop = dropper.GestureRecognizers.OfType<DropGestureRecognizer>().First();
        var task = (Task)typeof(DropGestureRecognizer).GetMethod("SendDrop", Internal)!.Invoke(drop, new object[] { new DropEventArgs(started.Data.View) })!;
        Pump();
        task.GetAwaiter().GetResult();
    });

    // Row i of a CollectionView, realized from its ItemTemplate with the item as BindingContext.
    View Row(string list, int i)
    {
        if (Find<Element>(list) is not ItemsView items) throw new InvalidOperationException($"'{list}' is not a list");
        var all = Items(items);
        if (i < 0 || i >= all.Count) throw new InvalidOperationException($"'{list}' has {all.Count} rows, no row {i}");
        var template = items.ItemTemplate ?? throw new InvalidOperationException($"'{list}' has no ItemTemplate");
        var row = (View)template.CreateContent();
        row.BindingContext = all[i];
        row.Parent = items;
        return row;
    }

    static List<object> Items(ItemsView v) => v.ItemsSource is IEnumerable en ? en.Cast<object>().ToList() : new();

    // The answers of the coming confirms, in order (true = yes).
    public void Answer(params bool[] yes)
    {
        answers.Clear();
        foreach (var y in yes) answers.Enqueue(y);
    }

    public void File(string path) => nextFile = Path.GetFullPath(path);

    public void Resize(double w, double h) => Act(() =>
    {
        var page = CurrentPage;
        page.Layout(new Rect(0, 0, w, h));
        Arrange(page, new Rect(0, 0, w, h));
    });

    // A layout pass as the platform would run it, so nested views get their sizes (SizeChanged).
    static void Arrange(IView v, Rect r)
    {
        v.Measure(r.Width, r.Height);
        v.Arrange(r);
        if (v is not ICrossPlatformLayout l) return;
        l.CrossPlatformMeasure(r.Width, r.Height);
        l.CrossPlatformArrange(new Rect(0, 0, r.Width, r.Height));
        foreach (var c in ((IVisualTreeElement)v).GetVisualChildren().OfType<IView>())
            if (c is ICrossPlatformLayout && c.Frame.Width > 0 && c.Frame.Height > 0) Arrange(c, c.Frame);
    }

    // ---- show ----

    public string Show()
    {
        var page = CurrentPage;
        var sb = new StringBuilder();
        sb.AppendLine($"[page] {page.GetType().Name}");
        Describe(page, sb, "  ");
        var text = sb.ToString().TrimEnd('\n');
        Console.WriteLine(text);
        return text;
    }

    static void Describe(Element e, StringBuilder sb, string ind)
    {
        if (e is VisualElement { IsVisible: false }) return;
        var name = string.IsNullOrEmpty(e.StyleId) ? "" : e.StyleId + " ";
        switch (e)
        {
            case Label l:
                if (!string.IsNullOrWhiteSpace(l.Text)) sb.AppendLine($"{ind}label {name}\"{l.Text}\"");
                return;
            case Button b: sb.AppendLine($"{ind}button {name}\"{b.Text}\"{(b.IsEnabled ? "" : " (disabled)")}"); return;
            case InputView iv: sb.AppendLine($"{ind}entry {name}\"{iv.Text}\"{(string.IsNullOrEmpty(iv.Placeholder) ? "" : $" ({iv.Placeholder})")}"); return;
            case Picker p: sb.AppendLine($"{ind}picker {name}\"{p.Items.ElementAtOrDefault(p.SelectedIndex)}\" [{string.Join(" | ", p.Items)}]"); return;
            case DatePicker d: sb.AppendLine($"{ind}date {name}{d.Date:yyyy-MM-dd}"); return;
            case Switch s: sb.AppendLine($"{ind}switch {name}{(s.IsToggled ? "on" : "off")}"); return;
            case ItemsView v:
                var items = Items(v);
                sb.AppendLine($"{ind}list {name}({items.Count})");
                for (int i = 0; i < items.Count; i++) sb.AppendLine($"{ind}  {i}: {Simple(items[i])}");
                return;
        }
        if (e is View tv && name != "" && tv.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            sb.AppendLine($"{ind}tap {e.StyleId}");
        if (e is ContentView && !e.GetType().Namespace!.StartsWith("Microsoft.Maui"))
        {
            sb.AppendLine($"{ind}[view] {e.GetType().Name}");
            ind += "  ";
            if (e is Microcharts.Maui.ChartView { Chart: { } chart })
                foreach (var entry in chart.Entries) sb.AppendLine($"{ind}{entry.Label}: {entry.ValueLabel}");
        }
        foreach (var c in ((IElementController)e).LogicalChildren) Describe(c, sb, ind);
    }

    // An item's simple properties (text, numbers, dates, flags), as Name=value.
    static string Simple(object item)
    {
        var t = item.GetType();
        if (t.IsPrimitive || item is string or decimal or DateTime) return item.ToString()!;
        return string.Join(" ", t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .Select(p => $"{p.Name}={Format(p.GetValue(item))}"));
    }

    static bool IsSimple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
    }

    static string Format(object? v) => v switch
    {
        null => "",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm"),
        string s when s.Contains(' ') => $"\"{s}\"",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString()!,
    };

    // ---- typed commands ----

    // One typed command, as on stdin.
    public void Execute(string line)
    {
        var w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        string Rest() => w.Length > 1 ? w[1] : throw new ArgumentException($"'{w[0]}' needs arguments");
        string[] Args(int n)
        {
            var a = Rest().Split(' ', n, StringSplitOptions.RemoveEmptyEntries);
            return a.Length == n ? a : throw new ArgumentException($"'{w[0]}' needs {n} arguments");
        }
        switch (w[0])
        {
            case "show": Show(); break;
            case "type": { var a = Rest().Split(' ', 2); Type(a[0], a.Length > 1 ? a[1] : ""); break; }
            case "click": Click(Rest()); break;
            case "tap": Tap(Rest()); break;
            case "pick": { var a = Args(2); Pick(a[0], a[1]); break; }
            case "date": { var a = Args(2); Date(a[0], DateTime.ParseExact(a[1], "yyyy-MM-dd", null)); break; }
            case "toggle": { var a = Args(2); Toggle(a[0], a[1] == "on"); break; }
            case "drag": { var a = Args(3); Drag(a[0], int.Parse(a[1]), a[2]); break; }
            case "answer":
                var yes = Rest().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (yes.Any(a => a is not ("yes" or "no"))) throw new ArgumentException("answer yes|no ...");
                Answer(yes.Select(a => a == "yes").ToArray()); break;
            case "file": File(Rest()); break;
            case "resize": { var a = Args(2); Resize(double.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture)); break; }
            case "quit": break;
            case "row":
                var r = Rest().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (r.Length < 3) throw new ArgumentException("row LIST I click TEXT | type NAME TEXT | check | tap");
                var (list, i) = (r[0], int.Parse(r[1]));
                switch (r[2])
                {
                    case "click" when r.Length == 4: RowClick(list, i, r[3]); break;
                    case "type" when r.Length == 4:
                        var nt = r[3].Split(' ', 2);
                        RowType(list, i, nt[0], nt.Length > 1 ? nt[1] : ""); break;
                    case "check": RowCheck(list, i); break;
                    case "tap": RowTap(list, i); break;
                    default: throw new ArgumentException("row LIST I click TEXT | type NAME TEXT | check | tap");
                }
                break;
            default: throw new ArgumentException($"unknown command '{w[0]}'");
        }
    }

    public void Dispose()
    {
        if (running == this) running = null;
        Console.SetOut(oldOut);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", oldDocs);
    }
}

// Every printed line also goes into Host.Log.
sealed class LogWriter(TextWriter inner, List<string> log) : TextWriter
{
    readonly StringBuilder line = new();
    public override Encoding Encoding => inner.Encoding;
    public override void Write(char c) => Write(c.ToString());
    public override void Write(string? s)
    {
        if (string.IsNullOrEmpty(s)) return;
        inner.Write(s);
        lock (line)
            foreach (var c in s)
                if (c == '\n') { log.Add(line.ToString().TrimEnd('\r')); line.Clear(); }
                else line.Append(c);
    }
    public override void WriteLine(string? s) => Write(s + "\n");
    public override void Flush() => inner.Flush();
}

// Answers MAUI's keyed alert seam and hands out the headless handlers; everything else goes to the app's services.
sealed class HostServices(IServiceProvider inner, Host host) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type t) => t == typeof(IMauiHandlersFactory)
        ? new HostHandlers((IMauiHandlersFactory)inner.GetService(t)!) : inner.GetService(t);
    public object? GetKeyedService(Type t, object? key) => "Microsoft.Maui.Controls.DisplayAlert".Equals(key)
        ? (Func<Page, AlertArguments, Task<bool>>)((p, a) => host.Alert(a))
        : (inner as IKeyedServiceProvider)?.GetKeyedService(t, key);
    public object GetRequiredKeyedService(Type t, object? key) => GetKeyedService(t, key) ?? throw new InvalidOperationException($"{t} {key}");
}

sealed class HostHandlers(IMauiHandlersFactory inner) : IMauiHandlersFactory
{
    /// <summary>
    /// Only windows and pages get a handler here and every other type gets null, where MAUI's
    /// factory returns the registered handler. So views below a page have no handler or platform
    /// view.
    /// </summary>
    public IElementHandler? GetHandler(Type type) => typeof(IWindow).IsAssignableFrom(type) ? new WindowStandIn()
        : typeof(Page).IsAssignableFrom(type) ? new PageStandIn() : null;
    public IElementHandler? GetHandler<T>() where T : IElement => GetHandler(typeof(T));
    public Type? GetHandlerType(Type iview) => GetHandler(iview)?.GetType();
    public IMauiHandlersCollection GetCollection() => inner.GetCollection();
    public object? GetService(Type t) => GetHandler(t);
}

sealed class PageStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, PageStandIn>())
{
    /// <summary>
    /// The page's platform view is a bare object with an empty property mapper, so no property
    /// change reaches any native view.
    /// </summary>
    protected override object CreatePlatformView() => new object();
}

// The window's platform view is a Microsoft.UI.Xaml.Window (stubs/Packages): the pages' export code looks for it.
sealed class WindowStandIn() : ElementHandler<IWindow, object>(Mapper)
{
    static readonly PropertyMapper<IWindow, WindowStandIn> Mapper = new(ElementMapper)
    {
        [nameof(IWindow.Content)] = (h, w) => { if (w.Content is IElement e) e.ToHandler(h.MauiContext!); },
    };
    protected override object CreatePlatformElement() => new Microsoft.UI.Xaml.Window();
}

sealed class InlineDispatcherProvider : IDispatcherProvider
{
    static readonly InlineDispatcher D = new();
    /// <summary>
    /// The same dispatcher is given for every thread, whether or not that thread runs a dispatcher
    /// loop.
    /// </summary>
    public IDispatcher GetForCurrentThread() => D;
    sealed class InlineDispatcher : IDispatcher
    {
        /// <summary>
        /// Every dispatch runs inline on the caller's thread. DispatchDelayed ignores its delay and
        /// runs at once, and CreateTimer throws, whereas MAUI's dispatcher queues work to the UI
        /// thread, waits out the delay and hands out a working timer.
        /// </summary>
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) { a(); return true; }
        public bool DispatchDelayed(TimeSpan t, Action a) { a(); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}

// Async void handlers call OperationStarted/Completed; continuations are posted. Work the program starts on the thread
// pool (not awaited by any handler, e.g. a load started from a constructor) carries this context's marker in its
// ExecutionContext and is counted while it runs. Pump until all of it is done.
sealed class PumpContext : SynchronizationContext
{
    static readonly AsyncLocal<PumpContext?> Marker = new(a =>
    {
        if (!a.ThreadContextChanged) return;
        if (a.CurrentValue is { } now && a.PreviousValue is null) Interlocked.Increment(ref now.running);
        else if (a.PreviousValue is { } before && a.CurrentValue is null) Interlocked.Decrement(ref before.running);
    });
    readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue = new();
    int pending, running;
    public override void Post(SendOrPostCallback d, object? s) => queue.Add((d, s));
    public override void OperationStarted() => Interlocked.Increment(ref pending);
    public override void OperationCompleted() => Interlocked.Decrement(ref pending);
    public override SynchronizationContext CreateCopy() => this;

    // Marks the work started from now on (until the returned scope ends) as this program's.
    public IDisposable Enter()
    {
        Marker.Value = this;
        return new Scope();
    }
    sealed class Scope : IDisposable { public void Dispose() => Marker.Value = null; }

    bool Busy => Volatile.Read(ref pending) > 0 || Volatile.Read(ref running) > 0 || queue.Count > 0
        || ThreadPool.PendingWorkItemCount > 0;

    public bool Pump(TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            if (queue.TryTake(out var work, Busy ? 20 : 5)) { work.Item1(work.Item2); continue; }
            if (!Busy) return true;
            if (DateTime.UtcNow > end) return false;
        }
    }
}

// Preferences kept as JSON in the data folder, written on every change.
sealed class JsonPreferences(string file) : IPreferences
{
    readonly Dictionary<string, JsonNode?> map = System.IO.File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonNode?>>(System.IO.File.ReadAllText(file)) ?? new() : new();
    static string K(string key, string? shared) => shared is null ? key : shared + "/" + key;
    void Save() => System.IO.File.WriteAllText(file, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
    public bool ContainsKey(string key, string? sharedName = null) => map.ContainsKey(K(key, sharedName));
    public void Remove(string key, string? sharedName = null) { map.Remove(K(key, sharedName)); Save(); }
    public void Clear(string? sharedName = null)
    {
        foreach (var k in map.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList()) map.Remove(k);
        Save();
    }
    public void Set<T>(string key, T value, string? sharedName = null) { map[K(key, sharedName)] = JsonSerializer.SerializeToNode(value); Save(); }
    public T Get<T>(string key, T defaultValue, string? sharedName = null)
        => map.TryGetValue(K(key, sharedName), out var n) && n is not null ? n.Deserialize<T>()! : defaultValue;
}

sealed class DataFileSystem(string dataDir) : IFileSystem
{
    public string AppDataDirectory => dataDir;
    public string CacheDirectory => Path.Combine(dataDir, "cache");
    /// <summary>
    /// Package files are read from the running program's base directory rather than from an app
    /// package.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(System.IO.File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(System.IO.File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

// The file the user named with `file PATH`, else null (cancelled).
sealed class HostFilePicker(Host host) : IFilePicker
{
    /// <summary>
    /// The pick options, file type filters included, are ignored: the path given with `file` is
    /// returned whatever its type, and a second pick without a new `file` gives null as if
    /// cancelled.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(host.TakeFile());
    public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
        => Task.FromResult<IEnumerable<FileResult?>>(host.TakeFile() is { } f ? new[] { f } : Array.Empty<FileResult?>());
}

sealed class PrintLauncher : ILauncher
{
    static Task<bool> Open(object target) { Console.WriteLine($"[open] {target}"); return Task.FromResult(true); }
    /// <summary>
    /// CanOpenAsync says true for any URI, and each open only prints an [open] line and reports
    /// success, where MAUI's launcher hands the target to the system.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri);
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? "");
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri);
}

// FileResult.OpenReadAsync throws on plain net10.0 (internal virtual PlatformOpenReadAsync): a subclass emitted in a
// dynamic assembly allowed to see Essentials' internals overrides it.
public static class PickedFile
{
    static Type? type;

    public static FileResult For(string path) => (FileResult)Activator.CreateInstance(type ??= Emit(), path)!;

    static Type Emit()
    {
        var ab = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PickedFiles"), AssemblyBuilderAccess.Run);
        ab.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) })!,
            new object[] { "Microsoft.Maui.Essentials" }));
        var tb = ab.DefineDynamicModule("PickedFiles").DefineType("PickedFile", TypeAttributes.Public, typeof(FileResult));
        var ctor = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) });
        var il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(new[] { typeof(string) })!); il.Emit(OpCodes.Ret);
        var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = tb.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Call, typeof(FileBase).GetProperty("FullPath")!.GetGetMethod()!);
        il.Emit(OpCodes.Call, typeof(PickedFile).GetMethod(nameof(Open))!); il.Emit(OpCodes.Ret);
        tb.DefineMethodOverride(open, baseOpen);
        return tb.CreateType()!;
    }

    public static Task<Stream> Open(string path) => Task.FromResult<Stream>(System.IO.File.OpenRead(path));
}
