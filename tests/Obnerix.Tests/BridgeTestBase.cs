using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Obnerix.Desktop;

namespace Obnerix.Tests
{
    /// <summary>
    /// A bridge over a fresh temp data root, sent requests as the page sends them. The kernel path
    /// sits two levels below the root, so the backend's config folder stays inside it.
    /// </summary>
    public abstract class BridgeTestBase : IDisposable
    {
        protected readonly string root = Path.Combine(Path.GetTempPath(), "obnerix-bridge-" + Guid.NewGuid().ToString("N"));
        protected readonly TerminalMessageBridge bridge;

        protected BridgeTestBase(string language)
        {
            Directory.CreateDirectory(root);
            bridge = NewBridge(language);
        }

        protected TerminalMessageBridge NewBridge(string language)
        {
            return new TerminalMessageBridge(Path.Combine(root, "data"), Path.Combine(root, "release", "kernel", "kernel.cl"), language);
        }

        public void Dispose()
        {
            bridge.Dispose();
            Directory.Delete(root, true);
        }

        protected Dictionary<string, object> Send(string action, Dictionary<string, object> args, TerminalMessageBridge target = null)
        {
            var request = new Dictionary<string, object> { { "id", 7 }, { "action", action }, { "args", args ?? new Dictionary<string, object>() } };
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject((target ?? bridge).DispatchJson(new JavaScriptSerializer().Serialize(request)));
        }

        protected static Dictionary<string, object> State(Dictionary<string, object> reply) { return (Dictionary<string, object>)reply["state"]; }
    }
}
