// Runs the stand-ins on their own until stopped: dotnet run --project stubs/Evnevan.Stubs [port]
await using var standIns = await Evnevan.Stubs.StandIns.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(standIns.BaseAddress);
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
