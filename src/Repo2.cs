/*
 * Sweeps a spinning hazard between two points and periodically hurts the local avatar nearby.
 * Update moves it each frame, then gates damage behind a cooldown, using the helper to keep only
 * this client's active avatars.
 */
using Photon.Pun;
using UnityEngine;

namespace Repo2Mod
{
    internal sealed class Repo2HunterDrone : MonoBehaviour
    {
        internal Vector3 PointA;
        internal Vector3 PointB;
        internal float MovementSpeed = 1.2f;
        internal float HurtRadius = 1.35f;
        internal int Damage = 12;
        private float damageTimer;
        private float phase;

        private void Start()
        {
            // A random offset keeps several drones from moving in step.
            phase = UnityEngine.Random.Range(0f, 10f);
        }

        private void Update()
        {
            // PingPong sweeps t from 0 to 1 and back, so at speed 1.2 each leg lasts about 0.83
            // seconds.
            float t = Mathf.PingPong((Time.time + phase) * MovementSpeed, 1f);
            transform.position = Vector3.Lerp(PointA, PointB, t);
            transform.Rotate(0f, 180f * Time.deltaTime, 0f, Space.Self);
            damageTimer -= Time.deltaTime;

            // The timer resets only on a hit, so the scan repeats every frame until someone is in
            // range.
            if (damageTimer > 0f || GameDirector.instance == null)
            {
                return;
            }

            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar) || Repo2AvatarUtil.IsDisabledAvatar(avatar))
                {
                    continue;
                }

                if (Vector3.Distance(avatar.transform.position, transform.position) > HurtRadius)
                {
                    continue;
                }

                // Allows one hit per 1.1 seconds, and the break stops other avatars being hurt in
                // the same frame.
                damageTimer = 1.1f;
                PlayerHealth health = avatar.GetComponent<PlayerHealth>();
                if (health != null)
                {
                    health.HurtOther(Damage, avatar.transform.position, false, -1);
                }
                break;
            }
        }
    }

    internal static class Repo2AvatarUtil
    {
        internal static bool IsLocalAvatar(PlayerAvatar avatar)
        {
            PhotonView view = avatar.GetComponent<PhotonView>();
            // Outside an active Photon room, every avatar counts as local.
            return !Repo2Runtime.IsPhotonRoomActive || (view != null && view.IsMine);
        }

        internal static bool IsDisabledAvatar(PlayerAvatar avatar)
        {
            return Repo2Reflect.GetField<bool>(avatar, "isDisabled", false);
        }
    }
}
