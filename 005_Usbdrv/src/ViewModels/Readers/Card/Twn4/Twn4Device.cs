/*
 * Runs the reader's line protocol over a serial port at 115200 baud, 8N1. Send writes one
 * carriage-return-terminated command and returns a task, which the DataReceived handler completes
 * when a reply ending in a carriage return arrives. Only one command may be pending at a time. The
 * timeout or Cancel cancels that task through a linked token source. The receive buffer and the
 * pending task are shared between Send and the handler, and the handler runs on a thread owned by
 * SerialPort. Open must precede Send.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Usbdrv.ViewModels.Readers.Card.Twn4
{
    public class Twn4Device : IDevice, ITwn4Device, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly SerialPort port;
        private DateTime sendTime;

        private CancellationTokenSource sendCts;
        private TaskCompletionSource<string> sendTcs;

        public string Name => port.PortName;

        public string PortName => port?.PortName;

        public Twn4Device(string portName)
        {
            port = new SerialPort(portName)
            {
                BaudRate = 115200,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
            };
            port.DataReceived += Port_DataReceived;
        }

        public void Open()
        {
            logger.Trace(() => "Open port " + PortName);
            port.Open();
        }

        public void Close()
        {
            if (port.IsOpen == false)
                return;

            logger.Trace(() => "Close port " + PortName);

            // Cancelling first turns any pending Send task into a canceled task before the port
            // goes away.
            Cancel();

            port.BaseStream.Flush();
            port.Close();
        }

        public void Cancel()
        {
            logger.Trace("Cancel");
            sendCts?.Cancel();
        }

        public Task<string> Send(string data, int timeout = 5 * 1000)
        {
            // A finished, faulted or canceled previous task allows a new command; only an
            // unfinished one blocks it.
            if (sendTcs != null && sendTcs.Task.IsCompleted == false)
            {
                logger.Warn("Communication in progress, cannot send command");
                throw new InvalidOperationException("Send in progress");
            }

            sendCts?.Dispose();
            sendCts = CreateCancellationTokenSource(timeout);
            sendTcs = new TaskCompletionSource<string>();

            // The local copy keeps the callback tied to this call's task even after a later Send
            // replaces sendTcs.
            TaskCompletionSource<string> tcs = sendTcs;
            CancellationTokenRegistration registration = sendCts.Token.Register(() =>
            {
                tcs.TrySetCanceled();
                logger.Trace(() => "Operation canceled");
            });
            // The registration is released once the task ends in any way, so old tokens hold no
            // callbacks.
            tcs.Task.ContinueWith(_ => registration.Dispose());

            sendTime = DateTime.Now;

            logger.Trace(() => $"Send (timeout {timeout}): {data}");

            // Bytes left from a reply that timed out belong to no command.
            buffer = string.Empty;

            const char cr = '\r';
            try
            {
                port.Write(data + cr);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failt to write '{data}' to {PortName}");
                // A failed write cancels the task and rethrows, so the caller sees the exception
                // and the task never stays pending.
                tcs.TrySetCanceled();
                throw;
            }

            return tcs.Task;
        }

        private static CancellationTokenSource CreateCancellationTokenSource(int timeout)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(timeout);
            // Cancel() cancels the linked source directly, and the timer on the inner source
            // cancels it after timeout milliseconds.
            return CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        }

        private string buffer = string.Empty;

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // A reply can arrive split across several events, so chunks accumulate until the
                // terminator is seen.
                buffer += port.ReadExisting();

                const string endSeq = "\r";

                if (buffer.EndsWith(endSeq) == false)
                {
                    return;
                }

                // TrimEnd strips every trailing carriage return, not just one.
                string received = buffer.TrimEnd(endSeq[0]);
                buffer = string.Empty;

                // A complete reply with no command ever sent is dropped.
                if (sendTcs == null)
                {
                    return;
                }

                var duration = (DateTime.Now - sendTime).TotalMilliseconds;
                logger.Trace(() => $"Received response (duration {duration} ms): {received}");

                // A reply that comes after a timeout finds the task already canceled; SetResult
                // then throws, and the catch below leaves that task canceled.
                sendTcs.SetResult(received);
            }
            catch (Exception ex)
            {
                sendTcs?.TrySetException(ex);
            }
        }

        public void Dispose()
        {
            Cancel();
            port.Dispose();
        }
    }
}
