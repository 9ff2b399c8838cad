// Stand-in for the Unity engine (no registry serves it): web requests, sent for real with System.Net.Http.
// The operation completes on the thread that sent the request, as the engine's does.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";
        static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string m_Url, m_Method;
        readonly List<(string Name, string Value)> m_Headers = new List<(string, string)>();
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();

        public UnityWebRequest(string url, string method) { m_Url = url; m_Method = method; }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds before the request is aborted; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public void SetRequestHeader(string name, string value) => m_Headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new send, so in this stub a request can be sent more than once.
            // Unity throws InvalidOperationException when SendWebRequest is called on a request
            // that was already sent.
            var op = new UnityWebRequestAsyncOperation { isDone = false };
            var context = SynchronizationContext.Current;
            var message = new HttpRequestMessage(new HttpMethod(m_Method), m_Url);
            if (uploadHandler?.m_Data != null) message.Content = new ByteArrayContent(uploadHandler.m_Data);
            foreach (var (name, value) in m_Headers)
                if (!message.Headers.TryAddWithoutValidation(name, value))
                    message.Content?.Headers.TryAddWithoutValidation(name, value);
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                try
                {
                    using (message)
                    using (var response = await s_Client.SendAsync(message, m_Cancel.Token))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token);
                        if (downloadHandler != null) downloadHandler.m_Data = body;
                    }
                }
                catch (Exception) { }   // a failed or aborted request just completes, as in the engine
                if (context != null) context.Post(_ => op.Complete(), null);
                else op.Complete();
            });
            return op;
        }

        public void Dispose()
        {
            m_Cancel.Cancel();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
