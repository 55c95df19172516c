/*
 * Wraps System.Timers.Timer so an async Elapsed callback never runs twice at once, with a separate
 * start delay and repeat interval. After Start the first tick waits startDelay, and the timer then
 * switches to interval. Stop halts it, restores the start delay and runs the async Stopped
 * callback once per Stop, deferring it until a running tick's callback ends. Callback exceptions
 * are logged and swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NLog;

namespace Usbdrv.Utils;

/// <summary>
/// Safeguard against nested calls
/// </summary>
internal class SafeTimer
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly object lockObject = new object();
    private readonly System.Timers.Timer timer;

    /// <summary>
    /// 1 while a tick's callback runs; set through Interlocked.Exchange, so ticks that arrive
    /// meanwhile are dropped, not queued.
    /// </summary>
    private int elapsedLock;
    private bool firstRun;
    /// <summary>
    /// Set by Stop when Stopped must run; RunStopped clears it under the lock, so only the first
    /// caller runs the handler.
    /// </summary>
    private bool stopping;
    private readonly double interval;
    private readonly double startDelay;

    public Func<Task> Elapsed { get; set; }
    public Func<Task> Stopped { get; set; }

    public bool IsRunning { get; private set; }

    public SafeTimer(double interval, double startDelay)
    {
        this.interval = interval;
        this.startDelay = startDelay;

        firstRun = true;

        timer = new System.Timers.Timer(this.startDelay);
        timer.Elapsed += timer_Elapsed;

        Stop();
    }

    public void Stop()
    {
        lock (lockObject)
        {
            if (!IsRunning) return;

            IsRunning = false;
            timer.Stop();
            timer.Interval = startDelay;
            firstRun = true;

            if (Stopped != null)
            {
                stopping = true;

                if (elapsedLock == 0)
                {
                    // With no tick in progress the handler runs on the thread pool; otherwise the
                    // running tick's finally block runs it after the callback ends.
                    Task.Run(RunStopped);
                }
            }
        }
    }

    private async Task RunStopped()
    {
        lock (lockObject)
        {
            if (!stopping) return;

            stopping = false;
        }

        try
        {
            await Stopped();
        }
        catch (Exception ex)
        {
            logger.Warn(ex, "Unhadled exception inside timer stopped handler");
        }
    }

    public void Start()
    {
        lock (lockObject)
        {
            IsRunning = true;
            timer.Start();
        }
    }

    private async void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (Interlocked.Exchange(ref elapsedLock, 1) == 1) return;

        try
        {
            if (!IsRunning) return;

            // Example: with startDelay 100 and interval 500, the first tick comes 100 ms after
            // Start and later ticks every 500 ms.
            if (firstRun)
            {
                timer.Interval = interval;
                firstRun = false;
            }

            if (Elapsed != null)
            {
                await Elapsed();
            }
        }
        catch (Exception ex)
        {
            logger.Warn(ex, "Unhadled exception inside timer");
        }
        finally
        {
            elapsedLock = 0;
            if (stopping) await RunStopped();
        }
    }
}
