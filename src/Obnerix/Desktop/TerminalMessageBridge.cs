/*
 * Moves JSON requests from the GUI to an owned TerminalBackend and wraps each reply in a packet of
 * id, ok, state and error. DispatchJson checks the request's shape, renames wallet actions for the
 * backend, and on success attaches a checked wallet projection from PublicWalletPresentation.
 * Backend calls and disposal share one lock, so no call reaches a disposed backend. The static
 * helpers read actions and image paths from packets, or build error packets, without a bridge
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Obnerix.Desktop
{
    // When the GUI reports the language, the same channel sets the language of the local receipt.
    public sealed class TerminalMessageBridge : IDisposable
    {
        /// <summary>
        /// Owned by the bridge and disposed only in Dispose.
        /// </summary>
        private readonly TerminalBackend worker;
        private readonly object sync = new object();
        private bool disposed;

        /// <summary>
        /// The language is sent before any dispatch, so the first request already sees it.
        /// </summary>
        public TerminalMessageBridge(string dataRoot, string kernelPath, string language)
        {
            worker = new TerminalBackend(dataRoot, kernelPath);
            if (!string.IsNullOrEmpty(language))
            {
                worker.HandleJson("language", Serializer().Serialize(new Dictionary<string, object> { { "language", language } }));
            }
        }

        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
        }

        /// <summary>
        /// Null, strings and numbers pass; booleans, objects and arrays throw, which turns the
        /// request into an error packet.
        /// </summary>
        private static object RequestId(Dictionary<string, object> body)
        {
            if (body == null || !body.TryGetValue("id", out object value)) return null;
            if (value == null || value is string || value is int || value is long || value is decimal || value is double) return value;
            throw new ArgumentException("Message bridge request id must be a scalar");
        }

        /// <summary>
        /// Never throws: any failure becomes an ok=false packet, and the id is echoed once it has
        /// been read.
        /// </summary>
        public string DispatchJson(string requestJson)
        {
            object id = null;
            try
            {
                var serializer = Serializer();
                if (!(serializer.DeserializeObject(requestJson) is Dictionary<string, object> request))
                {
                    throw new ArgumentException("Message bridge request must be a JSON object");
                }
                id = RequestId(request);
                if (!request.TryGetValue("action", out object actionValue) || !(actionValue is string requestAction) || string.IsNullOrWhiteSpace(requestAction))
                {
                    throw new ArgumentException("Message bridge request action is missing");
                }
                string action = requestAction.Trim();
                if (action.Length > 80) throw new ArgumentException("Message bridge action exceeds bounded length");
                // A missing or null args value becomes an empty object, but any other non-object
                // is rejected.
                if (!request.TryGetValue("args", out object argsValue) || argsValue == null) argsValue = new Dictionary<string, object>();
                if (!(argsValue is Dictionary<string, object> args)) throw new ArgumentException("Message bridge args must be a JSON object");

                string payload;
                lock (sync)
                {
                    if (disposed) throw new ObjectDisposedException("TerminalMessageBridge is already disposed");
                    // Both wallet actions reach the backend as "describeTransaction"; only this
                    // call holds the lock, while parsing and serializing happen outside it.
                    payload = worker.HandleJson(PublicWalletPresentation.IsAction(action) ? "describeTransaction" : action, serializer.Serialize(args));
                }
                object state = serializer.DeserializeObject(payload);
                var stateMap = state as Dictionary<string, object>;
                // A non-empty string under the key from StringTable.bU() makes ok false and is
                // copied to error.
                string stateError = stateMap != null && stateMap.TryGetValue(Resources.StringTable.bU(), out object stateErrorValue) ? stateErrorValue as string : null;
                if (string.IsNullOrEmpty(stateError) && PublicWalletPresentation.IsAction(action))
                {
                    // If Resolve throws, the catch below replaces the whole reply with an error
                    // packet.
                    stateMap["publicWalletProjection"] = PublicWalletPresentation.Resolve(action, args, stateMap);
                }
                return serializer.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", string.IsNullOrEmpty(stateError) }, { "state", state }, { "error", stateError } });
            }
            catch (Exception ex)
            {
                return Serializer().Serialize(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "state", null }, { "error", ex.Message } });
            }
        }

        /// <summary>
        /// Returns the raw action, untrimmed, or null on any parse failure.
        /// </summary>
        public static string GetAction(string requestJson)
        {
            try
            {
                return Serializer().DeserializeObject(requestJson) is Dictionary<string, object> request && request.TryGetValue("action", out var action) ? action as string : null;
            }
            catch { return null; }
        }

        public static string GetOpenImagePath(string packetJson)
        {
            var envelope = Serializer().DeserializeObject(packetJson) as Dictionary<string, object>;
            // Only successful packets whose state is an object are read; invalid JSON is not
            // caught here.
            if (envelope == null || !envelope.TryGetValue("ok", out var ok) || !(ok is bool success) || !success || !envelope.TryGetValue("state", out var state)) return null;
            if (!(state is Dictionary<string, object> map)) return null;
            if (!map.TryGetValue("openImagePath", out var path))
            {
                // The fallback is used only when openImagePath is absent, not when it is present
                // but null.
                map.TryGetValue("restoredImagePath", out path);
            }
            return path as string;
        }
        public static string ErrorPacket(string requestJson, string message)
        {
            object id = null;
            // Reading the id is best effort; unparseable input leaves it null.
            try { id = RequestId(Serializer().DeserializeObject(requestJson) as Dictionary<string, object>); } catch { }
            return Serializer().Serialize(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "state", null }, { "error", message } });
        }

        public void Dispose()
        {
            // Holding the lock makes a dispatch already in progress finish before the backend is
            // disposed; a second call returns at once.
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                worker.Dispose();
            }
        }
    }
}
