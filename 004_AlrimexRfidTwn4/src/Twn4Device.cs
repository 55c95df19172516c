/*
 * Talks to a reader over a serial port at 115200 baud, 8N1, one command at a time. Send writes a
 * command ending in a carriage return and returns a task. Port_DataReceived gathers incoming text
 * until a carriage return and completes that task with the reply. The pending task, its timeout
 * token source and the receive buffer are shared between the caller and the serial event thread.
 * Open must come before Send, and Cancel, Close and Dispose cancel any pending reply.
 */
using Alrimex.Rfid.Common;
using NLog;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Alrimex.Rfid.Twn4
{
    public class Twn4Device : ITwn4Device
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly SerialPort port;

        private DateTime sendTime;
        private CancellationTokenSource sendCts;
        private TaskCompletionSource<string> sendTcs;

        public string Name => port.PortName;

        public string PortName => port?.PortName;

        /// <summary>
        /// Holds received text until a carriage return ends a reply. It is cleared on each send and
        /// after each complete reply.
        /// </summary>
        private string buffer = "";

        public Twn4Device(string portName)
        {
            port = new SerialPort(portName)
            {
                BaudRate = 115200,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };
            port.DataReceived += Port_DataReceived;
        }

        public void Open()
        {
            logger.Trace(() => $"Open port {PortName}");
            port.Open();
        }

        public void Close()
        {
            // Closing a port that is not open does nothing.
            if (!port.IsOpen)
                return;
            logger.Trace(() => $"Close port {PortName}");

            // cancel send task
            Cancel();

            // flush
            port.BaseStream.Flush();

            // close port
            port.Close();
        }

        public void Cancel()
        {
            logger.Trace("Cancel");
            sendCts?.Cancel();
        }

        /// <summary>
        /// Throws if the previous send's task has not completed. The returned task gets the reply
        /// without its trailing carriage return, or is canceled on timeout or Cancel.
        /// </summary>
        public Task<string> Send(string data, int timeout = 5000)
        {
            // prevent conflict
            if (sendTcs != null && !sendTcs.Task.IsCompleted)
            {
                logger.Warn("Communication in progress, cannot send command");
                throw new InvalidOperationException("Send in progress");
            }

            // The previous token source is disposed before it is replaced.
            sendCts?.Dispose();
            sendCts = CreateCancellationTokenSource(timeout);
            var tcs = sendTcs = new TaskCompletionSource<string>();
            // The timeout cancels this send only, not one that started after it completed.
            CancellationTokenRegistration ctReg = sendCts.Token.Register(() =>
            {
                tcs.TrySetCanceled();
                logger.Trace(() => $"Operation canceled");
            });
            // Frees the cancellation registration once the task finishes by any path.
            sendTcs.Task.ContinueWith(_ => ctReg.Dispose(), TaskScheduler.Default);

            // prepare task
            // communication process will be finished in port data receiving handler
            sendTime = DateTime.Now;
            logger.Trace(() => $"Send (timeout {timeout}): {data}");
            // Bytes left from a reply that timed out belong to no command.
            buffer = string.Empty;
            try
            {
                port.Write($"{data}\r");
            }
            catch (Exception ex)
            {
                // A failed write cancels the task and rethrows, so the caller gets the exception
                // directly rather than through the task.
                logger.Error(ex, $"Failt to write '{data}' to {PortName}");
                ctReg.Dispose();
                tcs.TrySetCanceled();
                throw;
            }
            return sendTcs.Task;
        }

        /// <summary>
        /// The inner source cancels itself after the timeout. The returned linked source is
        /// canceled by that timer or by its own Cancel call from Cancel().
        /// </summary>
        private static CancellationTokenSource CreateCancellationTokenSource(int timeout)
        {
            var ctSrc = new CancellationTokenSource();
            ctSrc.CancelAfter(timeout);
            return CancellationTokenSource.CreateLinkedTokenSource(ctSrc.Token);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                buffer += port.ReadExisting();
                // Partial data waits for later events. A reply is complete only when the buffer
                // ends with a carriage return.
                if (!buffer.EndsWith("\r"))
                    return;

                string received = buffer.TrimEnd('\r');
                buffer = string.Empty;

                // no send is in progress
                if (sendTcs == null)
                {
                    // Before the first Send there is no task to complete, so the reply is
                    // discarded.
                    return;
                }

                // receive response
                double duration = (DateTime.Now - sendTime).TotalMilliseconds;
                logger.Trace(() => $"Received response (duration {duration} ms): {received}");
                // SetResult throws if the task has already finished, for example when a reply
                // arrives after a timeout. The catch then calls TrySetException, which does
                // nothing on a finished task.
                sendTcs.SetResult(received);
            }
            catch (Exception ex)
            {
                sendTcs?.TrySetException(ex);
            }
        }

        public void Dispose()
        {
            // Cancels any pending reply before the port is disposed.
            Cancel();
            port.Dispose();
        }
    }
}
