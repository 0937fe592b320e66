// Stand-in for the app's cloud relay: the ASP.NET SignalR 2 hub "DataConnection" at {WebRoot}/signalr,
// speaking the SignalR 2 wire protocol as Microsoft.AspNet.SignalR.Client 2.4.2 does over the
// serverSentEvents transport (negotiate, connect, start, send, abort; negotiate says TryWebSockets
// false; no reconnect), each request with the bearer token from /token.
// Hub methods, called by the phone: InitiateConnection(coachId, mobileId, groupId) -> ConnectionCreated(id)
// when a coach joined for that coach id and group id, else CloseConnection(reason);
// the phone is paired with the coach then; EstablishConnection(id) confirms the id. Called by the coach: JoinAsCoach(coachId, groupId);
// it is told ConnectionCreated(id) when a phone pairs and CloseConnection(reason) when it leaves.
// Either side: SendMessage(json, requestLog) -> NewMessage(json) on the other side;
// PingConnection() -> PingConnection(connectionId). A coach leaving sends its phone CloseConnection(reason).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class RelayHub
    {
        const string HubName = "DataConnection";

        readonly object gate = new object();
        readonly Store store;
        readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        readonly Dictionary<string, Client> coaches = new Dictionary<string, Client>();

        /// <summary>One SignalR connection: its server-sent event stream and which side of a pair it is.</summary>
        class Client
        {
            public string ConnectionId;
            public User User;
            public readonly Channel<string> Outgoing = Channel.CreateUnbounded<string>();
            public long Cursor;
            public string CoachId;      // a coach's, from JoinAsCoach
            public string GroupId;
            public string OfferedId;    // a phone's, from ConnectionCreated until EstablishConnection
            public Client OfferedCoach;
            public Client Peer;
        }

        RelayHub(Store store)
        {
            this.store = store;
        }

        public static void Map(WebApplication app, Store store)
        {
            app.Map("/signalr/{action}", new RelayHub(store).ServeAsync);
        }

        static Task Json(HttpContext context, object value)
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
        }

        async Task ServeAsync(HttpContext context)
        {
            string header = context.Request.Headers.Authorization;
            User user = header != null && header.StartsWith("Bearer ") ? store.UserForToken(header.Substring(7)) : null;
            if (user == null)
            {
                context.Response.StatusCode = 401;
                return;
            }
            string action = (string)context.Request.RouteValues["action"];
            if (action == "negotiate")
            {
                var fresh = new Client { ConnectionId = Guid.NewGuid().ToString(), User = user };
                string token = Guid.NewGuid().ToString("N");
                lock (gate)
                {
                    clients[token] = fresh;
                }
                await Json(context, new
                {
                    Url = "/signalr",
                    ConnectionToken = token,
                    fresh.ConnectionId,
                    KeepAliveTimeout = (double?)null,
                    DisconnectTimeout = 30.0,
                    ConnectionTimeout = 110.0,
                    TryWebSockets = false,
                    ProtocolVersion = (string)context.Request.Query["clientProtocol"],
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                });
                return;
            }

            Client client;
            lock (gate)
            {
                clients.TryGetValue(context.Request.Query["connectionToken"].ToString(), out client);
            }
            if (client == null || client.User != user)
            {
                context.Response.StatusCode = 403;
                return;
            }
            switch (action)
            {
                case "connect" when context.Request.Query["transport"] == "serverSentEvents":
                    await StreamAsync(context, client);
                    break;
                case "start":
                    await Json(context, new { Response = "started" });
                    break;
                case "send":
                    // The body is data=<url-encoded call>, sent without a Content-Type.
                    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    var call = JObject.Parse(QueryHelpers.ParseQuery(body)["data"]);
                    string error = HubName.Equals((string)call["H"], StringComparison.OrdinalIgnoreCase)
                        ? Invoke(client, (string)call["M"], (JArray)call["A"] ?? new JArray())
                        : $"'{call["H"]}' Hub could not be resolved.";
                    await Json(context, error == null ? (object)new { I = (string)call["I"] } : new { I = (string)call["I"], E = error });
                    break;
                case "abort":
                    Leave(client);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>The connect request: the server-sent event stream carrying every call to the client
        /// until it aborts or drops the stream, which ends the connection.</summary>
        async Task StreamAsync(HttpContext context, Client client)
        {
            context.Response.ContentType = "text/event-stream";
            string init;
            lock (gate)
            {
                init = JsonConvert.SerializeObject(new { C = (++client.Cursor).ToString(), S = 1, M = new object[0] });
            }
            try
            {
                await context.Response.WriteAsync("data: initialized\n\ndata: " + init + "\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await foreach (string message in client.Outgoing.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync("data: " + message + "\n\n", context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
            }
            Leave(client);
        }

        /// <summary>Queues a hub call to the client (under the gate, so calls keep their order).</summary>
        void Call(Client client, string method, params string[] args)
        {
            client.Outgoing.Writer.TryWrite(JsonConvert.SerializeObject(new
            {
                C = (++client.Cursor).ToString(),
                M = new[] { new { H = HubName, M = method, A = args } }
            }));
        }

        /// <summary>Runs a hub method for the caller; returns the error for the result, or null.</summary>
        string Invoke(Client caller, string method, JArray args)
        {
            string Arg(int i) => i < args.Count ? (string)args[i] : null;
            lock (gate)
            {
                switch (method)
                {
                    case "JoinAsCoach":
                        caller.CoachId = Arg(0);
                        caller.GroupId = Arg(1);
                        coaches[caller.CoachId ?? ""] = caller;
                        return null;
                    case "InitiateConnection":
                        if (!coaches.TryGetValue(Arg(0) ?? "", out Client coach) || coach.GroupId != Arg(2))
                        {
                            Call(caller, "CloseConnection", "The coach is not connected to the relay.");
                            return null;
                        }
                        caller.OfferedId = Guid.NewGuid().ToString();
                        caller.OfferedCoach = coach;
                        // Paired before the phone hears of it: the phone sends as soon as it does.
                        if (coach.Peer != null && coach.Peer != caller)
                        {
                            Call(coach.Peer, "CloseConnection", "Another phone has connected to the coach.");
                            coach.Peer.Peer = null;
                        }
                        caller.Peer = coach;
                        coach.Peer = caller;
                        Call(coach, "ConnectionCreated", caller.OfferedId);
                        Call(caller, "ConnectionCreated", caller.OfferedId);
                        return null;
                    case "EstablishConnection":
                        coach = caller.OfferedCoach;
                        return coach == null || caller.OfferedId != Arg(0) || !coaches.ContainsValue(coach) ? "No such connection." : null;
                    case "SendMessage":
                        if (caller.Peer == null)
                        {
                            return "No connection established.";
                        }
                        Call(caller.Peer, "NewMessage", Arg(0));
                        return null;
                    case "PingConnection":
                        Call(caller, "PingConnection", caller.ConnectionId);
                        return null;
                    default:
                        return $"'{method}' method could not be resolved.";
                }
            }
        }

        /// <summary>Ends a connection; its paired side is told CloseConnection.</summary>
        void Leave(Client client)
        {
            lock (gate)
            {
                foreach (var entry in clients)
                {
                    if (entry.Value == client)
                    {
                        clients.Remove(entry.Key);
                        break;
                    }
                }
                if (client.CoachId != null && coaches.TryGetValue(client.CoachId, out Client coach) && coach == client)
                {
                    coaches.Remove(client.CoachId);
                }
                if (client.Peer != null)
                {
                    Call(client.Peer, "CloseConnection", client.CoachId != null ? "The coach has left the relay." : "The phone has left the relay.");
                    client.Peer.Peer = null;
                    client.Peer = null;
                }
                client.Outgoing.Writer.TryComplete();
            }
        }
    }
}
