using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Evnevan.Desktop;

/// <summary>
/// The "Open Roblox's Play button in Evnevan" preference. On, Evnevan is registered for Roblox
/// links and holds the current user's <c>roblox</c> and <c>roblox-player</c> keys, whose earlier
/// handler is kept in the data root and put back when the links are let go.
/// </summary>
public sealed class PlayLinks
{
    internal const string FileName = "play-links.json";
    internal const string NotOnMessage = "Turn on Open Roblox's Play button in Evnevan first.";
    private const string DefaultAppsUri = "ms-settings:defaultapps?registeredAppUser=Evnevan%20Player";
    private static readonly string[] Schemes = ["roblox", "roblox-player"];

    private readonly InstalledIdentity identity;
    private readonly IProtocolRegistry registry;
    private readonly IProtocolAssociationReader associations;
    private readonly ProtocolRegistration registration;
    private readonly string file;
    private readonly object gate = new();
    private Task queue = Task.CompletedTask;

    public PlayLinks(InstalledIdentity identity, Func<bool> selectedVerified, IProtocolRegistry registry,
        IProtocolAssociationReader associations, Action notifyChanged, string dataRoot)
    {
        this.identity = identity;
        this.registry = registry;
        this.associations = associations;
        registration = new ProtocolRegistration(identity, selectedVerified, registry, associations, notifyChanged);
        file = Path.Combine(dataRoot, FileName);
    }

    [SupportedOSPlatform("windows")]
    public static PlayLinks ForCurrentInstallation(string dataRoot, Func<bool> selectedVerified) =>
        new(InstalledIdentity.FromCurrentProcess(), selectedVerified, new WindowsProtocolRegistry(),
            new WindowsProtocolAssociations(), WindowsShellAssociations.NotifyChanged, dataRoot);

    /// <summary>Completes once the queued work is done.</summary>
    public Task Settled
    {
        get { lock (gate) return queue; }
    }

    /// <summary>Runs <paramref name="work"/> after the work queued before it; a failure stays in the work.</summary>
    public void Queue(Action work)
    {
        lock (gate)
        {
            queue = queue.ContinueWith(_ =>
            {
                try { work(); }
                catch (Exception) { }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>At start-up: the links follow the preference.</summary>
    public void Started() => Follow();

    /// <summary>After a save or a Player install: the links follow the preference and the selection.</summary>
    public void Changed() => Follow();

    public PlayLinksStatus Status()
    {
        lock (gate)
        {
            var eligibility = registration.QueryStatus();
            var links = Schemes.Select(Link).ToArray();
            var on = Read().On;
            return new PlayLinksStatus(on, identity.IsInstalled, eligibility.Eligible, eligibility.Reason ?? "",
                on && links.All(link => link.Opens == RobloxLinkHandlers.Evnevan), links);
        }
    }

    /// <summary>
    /// On registers Evnevan and takes both links; off first removes the registration, which
    /// Windows refuses while Evnevan is still its choice, then gives the links back.
    /// </summary>
    public PlayLinksStatus Set(bool on)
    {
        lock (gate)
        {
            var saved = Read();
            if (on)
            {
                var status = registration.QueryStatus();
                if (!status.Eligible) throw new InvalidOperationException(status.Reason);
                if (!status.Registered) registration.RegisterCandidate();
                foreach (var scheme in Schemes) Take(scheme, saved);
            }
            else
            {
                registration.UnregisterCandidate();
                foreach (var scheme in Schemes) Release(scheme, saved);
            }

            Write(saved with { On = on });
        }

        return Status();
    }

    /// <summary>Takes both links back from whichever launcher holds them now.</summary>
    public PlayLinksStatus Reclaim()
    {
        lock (gate)
        {
            var saved = Read();
            if (!saved.On) throw new InvalidOperationException(NotOnMessage);
            var status = registration.QueryStatus();
            if (!status.Eligible) throw new InvalidOperationException(status.Reason);
            foreach (var scheme in Schemes) Take(scheme, saved);
            Write(saved);
        }

        return Status();
    }

    /// <summary>Opens Windows' Default Apps at Evnevan's entry, where the choice of link handler is made.</summary>
    public string OpenWindowsDefaultApps()
    {
        if (!registration.QueryStatus().Registered)
            throw new InvalidOperationException(NotOnMessage);
        using (Process.Start(new ProcessStartInfo { FileName = DefaultAppsUri, UseShellExecute = true })) { }
        return "Windows Default Apps opened. Choose Evnevan Player for each Roblox link type there.";
    }

    /// <summary>Gives the links back and forgets the preference; the uninstaller runs it.</summary>
    public void Uninstall()
    {
        lock (gate)
        {
            var saved = Read();
            foreach (var scheme in Schemes) Release(scheme, saved);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Links are held only while the preference is on and the selection can open them; a key
    /// no launcher holds is taken, and one held by another launcher waits for Reclaim.
    /// </summary>
    private void Follow()
    {
        lock (gate)
        {
            var saved = Read();
            var status = registration.QueryStatus();
            var wanted = saved.On && status.Eligible;
            if (wanted && !status.Registered) registration.RegisterCandidate();
            foreach (var scheme in Schemes)
            {
                if (wanted && registry.Read(CommandPath(scheme), "") is null) Take(scheme, saved);
                else if (!wanted && Taken(scheme)) Release(scheme, saved);
            }

            Write(saved);
        }
    }

    private PlayLink Link(string scheme)
    {
        var (handler, external) = ProtocolRegistration.Opener(scheme, registry, associations);
        return new PlayLink(scheme, handler ?? "none", external, Taken(scheme));
    }

    private string Command => "\"" + identity.ExecutablePath + "\" \"%1\"";

    private bool Taken(string scheme) => registry.Read(CommandPath(scheme), "") == Command;

    /// <summary>Keeps what the key held before and writes Evnevan's command into it.</summary>
    private void Take(string scheme, Saved saved)
    {
        if (Taken(scheme)) return;
        saved.Before[scheme] = KeyPaths(scheme).ToDictionary(path => path, path => registry.Values(path)
            .Where(item => item.Data is string)
            .Select(item => new SavedValue(item.Name, item.Kind, (string)item.Data))
            .ToArray());
        foreach (var (path, name, value) in Ours(scheme)) registry.Write(path, name, value);
    }

    /// <summary>Removes Evnevan's values and writes back what the key held before.</summary>
    private void Release(string scheme, Saved saved)
    {
        if (!Taken(scheme)) return;
        foreach (var (path, name, value) in Ours(scheme))
            if (registry.Read(path, name) == value) registry.DeleteValue(path, name);
        if (saved.Before.Remove(scheme, out var before))
            foreach (var (path, values) in before)
                foreach (var value in values) registry.WriteItem(path, new RegistryItem(value.Name, value.Kind, value.Data));
        foreach (var path in KeyPaths(scheme).Reverse()) registry.DeleteKeyIfEmpty(path);
    }

    private IEnumerable<(string Path, string Name, string Value)> Ours(string scheme)
    {
        yield return (SchemePath(scheme), "", "URL:" + scheme + " Protocol");
        yield return (SchemePath(scheme), "URL Protocol", "");
        yield return (SchemePath(scheme) + @"\DefaultIcon", "", "\"" + identity.ExecutablePath + "\",0");
        yield return (CommandPath(scheme), "", Command);
    }

    // Parents first; released in reverse, so a parent is pruned after its children.
    private static string[] KeyPaths(string scheme) =>
    [
        SchemePath(scheme), SchemePath(scheme) + @"\DefaultIcon", SchemePath(scheme) + @"\shell",
        SchemePath(scheme) + @"\shell\open", CommandPath(scheme),
    ];

    private static string SchemePath(string scheme) => @"Software\Classes\" + scheme;

    private static string CommandPath(string scheme) => SchemePath(scheme) + @"\shell\open\command";

    private Saved Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Saved>(File.ReadAllText(file)) ?? new Saved();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Nothing saved, or unreadable: off, with no earlier handler kept.
            return new Saved();
        }
    }

    private void Write(Saved saved)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(saved));
    }

    /// <summary>The preference, and per link the values its keys held before Evnevan took it.</summary>
    private sealed record Saved
    {
        public bool On { get; init; }

        public Dictionary<string, Dictionary<string, SavedValue[]>> Before { get; init; } = [];
    }

    private sealed record SavedValue(string Name, RegistryValueKind Kind, string Data);
}
