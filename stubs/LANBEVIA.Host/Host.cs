// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets), which doesn't exist here.
// It plays the platform's part and no more: starts the MauiApp, creates the window through the
// application, gives window and pages handlers with a MauiContext (so alerts, prompts and action sheets
// reach it), lays the pages out at the window's size, makes the page appear, and is the screen: it
// prints the current page's visible controls and takes typed commands that act on them as a user would.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace LANBEVIA.Host;

public sealed partial class Host
{
    public const string Commands = "click <name> | type <name> <text> | pick <name> <index|text> | tap <name> [x,y] | draw <name> x,y x,y … [| x,y …] | "
        + "scan <image> | answer <text|yes|no|cancel> | file <path>[;<path>] (or `file` to cancel) | back | show | quit";

    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(250), MaxWait = TimeSpan.FromSeconds(10);
    private readonly List<Question> _questions = new();
    private IMauiContext _context = null!;
    private bool _executing;
    private int _stopped;

    public HostDispatcher Ui { get; } = new();
    public string DataRoot { get; }
    public bool Tablet { get; }
    public TextWriter Output { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>What the platform does when the app calls Application.Quit(); the console program exits.</summary>
    public Action? QuitRequested { get; set; }

    /// <summary>The question the screen is waiting on (alert, prompt, action sheet, file), if any.</summary>
    public string? Pending { get { lock (_questions) return _questions.FirstOrDefault()?.Text; } }

    private Host(string dataRoot, bool tablet, TextWriter output)
    {
        DataRoot = Path.GetFullPath(dataRoot);
        Tablet = tablet;
        Output = output;
        Ui.Unhandled = error => Print("! unhandled: " + error);
    }

    /// <summary>Command-line entry: [--data-root DIR] [--tablet], then commands on stdin until quit.</summary>
    public static int Run(string[] args, Func<MauiApp> createMauiApp)
    {
        var index = Array.IndexOf(args, "--data-root");
        var dataRoot = index >= 0 && index + 1 < args.Length ? args[index + 1]
            : Environment.GetEnvironmentVariable("LANBEVIA_HOST_DATA_ROOT") is { Length: > 0 } restarted ? restarted
            : Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT") is { Length: > 0 } root ? Path.GetDirectoryName(Path.GetFullPath(root))!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANBEVIA.Host", args.Contains("--tablet") ? "tablet" : "hub");
        // When the app restarts itself (Environment.ProcessPath with its own arguments), the new process
        // keeps this data root, as the platform keeps the user's profile.
        Environment.SetEnvironmentVariable("LANBEVIA_HOST_DATA_ROOT", Path.GetFullPath(dataRoot));
        var host = Start(createMauiApp, dataRoot, args.Contains("--tablet"), Console.Out);
        host.QuitRequested = () => Task.Run(() => { host.Print("the app quit"); host.Stop(); Environment.Exit(0); });
        Console.WriteLine("commands: " + Commands);
        Console.Write(host.Show());
        while (Console.ReadLine() is { } line)
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            Console.Write(host.Execute(line));
            if (line.Trim() == "quit") break;
        }
        host.Stop();
        Console.Out.Flush();
        Environment.Exit(0);
        return 0;
    }

    /// <summary>Starts the App as the platform would; returns once the first page has appeared and settled.</summary>
    public static Host Start(Func<MauiApp> createMauiApp, string dataRoot, bool tablet, TextWriter? output = null)
    {
        var host = new Host(dataRoot, tablet, output ?? TextWriter.Null);
        HostEssentials.Install(host);
        DispatcherProvider.SetCurrent(host.Ui);
        host.Ui.Invoke(() => host.Boot(createMauiApp));
        host.Settle();
        return host;
    }

    private void Boot(Func<MauiApp> createMauiApp)
    {
        MauiApp = createMauiApp();
        _context = new MauiContext(new HostServices(MauiApp.Services, this));
        Application = (Application)MauiApp.Services.GetRequiredService<IApplication>();
        if (Application.Current != Application) Application.Current = Application;
        var application = new ApplicationStandIn(this);
        application.SetMauiContext(_context);
        Application.Handler = application;
        Window = (Window)((IApplication)Application).CreateWindow(new ActivationState(_context));
        if (!Tablet) HostEssentials.InstallFolderPicker(this, Window.Page);
        var handler = new WindowStandIn();
        handler.SetMauiContext(_context);
        Window.Handler = handler;
        ((IWindow)Window).FrameChanged(new Rect(Point.Zero, WindowSize));
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        AttachPages();
    }

    /// <summary>Closes the window the way the platform does when the user closes it.</summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        Ui.Invoke(() => { ((IWindow)Window).Deactivated(); ((IWindow)Window).Stopped(); ((IWindow)Window).Destroying(); });
        Settle();
    }

    /// <summary>Prints the current screen (after letting the UI thread settle).</summary>
    public string Show()
    {
        Settle();
        return Ui.Invoke(Render);
    }

    /// <summary>Runs one typed command and returns what the screen shows afterwards.</summary>
    public string Execute(string line)
    {
        var (verb, target, rest) = Parse(line);
        string? message;
        try
        {
            _executing = true;
            message = verb switch
            {
                "" or "show" => null,
                "quit" => "bye",
                "answer" or "file" => Answer(line.Trim()[verb.Length..].Trim().Trim('"'), verb == "file"),
                "back" => Ui.Invoke(Back),
                "click" or "type" or "pick" or "tap" or "draw" or "scan" => Ui.Invoke(() => Act(verb, target, rest)),
                _ => $"unknown command '{verb}'; commands: {Commands}",
            };
            if (verb == "quit") return message + Environment.NewLine;
            return (message is null ? "" : message + Environment.NewLine) + Show();
        }
        catch (Exception error)
        {
            return $"error: {error.GetBaseException().Message}{Environment.NewLine}{Show()}";
        }
        finally { _executing = false; }
    }

    private void Settle()
    {
        Ui.WaitIdle(Quiet, MaxWait);
        Ui.Invoke(AttachPages);
        Ui.WaitIdle(Quiet, MaxWait);
    }

    internal void Print(string text)
    {
        lock (Output) Output.WriteLine(text);
    }

    private static (string Verb, string Target, string Value) Parse(string line)
    {
        line = line.Trim();
        var space = line.IndexOf(' ');
        if (space < 0) return (line.ToLowerInvariant(), "", "");
        var verb = line[..space].ToLowerInvariant();
        var tail = line[(space + 1)..].TrimStart();
        if (tail.StartsWith('"') && tail.IndexOf('"', 1) is var close and > 0)
            return (verb, tail[1..close], tail[(close + 1)..].Trim());
        space = tail.IndexOf(' ');
        return space < 0 ? (verb, tail, "") : (verb, tail[..space], tail[(space + 1)..].Trim().Trim('"'));
    }

    // ---- pages: the window, its modal stack and the pages inside navigation/shell/flyout/tabs ----

    private IReadOnlyList<Page> ModalStack => Window.Page?.Navigation.ModalStack ?? [];

    private Page? TopPage => ModalStack.Count > 0 ? ModalStack[^1] : Window.Page;

    private static Page? Child(Page page) => page switch
    {
        NavigationPage navigation => navigation.CurrentPage,
        Shell shell => shell.CurrentPage,
        FlyoutPage flyout => flyout.Detail,
        TabbedPage tabs => tabs.CurrentPage,
        _ => null,
    };

    private static Page Inner(Page page) => Child(page) is { } child ? Inner(child) : page;

    /// <summary>Gives every shown page a handler, lays it out and sends appearing to the current one, as the platform does.</summary>
    private void AttachPages()
    {
        if (TopPage is not { } top) return;
        foreach (var page in ModalStack.Prepend(Window.Page!))
            for (Page? shown = page; shown is not null; shown = Child(shown))
                if (shown.Handler is null)
                {
                    AttachHandlers(shown);
                    RequestLayout();
                }
        Inner(top).SendAppearing();
    }

    private string Back()
    {
        var top = TopPage ?? throw new InvalidOperationException("no page");
        if (top.SendBackButtonPressed()) return "back";
        if (ModalStack.Count > 0) { top.Navigation.PopModalAsync(); return "back: closed " + top.GetType().Name; }
        if (Inner(top).Navigation.NavigationStack.Count > 1) { Inner(top).Navigation.PopAsync(); return "back"; }
        return "nothing to go back to";
    }

    // ---- handlers: what the platform attaches so that the window and pages are "on screen" ----

    private sealed class ApplicationStandIn(Host host) : ElementHandler<IApplication, object>(
        new PropertyMapper<IApplication>(), new CommandMapper<IApplication, ApplicationStandIn> { ["Terminate"] = (_, _, _) => host.QuitRequested?.Invoke() })
    {
        protected override object CreatePlatformElement() => new object();
    }

    private sealed class WindowStandIn() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
    {
        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>The app's services plus the platform's answers for alerts, action sheets and prompts (MAUI 10 keyed services).</summary>
    private sealed class HostServices(IServiceProvider inner, Host host) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                => (Func<Page, AlertArguments, Task<bool>>)host.AlertAsync,
            "Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>)
                => (Func<Page, ActionSheetArguments, Task<string>>)host.ActionSheetAsync,
            "Microsoft.Maui.Controls.DisplayPrompt" when serviceType == typeof(Func<Page, PromptArguments, Task<string>>)
                => (Func<Page, PromptArguments, Task<string>>)host.PromptAsync,
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}.");
    }

    // ---- questions: alerts, prompts, action sheets and file pickers wait for `answer` / `file` ----

    private sealed record Question(string Kind, string Text, Func<string?, bool> TryAnswer);

    private Task<T> Ask<T>(string kind, string text, Func<string?, (bool Ok, T Value)> convert)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var question = new Question(kind, text, answer =>
        {
            var (ok, value) = convert(answer);
            if (ok) Ui.Dispatch(() => result.TrySetResult(value));
            return ok;
        });
        lock (_questions) _questions.Add(question);
        if (!_executing) Print("? " + text);
        return result.Task;
    }

    private string? Answer(string answer, bool file)
    {
        Question? question;
        lock (_questions) question = _questions.FirstOrDefault(q => (q.Kind == "file") == file);
        if (question is null) return file ? "no file picker is waiting" : "no alert, prompt or action sheet is waiting";
        if (!question.TryAnswer(file && answer.Length == 0 ? null : answer)) return $"can't answer '{answer}' to: {question.Text}";
        lock (_questions) _questions.Remove(question);
        return null;
    }

    private static bool Is(string? answer, string? text) => answer is not null && text is not null && string.Equals(answer, text, StringComparison.OrdinalIgnoreCase);

    private Task<bool> AlertAsync(Page page, AlertArguments args) => Ask("alert",
        $"alert \"{args.Title}\": {args.Message} -> answer " + (args.Accept is null ? $"ok ({args.Cancel})" : $"yes ({args.Accept}) | no ({args.Cancel})"),
        answer => Is(answer, "yes") || Is(answer, args.Accept) ? (true, true)
            : Is(answer, "no") || Is(answer, "cancel") || Is(answer, args.Cancel) || args.Accept is null ? (true, false) : (false, false));

    private Task<string> ActionSheetAsync(Page page, ActionSheetArguments args)
    {
        var options = (args.Buttons ?? []).Append(args.Destruction).Where(option => option is not null).ToList();
        return Ask("sheet", $"action sheet \"{args.Title}\": " + string.Join(" ", options.Select((option, i) => $"[{i}] {option}"))
            + (args.Cancel is null ? "" : $" | cancel ({args.Cancel})") + " -> answer <text|index|cancel>",
            answer => options.FirstOrDefault(option => Is(answer, option)) is { } chosen ? (true, chosen)
                : int.TryParse(answer, out var i) && i >= 0 && i < options.Count ? (true, options[i])
                : Is(answer, "cancel") || Is(answer, args.Cancel) ? (true, args.Cancel!) : (false, null!));
    }

    private Task<string> PromptAsync(Page page, PromptArguments args) => Ask("prompt",
        $"prompt \"{args.Title}\": {args.Message} [{args.InitialValue}] -> answer <text> | cancel",
        answer => Is(answer, "cancel") ? (true, null!) : (true, answer ?? ""));

    /// <summary>Asks the console for a path (file or folder picker); null when cancelled with a bare `file`.</summary>
    public Task<string?> AskPathAsync(string title) => Ask("file", title + " -> file <path> (or `file` to cancel)",
        answer => (true, answer));
}
