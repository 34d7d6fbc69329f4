// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets): the executable.
// Usage: LANBEVIA.Host [--data-root DIR] [--tablet]; then commands on stdin (see Host.cs).
return LANBEVIA.Host.Host.Run(args, () => LANBEVIA.App.MauiProgram.CreateMauiApp());
