/*
 * Runs one external command inside a pseudo-terminal and exposes its lifecycle as lock-guarded,
 * bindable state. Start moves the job from Created to Running and launches RunAsync, which spawns
 * the PTY, starts a reader task that parses output lines, then waits for the exit code or
 * cancellation before setting a final status. Output lines containing "PROGRESS:" update Progress
 * and Message, while other lines are only logged. Change notifications go through the captured
 * SynchronizationContext when one exists, and a timer refreshes ElapsedTime about three times a
 * second while the job runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Porta.Pty;
using Serilog;

namespace P_Engine
{
    public sealed class Job : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Guards _status, _progress and _message; PropertyChanged is raised only after this lock
        /// has been released.
        /// </summary>
        private readonly object _stateLock = new();
        /// <summary>
        /// When non-null, every PropertyChanged notification is posted here instead of being raised
        /// on the reader, timer or thread-pool thread that caused it.
        /// </summary>
        private readonly SynchronizationContext? _syncContext;
        private readonly Stopwatch _stopwatch = new();
        /// <summary>
        /// Created disarmed (infinite due time); Start arms it with a 333 ms period and RunAsync's
        /// cleanup disarms it.
        /// </summary>
        private readonly Timer _elapsedTimer;

        private Task? _runTask;
        /// <summary>
        /// Set to true in RunAsync's final cleanup whatever the outcome (success, fault or cancel),
        /// and exposed as Completion.
        /// </summary>
        private TaskCompletionSource<bool>? _completionTcs;
        private CancellationTokenSource? _cts;

        private JobStatus _status;
        private int _progress;
        private string? _message;
        private Task? _readerTask;
        private bool _disposed;
        private IPtyConnection? _pty;
        /// <summary>
        /// Receives the process exit code from the ProcessExited handler or the immediate
        /// WaitForExit(0) check; Cancel and Dispose cancel it so RunAsync's wait ends.
        /// </summary>
        private TaskCompletionSource<int>? _exitCodeTcs;
        /// <summary>
        /// Kept in a field so the same delegate instance can be detached from ProcessExited during
        /// cleanup.
        /// </summary>
        private EventHandler<PtyExitedEventArgs>? _exitHandler;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Job(string name, ProcessStartInfo command, SynchronizationContext? syncContext = null)
        {
            _syncContext = syncContext ?? SynchronizationContext.Current;  // 捕获一次同步上下文
            Id = Guid.NewGuid().ToString();
            Name = name;
            Command = command;
            CreatedTime = DateTime.Now;

            _status = JobStatus.Created;
            _progress = 0;
            _message = "Created";

            _elapsedTimer = new Timer(OnElapsedTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public string Id { get; }
        public string? Name { get; set; }
        public ProcessStartInfo Command { get; }
        public DateTime CreatedTime { get; }

        // 线程安全读取
        public JobStatus Status { get { lock (_stateLock) return _status; } }
        public int Progress { get { lock (_stateLock) return _progress; } }
        public string? Message { get { lock (_stateLock) return _message; } }
        public TimeSpan ElapsedTime => _stopwatch.Elapsed;
        public bool IsRunning { get { lock (_stateLock) return _status == JobStatus.Running; } }
        public bool IsCompleted { get { lock (_stateLock) return _status == JobStatus.Completed; } }
        public bool IsFinished
        {
            get
            {
                lock (_stateLock)
                {
                    return _status is JobStatus.Completed or JobStatus.Faulted or JobStatus.Canceled;
                }
            }
        }

        /// <summary>
        /// Null until Start succeeds, so callers must check for null before awaiting it.
        /// </summary>
        public Task? Completion => _completionTcs?.Task;

        /// <summary>
        /// Returns false and changes nothing unless the status is still Created, so a Job runs at
        /// most once.
        /// </summary>
        public bool Start()
        {
            ThrowIfDisposed();
            lock (_stateLock)
            {
                if (_status != JobStatus.Created) return false;
                _cts = new CancellationTokenSource();
                // RunContinuationsAsynchronously keeps awaiting code from running inline inside
                // TrySetResult on the cleanup path.
                _completionTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _exitCodeTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _status = JobStatus.Running;
                _message = "Running";
            }

            RaiseChanged(nameof(Status), nameof(IsRunning), nameof(IsFinished), nameof(Message));
            _stopwatch.Restart();
            // Due time 0 fires the first ElapsedTime refresh immediately.
            _elapsedTimer.Change(0, 333);

            // RunAsync catches its own exceptions and reports them through Status and Message, so
            // Start never surfaces spawn failures to its caller.
            _runTask = RunAsync(_cts!.Token);
            return true;
        }

        /// <summary>
        /// Before Start, _cts, _exitCodeTcs and _pty are all null, so the call has no effect.
        /// </summary>
        public void Cancel()
        {
            ThrowIfDisposed();
            _cts?.Cancel();
            // 立即通知等待中的调用方：已取消
            _exitCodeTcs?.TrySetCanceled();
            // Killing and disposing the PTY ends the reader's stream; RunAsync's cleanup disposes
            // it again and clears the field.
            _pty?.Kill();
            _pty?.Dispose();
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                // The working directory is the executing assembly's folder, falling back to
                // AppContext.BaseDirectory when Location yields no directory.
                var programDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var workdir = string.IsNullOrEmpty(programDir) ? AppContext.BaseDirectory : programDir;

                // Arguments come only from Command.ArgumentList, and the terminal size is fixed at
                // 120 by 30.
                var opts = new PtyOptions
                {
                    App = Command.FileName,
                    CommandLine = [.. Command.ArgumentList],
                    Name = Name,
                    Cols = 120,
                    Rows = 30,
                    Cwd = workdir,
                    VerbatimCommandLine = false,
                    Environment = Command.Environment // Include custom environment variables
                };

                // Start normally created _exitCodeTcs already; the local copy lets the handler
                // complete this exact instance even if the field changes later.
                var localExitTcs = _exitCodeTcs ??= new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _exitHandler = (_, e) => localExitTcs.TrySetResult(e.ExitCode);

                // Spawn PTY asynchronously
                _pty = await PtyProvider.SpawnAsync(opts, ct).ConfigureAwait(false);
                // 捕获退出码（注册退出回调）
                _pty.ProcessExited += _exitHandler;
                // Covers a process that exited before the handler was attached; TrySetResult makes
                // a second completion from the handler harmless.
                if (_pty.WaitForExit(0)) localExitTcs.TrySetResult(_pty.ExitCode);

                // Start reading output in a separate task
                _readerTask = ReadPtyOutputAsync(_pty.ReaderStream, ct);

                // Wait for process completion or cancellation
                int exitCode;
                try
                {
                    // Both WaitAsync(ct) on cancellation and Cancel's TrySetCanceled surface as
                    // OperationCanceledException, so either path ends in the Canceled state.
                    exitCode = await _exitCodeTcs.Task.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown without logging so the outer handler records Canceled instead of an
                    // error.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Job {Name} exit code wait error", Name);
                    throw;
                }

                Log.Debug("Job {Name} process exited with code {ExitCode}", Name, exitCode);

                // Wait for final output with timeout
                if (_readerTask != null)
                {
                    // Gives the reader up to one second to drain the last lines, for example a
                    // final PROGRESS line, after the process exits; a timeout does not block the
                    // final status.
                    var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    try
                    {
                        await _readerTask.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Ignore timeout or read errors
                    }
                    finally
                    {
                        timeoutCts.Dispose();
                    }
                }

                // Exit code 0 forces Progress to 100; any other code keeps the last reported
                // progress, e.g. code 3 at 40% gives Faulted, 40, "Exit code: 3".
                if (exitCode == 0)
                {
                    UpdateState(JobStatus.Completed, 100, "Task completed");
                }
                else
                {
                    UpdateState(JobStatus.Faulted, _progress, $"Exit code: {exitCode}");
                }
            }
            catch (OperationCanceledException)
            {
                UpdateState(JobStatus.Canceled, _progress, "Job has been canceled.");
                Log.Information("Job {Name} was canceled", Name);
            }
            catch (Win32Exception w32)
            {
                UpdateState(JobStatus.Faulted, _progress, $"Process execution failed: {w32.Message}");
                Log.Error(w32, "Job {Name} Win32 exception", Name);
            }
            catch (FileNotFoundException fnf)
            {
                UpdateState(JobStatus.Faulted, _progress, $"File not found: {fnf.Message}");
                Log.Error(fnf, "Job {Name} file not found", Name);
            }
            catch (DirectoryNotFoundException dnf)
            {
                UpdateState(JobStatus.Faulted, _progress, $"Directory not found: {dnf.Message}");
                Log.Error(dnf, "Job {Name} directory not found", Name);
            }
            catch (Exception ex)
            {
                UpdateState(JobStatus.Faulted, _progress, $"Unexpected error: {ex.Message}");
                Log.Error(ex, "Job {Name} unexpected error in RunAsync", Name);
            }
            finally
            {
                // Ensure cleanup even if an exception occurs
                try
                {
                    // The handler is detached before the PTY is disposed.
                    if (_pty != null && _exitHandler != null)
                    {
                        _pty.ProcessExited -= _exitHandler;
                    }
                    _pty?.Dispose();
                    _pty = null;
                }
                finally
                {
                    // The inner finally still stops the stopwatch and timer and completes
                    // Completion even if PTY cleanup throws; Completion is set last so awaiters
                    // observe the final Status.
                    _stopwatch.Stop();
                    _elapsedTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    RaiseChanged(nameof(ElapsedTime));
                    _completionTcs?.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Writes all three fields together under the lock, then notifies every property derived
        /// from them.
        /// </summary>
        private void UpdateState(JobStatus status, int progress, string? message)
        {
            lock (_stateLock)
            {
                _status = status;
                _progress = progress;
                _message = message;
            }
            RaiseChanged(nameof(Status), nameof(IsRunning), nameof(IsFinished), nameof(Progress), nameof(Message));
        }

        private async Task ReadPtyOutputAsync(Stream stream, CancellationToken ct)
        {
            // leaveOpen keeps the PTY stream's lifetime with the PTY itself; bufferSize -1 selects
            // the reader's default buffer size.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            try
            {
                // Ends on cancellation, end of stream (null line) or a read error; each case is
                // caught, so this task does not fault.
                while (!ct.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (line == null)
                        break;

                    // 处理输出
                    HandleOutput(line);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Job {Name} output reading canceled", Name);
            }
            catch (ObjectDisposedException)
            {
                // 流在正常处理过程中被释放
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Job {Name} output reading error", Name);
            }
        }

        private void HandleOutput(string output)
        {
            // Blank and whitespace-only lines are dropped before they are logged.
            if (string.IsNullOrWhiteSpace(output))
                return;

            // Sanitize: strip line endings
            var sanitized = output.TrimEnd('\r', '\n');
            // The marker may appear anywhere in the line; text before it is ignored.
            var sentinelIndex = sanitized.IndexOf("PROGRESS:", StringComparison.Ordinal);

            Log.Debug("Job {Name} PTY output: {Output}", Name, sanitized);

            if (sentinelIndex < 0)
            {
                // Plain terminal output: do not update status/message
                return;
            }

            // At most three parts, so the message may contain colons, e.g. "x PROGRESS:45:Copy
            // a:b" yields progress "45" and message "Copy a:b".
            var parts = sanitized[sentinelIndex..].Split(':', 3);
            string? progressStr = parts.Length > 1 ? parts[1] : null;
            string? message = parts.Length > 2 ? parts[2] : null;

            bool progressChanged = false;
            bool messageChanged = false;
            lock (_stateLock)
            {
                // An unparsable number leaves progress unchanged while the message still applies;
                // values are clamped, so 150 becomes 100 and -5 becomes 0.
                if (int.TryParse(progressStr, out var p))
                {
                    var clamped = Math.Clamp(p, 0, 100);
                    if (clamped != _progress)
                    {
                        _progress = clamped;
                        progressChanged = true;
                    }
                }
                // Notifications are raised only for values that actually changed.
                if (message != null && !string.Equals(message, _message, StringComparison.Ordinal))
                {
                    _message = message;
                    messageChanged = true;
                }
            }
            if (progressChanged) RaiseChanged(nameof(Progress));
            if (messageChanged) RaiseChanged(nameof(Message));
        }

        /// <summary>
        /// Runs on a timer thread; the IsRunning check stops refreshes once a final state is set,
        /// even if a tick is already in flight.
        /// </summary>
        private void OnElapsedTimerTick(object? _)
        {
            // 只在运行中刷新
            if (IsRunning)
            {
                RaiseChanged(nameof(ElapsedTime));
            }
        }

        /// <summary>
        /// With a context, the handler is read inside the posted callback, so subscribers present
        /// at delivery time are the ones notified.
        /// </summary>
        private void RaiseChanged(params string[] names)
        {
            if (names == null || names.Length == 0) return;
            if (_syncContext != null)
            {
                _syncContext.Post(_ =>
                {
                    var h = PropertyChanged;
                    if (h == null) return;
                    foreach (var n in names) h(this, new PropertyChangedEventArgs(n));
                }, null);
            }
            else
            {
                var h = PropertyChanged;
                if (h == null) return;
                foreach (var n in names) h(this, new PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// Does not wait for RunAsync; after cancellation that task finishes and records its final
        /// state on its own.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _cts?.Cancel();
            // 确保等待方被通知（若尚未设置）
            _exitCodeTcs?.TrySetCanceled();
            _elapsedTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _elapsedTimer.Dispose();
            _pty?.Dispose();
            _pty = null;
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Guards Start and Cancel only; property getters keep working after disposal.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Job));
        }
    }
}
