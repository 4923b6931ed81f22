// REPLACEMENT of the maker's PLC communication library Opc.Ua.Reference.Client (not served), with only the
// members that the business layer calls, and STAND-IN of the PLCs themselves: PlcStandIn keeps each server's items in
// memory. It is not the project's code. A session "connects" at once; a group write sets the items and
// completes with ResultID true (or false when the PLC was told to refuse it); a subscription delivers the
// current values, then every change. Tests and runs play the PLC with PlcStandIn.Current.Set(...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;

namespace Opc.Ua.Reference.Client.Device
{
    public class Server
    {
        public int Num { get; set; }
        public int CommType { get; set; }
        public List<Group> Groups { get; set; } = new List<Group>();
    }

    public class Group
    {
        public string Name { get; set; }
        public int Num { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
    }

    public class Item
    {
        public string Name { get; set; }
        public string LanguageCode { get; set; }
        public string NodeId { get; set; }
        public int ClientHandle { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }
        public bool ResultID { get; set; }
    }
}

namespace Opc.Ua.Reference.Client.Event
{
    public class ReceiveEvent
    {
        public delegate void DataChangeEventHandler(Item[] values, object requestHandle);
    }
}

namespace Opc.Ua.Reference.Client
{
    /// <summary>The PLCs: item values per server number and node id.</summary>
    public class PlcStandIn
    {
        /// <summary>The PLCs that new sessions talk to. Reset() gives fresh ones; older sessions keep theirs.</summary>
        public static PlcStandIn Current { get; private set; } = new PlcStandIn();

        public static void Reset()
        {
            Current = new PlcStandIn();
        }

        internal readonly object Sync = new object();
        private readonly Dictionary<(int, string), object> values = new Dictionary<(int, string), object>();
        private readonly Dictionary<int, int> refusals = new Dictionary<int, int>();
        private event Action<int, string> Changed;

        /// <summary>Every value the PC wrote, in order: "server node=value".</summary>
        public List<string> Received { get; } = new List<string>();

        /// <summary>The PLC side sets an item; subscriptions see the change.</summary>
        public void Set(int server, string nodeId, object value)
        {
            lock (Sync)
            {
                if (values.TryGetValue((server, nodeId), out object old) && Equals(old, value)) return;
                values[(server, nodeId)] = value;
                Changed?.Invoke(server, nodeId);
            }
        }

        public object Get(int server, string nodeId)
        {
            lock (Sync) return values.TryGetValue((server, nodeId), out object v) ? v : null;
        }

        /// <summary>The next <paramref name="count"/> writes to the server fail.</summary>
        public void RefuseWrites(int server, int count)
        {
            lock (Sync) refusals[server] = count;
        }

        internal bool Write(int server, Item[] items)
        {
            lock (Sync)
            {
                if (refusals.TryGetValue(server, out int left) && left > 0)
                {
                    refusals[server] = left - 1;
                    return false;
                }
                foreach (Item item in items)
                {
                    Received.Add(server + " " + item.NodeId + "=" + item.Value);
                    Set(server, item.NodeId, item.Value);
                }
                return true;
            }
        }

        internal void Subscribe(Action<int, string> onChange)
        {
            lock (Sync) Changed += onChange;
        }

        internal void Unsubscribe(Action<int, string> onChange)
        {
            lock (Sync) Changed -= onChange;
        }
    }

    public interface IOpcuaConfig
    {
        Server Server { get; }
    }

    public class ZJConfig : IOpcuaConfig
    {
        public ZJConfig(Server server) { Server = server; }
        public Server Server { get; }
    }

    public class OpcuaConfig : ZJConfig
    {
        public OpcuaConfig(Server server) : base(server) { }
    }

    public interface IOpcuaSession : IDisposable
    {
        event Action<bool> ConnectComplete;
        void Create();
        IOpcuaGroup CreateGroup(List<Item> items, string name);
    }

    public interface IOpcuaSubscription
    {
    }

    public interface IOpcuaGroup
    {
        List<Item> Items { get; }
        void AsyncWrite(Item[] items, object requestHandle);
        event ReceiveEvent.DataChangeEventHandler AsyncWriteComplete;
    }

    public class StandInGroup : IOpcuaGroup
    {
        private readonly StandInSession session;

        internal StandInGroup(StandInSession session, List<Item> items)
        {
            this.session = session;
            Items = items;
        }

        public List<Item> Items { get; }
        public event ReceiveEvent.DataChangeEventHandler AsyncWriteComplete;

        /// <summary>Writes on a pool thread, then reports each item with its ResultID.</summary>
        public void AsyncWrite(Item[] items, object requestHandle)
        {
            Item[] written = items.Select(i => new Item { Name = i.Name, NodeId = i.NodeId, ClientHandle = i.ClientHandle, Type = i.Type, Value = i.Value }).ToArray();
            Task.Run(() =>
            {
                bool ok = !session.Disposed && session.Plc.Write(session.Server.Num, written);
                foreach (Item item in written) item.ResultID = ok;
                AsyncWriteComplete?.Invoke(written, requestHandle);
            });
        }
    }

    public class StandInSession : IOpcuaSession
    {
        internal readonly PlcStandIn Plc = PlcStandIn.Current;
        internal readonly Server Server;
        internal bool Disposed;

        public StandInSession(IOpcuaConfig config, Server server)
        {
            Server = server;
        }

        public event Action<bool> ConnectComplete;

        /// <summary>Connects at once: ConnectComplete runs before Create returns.</summary>
        public void Create()
        {
            ConnectComplete?.Invoke(true);
        }

        public IOpcuaGroup CreateGroup(List<Item> items, string name)
        {
            return new StandInGroup(this, items);
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}

namespace Opc.Ua.Reference.Client.Strategy
{
    public class ZJSession : StandInSession
    {
        public ZJSession(IOpcuaConfig config, Server server) : base(config, server) { }
    }

    public class OpcuaSession : StandInSession
    {
        public OpcuaSession(IOpcuaConfig config, Server server, string name) : base(config, server) { }
    }

    /// <summary>Delivers the items' current values at once, then the items that change.</summary>
    public class ZJSubscription : IOpcuaSubscription
    {
        public ZJSubscription(IOpcuaSession session, List<Item> items, string name, ReceiveEvent.DataChangeEventHandler handler)
        {
            StandInSession s = (StandInSession)session;
            Action<int, string> onChange = null;
            onChange = (server, nodeId) =>
            {
                if (s.Disposed) { s.Plc.Unsubscribe(onChange); return; }
                Item[] changed = items.Where(i => server == s.Server.Num && i.NodeId == nodeId).ToArray();
                Deliver(s, changed, handler);
            };
            lock (s.Plc.Sync)
            {
                s.Plc.Subscribe(onChange);
                Deliver(s, items.ToArray(), handler);
            }
        }

        private static void Deliver(StandInSession s, Item[] items, ReceiveEvent.DataChangeEventHandler handler)
        {
            if (items.Length == 0) return;
            foreach (Item item in items)
            {
                object v = s.Plc.Get(s.Server.Num, item.NodeId);
                item.Value = v ?? false;
                item.ResultID = true;
            }
            handler(items, null);
        }
    }

    public class OpcuaSubscription : ZJSubscription
    {
        public OpcuaSubscription(IOpcuaSession session, List<Item> items, string name, ReceiveEvent.DataChangeEventHandler handler)
            : base(session, items, name, handler) { }
    }
}

namespace Opc.Ua.Reference.Client.Handshake
{
    /// <summary>The PLC side of a handshake: SinglePoint, Start, Request, Receive, Complete (indexes 0-4).</summary>
    public class HandshakeValue
    {
        public delegate void ValueChangeEventHandler(int AttributeIndex, bool Value);
        public event ValueChangeEventHandler ValueChange;
        private readonly bool[] values = new bool[5];

        public bool SinglePoint { get => values[0]; set => SetValue(0, value); }
        public bool Start { get => values[1]; set => SetValue(1, value); }
        public bool Request { get => values[2]; set => SetValue(2, value); }
        public bool Receive { get => values[3]; set => SetValue(3, value); }
        public bool Complete { get => values[4]; set => SetValue(4, value); }

        private void SetValue(int index, bool value)
        {
            if (values[index] == value) return;
            values[index] = value;
            ValueChange?.Invoke(index, value);
        }
    }

    public delegate void DeviceActionCompleteEventHandler(object ActionEventArgs, object requestHandle);

    public interface IPCRequestHandshake
    {
        event DeviceActionCompleteEventHandler DeviceActionComplete;
        HandshakeValue handshakeValue { get; }
        void DeviceAction(int action);
    }

    /// <summary>
    /// DeviceAction writes true to the group's request items; when the PLC sets Complete the request is
    /// written back to false and DeviceActionComplete is raised.
    /// </summary>
    public class PCRequestHandshake : IPCRequestHandshake
    {
        private readonly IOpcuaGroup group;
        private bool pending;
        private int action;

        public PCRequestHandshake(IOpcuaSession session, List<Item> items, string name)
        {
            group = session.CreateGroup(items, name);
            handshakeValue.ValueChange += (index, value) =>
            {
                if (index != 4 || !value || !pending) return;
                pending = false;
                Write(false);
                DeviceActionComplete?.Invoke(name, action);
            };
        }

        public event DeviceActionCompleteEventHandler DeviceActionComplete;
        public HandshakeValue handshakeValue { get; } = new HandshakeValue();

        public void DeviceAction(int action)
        {
            this.action = action;
            pending = true;
            Write(true);
        }

        private void Write(bool value)
        {
            group.Items.ForEach(i => i.Value = value);
            group.AsyncWrite(group.Items.ToArray(), action);
        }
    }

    public class ZJPCRequestHandshake : PCRequestHandshake
    {
        public ZJPCRequestHandshake(IOpcuaSession session, List<Item> items, string name) : base(session, items, name) { }
    }
}
