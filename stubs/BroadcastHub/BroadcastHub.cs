/*
 * Stand-in for the hosted broadcasting hub. A host joins a session with "join" and leaves it with
 * "stop"; viewers join the session's group with "joinAsViewer". The host's frames, state, pointers
 * and measurements are relayed to the group, each frame is acknowledged to the host with its 4-byte
 * stamp, and viewers' arrivals and pointers are passed to the host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace BroadcastHub
{
    public class BroadcastHub : Hub
    {
        private const string SessionKey = "session";

        /// <summary>
        /// Host connection id per session id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Hosts = new ConcurrentDictionary<string, string>();

        public void Join(string sessionId)
        {
            Context.Items[SessionKey] = sessionId;
            Hosts[sessionId] = Context.ConnectionId;
        }

        public Task Stop(string sessionId)
        {
            Context.Items.Remove(SessionKey);
            return Hosts.TryRemove(KeyValuePair.Create(sessionId, Context.ConnectionId))
                ? Clients.Group(sessionId).SendAsync("stop")
                : Task.CompletedTask;
        }

        public async Task JoinAsViewer(string sessionId)
        {
            Context.Items[SessionKey] = sessionId;
            await Groups.AddToGroupAsync(Context.ConnectionId, sessionId);
            await ToHost(sessionId, "newClientJoined", Context.ConnectionId);
        }

        /// <summary>
        /// A viewer's pointers, passed to the host of its session.
        /// </summary>
        public Task ClientPointers(string pointers)
        {
            return ToHost(Context.Items[SessionKey] as string, "broadcastClientPointers", pointers);
        }

        public async Task NewImage(byte[] frame)
        {
            await ToViewers("newImage", frame);
            await Clients.Caller.SendAsync("newImageReceived", frame.Take(4).ToArray());
        }

        /// <summary>
        /// A state carrying a clientId goes to that viewer only.
        /// </summary>
        public Task CurrentState(string state)
        {
            var clientId = (string) JsonNode.Parse(state)?["clientId"];
            return clientId == null || HostedSession() == null
                ? ToViewers("currentState", state)
                : Clients.Client(clientId).SendAsync("currentState", state);
        }

        public Task NewHostPointer(string pointer) => ToViewers("newHostPointer", pointer);

        public Task NewClientPointers(string pointers) => ToViewers("newClientPointers", pointers);

        public Task NewMeasurement(string measurement) => ToViewers("newMeasurement", measurement);

        public Task ClearMeasurement() => ToViewers("clearMeasurement");

        public override Task OnDisconnectedAsync(Exception exception)
        {
            var sessionId = HostedSession();
            return sessionId == null ? Task.CompletedTask : Stop(sessionId);
        }

        /// <summary>
        /// The session the caller hosts, or null when it hosts none.
        /// </summary>
        private string HostedSession()
        {
            var sessionId = Context.Items.TryGetValue(SessionKey, out var value) ? value as string : null;
            return sessionId != null && Hosts.TryGetValue(sessionId, out var host) && host == Context.ConnectionId
                ? sessionId
                : null;
        }

        private Task ToViewers(string method, params object[] args)
        {
            var sessionId = HostedSession();
            return sessionId == null ? Task.CompletedTask : Clients.Group(sessionId).SendCoreAsync(method, args);
        }

        private Task ToHost(string sessionId, string method, object arg)
        {
            return sessionId != null && Hosts.TryGetValue(sessionId, out var host)
                ? Clients.Client(host).SendAsync(method, arg)
                : Task.CompletedTask;
        }
    }
}
