// Stand-in for Photon PUN 2 components (Photon.Pun): PhotonView with RPCs, PunRPC, MonoBehaviourPun,
// MonoBehaviourPunCallbacks and PhotonTransformView. RPCs leaving this machine go to Stand.Cloud.Sent;
// those addressed here run the [PunRPC] method on the view's object by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Stand;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Routes each RPC by target. Calls that leave this machine are recorded in Cloud, and are also
    /// added to its cache when buffered. Local delivery goes through Invoke, which finds a fitting
    /// [PunRPC] method on each component by reflection. Setting ViewID keeps PhotonNetwork.Views in
    /// step.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllBufferedViaServer = 6 }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;
        internal Player owner;
        public int InstantiationId;
        public bool isRuntimeInstantiated;
        public int CreatorActorNr;

        public int ViewID
        {
            get => viewId;
            set
            {
                PhotonView known;
                if (viewId != 0 && PhotonNetwork.Views.TryGetValue(viewId, out known) && known == this) PhotonNetwork.Views.Remove(viewId);
                viewId = value;
                if (value != 0) PhotonNetwork.Views[value] = this;
            }
        }

        // null for a room object (scene view).
        public Player Owner => owner;
        public int OwnerActorNr => owner != null ? owner.ActorNumber : 0;
        public Player Controller => owner != null && owner.room != null ? owner : PhotonNetwork.MasterClient;

        // Outside a room every view counts as this machine's.
        public bool IsMine => !PhotonNetwork.InRoom || Controller == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool buffered = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer;
            bool here = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            bool away = PhotonNetwork.InRoom && (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient);
            if (away)
            {
                Sent sent = new Sent
                {
                    Kind = "rpc", Code = 200, ViewID = ViewID, Method = methodName, Args = parameters, Group = target,
                    Caching = buffered ? EventCaching.AddToRoomCache : EventCaching.DoNotCache
                };
                if (buffered) Cloud.Cache.Add(sent);
                Cloud.Record(sent);
            }
            if (here) Invoke(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) return;
            if (targetPlayer.IsLocal)
            {
                Invoke(methodName, parameters);
                return;
            }
            if (!PhotonNetwork.InRoom) return;
            Cloud.Record(new Sent { Kind = "rpc", Code = 200, ViewID = ViewID, Method = methodName, Args = parameters, Target = targetPlayer });
        }

        // Runs the [PunRPC] method of that name on every component of this object.
        internal void Invoke(string methodName, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true) && Fits(m, parameters));
                if (method == null) continue;
                found = true;
                ParameterInfo[] ps = method.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i < parameters.Length) args[i] = parameters[i];
                    else args[i] = ps[i].DefaultValue;
                }
                try
                {
                    method.Invoke(behaviour, args);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine("[Photon] RPC " + methodName + " on " + behaviour.GetType().Name + " failed: " + e.InnerException);
                }
            }
            if (!found) Console.Error.WriteLine("[Photon] RPC method '" + methodName + "' not found on view " + ViewID + " (" + name + ").");
        }

        /// <summary>
        /// Only the argument count is checked against the required parameters, never the types, and
        /// no PhotonMessageInfo is appended, while PUN also matches the types and can pass one.
        /// </summary>
        private static bool Fits(MethodInfo method, object[] parameters)
        {
            ParameterInfo[] ps = method.GetParameters();
            if (parameters.Length > ps.Length) return false;
            for (int i = parameters.Length; i < ps.Length; i++)
            {
                if (!ps[i].HasDefaultValue) return false;
            }
            return true;
        }

        private void OnDestroy()
        {
            PhotonView known;
            if (viewId != 0 && PhotonNetwork.Views.TryGetValue(viewId, out known) && known == this) PhotonNetwork.Views.Remove(viewId);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = GetComponent<PhotonView>();
                return pvCache;
            }
        }
    }

    // Callbacks arrive on every live enabled instance (found in the scene or registered by OnEnable).
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public class PhotonTransformView : MonoBehaviourPun
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
        }
    }
}
