/*
 * Classifies each exception as shown, shown with a restart offer, or only logged. It keeps a short
 * history that every call reads and updates under one lock, so concurrent callers are handled in a
 * single order.
 */
namespace rallezo.Services.Diagnostics;

/// <summary>
/// Decides how an error is shown: the same error is shown once in
/// <see cref="SameErrorQuiet"/>, and a burst of errors is shown once, with a
/// restart offered, and then only logged until it has calmed down.
/// </summary>
public class ErrorFloodGate
{
    /// <summary>
    /// Errors at least this many in any <see cref="FloodWindow"/> begin a flood.
    /// </summary>
    public const int FloodCount = 5;

    /// <summary>
    /// How long an error counts towards a flood, and how long a flood lasts
    /// after its last new error.
    /// </summary>
    public static readonly TimeSpan FloodWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// One of these is shown to the user; its repeats within this time are
    /// only logged.
    /// </summary>
    public static readonly TimeSpan SameErrorQuiet = TimeSpan.FromSeconds(30);

    private readonly TimeProvider _clock;

    /// <summary>
    /// Errors that passed the repeat checks within the last FloodWindow; its count decides when a
    /// flood starts.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, (string Type, string Message) Error)> _recent = new();

    private readonly HashSet<(string Type, string Message)> _inFlood = [];

    /// <summary>
    /// When each distinct error, keyed by type full name and message, was last let through.
    /// </summary>
    private readonly Dictionary<(string Type, string Message), DateTimeOffset> _seen = new();

    private bool _flooding;

    private DateTimeOffset _lastError = DateTimeOffset.MinValue;

    public ErrorFloodGate(TimeProvider clock) => _clock = clock;

    public ErrorShowing Next(Exception exception)
    {
        lock (_recent)
        {
            var now = _clock.GetUtcNow();
            // Pruning first means an error arriving 30 seconds or more after its last showing
            // counts as new again.
            foreach (var seen in _seen.Where(seen => now - seen.Value >= SameErrorQuiet).Select(seen => seen.Key).ToList())
            {
                _seen.Remove(seen);
            }
            var error = (exception.GetType().FullName ?? "", exception.Message);

            if (_seen.ContainsKey(error))
            {
                return ErrorShowing.LogOnly;
            }

            _seen[error] = now;

            // A flood ends only here, at the next new error arriving one minute or more after the
            // last new one.
            if (_flooding && now - _lastError >= FloodWindow)
            {
                _flooding = false;
                _inFlood.Clear();
            }

            // Errors already in the flood are only logged and leave _lastError alone, so they
            // don't prolong it; an unseen error joins the set.
            if (_flooding && !_inFlood.Add(error))
            {
                return ErrorShowing.LogOnly;
            }

            _lastError = now;
            _recent.Enqueue((now, error));

            // Right after a flood ends, every older entry is at least a minute old, so only the
            // new error remains and the count is one.
            while (_recent.Count > 0 && now - _recent.Peek().At >= FloodWindow)
            {
                _recent.Dequeue();
            }

            if (_flooding)
            {
                return ErrorShowing.LogOnly;
            }

            // Five distinct errors within a minute, say at 0, 10, 20, 30 and 40 seconds, make the
            // fifth return ShowRestart and put all five into the flood.
            if (_recent.Count >= FloodCount)
            {
                _flooding = true;
                _inFlood.UnionWith(_recent.Select(recent => recent.Error));
                return ErrorShowing.ShowRestart;
            }

            return ErrorShowing.Show;
        }
    }
}
