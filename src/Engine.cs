using System;
using System.Collections.Generic;

namespace FendaLor
{
    public sealed class TunnelHealth
    {
        public bool Exists, Running, HandshakeFresh, RouteReady;
        public long LatestHandshakeUnix;
        public ulong RxBytes, TxBytes;
    }

    /// <summary>
    /// Carries out the protocol's commands through the backend, one at a time under a single
    /// lock, because the main pipe, the health pipe and the timer call it from different threads.
    /// </summary>
    public sealed class Engine
    {
        private readonly IBackend backend;
        private readonly Action<string> log;
        private readonly object gate = new object();
        private Profile profile;
        private Protection protection;
        private bool disconnectPending;

        /// <summary>
        /// A null log means nothing is logged.
        /// </summary>
        public Engine(IBackend backend, Action<string> log)
        {
            this.backend = backend;
            this.log = log;
        }

        public void Recover(Profile profile, Protection protection, bool disconnectPending)
        {
            lock (gate)
            {
                this.profile = profile;
                this.protection = protection;
                this.disconnectPending = disconnectPending;
            }
        }

        /// <summary>
        /// The new profile is saved before the tunnel is installed, so a restart after a crash
        /// finds it; a failure propagates and leaves that state for a disconnect to clean up.
        /// </summary>
        public object Execute(Request request)
        {
            lock (gate)
            {
                if (request.Command == "connect")
                {
                    backend.Remove();
                    profile = request.Config;
                    protection = request.Protection;
                    disconnectPending = false;
                    backend.Save(profile, protection, false);
                    backend.Install(profile);
                    backend.Apply(profile, protection);
                }
                else if (request.Command == "disconnect") Disconnect();
                else if (request.Command == "setProtection")
                {
                    protection = request.Protection;
                    if (profile != null)
                    {
                        backend.Apply(profile, protection);
                        backend.Save(profile, protection, disconnectPending);
                    }
                }
                TunnelHealth tunnel = backend.Health(profile);
                return new Dictionary<string, object>
                {
                    { "connected", profile != null }, { "disconnectPending", disconnectPending },
                    { "killSwitch", protection != null && protection.KillSwitch },
                    { "allowLocalNetwork", protection != null && protection.AllowLocalNetwork },
                    { "tunnelExists", tunnel.Exists }, { "tunnelRunning", tunnel.Running },
                    { "handshakeFresh", tunnel.HandshakeFresh }, { "routeReady", tunnel.RouteReady },
                    { "latestHandshakeUnix", tunnel.LatestHandshakeUnix },
                    { "rxBytes", tunnel.RxBytes }, { "txBytes", tunnel.TxBytes }
                };
            }
        }

        /// <summary>
        /// The pending state is saved first, so a failure at any later step leaves it pending for
        /// Refresh, or for the next start, to finish.
        /// </summary>
        private void Disconnect()
        {
            profile = null;
            protection = null;
            disconnectPending = true;
            backend.Save(null, null, true);
            backend.Remove();
            backend.Clear();
            disconnectPending = false;
            backend.Save(null, null, false);
        }

        /// <summary>
        /// Finishes a pending disconnect, and after a network change applies the connected
        /// profile's protection again. Returns false when that work failed; never throws.
        /// </summary>
        public bool Refresh(bool network)
        {
            lock (gate)
            {
                try
                {
                    if (disconnectPending) Disconnect();
                    if (network && profile != null) backend.Apply(profile, protection);
                    return true;
                }
                catch (Exception error)
                {
                    if (log != null) log("Refresh failed: " + error.Message);
                    return false;
                }
            }
        }
    }
}
