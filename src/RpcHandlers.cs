using System.Collections.Generic;

namespace BetterRiding {
    /// <summary>
    /// Handlers for the version check that RegisterAndCheckVersion registers on each new connection.
    /// </summary>
    public static class RpcHandlers {
        /// <summary>
        /// Peers whose version matched, kept by the server. RemoveDisconnectedPeerFromVerified
        /// removes a peer when it disconnects.
        /// </summary>
        public static readonly List<ZRpc> ValidatedPeers = new();

        public static void RPC_BetterRiding_Version(ZRpc rpc, ZPackage pkg) {
            string version = pkg.ReadString();
            BetterRidingPlugin.BetterRidingLogger.LogInfo("Version check, local: " + BetterRidingPlugin.ModVersion +
                                                          ", remote: " + version);
            if (version != BetterRidingPlugin.ModVersion) {
                if (!ZNet.instance.IsServer()) {
                    // ShowConnectionError adds this text to the connect-failure panel.
                    BetterRidingPlugin.ConnectionError =
                        $"{BetterRidingPlugin.ModName} Installed: {BetterRidingPlugin.ModVersion}\n Needed: {version}";
                    return;
                }
                BetterRidingPlugin.BetterRidingLogger.LogWarning("Peer (" + rpc.m_socket.GetHostName() +
                                                                 ") has incompatible version, disconnecting");
                ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                if (peer != null) ZNet.instance.Disconnect(peer);
            } else if (ZNet.instance.IsServer()) {
                BetterRidingPlugin.BetterRidingLogger.LogInfo("Adding peer (" + rpc.m_socket.GetHostName() + ") to validated list");
                ValidatedPeers.Add(rpc);
            } else {
                BetterRidingPlugin.BetterRidingLogger.LogInfo("Received same version from server");
            }
        }
    }
}
