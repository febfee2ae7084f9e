/*
 * Raises Locked once the app has been idle past the timeout while locking is enabled, checking
 * every 30 seconds on a timer thread.
 */
namespace Lorrino.Services;

public sealed class IdleLockService : IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(15);

    private readonly TimeSpan _timeout;
    private readonly Timer _timer;
    private long _lastActivityTicks;
    private bool _enabled;
    private bool _locked;

    public event Action? Locked;

    public IdleLockService(TimeSpan? timeout = null)
    {
        _timeout = timeout ?? DefaultTimeout;
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        // With a 30-second period, a 15-minute timeout fires between 15:00 and 15:30 after the
        // last Notify.
        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            // Enabling restarts the idle clock, so earlier inactivity does not lock at once.
            if (value) Notify();
        }
    }

    public void Notify()
    {
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
    }

    public void Unlocked()
    {
        _locked = false;
        Notify();
    }

    public TimeSpan IdleFor => DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

    private void Check()
    {
        if (!_enabled || _locked) return;
        if (IdleFor < _timeout) return;
        // Set before raising the event so that later ticks stay silent until Unlocked clears it.
        _locked = true;
        Locked?.Invoke();
    }

    public void Dispose() => _timer.Dispose();
}
