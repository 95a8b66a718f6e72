using System.Diagnostics.CodeAnalysis;

namespace DorroBex.App.Services;

/// <summary>
/// Single-token gate for exclusive device sessions. At most one lease is current at a time.
///
/// - Cancellable operations pass a <b>cancel action</b>. <see cref="CancelWaiting"/> and a
///   later <see cref="TryBegin"/> clear the lease and invoke that action; the old holder's
///   dispose is then a no-op.
/// - Activities with no cancel point pass none and are critical from the start, so they can
///   never be cancelled and a new <see cref="TryBegin"/> is refused while they run.
/// - <see cref="IsQuitBlocked"/> is true only while the current lease was marked with
///   <see cref="Lease.MarkPreventsQuit"/>.
/// </summary>
public sealed class DeviceOperationGate
{
    private Lease? _current;

    /// <summary>
    /// True while close/update/uninstall must be blocked: the current lease has been marked
    /// as preventing quit. False when no lease is held.
    /// </summary>
    public bool IsQuitBlocked => _current?.PreventsQuit ?? false;

    /// <summary>
    /// Cancels the current lease if it is not critical: clears it and invokes its cancel
    /// action. No-op when idle or when the current lease is critical.
    /// </summary>
    public void CancelWaiting()
    {
        Lease? current = _current;
        if (current is null || current.IsCritical) return;
        _current = null; // next TryBegin can proceed; the old holder's finally is a no-op
        // Invoked after clearing, so a cancel action that calls TryBegin or disposes the old lease
        // finds the gate idle.
        current.CancelAction?.Invoke();
    }

    /// <summary>
    /// Begins a device session. Returns null when the current lease is critical. A current
    /// non-critical lease is cleared and its cancel action invoked before the new lease is
    /// created. Without <paramref name="cancel"/> the new lease is critical from the start.
    /// </summary>
    public Lease? TryBegin(Action? cancel = null, bool critical = false)
    {
        Lease? conflict = _current;
        if (conflict is not null)
        {
            // A critical session is never pre-empted. The caller gets null and must not start.
            if (conflict.IsCritical) return null;
            // Cleared before the cancel action runs, so the old holder's Dispose sees itself
            // inactive and leaves the new lease alone.
            _current = null;
            conflict.CancelAction?.Invoke();
        }
        // With no cancel action nothing could stop the session, so it is critical. TryBegin(null)
        // always yields a critical lease.
        return _current = new Lease(this, cancel, critical || cancel is null);
    }

    public sealed class Lease : IDisposable
    {
        private readonly DeviceOperationGate _gate;

        internal Lease(DeviceOperationGate gate, Action? cancel, bool critical)
        {
            _gate = gate;
            CancelAction = cancel;
            IsCritical = critical;
        }

        /// <summary>Cancels the lease's operation; null when it has no cancel point.</summary>
        internal Action? CancelAction { get; }

        /// <summary>
        /// While true, <see cref="DeviceOperationGate.CancelWaiting"/> is a no-op and
        /// <see cref="DeviceOperationGate.TryBegin"/> is refused for this lease.
        /// </summary>
        public bool IsCritical { get; private set; }

        /// <summary>True while this lease is the gate's current one; false once disposed or
        /// superseded, so an outdated handle never clears a newer lease.</summary>
        public bool IsActive => ReferenceEquals(_gate._current, this);

        /// <summary>Marks this lease critical; idempotent. It can no longer be cancelled
        /// (<see cref="DeviceOperationGate.CancelWaiting"/> no-ops).</summary>
        public void MarkCritical()
        {
            // Nothing sets IsCritical back to false, so a lease stays critical until it is
            // disposed.
            IsCritical = true;
        }

        /// <summary>
        /// Marks this lease critical and quit-preventing; idempotent. While it is current,
        /// <see cref="DeviceOperationGate.IsQuitBlocked"/> is true.
        /// </summary>
        public void MarkPreventsQuit()
        {
            IsCritical = true;
            PreventsQuit = true;
        }

        /// <summary>See <see cref="MarkPreventsQuit"/>. Always carries <see cref="IsCritical"/>,
        /// so <see cref="DeviceOperationGate.CancelWaiting"/> is already a no-op by the time it
        /// can be set.</summary>
        public bool PreventsQuit { get; private set; }

        public void Dispose()
        {
            // Only the current lease clears the gate. A superseded or already-disposed lease does
            // nothing, so a second Dispose is harmless.
            if (IsActive) _gate._current = null;
        }
    }
}
