/*
 * Presents one question room and answers queries about it. Configure stores the room number,
 * question, choice labels, reward and correct side. It also writes the wrapped prompt and the
 * reward line, and marks the two logo panels so only the correct one shows as correct once solved.
 * The run controller then switches the room with SetFocused and SetSolvedState, warms its panel
 * textures, and asks it for an entry pose when moving avatars in. The solved flag is shared by
 * both setters, so focus lighting dims once a room is solved.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Repo2Mod
{
    internal sealed class Repo2DoorRoomVisual : MonoBehaviour
    {
        private Light focusLight;
        private Repo2LogoPanel leftPanel;
        private Repo2LogoPanel rightPanel;
        private TextMesh promptText;
        private TextMesh metaText;
        private Transform entryAnchor;
        /// <summary>
        /// Set only by SetSolvedState; SetFocused reads it to pick the light level.
        /// </summary>
        private bool solved;

        internal int RoomNumber { get; private set; }
        internal string QuestionPrompt { get; private set; } = string.Empty;
        internal string LeftChoiceLabel { get; private set; } = string.Empty;
        internal string RightChoiceLabel { get; private set; } = string.Empty;
        internal int Reward { get; private set; }
        internal bool CorrectIsLeft { get; private set; }

        internal void Configure(
            int roomNumber,
            string questionPrompt,
            string leftChoiceLabel,
            string rightChoiceLabel,
            int reward,
            bool correctIsLeft,
            Repo2LogoPanel leftLogoPanel,
            Repo2LogoPanel rightLogoPanel,
            TextMesh questionText,
            TextMesh roomMetaText,
            Light roomFocusLight,
            Transform roomEntryAnchor)
        {
            RoomNumber = roomNumber;
            QuestionPrompt = questionPrompt;
            LeftChoiceLabel = leftChoiceLabel;
            RightChoiceLabel = rightChoiceLabel;
            Reward = reward;
            CorrectIsLeft = correctIsLeft;
            leftPanel = leftLogoPanel;
            rightPanel = rightLogoPanel;
            promptText = questionText;
            metaText = roomMetaText;
            focusLight = roomFocusLight;
            entryAnchor = roomEntryAnchor;

            if (promptText != null)
            {
                // The prompt is wrapped to at most 22 characters per line, except for longer
                // single words; see Wrap.
                promptText.text = Wrap(questionPrompt, 22);
            }

            if (metaText != null)
            {
                metaText.text = $"QUESTION {roomNumber}\nSURVIVE FOR {Repo2DoorsCurrency.FormatReward(reward)}";
            }

            // Each panel gets its own correct flag, so exactly one of the pair is marked correct:
            // the left when correctIsLeft, otherwise the right.
            leftPanel.SetSolvedState(false, correctIsLeft);
            rightPanel.SetSolvedState(false, !correctIsLeft);
            // Starts both logo loads now; EnsureTextureRequested ignores later calls once a load
            // has begun, so WarmVisuals can repeat them freely.
            leftPanel.EnsureTextureRequested();
            rightPanel.EnsureTextureRequested();
        }

        internal void WarmVisuals()
        {
            leftPanel?.EnsureTextureRequested();
            rightPanel?.EnsureTextureRequested();
        }

        /// <summary>
        /// Does nothing when no entry pose resolves, for example when no entry anchor was
        /// configured.
        /// </summary>
        internal void TeleportLocalAvatar(PlayerAvatar avatar)
        {
            if (!TryGetEntryPose(avatar, out Vector3 position, out Quaternion rotation))
            {
                return;
            }

            Repo2DoorsAvatarTransfer.TeleportAvatar(avatar, position, rotation);
        }

        /// <summary>
        /// Resolves the pose for PlayerAvatar.instance.
        /// </summary>
        internal bool TryGetEntryPose(out Vector3 position, out Quaternion rotation)
        {
            return TryGetEntryPose(PlayerAvatar.instance, out position, out rotation);
        }

        /// <summary>
        /// Without an anchor, reports false with a zero position and identity rotation; otherwise
        /// the transfer helper decides the result.
        /// </summary>
        internal bool TryGetEntryPose(PlayerAvatar avatar, out Vector3 position, out Quaternion rotation)
        {
            if (entryAnchor == null)
            {
                position = default;
                rotation = Quaternion.identity;
                return false;
            }

            return Repo2DoorsAvatarTransfer.TryResolveRoomEntryPose(entryAnchor, avatar, out position, out rotation);
        }

        internal void SetSolvedState(bool value)
        {
            solved = value;
            if (metaText != null)
            {
                // A solved room shows the correct side in place of the reward line; unsolving
                // restores the reward line.
                metaText.text = value
                    ? $"QUESTION {RoomNumber}\nANSWER: {(CorrectIsLeft ? "LEFT" : "RIGHT")}"
                    : $"QUESTION {RoomNumber}\nSURVIVE FOR {Repo2DoorsCurrency.FormatReward(Reward)}";
            }

            if (leftPanel != null)
            {
                leftPanel.SetSolvedState(value, CorrectIsLeft);
            }

            if (rightPanel != null)
            {
                rightPanel.SetSolvedState(value, !CorrectIsLeft);
            }
        }

        internal void SetFocused(bool focused)
        {
            if (focusLight != null)
            {
                // Four levels: focused gives 3.6 unsolved or 2.6 solved, unfocused gives 1.85
                // unsolved or 1.25 solved.
                focusLight.intensity = focused ? (solved ? 2.6f : 3.6f) : (solved ? 1.25f : 1.85f);
            }

            if (promptText != null)
            {
                promptText.color = focused ? Color.white : new Color(0.85f, 0.92f, 1f);
            }
        }

        /// <summary>
        /// Greedy wrap on single spaces. Example with width 22: "WHICH LOGO IS THE REAL ONE HERE"
        /// fills "WHICH LOGO IS THE REAL" at exactly 22 characters, adding " ONE" would make 26, so
        /// that line is flushed and "ONE HERE" forms the second line.
        /// </summary>
        private static string Wrap(string value, int width)
        {
            // Null, blank or already short text is returned unchanged.
            if (string.IsNullOrWhiteSpace(value) || value.Length <= width)
            {
                return value;
            }

            List<string> lines = new List<string>();
            string[] words = value.Split(' ');
            string current = string.Empty;
            foreach (string word in words)
            {
                string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
                if (candidate.Length <= width)
                {
                    current = candidate;
                    continue;
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                }

                // A word longer than width becomes its own line and is not split.
                current = word;
            }

            if (!string.IsNullOrEmpty(current))
            {
                lines.Add(current);
            }

            return string.Join("\n", lines);
        }
    }
}
