/*
 * Runs an ordered sequence of question rooms: it tracks which rooms are solved, highlights the
 * room nearest the local player each frame, and after a correct door either changes level at the
 * last room or opens a continue-or-cash-out prompt. Door triggers call TryChooseDoor; in a Photon
 * room, clients ask the host by RPC, and the host checks the request, adds the reward to run
 * currency and broadcasts the solved room to every client. The host then snapshots the eligible
 * voters, gathers Y and N votes, and rebroadcasts the tally after each change. Once all have
 * voted, it tells every client to continue or cash out. Continuing teleports each client's own
 * avatars into the next room; offline the same steps run locally and one key press decides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Repo2Mod
{
    internal sealed class Repo2DoorsRunController : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Actor numbers allowed to vote for the pending room, snapshotted on the host when the
        /// prompt opens. Players who join or die afterwards do not change it; one who leaves
        /// before voting is dropped from it.
        /// </summary>
        private readonly HashSet<int> eligibleContinueVoters = new HashSet<int>();
        /// <summary>
        /// Host-side ballot keyed by actor number, true meaning continue; a repeat vote from one
        /// actor overwrites instead of adding, so the count reaches the eligible count only when
        /// every voter has voted.
        /// </summary>
        private readonly Dictionary<int, bool> continueVotes = new Dictionary<int, bool>();

        /// <summary>
        /// rooms and solvedRooms are parallel arrays sized together in Configure; index order is
        /// play order and the last index is the final room.
        /// </summary>
        private Repo2DoorRoomVisual[] rooms = Array.Empty<Repo2DoorRoomVisual>();
        private bool[] solvedRooms = Array.Empty<bool>();
        /// <summary>
        /// True while a continue prompt is open on this client; door choices and host solve
        /// requests are ignored until ResetContinueVoteState clears it.
        /// </summary>
        private bool awaitingDecision;
        /// <summary>
        /// This client's own voting status, taken from the host's broadcast online or set directly
        /// offline; HandleContinueInput checks both before reading a key.
        /// </summary>
        private bool localVoteEligible;
        private bool localVoteSubmitted;
        /// <summary>
        /// Starts at -1 so the first Update always sees a change and focuses a room.
        /// </summary>
        private int focusedRoomIndex = -1;
        /// <summary>
        /// Index of the solved room whose prompt is open, or -1; votes and the continue and
        /// cash-out RPCs carry it, and continuing goes to this index plus one.
        /// </summary>
        private int pendingRoomIndex = -1;
        /// <summary>
        /// Tally last received from the host, kept so a local vote can redraw the prompt before the
        /// next broadcast arrives.
        /// </summary>
        private int displayVoteYesCount;
        private int displayVoteNoCount;
        private int displayVoteRequiredCount;
        /// <summary>
        /// Keeps FinishRunRoutine from being started more than once.
        /// </summary>
        private bool finishQueued;

        internal int TotalRooms => rooms.Length;
        /// <summary>
        /// Recounted from solvedRooms on every read.
        /// </summary>
        internal int SolvedRooms => CountSolvedRooms();

        /// <summary>
        /// Copies the rooms in order, clears any open vote and resets every room to unsolved and
        /// unfocused, then warms up to the first four rooms and reports zero progress.
        /// </summary>
        internal void Configure(IReadOnlyList<Repo2DoorRoomVisual> roomList)
        {
            rooms = new Repo2DoorRoomVisual[roomList.Count];
            solvedRooms = new bool[roomList.Count];
            ResetContinueVoteState();
            for (int index = 0; index < roomList.Count; index++)
            {
                rooms[index] = roomList[index];
                rooms[index].SetSolvedState(false);
                rooms[index].SetFocused(false);
            }

            PrimeUpcomingRooms(0);
            Repo2Runtime.Instance?.UpdateDoorProgress(0);
        }

        private void Update()
        {
            if (!Repo2Runtime.IsRepo2RunActive || rooms.Length == 0 || PlayerAvatar.instance == null)
            {
                return;
            }

            // Vote keys are read before the focus check, whose early return would otherwise skip
            // them on most frames.
            HandleContinueInput();

            // With rooms present this is always a valid index, so the bounds checks below matter
            // only for the initial -1.
            int nearestIndex = ResolveNearestRoom(PlayerAvatar.instance.transform.position);
            if (nearestIndex == focusedRoomIndex)
            {
                return;
            }

            if (focusedRoomIndex >= 0 && focusedRoomIndex < rooms.Length)
            {
                rooms[focusedRoomIndex].SetFocused(false);
            }

            focusedRoomIndex = nearestIndex;
            if (focusedRoomIndex >= 0 && focusedRoomIndex < rooms.Length)
            {
                Repo2DoorRoomVisual focused = rooms[focusedRoomIndex];
                focused.SetFocused(true);
                focused.WarmVisuals();
                // A focus change warms the new room and up to three after it, and pushes its
                // question, labels and reward to the runtime display.
                PrimeUpcomingRooms(focusedRoomIndex);
                Repo2Runtime.Instance?.SetFocusedQuestion(focused.RoomNumber, focused.QuestionPrompt, focused.LeftChoiceLabel, focused.RightChoiceLabel, focused.Reward);
            }
        }

        /// <summary>
        /// Entry point from door triggers on the client whose avatar touched the door. Ignored for
        /// bad indices, missing or disabled avatars, and while a prompt is open. A correct door is
        /// resolved here offline or on the host, and sent to the host as a request from any other
        /// client.
        /// </summary>
        internal void TryChooseDoor(int roomIndex, bool isCorrect, PlayerAvatar avatar)
        {
            if (roomIndex < 0 || roomIndex >= rooms.Length || avatar == null || Repo2AvatarUtil.IsDisabledAvatar(avatar))
            {
                return;
            }

            if (awaitingDecision)
            {
                return;
            }

            bool photonActive = Repo2Runtime.IsPhotonRoomActive;

            if (isCorrect)
            {
                if (photonActive && !PhotonNetwork.IsMasterClient)
                {
                    photonView.RPC(nameof(RequestSolveRoomRPC), RpcTarget.MasterClient, roomIndex);
                    return;
                }

                ResolveSolvedRoom(roomIndex);
                return;
            }

            // Wrong choice: the chooser dies and no room state changes.
            avatar.PlayerDeath(-1);
        }

        /// <summary>
        /// Host only. A client's request is accepted only with no prompt open, for the lowest
        /// unsolved room, and from a sender who still owns a live, enabled avatar; anything else is
        /// dropped without reply.
        /// </summary>
        [PunRPC]
        private void RequestSolveRoomRPC(int roomIndex, PhotonMessageInfo info = default)
        {
            if (!Repo2Runtime.IsPhotonRoomActive || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (info.Sender == null)
            {
                return;
            }

            if (awaitingDecision || !IsNextUnsolvedRoom(roomIndex) || !HasLiveAvatar(info.Sender.ActorNumber))
            {
                return;
            }

            ResolveSolvedRoom(roomIndex);
        }

        /// <summary>
        /// True only for the first unsolved room. Example with solved flags [true, true, false,
        /// false]: index 2 passes, index 1 fails as already solved, index 3 fails because room 2 is
        /// unsolved.
        /// </summary>
        private bool IsNextUnsolvedRoom(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= solvedRooms.Length || solvedRooms[roomIndex])
            {
                return false;
            }

            for (int index = 0; index < roomIndex; index++)
            {
                if (!solvedRooms[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the vote eligibility rule, so a dead, disabled or unowned avatar cannot solve a
        /// room for its owner.
        /// </summary>
        private static bool HasLiveAvatar(int actorNumber)
        {
            if (GameDirector.instance == null)
            {
                return false;
            }

            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (IsEligibleContinueVoter(avatar) && ResolveActorNumber(avatar) == actorNumber)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs offline or on the host. The flag is set before paying, so a second call for the
        /// same room returns early and the reward is paid once. Example: bank 100 and reward 50
        /// give 150; on the last room a FinalReward of 200 makes it 350.
        /// </summary>
        private void ResolveSolvedRoom(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= solvedRooms.Length || solvedRooms[roomIndex])
            {
                return;
            }

            solvedRooms[roomIndex] = true;
            int reward = rooms[roomIndex].Reward;
            int updatedBank = SemiFunc.StatGetRunCurrency() + reward;
            if (roomIndex == rooms.Length - 1)
            {
                updatedBank += Repo2Plugin.FinalReward.Value;
            }

            SemiFunc.StatSetRunCurrency(updatedBank);

            // Online, the solved state reaches every client, host included, through the RPC;
            // offline it is applied directly. Both paths mark the room, recolor it and update
            // progress.
            if (Repo2Runtime.IsPhotonRoomActive)
            {
                photonView.RPC(nameof(ApplySolvedRoomRPC), RpcTarget.All, roomIndex);
            }
            else
            {
                ApplySolvedRoomLocal(roomIndex);
            }

            // The last room skips the vote and changes level after a delay.
            if (roomIndex == rooms.Length - 1 && !finishQueued)
            {
                finishQueued = true;
                StartCoroutine(FinishRunRoutine());
                return;
            }

            BeginContinuePrompt(roomIndex);
        }

        /// <summary>
        /// Applied when no Photon room is active or when SemiFunc.MasterOnlyRPC accepts the call
        /// info; the other host-sent RPCs below filter the same way.
        /// </summary>
        [PunRPC]
        private void ApplySolvedRoomRPC(int roomIndex, PhotonMessageInfo info = default)
        {
            if (Repo2Runtime.IsPhotonRoomActive && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            ApplySolvedRoomLocal(roomIndex);
        }

        /// <summary>
        /// Repeat calls change nothing: the flag stays set and progress is recounted from all rooms
        /// instead of incremented.
        /// </summary>
        private void ApplySolvedRoomLocal(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= solvedRooms.Length)
            {
                return;
            }

            solvedRooms[roomIndex] = true;
            rooms[roomIndex].SetSolvedState(true);
            Repo2Runtime.Instance?.UpdateDoorProgress(CountSolvedRooms());
        }

        /// <summary>
        /// Online only the host opens the prompt: it plays the chime on all clients and starts the
        /// vote, while other clients wait for its broadcast. Offline the chime plays and a
        /// one-player prompt opens.
        /// </summary>
        private void BeginContinuePrompt(int roomIndex)
        {
            if (awaitingDecision)
            {
                return;
            }

            if (Repo2Runtime.IsPhotonRoomActive)
            {
                if (!PhotonNetwork.IsMasterClient)
                {
                    return;
                }

                photonView.RPC(nameof(PlayCorrectDoorChimeRPC), RpcTarget.All);
                BeginContinuePromptVoteHost(roomIndex);
            }
            else
            {
                Repo2Runtime.Instance?.PlayCorrectDoorChime();
                BeginContinuePromptLocal(roomIndex);
            }
        }

        [PunRPC]
        private void PlayCorrectDoorChimeRPC(PhotonMessageInfo info = default)
        {
            if (Repo2Runtime.IsPhotonRoomActive && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            Repo2Runtime.Instance?.PlayCorrectDoorChime();
        }

        /// <summary>
        /// Every client, host included, rebuilds its prompt from this host snapshot instead of its
        /// own counts.
        /// </summary>
        [PunRPC]
        private void SyncContinuePromptRPC(int roomIndex, int yesCount, int noCount, int requiredCount, int[] eligibleActorNumbers, int[] submittedActorNumbers, PhotonMessageInfo info = default)
        {
            if (Repo2Runtime.IsPhotonRoomActive && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            ApplyContinuePromptStateLocal(roomIndex, yesCount, noCount, requiredCount, eligibleActorNumbers, submittedActorNumbers);
        }

        /// <summary>
        /// Offline prompt with one implicit voter, so the required count is 1 and
        /// HandleContinueInput acts on the first Y or N.
        /// </summary>
        private void BeginContinuePromptLocal(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= rooms.Length)
            {
                return;
            }

            awaitingDecision = true;
            pendingRoomIndex = roomIndex;
            localVoteEligible = true;
            localVoteSubmitted = false;
            displayVoteYesCount = 0;
            displayVoteNoCount = 0;
            displayVoteRequiredCount = 1;
            Repo2Runtime.Instance?.ShowContinuePrompt();
        }

        private void HandleContinueInput()
        {
            if (!awaitingDecision || !Repo2Runtime.IsRepo2RunActive || rooms.Length == 0)
            {
                return;
            }

            // No keys are read while a text input is active, so typing Y or N there casts no vote.
            if (!SemiFunc.NoTextInputsActive())
            {
                return;
            }

            // Online, each eligible client may send one vote; offline, Y continues and N cashes
            // out at once.
            if (Repo2Runtime.IsPhotonRoomActive)
            {
                if (!localVoteEligible || localVoteSubmitted)
                {
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Y))
                {
                    SubmitLocalContinueVote(true);
                }
                else if (Input.GetKeyDown(KeyCode.N))
                {
                    SubmitLocalContinueVote(false);
                }

                return;
            }

            if (Input.GetKeyDown(KeyCode.Y))
            {
                ContinueRunLocal(pendingRoomIndex);
            }
            else if (Input.GetKeyDown(KeyCode.N))
            {
                CashOutLocal();
            }
        }

        /// <summary>
        /// Host only. Votes for a room other than the pending one are dropped, and the voter's
        /// actor number comes from Photon's call info, so a client votes only as itself.
        /// </summary>
        [PunRPC]
        private void SubmitContinueVoteRPC(int roomIndex, bool continueRun, PhotonMessageInfo info = default)
        {
            if (!Repo2Runtime.IsPhotonRoomActive || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (!awaitingDecision || roomIndex != pendingRoomIndex)
            {
                return;
            }

            if (info.Sender == null)
            {
                return;
            }

            RegisterContinueVote(info.Sender.ActorNumber, continueRun);
        }

        [PunRPC]
        private void ContinueRunRPC(int roomIndex, PhotonMessageInfo info = default)
        {
            if (Repo2Runtime.IsPhotonRoomActive && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            ContinueRunLocal(roomIndex);
        }

        /// <summary>
        /// Clears the vote on this client, then moves its local avatars into the next room; after
        /// the last room there is no next room and only the prompt is cleared.
        /// </summary>
        private void ContinueRunLocal(int roomIndex)
        {
            ResetContinueVoteState();
            Repo2Runtime.Instance?.ClearContinuePrompt();

            int nextIndex = roomIndex + 1;
            if (nextIndex >= rooms.Length)
            {
                return;
            }

            PrimeUpcomingRooms(nextIndex);
            StartCoroutine(AdvanceLocalAvatarsToNextRoomRoutine(nextIndex));
        }

        [PunRPC]
        private void CashOutRunRPC(int roomIndex, PhotonMessageInfo info = default)
        {
            if (Repo2Runtime.IsPhotonRoomActive && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            CashOutLocal();
        }

        /// <summary>
        /// Every client clears its prompt, but only the host or a singleplayer game changes the
        /// level.
        /// </summary>
        private void CashOutLocal()
        {
            ResetContinueVoteState();
            Repo2Runtime.Instance?.ClearContinuePrompt();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            }
        }

        /// <summary>
        /// Waits a frame, teleports, then teleports again after the end of the frame. The count
        /// adds both passes, so one local avatar moved twice logs 2.
        /// </summary>
        private IEnumerator AdvanceLocalAvatarsToNextRoomRoutine(int nextIndex)
        {
            yield return null;

            int teleportedCount = AdvanceLocalAvatarsToNextRoom(nextIndex);
            yield return new WaitForEndOfFrame();
            teleportedCount += AdvanceLocalAvatarsToNextRoom(nextIndex);

            if (teleportedCount <= 0)
            {
                Repo2Plugin.Log.LogWarning($"2 Doors could not find a local avatar to teleport for room {nextIndex + 1}.");
                yield break;
            }

            Repo2Plugin.Log.LogInfo($"2 Doors teleported {teleportedCount} local avatar pass(es) into room {nextIndex + 1}.");
        }

        /// <summary>
        /// Moves every local avatar GameDirector lists; when GameDirector is missing or lists no
        /// local avatar, falls back to TeleportFallbackAvatar.
        /// </summary>
        private int AdvanceLocalAvatarsToNextRoom(int nextIndex)
        {
            if (nextIndex < 0 || nextIndex >= rooms.Length)
            {
                return 0;
            }

            int teleportedCount = 0;
            if (GameDirector.instance == null)
            {
                return TeleportFallbackAvatar(nextIndex);
            }

            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar))
                {
                    continue;
                }

                rooms[nextIndex].TeleportLocalAvatar(avatar);
                teleportedCount++;
            }

            if (teleportedCount > 0)
            {
                return teleportedCount;
            }

            return TeleportFallbackAvatar(nextIndex);
        }

        /// <summary>
        /// Tries PlayerAvatar.instance when it is local; otherwise, if a PlayerController exists
        /// and an entry pose resolves, moves the local player through TeleportLocalPlayerFallback.
        /// Returns 1 on either path and 0 when neither applies.
        /// </summary>
        private int TeleportFallbackAvatar(int nextIndex)
        {
            PlayerAvatar fallbackAvatar = PlayerAvatar.instance;
            if (fallbackAvatar != null && Repo2AvatarUtil.IsLocalAvatar(fallbackAvatar))
            {
                rooms[nextIndex].TeleportLocalAvatar(fallbackAvatar);
                return 1;
            }

            // The pose is still resolved against PlayerAvatar.instance, which here may be null or
            // not local.
            if (PlayerController.instance != null && rooms[nextIndex].TryGetEntryPose(PlayerAvatar.instance, out Vector3 fallbackPosition, out Quaternion fallbackRotation))
            {
                Repo2DoorsAvatarTransfer.TeleportLocalPlayerFallback(fallbackPosition, fallbackRotation);
                return 1;
            }

            return 0;
        }

        private void PrimeUpcomingRooms(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= rooms.Length)
            {
                return;
            }

            // Warms at most four rooms from roomIndex. Example with 7 rooms and roomIndex 5: end
            // is min(7, 9) = 7, so rooms 5 and 6 warm.
            int end = Mathf.Min(rooms.Length, roomIndex + 4);
            for (int cursor = roomIndex; cursor < end; cursor++)
            {
                rooms[cursor].WarmVisuals();
            }
        }

        /// <summary>
        /// Leaves 1.35 seconds for the last room's solved state to show before the host or
        /// singleplayer game changes level.
        /// </summary>
        private IEnumerator FinishRunRoutine()
        {
            yield return new WaitForSeconds(1.35f);
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            }
        }

        /// <summary>
        /// Squared distances keep the same order as real ones without a square root. A tie keeps
        /// the lower index.
        /// </summary>
        private int ResolveNearestRoom(Vector3 position)
        {
            int nearestIndex = 0;
            float nearestDistanceSqr = float.PositiveInfinity;
            for (int index = 0; index < rooms.Length; index++)
            {
                float distanceSqr = Vector3.SqrMagnitude(rooms[index].transform.position - position);
                if (distanceSqr < nearestDistanceSqr)
                {
                    nearestDistanceSqr = distanceSqr;
                    nearestIndex = index;
                }
            }

            return nearestIndex;
        }

        private int CountSolvedRooms()
        {
            int count = 0;
            for (int index = 0; index < solvedRooms.Length; index++)
            {
                if (solvedRooms[index])
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Host only. Snapshots the actor numbers of live, enabled, owned avatars as voters, then
        /// broadcasts the empty tally. If nobody qualifies, the host becomes the only voter so the
        /// vote can still end.
        /// </summary>
        private void BeginContinuePromptVoteHost(int roomIndex)
        {
            if (roomIndex < 0 || roomIndex >= rooms.Length)
            {
                return;
            }

            awaitingDecision = true;
            pendingRoomIndex = roomIndex;
            eligibleContinueVoters.Clear();
            continueVotes.Clear();

            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (!IsEligibleContinueVoter(avatar))
                {
                    continue;
                }

                int actorNumber = ResolveActorNumber(avatar);
                if (actorNumber > 0)
                {
                    eligibleContinueVoters.Add(actorNumber);
                }
            }

            if (eligibleContinueVoters.Count == 0 && PhotonNetwork.LocalPlayer != null)
            {
                eligibleContinueVoters.Add(PhotonNetwork.LocalPlayer.ActorNumber);
            }

            BroadcastContinuePromptState();
        }

        /// <summary>
        /// Counts are clamped so the display never shows negatives or a required count below 1; the
        /// local player counts as submitted only if also eligible.
        /// </summary>
        private void ApplyContinuePromptStateLocal(int roomIndex, int yesCount, int noCount, int requiredCount, int[] eligibleActorNumbers, int[] submittedActorNumbers)
        {
            if (roomIndex < 0 || roomIndex >= rooms.Length)
            {
                return;
            }

            awaitingDecision = true;
            pendingRoomIndex = roomIndex;
            displayVoteYesCount = Mathf.Max(0, yesCount);
            displayVoteNoCount = Mathf.Max(0, noCount);
            displayVoteRequiredCount = Mathf.Max(1, requiredCount);

            int localActorNumber = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            // Actor number 0 stands for no local player and is never in the eligible list.
            localVoteEligible = localActorNumber > 0 && Array.IndexOf(eligibleActorNumbers, localActorNumber) >= 0;
            localVoteSubmitted = localVoteEligible && Array.IndexOf(submittedActorNumbers, localActorNumber) >= 0;

            Repo2Runtime.Instance?.ShowContinuePrompt(localVoteEligible, localVoteSubmitted, displayVoteYesCount, displayVoteNoCount, displayVoteRequiredCount);
        }

        /// <summary>
        /// Marks the vote sent and redraws the prompt first, so further key presses are ignored.
        /// The host registers its vote directly; other clients send it with the pending room index.
        /// </summary>
        private void SubmitLocalContinueVote(bool continueRun)
        {
            if (!Repo2Runtime.IsPhotonRoomActive || !localVoteEligible || localVoteSubmitted)
            {
                return;
            }

            localVoteSubmitted = true;
            Repo2Runtime.Instance?.ShowContinuePrompt(localVoteEligible, localVoteSubmitted, displayVoteYesCount, displayVoteNoCount, displayVoteRequiredCount);

            if (PhotonNetwork.IsMasterClient)
            {
                int localActorNumber = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                RegisterContinueVote(localActorNumber, continueRun);
                return;
            }

            photonView.RPC(nameof(SubmitContinueVoteRPC), RpcTarget.MasterClient, pendingRoomIndex, continueRun);
        }

        /// <summary>
        /// Host only. Votes from actors outside the snapshot are ignored; each accepted vote is
        /// rebroadcast before the completeness check.
        /// </summary>
        private void RegisterContinueVote(int actorNumber, bool continueRun)
        {
            if (!awaitingDecision || pendingRoomIndex < 0 || !eligibleContinueVoters.Contains(actorNumber))
            {
                return;
            }

            continueVotes[actorNumber] = continueRun;
            BroadcastContinuePromptState();

            // A decision is made only when every eligible voter has voted. A voter who leaves
            // without voting is dropped in OnPlayerLeftRoom.
            if (continueVotes.Count < eligibleContinueVoters.Count)
            {
                return;
            }

            int yesCount = 0;
            foreach (bool vote in continueVotes.Values)
            {
                if (vote)
                {
                    yesCount++;
                }
            }

            int noCount = continueVotes.Count - yesCount;
            // A strict majority is needed and a tie cashes out. Example: 2 yes and 2 no cashes
            // out; 2 yes and 1 no continues.
            if (yesCount > noCount)
            {
                photonView.RPC(nameof(ContinueRunRPC), RpcTarget.All, pendingRoomIndex);
            }
            else
            {
                photonView.RPC(nameof(CashOutRunRPC), RpcTarget.All, pendingRoomIndex);
            }
        }

        /// <summary>
        /// Host only. A voter who leaves before voting no longer counts, so the others can still
        /// finish the vote; with nobody left, the host alone decides.
        /// </summary>
        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            // Returns unless the leaver was in the voter snapshot and had not voted; one who voted
            // stays in both sets, so that vote still counts.
            if (!PhotonNetwork.IsMasterClient || continueVotes.ContainsKey(otherPlayer.ActorNumber) || !eligibleContinueVoters.Remove(otherPlayer.ActorNumber))
            {
                return;
            }

            if (eligibleContinueVoters.Count == 0 && PhotonNetwork.LocalPlayer != null)
            {
                eligibleContinueVoters.Add(PhotonNetwork.LocalPlayer.ActorNumber);
            }

            if (continueVotes.Count > 0)
            {
                // Registering a cast vote again runs the tally against the smaller voter set.
                KeyValuePair<int, bool> castVote = continueVotes.First();
                RegisterContinueVote(castVote.Key, castVote.Value);
                return;
            }

            // With no votes cast yet, the others only need to see the smaller required count.
            BroadcastContinuePromptState();
        }

        /// <summary>
        /// Rebuilds the yes and no counts from the ballot and sends every client the eligible and
        /// submitted actor lists; the required count is the eligible count.
        /// </summary>
        private void BroadcastContinuePromptState()
        {
            int yesCount = 0;
            foreach (bool vote in continueVotes.Values)
            {
                if (vote)
                {
                    yesCount++;
                }
            }

            int noCount = continueVotes.Count - yesCount;
            int[] eligibleActorNumbers = new int[eligibleContinueVoters.Count];
            eligibleContinueVoters.CopyTo(eligibleActorNumbers);
            int[] submittedActorNumbers = new int[continueVotes.Count];
            continueVotes.Keys.CopyTo(submittedActorNumbers, 0);

            photonView.RPC(
                nameof(SyncContinuePromptRPC),
                RpcTarget.All,
                pendingRoomIndex,
                yesCount,
                noCount,
                eligibleContinueVoters.Count,
                eligibleActorNumbers,
                submittedActorNumbers);
        }

        /// <summary>
        /// Clears both the host ballot and this client's display state; used on Configure and when
        /// a continue or cash-out is applied.
        /// </summary>
        private void ResetContinueVoteState()
        {
            awaitingDecision = false;
            pendingRoomIndex = -1;
            localVoteEligible = false;
            localVoteSubmitted = false;
            displayVoteYesCount = 0;
            displayVoteNoCount = 0;
            displayVoteRequiredCount = 0;
            eligibleContinueVoters.Clear();
            continueVotes.Clear();
        }

        /// <summary>
        /// An avatar qualifies only if it exists, is not disabled, its private deadSet field reads
        /// false (false is also the fallback passed to Repo2Reflect.GetField), and it has a
        /// positive owner actor number.
        /// </summary>
        private static bool IsEligibleContinueVoter(PlayerAvatar avatar)
        {
            return avatar != null &&
                   !Repo2AvatarUtil.IsDisabledAvatar(avatar) &&
                   !Repo2Reflect.GetField<bool>(avatar, "deadSet", false) &&
                   ResolveActorNumber(avatar) > 0;
        }

        /// <summary>
        /// Prefers the avatar's photonView field and falls back to a PhotonView component; 0 means
        /// no view, which makes the avatar ineligible.
        /// </summary>
        private static int ResolveActorNumber(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return 0;
            }

            PhotonView view = avatar.photonView != null ? avatar.photonView : avatar.GetComponent<PhotonView>();
            if (view == null)
            {
                return 0;
            }

            return view.OwnerActorNr;
        }
    }
}
