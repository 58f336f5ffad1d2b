// Stand-in for Microsoft.AspNet.SignalR, whose OWIN packages are not served here: the members the
// hub uses, working in memory, and a plain HTTP transport (HubDispatcher, registered in Web.config
// under signalr/): connect, send (invoke a hub method), poll (the client calls queued since the
// last poll) and disconnect, with JSON through Newtonsoft.Json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }
    }

    public static class GlobalHost
    {
        public static readonly ConnectionManager ConnectionManager = new ConnectionManager();
        public static readonly DependencyResolver DependencyResolver = new DependencyResolver();
    }

    public class ConnectionManager
    {
        public HubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(HubDispatcher.HubName(typeof(T)));
        }
    }

    public class HubContext
    {
        public HubContext(string hubName)
        {
            Clients = new HubClients(hubName);
        }

        public HubClients Clients { get; private set; }
    }

    public class HubClients
    {
        readonly string hubName;

        public HubClients(string hubName)
        {
            this.hubName = hubName;
        }

        public dynamic Client(string connectionId)
        {
            return new ClientProxy(hubName, connectionId);
        }
    }

    // Each dynamic call is queued for the connection as { H: hub, M: method, A: arguments }
    class ClientProxy : DynamicObject
    {
        readonly string hubName, connectionId;

        public ClientProxy(string hubName, string connectionId)
        {
            this.hubName = hubName;
            this.connectionId = connectionId;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            TrackingConnection connection;
            if (TransportHeartbeat.Connections.TryGetValue(connectionId, out connection))
                connection.Messages.Enqueue(new { H = hubName, M = binder.Name, A = args });
            result = Task.FromResult(0);
            return true;
        }
    }

    public class DependencyResolver
    {
        static readonly TransportHeartbeat heartbeat = new TransportHeartbeat();

        public T Resolve<T>()
        {
            // Any type other than ITransportHeartbeat resolves to its default, which is null for
            // reference types, in this stub; SignalR's default resolver supplies its registered
            // services instead.
            return typeof(T) == typeof(ITransportHeartbeat) ? (T)(object)heartbeat : default(T);
        }
    }

    class TrackingConnection : ITrackingConnection
    {
        public string ConnectionId { get; set; }
        public DateTime LastPoll = DateTime.Now;
        public ConcurrentQueue<object> Messages = new ConcurrentQueue<object>();

        // A connection that has not polled for five seconds is taken as gone
        public bool IsAlive
        {
            get { return (DateTime.Now - LastPoll).TotalSeconds < 5; }
        }
    }

    class TransportHeartbeat : ITransportHeartbeat
    {
        public static readonly ConcurrentDictionary<string, TrackingConnection> Connections = new ConcurrentDictionary<string, TrackingConnection>();

        public IList<ITrackingConnection> GetConnections()
        {
            return Connections.Values.Cast<ITrackingConnection>().ToList();
        }
    }
}

namespace Microsoft.AspNet.SignalR.Transports
{
    public interface ITrackingConnection
    {
        string ConnectionId { get; }
        bool IsAlive { get; }
    }

    public interface ITransportHeartbeat
    {
        IList<ITrackingConnection> GetConnections();
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    /// <summary>
    /// This caller context carries only the connection id, whereas SignalR's also exposes the
    /// request, user, headers and query string.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; private set; }
    }

    // signalr/connect?hub=, signalr/send?connectionId=&hub=&method= (body: JSON array of arguments),
    // signalr/poll?connectionId=, signalr/disconnect?connectionId=&hub=
    public class HubDispatcher : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public static string HubName(Type type)
        {
            HubNameAttribute attribute = (HubNameAttribute)Attribute.GetCustomAttribute(type, typeof(HubNameAttribute));
            return attribute != null ? attribute.HubName : type.Name;
        }

        static Hub CreateHub(string hubName, string connectionId)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
            {
                try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).FirstOrDefault(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(HubName(t), hubName, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                throw new HttpException(404, "Unknown hub " + hubName);
            Hub hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext(connectionId);
            return hub;
        }

        public void ProcessRequest(HttpContext context)
        {
            string action = context.Request.Path.Substring(context.Request.Path.LastIndexOf('/') + 1).ToLowerInvariant();
            string hubName = context.Request.QueryString["hub"];
            string connectionId = context.Request.QueryString["connectionId"];
            object result = null;
            TrackingConnection connection = null;
            if (action != "connect" && (connectionId == null || !TransportHeartbeat.Connections.TryGetValue(connectionId, out connection)))
                throw new HttpException(404, "Unknown connection");
            if (action == "connect")
            {
                connectionId = Guid.NewGuid().ToString();
                TransportHeartbeat.Connections[connectionId] = new TrackingConnection { ConnectionId = connectionId };
                CreateHub(hubName, connectionId).OnConnected().Wait();
                result = new { ConnectionId = connectionId };
            }
            else if (action == "send")
            {
                Hub hub = CreateHub(hubName, connectionId);
                string methodName = context.Request.QueryString["method"];
                MethodInfo method = hub.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                {
                    HubMethodNameAttribute attribute = (HubMethodNameAttribute)Attribute.GetCustomAttribute(m, typeof(HubMethodNameAttribute));
                    return string.Equals(attribute != null ? attribute.MethodName : m.Name, methodName, StringComparison.OrdinalIgnoreCase);
                });
                if (method == null)
                    throw new HttpException(404, "Unknown method " + methodName);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                JArray args = body.Trim() == "" ? new JArray() : JArray.Parse(body);
                ParameterInfo[] parameters = method.GetParameters();
                // Missing arguments become null and surplus ones are dropped in this stub, while
                // SignalR picks the hub method by name and argument count and reports an error
                // when none matches.
                object[] values = parameters.Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : null).ToArray();
                // A hub method that returns a Task has that Task object serialized as its result
                // here, whereas SignalR waits for the task and returns the value it completes
                // with.
                result = new { R = method.Invoke(hub, values) };
            }
            else if (action == "poll")
            {
                connection.LastPoll = DateTime.Now;
                List<object> messages = new List<object>();
                object message;
                while (connection.Messages.TryDequeue(out message))
                    messages.Add(message);
                result = messages;
            }
            else if (action == "disconnect")
            {
                TransportHeartbeat.Connections.TryRemove(connectionId, out connection);
                CreateHub(hubName, connectionId).OnDisconnected(true).Wait();
                result = new { };
            }
            else
                throw new HttpException(404, "Unknown action " + action);
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(result));
        }
    }
}
