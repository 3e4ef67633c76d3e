namespace Belnevo.Common;

/// <summary>
/// Two limits apply, in milliseconds. Thirty failures within a 60,000 window block until enough
/// age out. Every fifth failure since the last Success sets a 60,000 lock, or 900,000 from the
/// third such lock on.
/// </summary>
public sealed class FailLock {
    private readonly object _gate = new();
    private readonly Queue<long> _recent = new();

    private int _fails;
    private int _locks;
    private long _until;

    public bool Allowed(long now) {
        lock (_gate) {
            DropOld(now);
            return now >= _until && _recent.Count < 30;
        }
    }

    public void Fail(long now) {
        lock (_gate) {
            DropOld(now);
            _fails++;
            _recent.Enqueue(now);
            if (_recent.Count >= 30)
                _until = Math.Max(_until, now + 60_000);
            if (_fails < 5) return;
            _fails = 0;
            _locks++;
            var wait = _locks >= 3 ? 900_000 : 60_000;
            // Max keeps a longer running lock from being shortened.
            _until = Math.Max(_until, now + wait);
        }
    }

    public void Success() {
        // Success does not clear an active lock or the recent-failure window.
        lock (_gate) { _fails = 0; _locks = 0; }
    }

    private void DropOld(long now) {
        while (_recent.Count > 0 && now - _recent.Peek() > 60_000) _recent.Dequeue();
    }
}
