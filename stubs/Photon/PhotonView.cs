// Stand-in for Photon.Pun.PhotonView, MonoBehaviourPun, PhotonMessageInfo, RpcTarget and the PunRPC attribute.
// Every view here is a room view (no per-player instantiation), so the master client controls it.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All = 0,
        Others = 1,
        MasterClient = 2,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }

        public readonly Player Sender;
        public readonly PhotonView photonView;
        public int SentServerTimestamp { get; }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Registered = new Dictionary<int, PhotonView>();

        [SerializeField] private int viewIdField;

        public List<Component> ObservedComponents = new List<Component>();

        public object[] InstantiationData { get; set; }

        /// <summary>Setting a non-zero ID registers the view for Find.</summary>
        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (viewIdField != 0 && Registered.TryGetValue(viewIdField, out PhotonView old) && ReferenceEquals(old, this))
                    Registered.Remove(viewIdField);
                viewIdField = value;
                if (value != 0) Registered[value] = this;
            }
        }

        /// <summary>Registered views first, then (as Photon does) any live view in the scenes with that ID.</summary>
        public static PhotonView Find(int viewID)
        {
            if (Registered.TryGetValue(viewID, out PhotonView view) && view != null && view.viewIdField == viewID)
                return view;
            foreach (PhotonView candidate in FindObjectsOfType<PhotonView>())
            {
                if (candidate.viewIdField == viewID)
                {
                    Registered[viewID] = candidate;
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the [PunRPC] method on this object's components when the local actor is targeted, and records the
        /// call (event 200) for the other targeted actors.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.InRoom)
            {
                Debug.LogError($"RPC method '{methodName}' not sent: not in a room.");
                return;
            }
            List<int> targets = PhotonNetwork.ActorsOf(target switch
            {
                RpcTarget.Others => ReceiverGroup.Others,
                RpcTarget.MasterClient => ReceiverGroup.MasterClient,
                _ => ReceiverGroup.All,
            });
            PhotonNetwork.Send(PhotonNetwork.RpcEventCode, new object[] { ViewID, methodName, parameters ?? Array.Empty<object>() }, targets, true);
            if (targets.Contains(PhotonNetwork.LocalPlayer.ActorNumber))
                InvokeLocally(methodName, parameters ?? Array.Empty<object>());
        }

        internal static int AllocateRoomViewId()
        {
            int id = 1;
            while (Find(id) != null) id++;
            return id;
        }

        private void InvokeLocally(string methodName, object[] parameters)
        {
            // SentServerTimestamp is the local Environment.TickCount here, where PUN uses the
            // server's timestamp.
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, Environment.TickCount, this);
            // When no component has a matching [PunRPC] method, nothing runs and nothing is logged
            // here, while PUN logs an error.
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                bool invoked = false;
                for (Type type = behaviour.GetType(); !invoked && type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null) continue;
                        ParameterInfo[] declared = method.GetParameters();
                        object[] args = parameters;
                        if (declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                        {
                            args = new object[parameters.Length + 1];
                            parameters.CopyTo(args, 0);
                            args[parameters.Length] = info;
                        }
                        // Only the parameter count is compared, so arguments of the wrong type
                        // make Invoke throw instead of being reported by a type check as PUN does.
                        if (declared.Length != args.Length) continue;
                        method.Invoke(behaviour, args);
                        invoked = true;
                        break;
                    }
                }
            }
        }

        private void OnDestroy()
        {
            if (viewIdField != 0 && Registered.TryGetValue(viewIdField, out PhotonView registered) && ReferenceEquals(registered, this))
                Registered.Remove(viewIdField);
        }
    }

    /// <summary>A MonoBehaviour with a cached reference to the PhotonView on its object or a parent.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = GetComponentInParent<PhotonView>();
                return pvCache;
            }
        }
    }
}
