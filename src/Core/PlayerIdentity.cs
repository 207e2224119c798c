/*
 * Turns an RPC sender's peer id into a Requester holding a player id and an admin flag. The host's
 * own session id is checked first, then the peer table. The character's ZDO supplies the player
 * id. LocalIsAdmin answers the admin question for the local player, where there is no peer to look
 * up.
 */
using Jotunn.Managers;

namespace PortalNetwork.Core
{
    // Who an RPC is from, and whether they are an admin.
    internal struct Requester
    {
        public long PlayerId;
        public bool IsAdmin;

        public Requester(long playerId, bool isAdmin)
        {
            PlayerId = playerId;
            IsAdmin = isAdmin;
        }
    }

    internal static class PlayerIdentity
    {
        // The local player's own rights: the server, or an admin as Jotunn reports it.
        internal static bool LocalIsAdmin()
            => ZNet.instance != null && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

        // The server resolves the sender itself instead of trusting what the request claims.
        // ZNet.GetPeer() never returns the local peer, so the host's own requests are handled apart.
        internal static Requester Resolve(long senderPeerId)
        {
            ZDOID characterId;
            bool admin;
            // The sender's id equals our own session id when the host sends a request to itself.
            if (senderPeerId == ZDOMan.GetSessionID())
            {
                characterId = ZNet.instance.LocalPlayerCharacterID;
                admin = ZNet.instance.LocalPlayerIsAdminOrHost();
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(senderPeerId);
                // An unknown peer gives ZDOID.None and no admin rights, so the result is player id
                // 0 and not admin.
                characterId = peer != null ? peer.m_characterID : ZDOID.None;
                // Admin rights are decided by the host name of the peer's socket, checked against
                // ZNet's admin list.
                admin = peer != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
            }

            // Stays 0 when there is no character id or its ZDO isn't found, so 0 means the player
            // couldn't be identified.
            long playerId = 0;
            if (!characterId.IsNone())
            {
                ZDO characterZdo = ZDOMan.instance.GetZDO(characterId);
                // m_playerID is what Player.GetPlayerID returns.
                if (characterZdo != null)
                {
                    playerId = characterZdo.GetLong(ZDOVars.s_playerID);
                }
            }

            return new Requester(playerId, admin);
        }
    }
}
