/*
 * Gives every manager a shared lifetime. The constructor can open a uniquely named pipe server,
 * ask the host to connect it to the session's channel, and start a background thread that reads
 * length-framed messages and passes each one to ProcessData. TransmitData writes frames back on
 * the same pipe under a lock, and both sides report a dropped connection through
 * PipeStateChange(false). Stop and Dispose both close the pipe. Message boxes are wrapped in the
 * host's seamless modal mode, and native function pointers become delegates that fire on status
 * changes and on stop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// What every manager shares: its session, the host's callbacks and parent window, the host's
    /// event handlers and, for a manager that has one, the virtual channel to the session's driver.
    /// The channel is a named pipe that the host connects to the channel; each message on it is
    /// one XML document, framed by its length as a four-byte little-endian integer.
    /// </summary>
    public abstract class RedirectionManagerBase : IManager, IDisposable
    {
        /// <summary>
        /// Signature of the host's native event functions; the bool is marshalled as a four-byte
        /// Win32 BOOL.
        /// </summary>
        public delegate void ManagerEventFunction(int sessionUniqueId, [MarshalAs(UnmanagedType.Bool)] bool isActive);

        /// <summary>
        /// Set by derived managers; IsActive returns it and both event handlers are passed it.
        /// </summary>
        protected bool isActive;

        readonly string channelName;
        readonly object writeLock = new object();
        /// <summary>
        /// Null when no channel is used, when the host refused the channel, or after CloseChannel.
        /// TransmitData reads it without a lock, and CloseChannel swaps it atomically.
        /// </summary>
        NamedPipeServerStream pipe;
        ManagerEventFunction statusChanged;
        ManagerEventFunction stopped;

        protected RedirectionManagerBase(int sessionUniqueId, InteropCallback callbacks, string channelName,
            Win32WindowHandle parent, bool useChannel)
        {
            SessionId = sessionUniqueId;
            Callbacks = callbacks;
            Parent = parent;
            this.channelName = channelName;
            // Derived constructor bodies run after this, so overrides reached from the reading
            // thread must not rely on fields those bodies set.
            if (useChannel)
            {
                OpenChannel();
            }
        }

        public int SessionId { get; private set; }

        public InteropCallback Callbacks { get; private set; }

        public Win32WindowHandle Parent { get; private set; }

        public bool IsActive()
        {
            return isActive;
        }

        /// <summary>
        /// Both handlers are called with this manager's session id and whether it is active. A
        /// status handler registered on a manager that is already active is told so at once.
        /// </summary>
        public void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction)
        {
            // The pointer is wrapped anew on each call. Registering the same code again replaces
            // the earlier handler, and any code other than the two below is ignored.
            var handler = (ManagerEventFunction)Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, typeof(ManagerEventFunction));
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    statusChanged = handler;
                    // Tells a handler registered late about the current state; if the manager is
                    // inactive, the handler hears nothing until its status changes.
                    if (isActive)
                        handler(SessionId, true);
                    break;
                case ManagerEventHandler.OnStopped:
                    stopped = handler;
                    break;
            }
        }

        protected void OnStatusActiveChanged()
        {
            statusChanged?.Invoke(SessionId, isActive);
        }

        protected void OnStopped()
        {
            stopped?.Invoke(SessionId, isActive);
        }

        /// <summary>
        /// Handles one message from the driver, on the channel's reading thread.
        /// </summary>
        protected abstract void ProcessData(byte[] data);

        /// <summary>
        /// Called with false when the channel drops.
        /// </summary>
        protected abstract void PipeStateChange(bool newActiveState);

        protected void TransmitData(byte[] data)
        {
            // Copied once, so a concurrent CloseChannel that nulls the field cannot make the
            // checks and the writes see different pipes. A pipe disposed in between throws
            // ObjectDisposedException, which is caught below.
            NamedPipeServerStream channel = pipe;
            if (channel == null || !channel.IsConnected)
            {
                CdfLogger.TraceError("RedirectionManagerBase::TransmitData : channel {0} is not connected", channelName);
                return;
            }
            try
            {
                // The lock keeps each header with its body when several threads send, since an
                // interleaved write would misframe every later message.
                lock (writeLock)
                {
                    // BitConverter uses the machine's byte order, which is little-endian on the
                    // machines Windows runs on and so matches the framing; e.g. a 300-byte body is
                    // preceded by 2C 01 00 00.
                    channel.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    channel.Write(data, 0, data.Length);
                    channel.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                CdfLogger.TraceError("RedirectionManagerBase::TransmitData : {0}", e.Message);
                // A failed write is reported the same way as a dropped read, so the manager sees
                // only one kind of disconnect.
                PipeStateChange(false);
            }
        }

        protected DialogResult ShowDialog(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The host is told that modal mode starts before the box is shown, and the finally
            // block tells it that the mode ends even if Show throws.
            Callbacks.StartOrEndSeamlessModalMode(SessionId, true);
            try
            {
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
            finally
            {
                Callbacks.StartOrEndSeamlessModalMode(SessionId, false);
            }
        }

        protected void ShowPopup(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Blocks just like ShowDialog; only the result is dropped.
            ShowDialog(owner, text, caption, buttons, icon);
        }

        public virtual void Stop()
        {
            CloseChannel();
        }

        public virtual void Dispose()
        {
            CloseChannel();
        }

        void OpenChannel()
        {
            // Joins the trimmed channel name, the session id and a fresh GUID as 32 hex digits.
            // For example, channel "Ctl" and session 7 give "Ctl-7-" followed by the digits, so
            // sessions and reopened channels do not share a pipe name.
            string pipeName = string.Format("{0}-{1}-{2:N}", channelName.Trim(), SessionId, Guid.NewGuid());
            // Allows a single instance only, so a second client cannot connect to the same pipe.
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
            // The host gets the untrimmed channel name and the pipe name it should connect to it.
            if (!Callbacks.CreateChannelComms(SessionId, channelName, pipeName))
            {
                CdfLogger.TraceError("RedirectionManagerBase::OpenChannel : the host has no channel {0}", channelName);
                // On refusal the pipe is closed and no reader starts, so pipe stays null and
                // TransmitData only logs.
                CloseChannel();
                return;
            }
            // The pipe is passed as the thread's state, so the reader keeps its own pipe after
            // CloseChannel nulls the field. As a background thread, it does not keep the process
            // alive.
            new Thread(ReadChannel) { IsBackground = true, Name = channelName.Trim() }.Start(pipe);
        }

        void ReadChannel(object state)
        {
            var channel = (NamedPipeServerStream)state;
            try
            {
                // Blocks until the host connects to the pipe.
                channel.WaitForConnection();
                var header = new byte[4];
                while (ReadFully(channel, header))
                {
                    // The header is read as a signed length; e.g. bytes 10 00 00 00 give a 16-byte
                    // body. A zero length gives an empty buffer, which ReadFully accepts at once.
                    var data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadFully(channel, data))
                        break;
                    try
                    {
                        // A failure inside one message is traced and the loop goes on to the next
                        // frame, so one bad message does not drop the channel.
                        ProcessData(data);
                    }
                    catch (Exception e)
                    {
                        CdfLogger.TraceError("RedirectionManagerBase::ReadChannel : message not handled: {0}", e.Message);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                CdfLogger.TraceMessage("RedirectionManagerBase::ReadChannel : {0}", e.Message);
            }
            // Reached at end of stream, on a short body or after a caught pipe error, so the
            // manager learns that the channel is gone.
            PipeStateChange(false);
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                // A read of zero means the other end has closed, and any partial frame counts as
                // lost.
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        void CloseChannel()
        {
            // Exchange lets Stop, Dispose and a failed open all call this method; only the first
            // caller gets the pipe to dispose, and the others get null.
            NamedPipeServerStream channel = Interlocked.Exchange(ref pipe, null);
            channel?.Dispose();
        }
    }
}
