/*
 * Decides when an update may be installed by tracking activity under one lock. Report feeds
 * workspace status, TryBeginOperation and EndOperation count running work, and CanInstall needs
 * all of it idle for five seconds. A reservation then blocks new operations until it is released.
 * DevicePresentOrUnknown supplies a busy signal from a devices query, and the remaining classes
 * are plain data records.
 */
using System;
using System.Threading.Tasks;

namespace TorleRel
{
sealed class BridgeUpdateActivity
{
    /// <summary>
    /// Guards all fields. TryReserveInstallation calls CanInstall while already holding it, which
    /// works because a C# lock is re-entrant for the thread that owns it.
    /// </summary>
    private readonly object gate = new object();
    private bool active = true;
    private DateTime lastBusy = DateTime.UtcNow;
    private DateTime lastReport = DateTime.UtcNow;
    private bool known;
    private bool installationReserved;
    private int operations;
    internal bool InstallationReserved
    {
        get { lock (gate) { return installationReserved; } }
    }
    internal void ReleaseReservation()
    {
        lock (gate) { installationReserved = false; }
    }
    /// <summary>
    /// Keeps the idle clock running only across known, inactive reports at most 45 seconds apart.
    /// Example: idle reports at 0 s and 30 s leave lastBusy at 0, so CanInstall passes at 30 s. An
    /// idle report at 80 s comes 50 s after the last one, so lastBusy resets to 80.
    /// </summary>
    internal void Report(bool statusKnown, bool workspaceActive, DateTime now)
    {
        lock (gate)
        {
            bool fresh = known && !active &&
                now >= lastReport && now - lastReport <= TimeSpan.FromSeconds(45);
            known = statusKnown;
            active = workspaceActive;
            lastReport = now;
            if (!known || active || !fresh) { lastBusy = now; }
        }
    }
    /// <summary>
    /// Any busy signal, or a known active workspace, refuses and restarts the five-second wait.
    /// Unknown status is covered because Report resets the clock for it.
    /// </summary>
    internal bool CanInstall(bool devicePresentOrUnknown,
        bool phoneSessionActive, bool operationActive, DateTime now)
    {
        lock (gate)
        {
            if (devicePresentOrUnknown || phoneSessionActive ||
                operationActive || operations > 0)
            {
                lastBusy = now;
                return false;
            }
            if (known && active)
            {
                lastBusy = now;
                return false;
            }
            return now - lastBusy >= TimeSpan.FromSeconds(5);
        }
    }
    /// <summary>
    /// Each true result needs a matching EndOperation, or CanInstall keeps refusing.
    /// </summary>
    internal bool TryBeginOperation(DateTime now)
    {
        lock (gate)
        {
            if (installationReserved) { return false; }
            operations++;
            lastBusy = now;
            return true;
        }
    }
    internal void EndOperation()
    {
        lock (gate) { if (operations > 0) { operations--; } }
    }
    /// <summary>
    /// External signals are passed as false, so only counted operations, workspace status and the
    /// quiet period decide.
    /// </summary>
    internal bool TryReserveInstallation(DateTime now)
    {
        lock (gate)
        {
            if (installationReserved || !CanInstall(false, false, false, now))
            {
                return false;
            }
            installationReserved = true;
            return true;
        }
    }
    /// <summary>
    /// Any timeout, nonzero exit, exception, missing header or non-empty line not starting with '*'
    /// counts as a device, so installation waits whenever the answer is uncertain.
    /// </summary>
    internal static bool DevicePresentOrUnknown(string executable)
    {
        try
        {
            using (BridgeProcessCleanup.OwnedCommand command =
                BridgeProcessCleanup.StartCommand(executable, "devices"))
            {
                // Both streams are read concurrently so the child cannot stall on a full pipe.
                Task<string> readOutput = command.StandardOutput.ReadToEndAsync();
                Task<string> readError = command.StandardError.ReadToEndAsync();
                if (!command.WaitForExit(3000))
                {
                    command.Kill(); return true;
                }
                if (!Task.WaitAll(new Task[] { readOutput, readError }, 1000) ||
                    command.ExitCode != 0)
                {
                    return true;
                }
                if (!readOutput.Result.Contains("List of devices attached"))
                {
                    return true;
                }
                foreach (string line in readOutput.Result.Split(
                    new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!line.StartsWith("List of devices attached") &&
                        !line.StartsWith("*") && line.Trim().Length > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        catch { return true; }
    }
}
public sealed class BridgeOwnedWindow
{
    public long Handle;
    public long Started;
    public uint ProcessId;
    public string Token;
}
public class BridgeWindowClaim
{
    public int OwnerPid;
    public long OwnerStarted;
    public long Expires;
    public string ClaimToken;
    internal void Clear()
    {
        OwnerPid = 0; OwnerStarted = Expires = 0; ClaimToken = null;
    }
    /// <summary>
    /// MemberwiseClone keeps the runtime type, so copying a subclass instance yields that subclass.
    /// </summary>
    internal BridgeWindowClaim CopyClaim()
    {
        return (BridgeWindowClaim)MemberwiseClone();
    }
}
public sealed class BridgePendingLaunch : BridgeWindowClaim
{
    public string Token;
}
public sealed class BridgeWindowPosition : BridgeWindowClaim
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    public int WorkLeft;
    public int WorkTop;
    public int WorkRight;
    public int WorkBottom;
    public int ShowCommand;
    public int Flags;
    public int Index;
    public bool Restored;
    internal BridgeWindowPosition CopyPosition()
    {
        return (BridgeWindowPosition)MemberwiseClone();
    }
}
public sealed class BridgeWindowRestore
{
    public string Id;
    public bool IsTray;
    public System.Collections.Generic.List<BridgeWindowPosition> Windows =
        new System.Collections.Generic.List<BridgeWindowPosition>();
    public BridgeWindowClaim TrayClaim = new BridgeWindowClaim();
}
public sealed class BridgeWindowRegistry
{
    public System.Collections.Generic.List<BridgeOwnedWindow> Windows =
        new System.Collections.Generic.List<BridgeOwnedWindow>();
    public System.Collections.Generic.List<string> PendingLaunches =
        new System.Collections.Generic.List<string>();
    public System.Collections.Generic.List<BridgePendingLaunch> Launches =
        new System.Collections.Generic.List<BridgePendingLaunch>();
}
}
