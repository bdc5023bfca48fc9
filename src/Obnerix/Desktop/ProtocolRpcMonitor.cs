using System;
using System.Collections.Generic;
using System.Threading;
using Resources;

namespace Obnerix.Desktop
{
    /// <summary>
    /// Asks the protocol's JSON-RPC server, named by the protocol config beside the network
    /// profile, for its state about the artifact the terminal holds. The snapshot is the server's
    /// own answer, which the backend checks against the chain it expects; a failed request gives
    /// the failure status and its message, and without a config nothing is asked and the status
    /// stays empty. The code does not name the request: the method (the protocol status action's
    /// token) and its two parameters are kept to this minimum.
    /// </summary>
    internal sealed class ProtocolRpcMonitor : IDisposable
    {
        private readonly object sync = new object();
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();
        private readonly string rpcUrl;
        private readonly string protocolAddress;
        private string artifactHash;
        private Dictionary<string, object> reply;
        private string status = StringTable.m();
        private string error = StringTable.m();
        private DateTime lastRefreshUtc = DateTime.MinValue;

        public ProtocolRpcMonitor(string configFile)
        {
            Dictionary<string, object> config = ChainRpcMonitor.ReadConfig(configFile);
            rpcUrl = ChainRpcMonitor.ValidateUrl(ChainRpcMonitor.GetText(config, StringTable.Mr()));
            protocolAddress = ChainRpcMonitor.GetText(config, StringTable.Ci());
        }

        /// <summary>
        /// A different hash drops the answer about the old one, so the next refresh asks again at
        /// once.
        /// </summary>
        public void SetArtifactHash(string hash)
        {
            lock (sync)
            {
                if (string.Equals(artifactHash, hash, StringComparison.OrdinalIgnoreCase)) return;
                artifactHash = hash;
                reply = null;
                status = StringTable.m();
                error = StringTable.m();
                lastRefreshUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// An unforced refresh runs at most once every 30 seconds.
        /// </summary>
        public void Refresh(bool force)
        {
            object[] parameters;
            lock (sync)
            {
                if (disposal.IsCancellationRequested || rpcUrl == null || !force && DateTime.UtcNow - lastRefreshUtc < TimeSpan.FromSeconds(30)) return;
                lastRefreshUtc = DateTime.UtcNow;
                parameters = new object[] { new Dictionary<string, object> { { StringTable.Ci(), protocolAddress }, { StringTable.CachedString539(), artifactHash } } };
            }
            Dictionary<string, object> answer = null;
            string nextError = StringTable.m();
            try
            {
                answer = ChainRpcMonitor.Call(rpcUrl, StringTable.ActionProtocolStatus(), parameters, disposal.Token) as Dictionary<string, object>;
                ChainRpcMonitor.Require(answer != null, StringTable.NH());
            }
            catch (Exception exception)
            {
                nextError = exception.Message;
            }
            lock (sync)
            {
                reply = answer;
                error = nextError;
                status = answer == null ? StringTable.bm() : ChainRpcMonitor.GetText(answer, StringTable.bK());
            }
        }

        public Dictionary<string, object> Snapshot()
        {
            lock (sync)
            {
                Dictionary<string, object> snapshot = reply == null ? new Dictionary<string, object>() : new Dictionary<string, object>(reply);
                snapshot[StringTable.bK()] = status;
                if (reply == null || !string.IsNullOrEmpty(error)) snapshot[StringTable.bn()] = error;
                return snapshot;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (!disposal.IsCancellationRequested) disposal.Cancel();
            }
        }
    }
}
