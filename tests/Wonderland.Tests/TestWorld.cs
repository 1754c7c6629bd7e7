using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AliceLink;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Wonderland;

namespace Wonderland.Tests
{
    /// <summary>The plugin started through the stand-in host, as the example does, with a .cfg written first.</summary>
    internal sealed class TestWorld : IDisposable
    {
        public StandInHost Host { get; private set; }
        public string Root { get; }
        private bool _down;

        private TestWorld(string root) { Root = root; }

        /// <summary>Config lines such as "[20 - Alice Link]" and "AliceLinkEnabled = true".</summary>
        public static TestWorld Start(params string[] cfg)
        {
            string root = Path.Combine(Path.GetTempPath(), "wonderland-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllLines(Path.Combine(root, WonderlandPlugin.Guid + ".cfg"), cfg);
            var w = new TestWorld(root);
            w.Boot();
            return w;
        }

        private void Boot()
        {
            Host = new StandInHost(Root);
            Host.LoadPlugin<WonderlandPlugin>();
            Host.LoadWorld();
            Host.Frame();
            _down = false;
        }

        /// <summary>Stops the server (a clean shutdown, or a crash with no save) and starts it again on the same folder.</summary>
        public void Restart(bool crash = false)
        {
            if (crash)
            {
                Host.Kill();
                new Harmony(WonderlandPlugin.Guid).UnpatchAll(WonderlandPlugin.Guid);
                // A crash ends the process and the dead plugin's handlers on the mod's static events with it;
                // here the process goes on, so drop them before the new plugin subscribes its own.
                foreach (Type t in typeof(WonderlandPlugin).Assembly.GetTypes())
                    foreach (EventInfo e in t.GetEvents(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        t.GetField(e.Name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);
            }
            else Host.Shutdown();
            Boot();
        }

        public void Dispose()
        {
            if (_down) return;
            _down = true;
            Host.Shutdown();
        }
    }

    /// <summary>A PC client running Alice: it reads ALICE_S2C packets and sends ALICE_C2S ones.</summary>
    internal sealed class AliceClient
    {
        public readonly StandInHost Host;
        public readonly ZNetPeer Peer;
        private uint _nextId = 1;

        public AliceClient(StandInHost host, string name, Vector3 position, string platform = "PC")
        {
            Host = host;
            Peer = host.Connect(name, position, platform);
        }

        public List<byte[]> Received()
        {
            var list = new List<byte[]>();
            foreach (ZPackage p in Host.Inbox(Peer, "ALICE_S2C")) list.Add(p.GetArray());
            return list;
        }

        /// <summary>The bodies of the received messages of one kind, in order.</summary>
        public List<LinkReader> Messages(MsgKind kind)
        {
            var list = new List<LinkReader>();
            foreach (byte[] b in Received())
            {
                LinkReader r = LinkEnvelope.Open(b, out MsgKind k);
                if (k == kind) list.Add(r);
            }
            return list;
        }

        /// <summary>The bodies of the received pushes of one event.</summary>
        public List<LinkReader> Pushes(PushEvent evt)
        {
            var list = new List<LinkReader>();
            foreach (LinkReader r in Messages(MsgKind.Push))
                if ((PushEvent)r.U8() == evt) list.Add(r);
            return list;
        }

        public void Send(byte[] bytes) => Host.SendRouted(Peer, StandInHost.ServerUid, "ALICE_C2S", new ZPackage(bytes));

        /// <summary>Waits for an advert, says hello offering <paramref name="offer"/> and returns the welcome.</summary>
        public WelcomeMsg Pair(Feature offer = (Feature)0xFF, ushort protoMin = 1, ushort protoMax = 1)
        {
            for (int i = 0; i < 200 && Messages(MsgKind.Advertise).Count == 0; i++) Host.Frame();
            AdvertiseMsg ad = AdvertiseMsg.Read(Messages(MsgKind.Advertise)[0]);
            Send(LinkEnvelope.EncodeHello(new HelloMsg { ProtoMin = protoMin, ProtoMax = protoMax, ClientVersion = "test", Features = offer, Nonce = ad.Nonce }));
            Host.Frame();
            List<LinkReader> welcomes = Messages(MsgKind.Welcome);
            return welcomes.Count == 0 ? null : WelcomeMsg.Read(welcomes[welcomes.Count - 1]);
        }

        /// <summary>Sends one request and returns the status of its reply, with the reader at the reply's body;
        /// null status when no reply came.</summary>
        public Status? Request(Op op, Action<LinkWriter> body, out LinkReader reply)
        {
            uint id = _nextId++;
            Send(LinkEnvelope.EncodeRequest(id, op, body));
            Host.Frame();
            reply = null;
            foreach (LinkReader r in Messages(MsgKind.Reply))
            {
                if (r.U32() != id) continue;
                Status status = (Status)r.U8();
                reply = r;
                return status;
            }
            return null;
        }
    }
}
