/*
 * Appends timestamped, numbered diagnostic lines to DorroBex.log on the desktop. It also keeps the
 * last line written, the last function and the pending native API in static fields, so crash
 * handlers can report them. Every public method carries Conditional("DEBUG"), so calls to it are
 * compiled away unless the calling build defines DEBUG. The logging methods all go through Write,
 * which appends under one lock. NativeBefore and NativeAfter bracket a native call so that
 * PendingApi names that call until it returns, and GlobalUnhandled and CrashBreadcrumb dump this
 * shared state.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace DorroBex.Native.Diagnostics;

public static class FidoDiag
{
    private static readonly object Sync = new();
    private static readonly string LogPath =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DorroBex.log");
    /// <summary>
    /// Incremented atomically in Write, so the first line is numbered #000001.
    /// </summary>
    private static long _seq;
    private static string _lastLine = "(none)";
    private static string _lastFunction = "(none)";
    /// <summary>
    /// Holds "(none)" before any native call, the api passed to NativeBefore while a call is in
    /// flight, and "(idle)" once NativeAfter has run.
    /// </summary>
    private static string _pendingApi = "(none)";

    public static string LogFilePath => LogPath;
    public static string LastLine => _lastLine;
    public static string LastFunction => _lastFunction;
    public static string PendingApi => _pendingApi;

    /// <summary>
    /// Step only records the function name, falling back to the caller's member name when function
    /// is null or empty; step and detail are not written anywhere.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]

    public static void Step(string function, string step, string? detail = null, [CallerMemberName] string caller = "")
    {
        _lastFunction = string.IsNullOrEmpty(function) ? caller : function;
    }

    [System.Diagnostics.Conditional("DEBUG")]

    public static void Enter(string function, string? detail = null) => _lastFunction = function;

    [System.Diagnostics.Conditional("DEBUG")]

    public static void Exit(string function, string? detail = null) => _lastFunction = function;

    [System.Diagnostics.Conditional("DEBUG")]

    public static void Info(string function, string message) => Write("INFO", function, message);

    [System.Diagnostics.Conditional("DEBUG")]

    public static void Warn(string function, string message) => Write("WARN", function, message);

    [System.Diagnostics.Conditional("DEBUG")]

    public static void Error(string function, string message) => Write("ERROR", function, message);

    [System.Diagnostics.Conditional("DEBUG")]

    public static void NativeBefore(string api, string ctapCommand, string? detail = null)
    {
        // Set before the line is logged, so if the native call takes the process down, PendingApi
        // and LastLine still point at this call.
        _pendingApi = api;
        Write("NATIVE", api, "CALL-BEFORE  CTAP=" + ctapCommand + (detail is null ? "" : " | " + detail));
    }

    [System.Diagnostics.Conditional("DEBUG")]

    public static void NativeAfter(string api, string ctapCommand, int statusCode, string? detail = null)
    {
        var formatted = CtapStatusNames.Format(statusCode);
        Write("NATIVE", api, "CALL-AFTER   CTAP=" + ctapCommand + "  rc=" + formatted + (detail is null ? "" : " | " + detail));
        // Only NativeAfter clears the pending marker; NativeAfterOk leaves it as set by
        // NativeBefore.
        _pendingApi = "(idle)";
    }

    [System.Diagnostics.Conditional("DEBUG")]

    public static void NativeAfterOk(string api, string ctapCommand, string? detail = null)
    { }

    [System.Diagnostics.Conditional("DEBUG")]
    public static void Exception(string function, Exception ex, string? context = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"EXCEPTION{(context is null ? "" : " | " + context)}");
        sb.AppendLine($"  Type    : {ex.GetType().FullName}");
        sb.AppendLine($"  Message : {ex.Message}");
        sb.AppendLine("  Stack   :");
        // Indent prefixes each stack line with four spaces so the trace nests under the header
        // lines.
        sb.AppendLine(Indent(ex.StackTrace ?? "(none)", "    "));
        if (ex.InnerException != null)
        {
            sb.AppendLine("  InnerException:");
            sb.AppendLine($"    Type    : {ex.InnerException.GetType().FullName}");
            sb.AppendLine($"    Message : {ex.InnerException.Message}");
            sb.AppendLine(Indent(ex.InnerException.StackTrace ?? "(none)", "    "));
        }
        // Flatten unwraps nested AggregateExceptions, so every leaf exception gets its own entry,
        // numbered from Aggregate[0].
        if (ex is AggregateException agg)
        {
            int i = 0;
            foreach (var inner in agg.Flatten().InnerExceptions)
            {
                sb.AppendLine($"  Aggregate[{i++}]: {inner.GetType().FullName}: {inner.Message}");
                sb.AppendLine(Indent(inner.StackTrace ?? "(none)", "    "));
            }
        }
        Write("EXCEPT", function, sb.ToString().TrimEnd());
        // Written as a separate line so the type checks and the HResult (always eight hex digits,
        // e.g. -1 as 0xFFFFFFFF) can be searched on their own.
        Write("EXCEPT", function,
            $"CLASSIFY hint: IsAccessViolation={ex is AccessViolationException} " +
            $"IsSEH={ex is System.Runtime.InteropServices.SEHException} " +
            $"IsDllNotFound={ex is DllNotFoundException} " +
            $"HResult=0x{ex.HResult:X8}");
    }

    [System.Diagnostics.Conditional("DEBUG")]

    public static void GlobalUnhandled(string source, Exception? ex)
    {
        Write("FATAL", source, "===== GLOBAL UNHANDLED EXCEPTION =====");
        // Null here means the unhandled object was not an Exception; the header and state lines
        // are still written.
        if (ex is null)
            Write("FATAL", source, "ExceptionObject was null / non-Exception");
        Write("FATAL", source, "LastSuccessfulLogLine=" + _lastLine);
        Write("FATAL", source, "LastFunction=" + _lastFunction + "  PendingApi=" + _pendingApi);
        Write("FATAL", source, "If process dies without EXCEPT/FATAL after a NATIVE CALL-BEFORE, crash is almost certainly inside native (libfido2/HID) and not a catchable .NET Exception.");
    }

    [System.Diagnostics.Conditional("DEBUG")]

    public static void CrashBreadcrumb(string note)
    {
        Write("CRASH-HINT", "FidoDiag", $"{note} | LastFunction={_lastFunction} | PendingApi={_pendingApi} | LastLine={_lastLine}");
    }

    private static void Write(string level, string function, string message)
    {
        // The number is taken before the lock, so under concurrent writers the lines may reach the
        // file in a different order than their numbers.
        var seq = Interlocked.Increment(ref _seq);
        // Line layout: local time with milliseconds, a zero-padded six-digit sequence (42 becomes
        // #000042), the level and the function in brackets, then the message.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  " +
                   $"#{seq.ToString("D6", System.Globalization.CultureInfo.InvariantCulture)}  " +
                   $"[{level}]  [{function}]  {message}";
        lock (Sync)
        {
            // Shared state is updated before the file is touched, so it stays current even when
            // the write below fails.
            _lastLine = line;
            _lastFunction = function;
            // Any I/O failure is swallowed, so logging never throws into the caller.
            try
            {
                // The file is reopened for each line with shared read/write access, so other
                // processes can read it while it grows; flushing to disk makes a line survive an
                // immediate process crash.
                using var fs = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var sw = new StreamWriter(fs, Encoding.UTF8);
                sw.WriteLine(line);
                sw.Flush();
                fs.Flush(flushToDisk: true);
            }
            catch
            {
            }
        }
    }

    private static string Indent(string text, string prefix)
    {
        // CRLF is first reduced to LF so both line-ending styles split into the same lines;
        // "a\r\nb" becomes "    a" and "    b" joined by Environment.NewLine.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return string.Join(Environment.NewLine, lines.Select(l => prefix + l));
    }
}
