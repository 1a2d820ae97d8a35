/*
 * Runs one executable in roles chosen by its arguments. --version prints Version; --desktop-sid
 * prints the interactive user's SID under an 8-second limit; --client forwards one request line
 * from standard input through Transport.Client and prints the reply. With no arguments and a
 * non-interactive session, it hosts VpnService under the service control manager. VpnService
 * checks its install path, builds an Engine on a WindowsBackend, serves it over a main pipe and a
 * health pipe, and calls Engine.Refresh from a five-second timer that network change events can
 * pull forward. Exit code 0 means success, 1 a failed client request, 2 wrong usage and 3 no
 * desktop SID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace FendaLor
{
    public static class Program
    {
        public const string Version = "1.0.1";

        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--version") { Console.WriteLine(Version); return 0; }
            if (args.Length == 1 && args[0] == "--desktop-sid")
            {
                // Race flag between the timer and the normal path. Whichever side moves it from 0
                // to 1 first decides the outcome, so a SID is never printed after the deadline
                // exit has won.
                int completed = 0;
                var stopwatch = Stopwatch.StartNew();
                // Fires once after 8000 ms and forces exit code 3 if Capture is still blocked
                // inside a native call.
                var deadlineTimer = new Timer(_ =>
                {
                    if (Interlocked.CompareExchange(ref completed, 1, 0) == 0)
                        Environment.Exit(3);
                }, null, 8000, Timeout.Infinite);
                try
                {
                    string sid = DesktopIdentity.Capture();
                    // Even when Capture returns, a result that took 8000 ms or more, or one that
                    // arrives after the timer won, is discarded with code 3.
                    if (stopwatch.ElapsedMilliseconds >= 8000 ||
                        Interlocked.CompareExchange(ref completed, 1, 0) != 0)
                        return 3;
                    deadlineTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    Console.WriteLine(sid);
                    return 0;
                }
                catch (Fault error)
                {
                    // Only the Fault code goes to standard error, and every other exception
                    // becomes one fixed code, so no exception text reaches the caller.
                    Console.Error.WriteLine(error.Code);
                    return 3;
                }
                catch
                {
                    Console.Error.WriteLine("DESKTOP_IDENTITY_UNAVAILABLE");
                    return 3;
                }
                finally { deadlineTimer.Dispose(); }
            }
            if (args.Length == 1 && args[0] == "--client")
            {
                // Stays null until the request parses, so a reply to unreadable or invalid input
                // carries a null id.
                string id = null;
                try
                {
                    // The line is parsed locally first, so malformed input fails here with
                    // INVALID_REQUEST before Transport.Client is called. The raw line, not the
                    // parsed object, is what gets forwarded.
                    string request = Protocol.ReadLine(Console.OpenStandardInput());
                    id = Protocol.Parse(request).Id;
                    string response = Transport.Client(request);
                    Console.WriteLine(response);
                    // Exit code 0 requires a JSON object whose ok field is the boolean true; any
                    // other object gives 1. A response that is not an object fails the cast and
                    // lands in the last catch.
                    var envelope = (Dictionary<string, object>)Protocol.Json().DeserializeObject(response);
                    return envelope.ContainsKey("ok") && envelope["ok"] is bool && (bool)envelope["ok"] ? 0 : 1;
                }
                catch (Fault error) { Console.WriteLine(Protocol.Reply(id, null, error)); return 1; }
                catch (UnauthorizedAccessException) { Console.WriteLine(Protocol.Reply(id, null, new Fault("UNAUTHORIZED", "Windows denied access to the installed VPN service."))); return 1; }
                catch (System.ComponentModel.Win32Exception error) { Console.WriteLine(Protocol.Reply(id, null, new Fault(error.NativeErrorCode == 5 ? "UNAUTHORIZED" : "SERVICE_UNAVAILABLE", "Windows could not access the installed VPN service."))); return 1; }
                catch { Console.WriteLine(Protocol.Reply(id, null, new Fault("SERVICE_UNAVAILABLE", "The installed service is unavailable or could not be authenticated."))); return 1; }
            }
            // An unknown argument, or no arguments in an interactive session, prints usage and
            // returns 2 instead of attempting a service start.
            if (args.Length != 0 || Environment.UserInteractive)
            {
                Console.Error.WriteLine("Run under Windows Service Control Manager, or use --client, --version, or --desktop-sid.");
                return 2;
            }
            ServiceBase.Run(new VpnService());
            return 0;
        }
    }

    /// <summary>
    /// Owns the engine, both transports and the refresh timer for the service's lifetime.
    /// refreshing and networkDirty are 0/1 flags changed only through Interlocked, and stopping is
    /// volatile so timer and event threads see the change OnStop makes.
    /// </summary>
    public sealed class VpnService : ServiceBase
    {
        private Transport transport;
        private Transport healthTransport;
        private Timer timer;
        private Engine engine;
        private int refreshing;
        private int networkDirty;
        private volatile bool stopping;

        public VpnService()
        {
            ServiceName = Security.ServiceName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            string installed = Path.Combine(Security.InstallDirectory, "ZendaZa.exe");
            // Running from any other path throws, which fails the start before the enrollment is
            // read or any pipe is created.
            if (!string.Equals(Assembly.GetExecutingAssembly().Location, installed, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Service must run from the protected installation path.");

            string enrollment = Security.Enrollment();
            var backend = new WindowsBackend();
            engine = new Engine(backend, null);
            // Created outside the try, so if this constructor throws there is nothing to dispose.
            // After it exists, any later failure disposes whichever transports were built and
            // rethrows.
            transport = new Transport(enrollment, engine, Security.PipeName, false);
            try
            {
                healthTransport = new Transport(enrollment, engine, Security.HealthPipeName, true);
                // Runs before either transport starts, so no request reaches the engine before the
                // backend has loaded.
                backend.Load(engine);
                transport.Start();
                healthTransport.Start();
            }
            catch
            {
                if (healthTransport != null) healthTransport.Dispose();
                transport.Dispose();
                transport = null;
                throw;
            }
            // refreshing makes an overlapping tick skip instead of running Refresh twice at once.
            // networkDirty is taken atomically, and if Refresh returns false on a
            // network-triggered run the flag is set again so the next tick retries. The first tick
            // comes after 5000 ms, then every 5000 ms.
            timer = new Timer(_ =>
            {
                if (stopping) return;
                if (Interlocked.Exchange(ref refreshing, 1) != 0) return;
                bool network = Interlocked.Exchange(ref networkDirty, 0) != 0;
                try
                {
                    if (!engine.Refresh(network) && network) Interlocked.Exchange(ref networkDirty, 1);
                }
                finally { Interlocked.Exchange(ref refreshing, 0); }
            }, null, 5000, 5000);
            // Subscribed only after the timer exists; QueueRefresh still checks timer for null.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += AddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
        }

        private void AddressChanged(object sender, EventArgs args) { QueueRefresh(); }
        private void AvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs args) { QueueRefresh(); }
        /// <summary>
        /// Marks the network dirty and moves the next tick to 250 ms from now while keeping the
        /// 5000 ms period. Several events within 250 ms therefore collapse into one refresh.
        /// ObjectDisposedException is ignored because OnStop can dispose the timer between the
        /// check and the Change call.
        /// </summary>
        private void QueueRefresh()
        {
            Interlocked.Exchange(ref networkDirty, 1);
            if (!stopping && timer != null)
            {
                try { timer.Change(250, 5000); }
                catch (ObjectDisposedException) { }
            }
        }

        protected override void OnStop()
        {
            // Set first, so ticks and change events that arrive during teardown return early.
            // Events are unsubscribed before the timer and transports are disposed.
            stopping = true;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= AddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
            if (timer != null) timer.Dispose();
            if (transport != null) transport.Dispose();
            if (healthTransport != null) healthTransport.Dispose();
        }

        /// <summary>
        /// Shutdown runs the same teardown as a stop before the base handler.
        /// </summary>
        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }
    }
}
