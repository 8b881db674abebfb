/*
 * Runs at most one capture at a time on a background task and reports through the emit callback as
 * anonymous objects. It sends one "line" event per log line, then either "done" with zip path,
 * size and warning count, or "failed". Start, Cancel and Running share the cancellation source
 * under a lock, and a null source means idle.
 */
using FfbDoctor.Core.Capture;

namespace FfbDoctor.Bridge;

public sealed class CaptureSession
{
    private readonly Func<CaptureRunner> _runnerFactory;
    private readonly Action<object> _emit;
    private CancellationTokenSource? _cts;
    private readonly object _gate = new();

    public CaptureSession(Func<CaptureRunner> runnerFactory, Action<object> emit)
    {
        _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
    }

    public bool Running { get { lock (_gate) return _cts is not null; } }

    public bool Start(CaptureOptions options)
    {
        lock (_gate)
        {
            // When a capture already holds the source, this returns false instead of starting a
            // second run.
            if (_cts is not null) return false;
            _cts = new CancellationTokenSource();
        }
        // The local copy lets the finally block dispose this run's source after the field has been
        // reset to null.
        var cts = _cts;
        _ = Task.Run(async () =>
        {
            try
            {
                using var writer = new LineWriter(line =>
                    _emit(new { type = "line", line, warning = line.StartsWith("WARNING:", StringComparison.Ordinal) }));
                var result = await _runnerFactory().RunAsync(options, writer, cts.Token).ConfigureAwait(false);
                // Bytes are divided twice by 1024, so 5,767,168 bytes gives 5.5, then rounded to
                // one decimal.
                var sizeMb = new FileInfo(result.ZipPath).Length / 1024.0 / 1024.0;
                _emit(new { type = "done", zip = result.ZipPath, sizeMb = Math.Round(sizeMb, 1), warnings = result.Warnings.Count });
            }
            catch (Exception ex)
            {
                _emit(new { type = "failed", message = "Capture failed: " + ex.Message });
            }
            finally
            {
                // Clearing the field lets Running report false and lets a later Start succeed.
                lock (_gate) _cts = null;
                cts.Dispose();
            }
        });
        return true;
    }

    public bool Cancel()
    {
        lock (_gate)
        {
            if (_cts is null) return false;
            _cts.Cancel();
            return true;
        }
    }

    /// <summary>Turns capture log output into one event per line; carriage returns are dropped.</summary>
    private sealed class LineWriter : TextWriter
    {
        private readonly Action<string> _onLine;
        private readonly System.Text.StringBuilder _buffer = new();
        public LineWriter(Action<string> onLine) { _onLine = onLine; }
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        public override void Write(char value)
        {
            // A newline emits the buffered text, so "\r\n" yields one event because the '\r' is
            // skipped.
            if (value == '\n') { Flush(); return; }
            if (value != '\r') _buffer.Append(value);
        }

        public override void WriteLine(string? value)
        {
            _buffer.Append(value);
            Flush();
        }

        public override void Flush()
        {
            var line = _buffer.ToString();
            _buffer.Clear();
            _onLine(line);
        }
    }
}
