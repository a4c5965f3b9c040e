using System;
using System.IO.Pipes;
using System.Threading;
using ducapi;

namespace ClientSupport
{
    // Hands settings changes to the background service through its named pipe.
    static class ServiceMessenger
    {
        const int ConnectTimeoutMs = 1000;

        public static void PublishApiMessage(DucMessage message)
        {
            try
            {
                // The service creates its wait event while it listens; with none there is nobody to tell.
                EventWaitHandle wait;
                if (!EventWaitHandle.TryOpenExisting(ServiceConstants.WaitEventName, out wait))
                    return;
                wait.Dispose();

                byte[] data = MessageSerializer.ToBytes(message);
                if (data == null)
                    return;
                string pipeName = ServiceConstants.PipePath.Substring(ServiceConstants.PipePath.LastIndexOf('\\') + 1);
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(ConnectTimeoutMs);
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
