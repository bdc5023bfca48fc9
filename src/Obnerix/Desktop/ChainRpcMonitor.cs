using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop
{
    /// <summary>
    /// Reads the installed chain profile (the config file beside the kernel folder, with the
    /// fields NodeIdentity checks in the network profile at start) and asks its JSON-RPC node
    /// whether it serves the expected chain. The profile's manifest turns the terminal's features
    /// on; a missing or unreadable profile leaves every feature off and the client read-only.
    /// </summary>
    internal sealed class ChainRpcMonitor : IDisposable
    {
        private readonly object sync = new object();
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();
        private readonly Dictionary<string, object> profile;
        private readonly string rpcUrl;
        private string status = StringTable.m();
        private string error = StringTable.m();
        private DateTime lastRefreshUtc = DateTime.MinValue;

        public ChainRpcMonitor(string configFile)
        {
            profile = ReadConfig(configFile);
            Dictionary<string, object> manifest = profile == null ? null : GetValue(profile, StringTable.CachedString649()) as Dictionary<string, object>;
            // Each feature needs a real boolean true in the manifest, in the order NodeIdentity
            // reads them: local GPU compute, community compute, wallet integration.
            LocalGpuComputeEnabled = IsTrue(manifest, StringTable.py());
            CommunityComputeEnabled = IsTrue(manifest, StringTable.Jw());
            WalletIntegrationEnabled = IsTrue(manifest, StringTable.pZ());
            // The client may write only when the profile says so with a real boolean false.
            object readOnly = GetValue(profile, StringTable.CachedString555());
            ClientReadOnly = !(readOnly is bool) || (bool)readOnly;
            IsMainnet = GetText(profile, StringTable.CachedString474()) == StringTable.CachedString483();
            ExpectedChainId = GetText(profile, StringTable.Ch());
            ExpectedGenesisHash = GetText(profile, StringTable.CM());
            rpcUrl = ValidateUrl(GetText(profile, StringTable.Mr()));
        }

        public bool LocalGpuComputeEnabled { get; private set; }
        public bool CommunityComputeEnabled { get; private set; }
        public bool WalletIntegrationEnabled { get; private set; }
        public bool ClientReadOnly { get; private set; }
        public bool IsMainnet { get; private set; }
        public string ExpectedChainId { get; private set; }
        public string ExpectedGenesisHash { get; private set; }

        /// <summary>
        /// Asks the node for its chain id and genesis block and records whether both match the
        /// profile. Without a profile or node URL nothing is asked; an unforced refresh runs at most
        /// once every 30 seconds.
        /// </summary>
        public void Refresh(bool force)
        {
            lock (sync)
            {
                if (disposal.IsCancellationRequested || rpcUrl == null || !force && DateTime.UtcNow - lastRefreshUtc < TimeSpan.FromSeconds(30)) return;
                lastRefreshUtc = DateTime.UtcNow;
            }
            string nextStatus = StringTable.StatusReady(), nextError = StringTable.m();
            try
            {
                BigInteger chainId = ParseHex(Call(rpcUrl, StringTable.Nn(), new object[0], disposal.Token));
                Require(chainId.ToString(CultureInfo.InvariantCulture) == ExpectedChainId, StringTable.NL());
                Dictionary<string, object> genesis = Call(rpcUrl, StringTable.NO(), new object[] { StringTable.No(), false }, disposal.Token) as Dictionary<string, object>;
                Require(string.Equals(GetText(genesis, StringTable.NP()), ExpectedGenesisHash, StringComparison.OrdinalIgnoreCase), StringTable.NL());
            }
            catch (Exception exception)
            {
                nextStatus = StringTable.bm();
                nextError = exception.Message;
            }
            lock (sync)
            {
                status = nextStatus;
                error = nextError;
            }
        }

        public Dictionary<string, object> Snapshot()
        {
            lock (sync)
            {
                return new Dictionary<string, object>
                {
                    { StringTable.CachedString474(), GetText(profile, StringTable.CachedString474()) },
                    { StringTable.Ch(), ExpectedChainId },
                    { StringTable.CM(), ExpectedGenesisHash },
                    { StringTable.Ci(), GetText(profile, StringTable.Ci()) },
                    { StringTable.Mr(), rpcUrl },
                    { StringTable.CachedString555(), ClientReadOnly },
                    { StringTable.CachedString649(), new Dictionary<string, object> { { StringTable.py(), LocalGpuComputeEnabled }, { StringTable.Jw(), CommunityComputeEnabled }, { StringTable.pZ(), WalletIntegrationEnabled } } },
                    { StringTable.bK(), status },
                    { StringTable.bn(), error }
                };
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (!disposal.IsCancellationRequested) disposal.Cancel();
            }
        }

        /// <summary>
        /// The profile must be at most 16 KiB of strict UTF-8 holding a JSON object; anything else
        /// reads as no profile.
        /// </summary>
        internal static Dictionary<string, object> ReadConfig(string configFile)
        {
            try
            {
                return new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 32 }.DeserializeObject(new UTF8Encoding(false, true).GetString(FileHelper.ReadAllBytesLimited(configFile, 16384))) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the secure scheme, or the plain scheme on loopback, with no user info, query or
        /// fragment, is used; any other value gives null and no request is made.
        /// </summary>
        internal static string ValidateUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == StringTable.bZ() || uri.IsLoopback && uri.Scheme == StringTable.bz()) && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) ? url : null;
        }

        /// <summary>
        /// One JSON-RPC call in the same envelope the backend's own requests use: id 1, no
        /// redirects, 10-second timeouts, a 256 KiB reply cap and strict UTF-8. The reply must echo
        /// the protocol tag and id and carry a result; cancelling the token aborts the request.
        /// </summary>
        internal static object Call(string url, string method, object[] parameters, CancellationToken token)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 64 };
            byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> { { StringTable.Mo(), StringTable.MP() }, { StringTable.Mp(), 1 }, { StringTable.CachedString430(), method }, { StringTable.Mq(), parameters } }));
            Uri uri = new Uri(url);
            if (uri.Scheme == StringTable.bZ())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = StringTable.bw();
            request.ContentType = StringTable.cD();
            request.ContentLength = payload.Length;
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.Proxy = uri.IsLoopback ? null : WebRequest.DefaultWebProxy;
            try
            {
                token.ThrowIfCancellationRequested();
                using (token.Register(request.Abort))
                {
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(payload, 0, payload.Length);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream responseStream = response.GetResponseStream())
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[4096];
                        int read;
                        while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            Require(buffer.Length + read <= 262144, StringTable.NH());
                            buffer.Write(chunk, 0, read);
                        }
                        Dictionary<string, object> reply = serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(buffer.ToArray())) as Dictionary<string, object>;
                        Require(reply != null && GetText(reply, StringTable.Mo()) == StringTable.MP() && GetText(reply, StringTable.Mp()) == StringTable.aN(), StringTable.NH());
                        Require(!reply.ContainsKey(StringTable.bU()), StringTable.NM());
                        Require(reply.ContainsKey(StringTable.MG()), StringTable.NH());
                        return reply[StringTable.MG()];
                    }
                }
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch
            {
                throw new InvalidDataException(StringTable.NN());
            }
        }

        internal static object GetValue(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        internal static string GetText(Dictionary<string, object> values, string key)
        {
            return Convert.ToString(GetValue(values, key), CultureInfo.InvariantCulture) ?? StringTable.m();
        }

        /// <summary>
        /// True only for a real boolean true; a string such as "true" does not count.
        /// </summary>
        private static bool IsTrue(Dictionary<string, object> values, string key)
        {
            object value = GetValue(values, key);
            return value is bool && (bool)value;
        }

        internal static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }

        /// <summary>
        /// A quantity must match the backend's hex pattern; the prefix is dropped and a zero digit
        /// put in front, so a high first digit is not read as negative.
        /// </summary>
        private static BigInteger ParseHex(object value)
        {
            string text = value as string;
            Require(Regex.IsMatch(text ?? StringTable.m(), StringTable.Ng()), StringTable.NH());
            return BigInteger.Parse(StringTable.CI() + text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
    }
}
