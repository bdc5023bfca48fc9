/*
 * The program's entry point, which picks one of several run modes from the command line and the
 * install root. Arguments tagged for the release tool are forwarded to it unchanged. Otherwise the
 * options are parsed and merged with the install manifest, and the program then does one of three
 * things: it verifies the release directory, runs the bridge headless against stdin or a single
 * status request, or opens a WebView2 window. That window shows the installed index.html and
 * relays the page's string messages to the bridge. The two sealed classes are plain property bags
 * for workload progress and calibration results.
 */
using Obnerix.ComputeV1;
using System;
using System.Collections.Generic;
using System.IO;
using App.Configuration;
using Obnerix.Desktop;
using Obnerix.Security;
using Resources;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Numerics;
using System.Runtime.ExceptionServices;

namespace Obnerix.ComputeV1 {
    /// <summary>
    /// Snapshot of a workload run: progress, unit counts, timing estimates and the device, policy
    /// and kernel identity the run used.
    /// </summary>
    public sealed class WorkloadProgress {
        public string State { get; set; }
        public double ProgressPercent { get; set; }
        public double ProgressValue { get; set; }
        public bool IsFinished { get; set; }
        public string Error { get; set; }
        public long CompletedWorkUnits { get; set; }
        public long TotalWorkUnits { get; set; }
        public long DispatchCount { get; set; }
        public double ActiveSeconds { get; set; }
        public double ElapsedSeconds { get; set; }
        public double RateUnitsPerSecond { get; set; }
        public double RemainingSeconds { get; set; }
        public double EstimatedTotalSeconds { get; set; }
        public string WorkDigest { get; set; }
        public bool HasCheckpoint { get; set; }
        public string ComputeDeviceName { get; set; }
        public string DeviceDriver { get; set; }
        public string PolicyId { get; set; }
        public string KernelHash { get; set; }
        public string Nonce { get; set; }
        public string StartedUtc { get; set; }
        public string RecoveryNote { get; set; }
    }

    /// <summary>
    /// Result of a calibration run: the measured units, active time and dispatch figures, tied to a
    /// device key, hardware id and scope.
    /// </summary>
    public sealed class WorkloadCalibration {
        public WorkloadPolicy Policy { get; set; }
        public string DeviceKey { get; set; }
        public string HardwareId { get; set; }
        public long MeasuredWorkUnits { get; set; }
        public double MeasuredActiveSeconds { get; set; }
        public long DispatchCount { get; set; }
        public double MaximumDispatchSeconds { get; set; }
        public string FinalStateHash { get; set; }
        public string Scope { get; set; }
        public double UnitsPerSecond {
            // The rate comes from the policy, not from the measured figures, so 1000 units
            // measured over 2 seconds does not make it 500. With no policy the rate is 0.
            get { return Policy == null ? 0 : Policy.ReferenceUnitsPerSecond; }
        }
    }

    /// <summary>
    /// The start: the updater's command line goes to ReleaseTools; otherwise the launch options and
    /// the installed network profile are read, a diagnostic mode runs, or a pending update is
    /// handed off before the main window opens.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// WinForms and the WebView2 control need the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The executable sits one folder below the install root, which holds public/config.
            return Run(args, Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location))));
        }

        /// <summary>
        /// Exit codes are 0 on success, 2 when the options cannot be parsed or applied, and 1 when
        /// release verification throws or the smoke reply is not a JSON object.
        /// </summary>
        internal static int Run(string[] args, string installRoot)
        {
            // When the first argument matches this string-table value, every argument goes to the
            // release tool and nothing else is parsed.
            if (args.Length > 0 && args[0] == StringTable.GetString161()) return ReleaseTools.Program.Run(args);
            LaunchOptions options;
            try { options = LaunchOptions.Parse(args); options.ApplyManifest(installRoot); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
            var serializer = new JavaScriptSerializer();
            if (options.VerifyRelease)
            {
                // The verification result is written as JSON. A failure's message also goes to
                // stdout, not stderr. This mode returns before Release, so no bridge is created.
                try { Console.WriteLine(serializer.Serialize(ReleaseIntegrity.VerifyDirectory(installRoot))); return 0; }
                catch (Exception ex) { Console.WriteLine(ex.Message); return 1; }
            }
            // On the window's path a pending update is handed to the new release, and this instance
            // stops. Every mode that creates the bridge has the mainnet data root released to this
            // instance first; the window's path then starts the background updater.
            bool window = !options.Smoke && !options.BridgeTest;
            if (window && !options.SkipUpdateHandoff && AutomaticUpdates.TryHandoffPending(installRoot, options.Language)) return 0;
            options.Release();
            if (window) AutomaticUpdates.PrepareAndLaunch(installRoot);
            // The using block disposes the bridge on every return below, including after the
            // window closes.
            using (var bridge = new TerminalMessageBridge(options.DataRoot, Path.Combine(installRoot, "public", "kernels", StringTable.KernelAssetName()), options.Language))
            {
                if (options.Smoke)
                {
                    // A single request with id 1 asks for status. Any reply that deserializes to
                    // something other than a dictionary (an array or a bare value) gives exit code
                    // 1.
                    string reply = bridge.DispatchJson(serializer.Serialize(new Dictionary<string, object> { { "id", 1 }, { "action", StringTable.StatusKey() } }));
                    Console.WriteLine(reply);
                    return serializer.DeserializeObject(reply) is Dictionary<string, object> ? 0 : 1;
                }
                if (options.BridgeTest)
                {
                    // Each non-blank stdin line is answered on stdout, and blank lines get no
                    // reply. The loop ends at end of input.
                    for (string line; (line = Console.In.ReadLine()) != null;) if (line.Trim().Length > 0) Console.WriteLine(bridge.DispatchJson(line));
                    return 0;
                }
                Application.EnableVisualStyles();
                // This data URI is both the start page and the only address that navigation may
                // reach.
                string page = InstalledDocumentPolicy.DataUri(File.ReadAllText(Path.Combine(installRoot, "public", "index.html")));
                var form = new Form { Text = Application.ProductName, Width = 1100, Height = 760 };
                var view = new WebView2 { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                form.Load += async delegate
                {
                    // CoreWebView2 is null until this await completes. The handlers are attached
                    // before Navigate, so the first navigation is checked as well.
                    await view.EnsureCoreWebView2Async();
                    view.CoreWebView2.NavigationStarting += (sender, e) =>
                    {
                        if (InstalledDocumentPolicy.Matches(e.Uri, page)) return;
                        e.Cancel = true;
                        // A refused navigation is cancelled and only logged; the page stays where
                        // it was.
                        Console.Error.WriteLine("Navigation refused: " + InstalledDocumentPolicy.Describe(e.Uri));
                    };
                    view.CoreWebView2.WebMessageReceived += (sender, e) =>
                    {
                        // A message the page posted as JSON rather than as a string cannot be read
                        // as a request; it is answered with an error packet.
                        string reply;
                        try { reply = bridge.DispatchJson(e.TryGetWebMessageAsString()); }
                        catch (ArgumentException ex) { reply = TerminalMessageBridge.ErrorPacket(e.WebMessageAsJson, ex.Message); }
                        // The reply is posted before any image is opened, so the page gets its
                        // answer even if opening the file fails.
                        view.CoreWebView2.PostWebMessageAsString(reply);
                        string imagePath = TerminalMessageBridge.GetOpenImagePath(reply);
                        // When the reply names an image path, that file is started through the OS
                        // shell.
                        if (imagePath != null) System.Diagnostics.Process.Start(imagePath);
                    };
                    view.CoreWebView2.Navigate(page);
                };
                // This call blocks until the form closes, and 0 is returned afterwards.
                Application.Run(form);
                return 0;
            }
        }
    }
}
