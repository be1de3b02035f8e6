/*
 * Reports a door choice to the run controller, with room index and correctness, when the local
 * player's avatar enters the trigger; other colliders and remote avatars are ignored.
 */
using UnityEngine;

namespace Repo2Mod
{
    internal sealed class Repo2DoorChoiceTrigger : MonoBehaviour
    {
        internal Repo2DoorsRunController Controller;
        internal int RoomIndex;
        internal bool IsCorrect;

        private void OnTriggerEnter(Collider other)
        {
            PlayerAvatar avatar = other.GetComponentInParent<PlayerAvatar>();
            if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar))
            {
                return;
            }

            Controller.TryChooseDoor(RoomIndex, IsCorrect, avatar);
        }
    }
}
