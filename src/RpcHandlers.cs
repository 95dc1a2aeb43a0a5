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
            string host = rpc.m_socket.GetHostName();
            BetterRidingPlugin.BetterRidingLogger.LogInfo("Version check, local: " + BetterRidingPlugin.ModVersion +
                                                          ", remote: " + version);
            bool isServer = ZNet.instance.IsServer();

            if (version == BetterRidingPlugin.ModVersion) {
                if (isServer) {
                    BetterRidingPlugin.BetterRidingLogger.LogInfo("Adding peer (" + host + ") to validated list");
                    if (!ValidatedPeers.Contains(rpc)) ValidatedPeers.Add(rpc);
                } else {
                    BetterRidingPlugin.BetterRidingLogger.LogInfo("Received same version from server");
                }
                return;
            }

            if (isServer) {
                BetterRidingPlugin.BetterRidingLogger.LogWarning("Peer (" + host + ") has incompatible version " + version +
                                                                 ", disconnecting");
            } else {
                // ShowConnectionError adds this text to the connect-failure panel.
                BetterRidingPlugin.ConnectionError =
                    $"{BetterRidingPlugin.ModName} Installed: {BetterRidingPlugin.ModVersion}\n Needed: {version}";
                BetterRidingPlugin.BetterRidingLogger.LogWarning("Server (" + host + ") needs " + BetterRidingPlugin.ModName +
                                                                 " " + version + ", installed " +
                                                                 BetterRidingPlugin.ModVersion + ", disconnecting");
            }

            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer != null) ZNet.instance.Disconnect(peer);
        }
    }
}
