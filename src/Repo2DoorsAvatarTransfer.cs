/*
 * Places the local player's avatar at a room entry slot and then settles its physics, network
 * smoothing and controller state so it does not drift, slide or fall after the move.
 * TryResolveRoomEntryPose ranks every listed avatar by Photon owner actor number to pick one of
 * eight offsets around an entry anchor. TeleportAvatar then moves the avatar's rigidbody,
 * transform, visuals and camera, and hands off to StabilizeLocalController, which zeroes
 * PlayerController motion and briefly locks input and physics. StabilizeSpawnedLocalAvatars does
 * the same settling in place, without moving anything. Many private game fields are read and
 * written by name through Repo2Reflect.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace Repo2Mod
{
    internal static class Repo2DoorsAvatarTransfer
    {
        /// <summary>
        /// Entry slots in anchor-local space: a front row of four spaced 2.8 apart on x, a row of
        /// three at z -1.8 and one at z -3.2, each raised 0.08. A slot index past 7 wraps, so a
        /// ninth ranked avatar (index 8) reuses slot 0 and overlaps the first.
        /// </summary>
        private static readonly Vector3[] RoomEntryOffsets = new Vector3[]
        {
            new Vector3(-4.2f, 0.08f, 0f),
            new Vector3(-1.4f, 0.08f, 0f),
            new Vector3(1.4f, 0.08f, 0f),
            new Vector3(4.2f, 0.08f, 0f),
            new Vector3(-2.8f, 0.08f, -1.8f),
            new Vector3(0f, 0.08f, -1.8f),
            new Vector3(2.8f, 0.08f, -1.8f),
            new Vector3(0f, 0.08f, -3.2f),
        };

        /// <summary>
        /// On a null anchor this returns false with a zero position and identity rotation.
        /// Otherwise the chosen offset goes through the anchor's full transform, scale included,
        /// and every avatar gets the anchor's rotation, so all face the same way.
        /// </summary>
        internal static bool TryResolveRoomEntryPose(Transform entryAnchor, PlayerAvatar avatar, out Vector3 position, out Quaternion rotation)
        {
            if (entryAnchor == null)
            {
                position = default;
                rotation = Quaternion.identity;
                return false;
            }

            // A null avatar is resolved to PlayerAvatar.instance inside ResolveAvatarSlotIndex.
            int slotIndex = ResolveAvatarSlotIndex(avatar);
            Vector3 offset = RoomEntryOffsets[slotIndex % RoomEntryOffsets.Length];
            position = entryAnchor.TransformPoint(offset);
            rotation = entryAnchor.rotation;
            return true;
        }

        internal static void TeleportAvatar(PlayerAvatar avatar, Vector3 destination, Quaternion rotation)
        {
            // Null or non-local avatars are ignored, so only this client's own avatar is moved.
            if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar))
                return;

            avatar.Spawn(destination, rotation);

            // PlayerAvatar.Spawn writes position through the current RB reference.
            // Write the same world-space transform explicitly too, so immediate room
            // placement cannot stay on the previous Doors shelter point until the
            // next avatar network tick.
            Rigidbody rigidbody = avatar.GetComponent<Rigidbody>() ?? Repo2Reflect.GetField<Rigidbody>(avatar, "rb");
            if (rigidbody != null)
            {
                rigidbody.position = destination;
                rigidbody.rotation = rotation;
                // Velocities are cleared only on non-kinematic bodies, so no pre-teleport momentum
                // carries into the new spot.
                if (!rigidbody.isKinematic)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
            }
            avatar.transform.SetPositionAndRotation(destination, rotation);

            // The smoothing targets and current values are all set to the destination with a zero
            // delta, leaving interpolation no gap to bridge from the old pose. The spawn pose is
            // overwritten as well.
            Repo2Reflect.SetField(avatar, "clientPosition", destination);
            Repo2Reflect.SetField(avatar, "clientPositionCurrent", destination);
            Repo2Reflect.SetField(avatar, "clientPositionDelta", 0f);
            Repo2Reflect.SetField(avatar, "clientRotation", rotation);
            Repo2Reflect.SetField(avatar, "clientRotationCurrent", rotation);
            Repo2Reflect.SetField(avatar, "spawnPosition", destination);
            Repo2Reflect.SetField(avatar, "spawnRotation", rotation);
            Repo2Reflect.SetField(avatar, "rbVelocity", Vector3.zero);
            Repo2Reflect.SetField(avatar, "rbVelocityRaw", Vector3.zero);

            // The visuals are moved separately and their cached visualPosition is reset, so the
            // model does not lerp in from the old spot.
            PlayerAvatarVisuals visuals = Repo2Reflect.GetField<PlayerAvatarVisuals>(avatar, "playerAvatarVisuals");
            if (visuals != null)
            {
                visuals.transform.SetPositionAndRotation(destination, rotation);
                Repo2Reflect.SetField(visuals, "visualPosition", destination);
            }

            // StabilizeLocalController also moves the controller and locks input and physics
            // briefly after the avatar has been placed.
            if (PlayerController.instance != null)
                StabilizeLocalController(destination, rotation);

            PlayerLocalCamera localCamera = Repo2Reflect.GetField<PlayerLocalCamera>(avatar, "localCamera");
            if (localCamera != null)
                localCamera.Teleported();

            // The aim is forced to the destination rotation, so the view faces the way the entry
            // anchor faces.
            if (CameraAim.Instance != null)
                CameraAim.Instance.SetPlayerAim(rotation, true);

            // The teleport effect spawns only if AssetManager exists and its prefabTeleportEffect
            // field is set; nothing here destroys the instance.
            if (AssetManager.instance != null)
            {
                var prefab = Repo2Reflect.GetField<GameObject>(AssetManager.instance, "prefabTeleportEffect");
                if (prefab != null)
                    UnityEngine.Object.Instantiate(prefab, destination, rotation);
            }
        }

        /// <summary>
        /// Moves only the PlayerController, for when no avatar is available; no avatar fields,
        /// visuals, camera reset or effect are touched. StabilizeLocalController then writes the
        /// pose again through the controller's own rb reference.
        /// </summary>
        internal static void TeleportLocalPlayerFallback(Vector3 destination, Quaternion rotation)
        {
            if (PlayerController.instance == null)
                return;

            Rigidbody rb = PlayerController.instance.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = destination;
                rb.rotation = rotation;
                if (!rb.isKinematic)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
            PlayerController.instance.transform.SetPositionAndRotation(destination, rotation);
            StabilizeLocalController(destination, rotation);

            if (CameraAim.Instance != null)
                CameraAim.Instance.SetPlayerAim(rotation, true);
        }

        /// <summary>
        /// Returns how many targets were settled, trying three tiers in turn: every local avatar in
        /// PlayerList, then PlayerAvatar.instance if it is local, then the bare controller at its
        /// current pose. Either of the last two counts as 1, and 0 means nothing was found.
        /// </summary>
        internal static int StabilizeSpawnedLocalAvatars()
        {
            int stabilized = 0;
            if (GameDirector.instance != null)
            {
                foreach (PlayerAvatar entry in GameDirector.instance.PlayerList)
                {
                    if (entry == null || !Repo2AvatarUtil.IsLocalAvatar(entry))
                        continue;

                    StabilizeSpawnedLocalAvatar(entry);
                    stabilized++;
                }
            }

            if (stabilized > 0)
                return stabilized;

            if (PlayerAvatar.instance != null && Repo2AvatarUtil.IsLocalAvatar(PlayerAvatar.instance))
            {
                StabilizeSpawnedLocalAvatar(PlayerAvatar.instance);
                return 1;
            }

            if (PlayerController.instance != null)
            {
                StabilizeLocalController(PlayerController.instance.transform.position, PlayerController.instance.transform.rotation);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Settles the avatar where it already stands: velocities are zeroed and the smoothing
        /// fields are set to the current transform pose. Unlike TeleportAvatar, it leaves the
        /// rigidbody position and the spawn pose unchanged.
        /// </summary>
        private static void StabilizeSpawnedLocalAvatar(PlayerAvatar avatar)
        {
            Rigidbody rigidbody = avatar.GetComponent<Rigidbody>() ?? Repo2Reflect.GetField<Rigidbody>(avatar, "rb");
            if (rigidbody != null && !rigidbody.isKinematic)
            {
                rigidbody.velocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }

            Vector3 currentPosition = avatar.transform.position;
            Quaternion currentRotation = avatar.transform.rotation;
            Repo2Reflect.SetField(avatar, "clientPosition", currentPosition);
            Repo2Reflect.SetField(avatar, "clientPositionCurrent", currentPosition);
            Repo2Reflect.SetField(avatar, "clientPositionDelta", 0f);
            Repo2Reflect.SetField(avatar, "clientRotation", currentRotation);
            Repo2Reflect.SetField(avatar, "clientRotationCurrent", currentRotation);
            Repo2Reflect.SetField(avatar, "rbVelocity", Vector3.zero);
            Repo2Reflect.SetField(avatar, "rbVelocityRaw", Vector3.zero);

            StabilizeLocalController(currentPosition, currentRotation);
        }

        /// <summary>
        /// The transform and rigidbody are written first, then the controller's input and kinematic
        /// locks are applied (0.45 and 0.25) plus the GameDirector input lock (0.3). Clearing the
        /// velocity fields and setting positionPrevious to the destination means any motion taken
        /// from a position difference starts at zero.
        /// </summary>
        private static void StabilizeLocalController(Vector3 destination, Quaternion rotation)
        {
            if (PlayerController.instance == null)
                return;

            PlayerController.instance.transform.SetPositionAndRotation(destination, rotation);

            // The controller's public rb field is preferred; GetComponent is the fallback.
            Rigidbody rb = PlayerController.instance.rb != null ? PlayerController.instance.rb : PlayerController.instance.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = destination;
                rb.rotation = rotation;
                if (!rb.isKinematic)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }

            PlayerController.instance.InputDisable(0.45f);
            PlayerController.instance.Kinematic(0.25f);
            PlayerController.instance.CollisionController?.ResetFalling();
            Repo2Reflect.TryInvokeMethod(GameDirector.instance, "SetDisableInput", 0.3f);
            Repo2Reflect.SetField(PlayerController.instance, "VelocityIdle", true);
            Repo2Reflect.SetField(PlayerController.instance, "Velocity", Vector3.zero);
            Repo2Reflect.SetField(PlayerController.instance, "VelocityRelative", Vector3.zero);
            Repo2Reflect.SetField(PlayerController.instance, "VelocityRelativeNew", Vector3.zero);
            Repo2Reflect.SetField(PlayerController.instance, "VelocityImpulse", Vector3.zero);
            Repo2Reflect.SetField(PlayerController.instance, "positionPrevious", destination);
        }

        /// <summary>
        /// Ranks non-null PlayerList entries by owner actor number, breaking ties by list order,
        /// and returns the avatar's rank. For example, with A (actor 3), B (actor 1) and C (no
        /// PhotonView, order 2), the keys are 3, 1 and MaxValue-2, so they sort as B, A, C and A
        /// gets slot 1.
        /// </summary>
        private static int ResolveAvatarSlotIndex(PlayerAvatar avatar)
        {
            if (avatar is null)
                avatar = PlayerAvatar.instance;
            if (avatar == null || GameDirector.instance == null)
                return 0;

            List<(int actorNr, int order, PlayerAvatar entry)> slots = new List<(int actorNr, int order, PlayerAvatar entry)>();
            int order = 0;
            foreach (PlayerAvatar entry in GameDirector.instance.PlayerList)
            {
                if (entry == null)
                    continue;

                PhotonView view = entry.GetComponent<PhotonView>();
                // Entries without a PhotonView sort after all owned ones. Among themselves, later
                // entries get smaller keys and so come first.
                int actorNr = view != null ? view.OwnerActorNr : int.MaxValue - order;
                slots.Add((actorNr, order, entry));
                order++;
            }

            slots.Sort((left, right) =>
            {
                int byActor = left.actorNr.CompareTo(right.actorNr);
                return byActor != 0 ? byActor : left.order.CompareTo(right.order);
            });

            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].entry == avatar)
                    return i;
            }
            // An avatar not found in the list falls back to slot 0, which it shares with the first
            // ranked avatar.
            return 0;
        }
    }
}
