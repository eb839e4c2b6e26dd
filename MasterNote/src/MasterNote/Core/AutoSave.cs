/*
 * Saves a workspace to a file once its checkpoint has changed and then stayed the same for a quiet
 * delay. The constructor starts a timer loop, and each tick compares the current checkpoint with
 * the last saved one and the last observed one. The tick records the outcome in LastResult and any
 * failure message in Error. DisposeAsync cancels the loop and awaits it before disposing the token
 * source.
 */
using System.Diagnostics;
using System.Security;
namespace MasterNote.Core;
public sealed class AutoSave : IAsyncDisposable
{
    private readonly Workspace workspace; private readonly string path; private readonly bool teamFile;
    private readonly TimeSpan quiet; private readonly CancellationTokenSource stop = new();
    private readonly Task loop; private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// saved holds the checkpoint last written, observed the last checkpoint seen, and changed the
    /// stopwatch time in milliseconds at which observed was set.
    /// </summary>
    private string saved; private string? observed; private long changed; private volatile SaveResult lastResult;
    private volatile string? error; private int disposed;
    public SaveResult LastResult { get => lastResult; private set => lastResult = value; }
    public string? Error { get => error; private set => error = value; }
    public bool IsCurrentSaved => Volatile.Read(ref saved) == workspace.Checkpoint;
    public AutoSave(Workspace workspace, string path, bool teamFile, TimeSpan interval, TimeSpan quietDelay, bool currentSaved = false)
    {
        if (interval <= TimeSpan.Zero || quietDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
        this.workspace = workspace; this.path = path; this.teamFile = teamFile; quiet = quietDelay;
        // A workspace that already matches its file starts saved, so the unchanged file is not
        // written again.
        if (currentSaved) saved = workspace.Checkpoint;
        loop = Run(interval);
    }
    private async Task Run(TimeSpan interval)
    {
        using var timer = new PeriodicTimer(interval);
        try { while (await timer.WaitForNextTickAsync(stop.Token)) Tick(); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
    private void Tick()
    {
        var checkpoint = workspace.Checkpoint;
        if (checkpoint == saved) { LastResult = SaveResult.Unchanged; return; }
        // A checkpoint that differs from the last one seen restarts the quiet period, so edits
        // that keep arriving keep postponing the save.
        if (checkpoint != observed) { observed = checkpoint; changed = elapsed.ElapsedMilliseconds; LastResult = SaveResult.Waiting; return; }
        // With a 2 s quiet delay and a change seen at 10000 ms, the save happens on the first tick
        // at or after 12000 ms.
        if (elapsed.ElapsedMilliseconds - changed < quiet.TotalMilliseconds) { LastResult = SaveResult.Waiting; return; }
        try
        {
            // saved is updated only after a successful write, so a failed save is tried again on a
            // later tick.
            workspace.Save(path, teamFile); saved = checkpoint; LastResult = SaveResult.Saved; Error = null;
        }
        catch (InvalidOperationException value) { LastResult = SaveResult.PermissionDenied; Error = value.Message; }
        catch (Exception value) when (value is IOException or UnauthorizedAccessException or SecurityException or InvalidDataException)
        {
            LastResult = SaveResult.Failed; Error = value.Message;
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Only the first call gets 0 back from the exchange, so later calls return without
        // cancelling or disposing again.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel(); await loop; stop.Dispose();
    }
}
