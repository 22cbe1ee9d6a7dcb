using System.Windows.Threading;

namespace InstallGuardian.App.Infrastructure;

/// <summary>
/// <see cref="IProgress{T}"/> con coalescing: <see cref="Report"/> puede llamarse miles de veces
/// por segundo desde el hilo trabajador; un <see cref="DispatcherTimer"/> de prioridad
/// <see cref="DispatcherPriority.Background"/> aplica solo el último valor acumulado cada
/// <paramref name="interval"/>, evitando inundar el despachador de la UI (y evitando el problema
/// de <c>Progress&lt;T&gt;</c>, que envía con el contexto de sincronización al crearse y por tanto
/// gana la cola aunque su <c>Report</c> se llame en hilo de fondo).
/// Debe construirse desde el hilo de la UI.
/// </summary>
public sealed class ThrottledProgress<T> : IProgress<T>, IDisposable
{
    private readonly Action<T> _apply;
    private readonly DispatcherTimer _timer;
    private readonly object _lock = new();
    private T _latest = default!;
    private bool _dirty;

    public ThrottledProgress(Action<T> apply, TimeSpan? interval = null)
    {
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        // Defaults to 150 ms when no interval is given; a Report made after Dispose is never
        // applied.
        _timer = new DispatcherTimer { Interval = interval ?? TimeSpan.FromMilliseconds(150) };
        _timer.Tick += (_, _) => Flush();
        _timer.Start();
    }

    public void Report(T value)
    {
        // Only the last value is kept; earlier values reported between ticks are dropped.
        lock (_lock)
        {
            _latest = value;
            _dirty = true;
        }
    }

    private void Flush()
    {
        T value;
        lock (_lock)
        {
            // Ticks with no new report since the last flush do nothing, so apply never sees a
            // value twice.
            if (!_dirty) return;
            value = _latest;
            _dirty = false;
        }
        // Called outside the lock so a slow apply never blocks Report on the worker thread.
        _apply(value);
    }

    public void Dispose() => _timer.Stop();
}
