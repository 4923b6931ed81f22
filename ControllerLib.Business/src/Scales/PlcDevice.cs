using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;
using Opc.Ua.Reference.Client.Strategy;
using static Common.Log;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// A device on its own PLC server: it opens its session (the ZJ classes for CommType 0 or 11 and above,
    /// OPC UA otherwise); once connected, Connected creates its groups and subscriptions. The derived
    /// constructor calls OpcuaSession.Create() last.
    /// </summary>
    public abstract class PlcDevice
    {
        protected readonly Server server;
        private readonly List<IOpcuaSubscription> subscriptions = new List<IOpcuaSubscription>();
        private readonly Dictionary<string, IOpcuaGroup> groups = new Dictionary<string, IOpcuaGroup>();
        private readonly Dictionary<int, bool> signals = new Dictionary<int, bool>();

        protected PlcDevice(IOpcuaConfig config, Server server)
        {
            this.server = server;
            OpcuaSession = IsZJ ? new ZJSession(config, server) : new OpcuaSession(config, server, "");
            OpcuaSession.ConnectComplete += Status =>
            {
                try
                {
                    groups.Clear();
                    Connected();
                }
                catch (Exception ex)
                {
                    Log.GetIns().WriteErrorLog(ex, LogType.ConsoleErrolog);
                }
            };
        }

        private bool IsZJ => server.CommType == 0 || server.CommType >= 11;

        public IOpcuaSession OpcuaSession { get; }

        protected abstract void Connected();

        protected IOpcuaGroup CreateGroup(string GroupName)
        {
            return OpcuaSession.CreateGroup(server.Groups.First(g => g.Name == GroupName).Items, GroupName);
        }

        /// <summary>Writes to every item of the group (created on first use) the value that Value gives for it.</summary>
        protected void Write(string GroupName, Func<Item, object> Value)
        {
            if (!groups.TryGetValue(GroupName, out IOpcuaGroup group)) groups[GroupName] = group = CreateGroup(GroupName);
            group.AsyncWrite(group.Items.Select(i => new Item { ClientHandle = i.ClientHandle, NodeId = i.NodeId, Value = Value(i) }).ToArray(), GroupName);
        }

        /// <summary>The edge of a bool item against its last value: 1 rising (false to true), -1 falling, 0 none.</summary>
        protected int Edge(Item item)
        {
            bool was = signals.TryGetValue(item.ClientHandle, out bool last) && last;
            signals[item.ClientHandle] = (bool)item.Value;
            return (bool)item.Value == was ? 0 : was ? -1 : 1;
        }

        /// <summary>Subscribes the group (Num 1) of that name, if the server has one.</summary>
        protected void Subscribe(string GroupName, ReceiveEvent.DataChangeEventHandler handler)
        {
            Group group = server.Groups.FirstOrDefault(g => g.Name == GroupName && g.Num == 1);
            if (group == null) return;
            subscriptions.Add(IsZJ
                ? new ZJSubscription(OpcuaSession, group.Items, GetType().Name + GroupName, handler)
                : new OpcuaSubscription(OpcuaSession, group.Items, GetType().Name + GroupName, handler));
        }
    }
}
