using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Resources;

namespace Obnerix.Desktop
{
    /// <summary>
    /// The user's own node, reached over JSON-RPC at the loopback or secure URL named in the data
    /// root's user-node.json. The node actions are sent to it under their own names; a request
    /// runs in the background and its answer, or failure, shows in the snapshot. Without that
    /// file the node is unavailable and nothing is sent. The code names neither that file nor the
    /// node's methods and answer fields: the file name, the action tokens as methods and the
    /// signature answer's "node" and "signature" are kept to this minimum.
    /// </summary>
    internal sealed class UserNodeBackend : IDisposable
    {
        private static volatile bool enabled;
        private readonly object sync = new object();
        private readonly string rpcUrl;
        private CancellationTokenSource pending = new CancellationTokenSource();
        private Task request;
        private string lastAction = StringTable.m();
        private string status = StringTable.m();
        private string error = StringTable.m();
        private object answer;
        private string nodeId;
        private bool disposed;

        public UserNodeBackend(string dataRoot)
        {
            rpcUrl = ChainRpcMonitor.ValidateUrl(ChainRpcMonitor.GetText(ChainRpcMonitor.ReadConfig(Path.Combine(dataRoot, "user-node.json")), StringTable.Mr()));
            enabled = rpcUrl != null;
            if (!enabled) status = StringTable.StatusUnavailable();
        }

        /// <summary>
        /// Whether the last node set up in this process has an endpoint to talk to.
        /// </summary>
        public static bool Enabled { get { return enabled; } }

        /// <summary>
        /// Returns false, and sends and changes nothing, when the node has no endpoint, is disposed
        /// or still has a request in flight; otherwise the request goes out in the background.
        /// </summary>
        public bool Request(string action)
        {
            lock (sync)
            {
                if (rpcUrl == null || disposed || request != null && !request.IsCompleted)
                {
                    return false;
                }
                lastAction = action;
                status = StringTable.StatusProgress();
                error = StringTable.m();
                CancellationToken token = pending.Token;
                request = Task.Run(() => Send(action, token));
                return true;
            }
        }

        private void Send(string action, CancellationToken token)
        {
            object result = null;
            string failure = StringTable.m();
            try { result = ChainRpcMonitor.Call(rpcUrl, action, new object[0], token); }
            catch (Exception exception) { failure = exception.Message; }
            lock (sync)
            {
                answer = result;
                error = failure;
                status = string.IsNullOrEmpty(failure) ? StringTable.StatusReady() : StringTable.bm();
            }
        }

        public Dictionary<string, object> Snapshot()
        {
            lock (sync)
            {
                return new Dictionary<string, object>
                {
                    { StringTable.Mr(), rpcUrl },
                    { StringTable.CachedString430(), lastAction },
                    { StringTable.bK(), status },
                    { StringTable.bn(), error },
                    { StringTable.MG(), answer }
                };
            }
        }

        public bool SigningAvailable()
        {
            lock (sync) { return rpcUrl != null && !disposed; }
        }

        /// <summary>
        /// The node's id as it gave it with its last signature, or the default text before that.
        /// </summary>
        public string NodeIdentity()
        {
            lock (sync) { return nodeId ?? StringTable.DefaultText(); }
        }

        /// <summary>
        /// Has the node sign the challenge; the answer must name the node and carry a signature.
        /// Any failure returns false and leaves both outputs at the default text.
        /// </summary>
        public bool TrySignChallenge(string challenge, out string node, out string signature)
        {
            node = StringTable.DefaultText();
            signature = StringTable.DefaultText();
            CancellationToken token;
            lock (sync)
            {
                if (rpcUrl == null || disposed) return false;
                token = pending.Token;
            }
            try
            {
                Dictionary<string, object> signed = ChainRpcMonitor.Call(rpcUrl, StringTable.ActionWalletChallenge(), new object[] { challenge }, token) as Dictionary<string, object>;
                string signedBy = ChainRpcMonitor.GetText(signed, "node"), value = ChainRpcMonitor.GetText(signed, "signature");
                if (string.IsNullOrEmpty(signedBy) || string.IsNullOrEmpty(value)) return false;
                lock (sync) nodeId = signedBy;
                node = signedBy;
                signature = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Aborts the request in flight; later requests get a fresh token.
        /// </summary>
        public void CancelPendingOperations()
        {
            lock (sync)
            {
                pending.Cancel();
                pending.Dispose();
                pending = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Cancels what is pending and waits up to 3 seconds for the request to end.
        /// </summary>
        public void Dispose()
        {
            Task running;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                pending.Cancel();
                running = request;
            }
            if (running != null) try { running.Wait(3000); } catch (AggregateException) { }
            lock (sync) pending.Dispose();
        }
    }
}
