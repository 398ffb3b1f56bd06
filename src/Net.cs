/*
 * Shares the host's render settings with lobby clients through two named messages on the current
 * NetworkManager. Tick is polled to notice a session starting, ending or switching role; it
 * registers the hello handler on a host or the state handler on a client. A connected client sends
 * one hello, and the host adds it to a peer set and answers with its settings when syncing. Later
 * broadcasts send either settings or a release to that set. A client keeps the last settings
 * received and calls Driver.SettingsChanged when what it follows changes, and ResetSession clears
 * all static state.
 */
using System.Collections.Generic;
using Unity.Netcode;

namespace HDRender
{
    // Optional host sync: named-message channel on the lobby's NetworkManager (no message-registry
    // hash needed, so it works with vanilla clients in the lobby; those just never send a hello).
    internal static class Net
    {
        private const string HelloMsg = "HDRender.Hello.v1";
        private const string StateMsg = "HDRender.State.v1";
        /// <summary>
        /// Written first in every hello and state message. A receiver drops any message whose
        /// version byte differs.
        /// </summary>
        private const byte ProtoVersion = 1;

        private static NetworkManager _session;  // manager we attached the handlers to (null = none)
        private static bool _isServer;
        private static bool _helloSent;          // client: hello for the current session sent
        private static bool _hostPushed;         // host: actively broadcasting settings to players
        /// <summary>
        /// Stored even while the player has host sync off, so turning it on later adopts these
        /// without another push.
        /// </summary>
        private static RenderSettings? _hostSettings;  // client: last settings received from host

        /// <summary>
        /// Being a set, a repeated hello from the same client is counted once.
        /// </summary>
        private static readonly HashSet<ulong> _peers = new(); // host: clients known to run HDRender

        // True while this game is following a host-provided set (lobby client, host syncing, accepted).
        internal static bool IsFollowingHost =>
            !_isServer && _session != null && _session.IsListening && _hostSettings.HasValue &&
            Plugin.AcceptHostSettings != null && Plugin.AcceptHostSettings.Value;

        /// <summary>
        /// Gives default(RenderSettings) when nothing has been received. It describes the host's
        /// set only while IsFollowingHost is true.
        /// </summary>
        internal static RenderSettings HostSettings => _hostSettings ?? default;

        // Short line for the menu status row.
        internal static string Status
        {
            get
            {
                if (IsFollowingHost)
                    return $"host settings ({_hostSettings.Value.Preset})";
                // A host counts as syncing if live sync is on or it has pushed in this session.
                // _hostPushed lasts until the toggle turns off or ResetSession runs.
                if (_isServer && _session != null && _session.IsListening &&
                    (Plugin.SyncToClients.Value || _hostPushed))
                    return $"syncing to {_peers.Count} player(s)";
                return "your settings";
            }
        }

        // --------------------------------------------------------------- session attach
        internal static void Tick()
        {
            var m = NetworkManager.Singleton;
            // No listening manager means no session. Leftover state is dropped so a client that
            // held host settings falls back to its own.
            if (m == null || !m.IsListening || m.CustomMessagingManager == null)
            {
                if (_session != null || _hostSettings.HasValue || _hostPushed)
                    ResetSession();
                return;
            }
            // A different manager instance or a host/client role change needs a fresh attach.
            // ResetSession unhooks the old handlers and clears the fields, so it must run before
            // they are set again.
            if (m != _session || _isServer != m.IsServer)
            {
                ResetSession();
                _session = m;
                _isServer = m.IsServer;
                m.OnClientDisconnectCallback += OnClientDisconnect;
                if (_isServer)
                {
                    m.CustomMessagingManager.RegisterNamedMessageHandler(HelloMsg, OnHello);
                    if (Plugin.SyncToClients.Value)
                        _hostPushed = true;   // keep a toggle-on live after the host leaves and re-hosts
                }
                else
                {
                    m.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg, OnState);
                    _helloSent = false;
                }
            }
            // The hello waits for IsConnectedClient, since a listening client may still be
            // connecting. _helloSent limits it to one per session even though Tick runs over and
            // over.
            if (!_isServer && m.IsConnectedClient && !_helloSent)
            {
                _helloSent = true;
                SendHello();
            }
        }

        // --------------------------------------------------------------- host
        // Send our current settings to every lobby client, whether or not live sync is on.
        // Returns a one-line status for the menu.
        internal static string PushNow()
        {
            // Tick first, so a lobby hosted since the last poll is attached before the host check.
            Tick();
            if (!_isServer || _session == null || !_session.IsListening)
                return "host a lobby first";
            // Marks the host as syncing, so clients whose hello arrives later also get settings in
            // OnHello, even with live sync off.
            _hostPushed = true;
            var settings = Plugin.LocalSettings();
            int n = BroadcastState(true, settings);
            Plugin.Log.LogInfo($"HDRender: host pushed {settings.Preset} settings to {n} synced player(s).");
            // n counts only peers still connected when the packet went out. At zero the push still
            // holds through _hostPushed for later joiners.
            return n > 0
                ? $"pushed {settings.Preset} settings to {n} player(s) with HD Render"
                : $"pushed {settings.Preset} settings (no other players with HD Render in lobby yet; late joiners will get it)";
        }

        // Keybind / menu toggle on the host. Turning it on pushes immediately; turning it off
        // releases clients back to their own settings (they revert only if they had adopted ours).
        internal static void OnHostSyncToggled(bool on)
        {
            Tick();
            if (!_isServer || _session == null || !_session.IsListening)
                return;
            _hostPushed = on;
            if (on)
            {
                var s = Plugin.LocalSettings();
                int n = BroadcastState(true, s);
                Plugin.Verbose($"host sync on: pushed {s.Preset} to {n} player(s)");
            }
            else
            {
                // With active false only the version and flag bytes are sent and the settings are
                // not written. Clients holding host settings drop them, and the others change
                // nothing.
                int n = BroadcastState(false, default);
                Plugin.Verbose($"host sync off: released {n} player(s) back to their own settings");
            }
        }

        /// <summary>
        /// Only builds menu text; it sends nothing and reports the peer count as it stands.
        /// </summary>
        internal static string HostSyncReply(bool on)
        {
            if (!_isServer || _session == null || !_session.IsListening)
                return on ? "sync to all players on (applies when you host)"
                          : "sync to all players off";
            return on
                ? $"syncing {Plugin.PresetEntry.Value} live to {_peers.Count} player(s) with HD Render"
                : $"sync off; {_peers.Count} player(s) back to their own settings";
        }

        // Our own render settings changed (preset/features). Live-sync if that's on; otherwise
        // nothing goes out.
        internal static void OnLocalRenderSettingsChanged()
        {
            if (!_isServer || _session == null || !_session.IsListening)
                return;
            // Only the live-sync setting gates this. After a one-off PushNow with live sync off,
            // later local changes are not sent.
            if (!Plugin.SyncToClients.Value)
                return;
            BroadcastState(true, Plugin.LocalSettings());
        }

        // --------------------------------------------------------------- client
        private static void SendHello()
        {
            if (_session == null || !_session.IsListening || _session.CustomMessagingManager == null)
                return;
            // The hello carries just the version byte and goes to the server id, reliably and in
            // order.
            using var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(ProtoVersion);
            _session.CustomMessagingManager.SendNamedMessage(HelloMsg, NetworkManager.ServerClientId, w,
                NetworkDelivery.ReliableSequenced);
            Plugin.Verbose("sent HDRender hello to host");
        }

        internal static string ClientAcceptReply(bool on)
        {
            if (!on)
                return "sync with host off: using your own render settings";
            // Sync is on: if we're already following a host's settings, say so now;
            // otherwise the status row switches as soon as their settings arrive.
            return IsFollowingHost
                ? $"sync with host on: using host's {_hostSettings.Value.Preset} settings"
                : "sync with host on: waiting for host to push settings";
        }

        // Called when the player toggles the sync-with-host setting. Handshake once if that's
        // what was holding the host back, otherwise just re-evaluate.
        internal static void OnClientAcceptToggled(bool on)
        {
            if (_isServer)
                return;
            // The hello is repeated only while connected and before any settings have arrived. A
            // host that is not syncing sends nothing back, so the status keeps waiting for a push.
            if (on && _session != null && _session.IsListening && _session.IsConnectedClient && !_hostSettings.HasValue)
                SendHello();
            // Runs on every toggle, so turning sync off releases host settings at once, because
            // IsFollowingHost turns false.
            Driver.SettingsChanged();   // adopt or release immediately
        }

        // --------------------------------------------------------------- wire
        private static void OnHello(ulong peer, FastBufferReader r)
        {
            // Drops hellos when not hosting, from the host's own id, or from ids not in
            // ConnectedClients. Because of this the peer set only gains clients that are connected
            // at that moment.
            if (!_isServer || _session == null || peer == NetworkManager.ServerClientId)
                return;
            if (!_session.ConnectedClients.ContainsKey(peer))
                return;
            if (!r.TryBeginRead(1))
                return;
            r.ReadValueSafe(out byte version);
            if (version != ProtoVersion)
                return;
            // A repeated hello adds nothing to the set, but it still triggers another SendState
            // below when syncing.
            _peers.Add(peer);
            Plugin.Verbose($"peer {peer} has HD Render ({_peers.Count} total)");
            // A hosting player who turned on sync expects any new joiner to adopt their settings.
            if (Plugin.SyncToClients.Value || _hostPushed)
                SendState(peer, true, Plugin.LocalSettings());
        }

        // Send the host's current settings-or-revert to every known lobby client. Returns how
        // many clients the packet actually went to (used for clearer host feedback lines).
        private static int BroadcastState(bool active, RenderSettings s)
        {
            if (_session == null || !_session.IsListening || _session.CustomMessagingManager == null)
                return 0;
            int n = 0;
            // Departed ids are gathered and removed after the loop, because removing from a
            // HashSet while enumerating it throws InvalidOperationException.
            List<ulong> gone = null;
            foreach (var id in _peers)
            {
                if (!_session.ConnectedClients.ContainsKey(id))
                {
                    gone ??= new List<ulong>();
                    gone.Add(id);
                    continue;
                }
                SendState(id, active, s);
                n++;
            }
            if (gone != null)
                foreach (var id in gone)
                    _peers.Remove(id);
            return n;
        }

        private static void SendState(ulong peer, bool active, RenderSettings s)
        {
            // 64 bytes covers the largest message: 1 version byte + 1 flag byte + 46 settings
            // bytes = 48.
            using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(ProtoVersion);
            w.WriteValueSafe(active);
            if (active)
                s.Write(w);
            _session.CustomMessagingManager.SendNamedMessage(StateMsg, peer, w,
                NetworkDelivery.ReliableSequenced);
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            // Messages from any id other than the server are ignored, so settings come only from
            // the host.
            if (_isServer || sender != NetworkManager.ServerClientId)
                return;
            // Only the 2-byte header is checked here; TryRead checks the 46-byte body separately.
            if (!r.TryBeginRead(2))
                return;
            r.ReadValueSafe(out byte version);
            r.ReadValueSafe(out bool active);
            if (version != ProtoVersion)
                return;
            if (!active)
            {
                // Only a client that held host settings reacts. A release it did not need logs
                // nothing and triggers no settings refresh.
                if (_hostSettings.HasValue)
                {
                    _hostSettings = null;
                    Plugin.Log.LogInfo("HDRender: host stopped syncing; restored your own render settings.");
                    Driver.SettingsChanged();
                }
                return;
            }
            // A short or out-of-range body is dropped, and any earlier host settings stay in
            // place.
            if (!RenderSettings.TryRead(r, out var s))
                return;
            _hostSettings = s;
            if (Plugin.AcceptHostSettings.Value)
            {
                Plugin.Log.LogInfo($"HDRender: applied host's {s.Preset} render settings.");
                Driver.SettingsChanged();   // adopt immediately (main-thread: netcode message handler)
            }
            else
            {
                Plugin.Verbose($"received host's {s.Preset} render settings (ignored while Sync with host is off)");
            }
        }

        // --------------------------------------------------------------- teardown
        private static void OnClientDisconnect(ulong peer)
        {
            // On a host, a departing client just leaves the peer set. On a client, only the loss
            // of the host or of itself ends the session; other players leaving do not.
            if (_isServer)
            {
                _peers.Remove(peer);
                return;
            }
            if (_session != null && (peer == NetworkManager.ServerClientId || peer == _session.LocalClientId))
                ResetSession();
        }

        private static void ResetSession()
        {
            // Captured before the fields are cleared, so the log line and Driver.SettingsChanged
            // run only when host settings were held.
            bool hadHost = _hostSettings.HasValue;
            if (_session != null)
            {
                _session.OnClientDisconnectCallback -= OnClientDisconnect;
                // Reads _isServer before it is reset below, so it removes the handler registered
                // for the role that was in use.
                _session.CustomMessagingManager?.UnregisterNamedMessageHandler(_isServer ? HelloMsg : StateMsg);
            }
            _session = null;
            _isServer = false;
            _helloSent = false;
            _hostPushed = false;
            _peers.Clear();
            _hostSettings = null;
            if (hadHost)
            {
                Plugin.Log.LogInfo("HDRender: left lobby; restored your own render settings.");
                Driver.SettingsChanged();
            }
        }
    }
}
