/*
 * Keeps one persistent runtime object that holds the state of the current 2 Doors run, produces
 * the run seed, plays a generated chime and drives the overlay UI each frame. Other code starts a
 * run with BeginRun and then feeds in progress, the focused question and continue-prompt state
 * through the setters. The UI reads that state back through the properties and the Build*Text
 * methods. Seeds come from a queued local value in singleplayer, or from a Photon room property in
 * multiplayer so that every client in a room reads the same value. Leaving a 2 Doors level resets
 * the run state on the next Update.
 */
using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Repo2Mod;

internal sealed class Repo2Runtime : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Room custom-property key under which the master client publishes the shared seed;
    /// WaitForSharedSeed polls for it and RerollQueuedSeed overwrites it.
    /// </summary>
    internal const string RoomSeedKey = "repo2_seed";

    /// <summary>
    /// Set in OnApplicationQuit so OnDestroy can tell a shutdown from an unexpected destruction and
    /// skip recreating the runtime.
    /// </summary>
    private static bool applicationQuitting;

    /// <summary>
    /// Static cache, so the chime is built on first use in PlayCorrectDoorChime and reused after
    /// that.
    /// </summary>
    private static AudioClip correctDoorChimeClip;

    private readonly Repo2Ui ui = new Repo2Ui();
    /// <summary>
    /// Seed the next singleplayer run will use; filled in Awake and replaced after each use, so
    /// each run starts with a fresh value.
    /// </summary>
    private int queuedSingleplayerSeed;
    private int currentRunSeed;
    private string currentSectorName = "2 Doors";
    private int currentMazeWidth;
    private int currentMazeHeight;
    /// <summary>
    /// Equals the width passed to BeginRun and bounds both the solved count and the focused
    /// question index.
    /// </summary>
    private int totalQuestions;
    private int solvedQuestions;
    /// <summary>
    /// One-based; clamped to 1..TotalQuestions both when it is set and when it is shown.
    /// </summary>
    private int focusedQuestionIndex;
    private int focusedQuestionReward;
    private bool repo2RunActive;
    private string focusedQuestionPrompt = "Pick the real logo.";
    private string focusedLeftAnswer = "Left";
    private string focusedRightAnswer = "Right";
    private bool continuePromptActive;
    private bool continuePromptCanVote;
    private bool continuePromptVoteSubmitted;
    private int continuePromptVotesYes;
    private int continuePromptVotesNo;
    /// <summary>
    /// Number of votes the prompt waits for: 1 in the solo prompt, at least 1 in the vote prompt
    /// and 0 once cleared.
    /// </summary>
    private int continuePromptVotesRequired;
    private string continuePromptText = "Continue? (Y/N)";
    private string continuePromptSubtext = "Press Y to continue, N to cash out.";
    private AudioSource uiAudioSource;

    internal static Repo2Runtime Instance { get; private set; }

    /// <summary>
    /// True whenever the current level is a 2 Doors level, whether or not BeginRun has been called
    /// yet.
    /// </summary>
    internal static bool IsGenerationOverrideActive => Instance != null && Instance.IsRepo2LevelScene;

    internal static bool IsRepo2RunActive => Instance != null && Instance.repo2RunActive;

    /// <summary>
    /// All four checks must hold; being connected but not in a multiplayer room counts as
    /// singleplayer for seeding and for the status text.
    /// </summary>
    internal static bool IsPhotonRoomActive => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsConnectedAndReady && GameManager.Multiplayer();

    internal bool HudVisible { get; private set; } = true;

    internal bool IsRepo2RunActiveInstance => repo2RunActive;

    internal string CurrentSectorName => currentSectorName;

    internal int TotalQuestions => totalQuestions;

    internal int SolvedQuestions => solvedQuestions;

    internal int FocusedQuestionIndex => focusedQuestionIndex;

    internal string FocusedQuestionPrompt => focusedQuestionPrompt;

    internal string FocusedLeftAnswer => focusedLeftAnswer;

    internal string FocusedRightAnswer => focusedRightAnswer;

    internal bool ContinuePromptActive => continuePromptActive;

    internal string ContinuePromptText => continuePromptText;

    internal string ContinuePromptSubtext => continuePromptSubtext;

    internal bool IsMenuPresentationScene => IsMainMenuScene || IsLobbyMenuScene || IsSplashScene;

    private bool IsMainMenuScene => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;

    private bool IsLobbyMenuScene => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;

    private bool IsSplashScene => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelSplashScreen;

    private bool IsRepo2LevelScene => RunManager.instance != null && RunManager.instance.levelCurrent != null && Repo2LevelRegistry.IsRepo2Level(RunManager.instance.levelCurrent);

    /// <summary>
    /// Enforces a single instance: a duplicate destroys its own GameObject and returns before
    /// touching Instance. The surviving instance is hidden, kept across scene loads, given its
    /// audio source and pre-rolls the first singleplayer seed.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        transform.hideFlags = HideFlags.HideAndDontSave;
        hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);
        EnsureAudioSource();
        queuedSingleplayerSeed = GenerateSeedValue();
    }

    private void OnDestroy()
    {
        // Only the registered instance clears Instance, so a duplicate destroyed from Awake leaves
        // the live runtime in place.
        if (Instance != this)
        {
            return;
        }

        Instance = null;
        // During shutdown the runtime is allowed to die; otherwise Repo2Plugin.EnsureRuntime is
        // asked to build a new one.
        if (applicationQuitting)
        {
            return;
        }

        Repo2Plugin.Log.LogWarning("2 Doors runtime was destroyed unexpectedly. Recreating persistent runtime.");
        Repo2Plugin.EnsureRuntime();
    }

    private void OnApplicationQuit()
    {
        applicationQuitting = true;
    }

    private void Update()
    {
        // Once the player is out of a 2 Doors level, this restores the same defaults BeginRun
        // starts from. It also hides the HUD, because Repo2Ui only shows it during an active run.
        if (!IsRepo2LevelScene && repo2RunActive)
        {
            repo2RunActive = false;
            currentMazeWidth = 0;
            currentMazeHeight = 0;
            totalQuestions = 0;
            solvedQuestions = 0;
            focusedQuestionIndex = 0;
            focusedQuestionReward = 0;
            focusedQuestionPrompt = "Pick the real logo.";
            focusedLeftAnswer = "Left";
            focusedRightAnswer = "Right";
            ClearContinuePrompt();
        }

        // Hotkeys are handled before the UI update, so an F12 toggle shows up on the same frame.
        HandleHotkeys();
        ui.Update(this);
    }

    public override void OnLeftRoom()
    {
        // Clears the seed read from the room, so CurrentRunSeed reads 0 until WaitForSharedSeed
        // runs again.
        currentRunSeed = 0;
    }

    /// <summary>
    /// Marks a run active and resets progress. The question count equals the width, so
    /// BeginRun("A", s, 8, 5) gives 0 / 8 solved and QUESTION 1. It also applies the configured
    /// door reward and clears any open continue prompt.
    /// </summary>
    internal void BeginRun(string sectorName, int seed, int width, int height)
    {
        repo2RunActive = true;
        currentSectorName = sectorName;
        currentRunSeed = seed;
        currentMazeWidth = width;
        currentMazeHeight = height;
        totalQuestions = width;
        solvedQuestions = 0;
        focusedQuestionIndex = 1;
        focusedQuestionReward = Repo2Plugin.DoorReward.Value;
        focusedQuestionPrompt = "Pick the real logo.";
        focusedLeftAnswer = "Left";
        focusedRightAnswer = "Right";
        ClearContinuePrompt();
    }

    internal void UpdateDoorProgress(int solvedCount)
    {
        // Clamped to 0..totalQuestions; for example, 11 with 8 questions is stored as 8.
        solvedQuestions = Mathf.Clamp(solvedCount, 0, totalQuestions);
    }

    internal void SetFocusedQuestion(int questionIndex, string prompt, string leftAnswer, string rightAnswer, int reward)
    {
        // Max(1, …) keeps the upper bound valid when no run has set totalQuestions; with 0
        // questions, any index becomes 1.
        focusedQuestionIndex = Mathf.Clamp(questionIndex, 1, Mathf.Max(1, totalQuestions));
        focusedQuestionPrompt = prompt;
        focusedLeftAnswer = leftAnswer;
        focusedRightAnswer = rightAnswer;
        focusedQuestionReward = Mathf.Max(0, reward);
    }

    /// <summary>
    /// Solo form of the prompt: the local player is the only voter, and the subtext quotes the
    /// run's current cash through the shared currency formatter.
    /// </summary>
    internal void ShowContinuePrompt()
    {
        continuePromptActive = true;
        continuePromptCanVote = true;
        continuePromptVoteSubmitted = false;
        continuePromptVotesYes = 0;
        continuePromptVotesNo = 0;
        continuePromptVotesRequired = 1;
        continuePromptText = "Continue? (Y/N)";
        continuePromptSubtext = "Press Y to continue, N to cash out " + Repo2DoorsCurrency.FormatRunCurrency(SemiFunc.StatGetRunCurrency()) + ".";
    }

    /// <summary>
    /// Multiplayer form: vote counts are floored at 0 and the requirement at 1, and the subtext
    /// depends on whether this player can vote. Example: yes 2, no 1 and required 4 give waiting 1,
    /// so a submitted vote shows "Vote locked. Y:2  N:1  Waiting:1".
    /// </summary>
    internal void ShowContinuePrompt(bool canVote, bool voteSubmitted, int yesVotes, int noVotes, int requiredVotes)
    {
        continuePromptActive = true;
        continuePromptCanVote = canVote;
        continuePromptVoteSubmitted = voteSubmitted;
        continuePromptVotesYes = Mathf.Max(0, yesVotes);
        continuePromptVotesNo = Mathf.Max(0, noVotes);
        continuePromptVotesRequired = Mathf.Max(1, requiredVotes);
        continuePromptText = "Vote: Continue? (Y/N)";
        int totalVotes = continuePromptVotesYes + continuePromptVotesNo;
        int waiting = Mathf.Max(0, continuePromptVotesRequired - totalVotes);
        if (canVote)
        {
            // Before the player votes, the subtext shows the required count as Living rather than
            // how many votes are still outstanding.
            continuePromptSubtext = voteSubmitted ? $"Vote locked. Y:{continuePromptVotesYes}  N:{continuePromptVotesNo}  Waiting:{waiting}" : $"Press Y to continue or N to cash out. Y:{continuePromptVotesYes}  N:{continuePromptVotesNo}  Living:{continuePromptVotesRequired}";
        }
        else
        {
            continuePromptSubtext = $"Spectating. Dead players are skipped. Y:{continuePromptVotesYes}  N:{continuePromptVotesNo}  Waiting:{waiting}";
        }
    }

    /// <summary>
    /// Restores the inactive defaults; BeginRun and the reset in Update both call this to dismiss
    /// the prompt.
    /// </summary>
    internal void ClearContinuePrompt()
    {
        continuePromptActive = false;
        continuePromptCanVote = false;
        continuePromptVoteSubmitted = false;
        continuePromptVotesYes = 0;
        continuePromptVotesNo = 0;
        continuePromptVotesRequired = 0;
        continuePromptText = "Continue? (Y/N)";
        continuePromptSubtext = "Press Y to continue, N to cash out.";
    }

    internal void PlayCorrectDoorChime()
    {
        // The audio source is checked again before each play. If none can be obtained, or the clip
        // cannot be built, the chime is skipped without error.
        EnsureAudioSource();
        if (uiAudioSource == null)
        {
            return;
        }

        if (correctDoorChimeClip == null)
        {
            correctDoorChimeClip = CreateCorrectDoorChimeClip();
        }

        if (correctDoorChimeClip == null)
        {
            return;
        }

        // PlayOneShot scales the clip by 0.8 on top of the source volume of 0.55, and it lets
        // overlapping chimes layer instead of cutting each other off.
        uiAudioSource.PlayOneShot(correctDoorChimeClip, 0.8f);
    }

    internal string BuildHudHeaderText()
    {
        if (!repo2RunActive)
        {
            return "2 DOORS // READY";
        }

        // Same clamp as in SetFocusedQuestion, so the header never shows QUESTION 0 or an index
        // beyond the question count.
        int question = Mathf.Clamp(focusedQuestionIndex, 1, Mathf.Max(1, totalQuestions));
        return $"2 DOORS // QUESTION {question}";
    }

    /// <summary>
    /// Coroutine that must finish before CurrentRunSeed is used. In singleplayer it uses the queued
    /// seed and queues the next one without ever yielding.
    /// </summary>
    internal IEnumerator WaitForSharedSeed()
    {
        if (!IsPhotonRoomActive)
        {
            // A queued value of 0 is treated as unset and regenerated.
            if (queuedSingleplayerSeed == 0)
            {
                queuedSingleplayerSeed = GenerateSeedValue();
            }

            currentRunSeed = queuedSingleplayerSeed;
            queuedSingleplayerSeed = GenerateSeedValue();
            yield break;
        }

        while (PhotonNetwork.CurrentRoom == null)
        {
            yield return null;
        }

        // Only the master publishes a seed, and only if none is present yet, so a seed written
        // earlier by RerollQueuedSeed is kept.
        if (PhotonNetwork.IsMasterClient && !PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomSeedKey))
        {
            currentRunSeed = GenerateSeedValue();
            Hashtable roomProps = new Hashtable
            {
                [RoomSeedKey] = currentRunSeed
            };
            PhotonNetwork.CurrentRoom.SetCustomProperties(roomProps);
        }

        // Every client, the master included, waits here until the property arrives and then reads
        // the room's value. That way all clients end up with the same seed, even if the master's
        // local value was different.
        while (!PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomSeedKey))
        {
            yield return null;
        }

        // Convert.ToInt32 accepts whatever boxed integer type Photon stores in the property table.
        currentRunSeed = Convert.ToInt32(PhotonNetwork.CurrentRoom.CustomProperties[RoomSeedKey]);
    }

    internal int CurrentRunSeed => currentRunSeed;

    /// <summary>
    /// Hazard count grows with the levelsCompleted field, read by reflection from RunManager (0 if
    /// absent or negative). For example, 0 levels gives 13, 5 gives 18, and 19 or more is capped at
    /// 32.
    /// </summary>
    internal int ResolveHazardCount()
    {
        int levelsCompleted = Mathf.Max(0, RunManager.instance != null ? Repo2Reflect.GetField(RunManager.instance, "levelsCompleted", 0) : 0);
        return Mathf.Clamp(13 + levelsCompleted, 10, 32);
    }

    internal int ResolvePortalPairs()
    {
        return 3;
    }

    /// <summary>
    /// Always replaces the local queued seed. Between runs the master also pushes it to the room,
    /// so the next shared run uses it; during a run the room seed is left alone.
    /// </summary>
    internal void RerollQueuedSeed()
    {
        queuedSingleplayerSeed = GenerateSeedValue();
        if (IsPhotonRoomActive && PhotonNetwork.IsMasterClient && !repo2RunActive)
        {
            Hashtable roomProps = new Hashtable
            {
                [RoomSeedKey] = queuedSingleplayerSeed
            };
            PhotonNetwork.CurrentRoom.SetCustomProperties(roomProps);
        }
    }

    internal string BuildStatusText()
    {
        // Max(1, …) avoids showing a denominator of 0.
        if (repo2RunActive)
        {
            return $"Course: {currentSectorName}\n" +
                   $"Solved: {solvedQuestions} / {Mathf.Max(1, totalQuestions)}\n" +
                   $"Cash: {Repo2DoorsCurrency.FormatRunCurrency(SemiFunc.StatGetRunCurrency())}\n" +
                   $"Reward: {Repo2DoorsCurrency.FormatReward(focusedQuestionReward)}\n" +
                   $"Prompt: {focusedQuestionPrompt}";
        }

        // Outside a run, the card shows the connection mode and the size of the question pool
        // instead.
        string connection = IsPhotonRoomActive ? "Photon lobby" : "Singleplayer";
        return $"Mode: {connection}\n" +
               $"Questions: {Repo2DoorsQuizData.TotalQuestions}\n" +
               "Conversion: 2 Doors";
    }

    internal string BuildMenuMetaText()
    {
        string connection = IsPhotonRoomActive ? "Photon Sync Ready" : "Singleplayer Ready";
        return $"{connection}  |  {Repo2DoorsQuizData.TotalQuestions} sourced logo pairs";
    }

    private void HandleHotkeys()
    {
        if (!CanUseHotkeys())
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.F12))
        {
            HudVisible = !HudVisible;
        }
    }

    /// <summary>
    /// Hotkeys are blocked until RunManager exists and while any text input is active, so key
    /// presses meant for a text field don't toggle the HUD.
    /// </summary>
    private bool CanUseHotkeys()
    {
        if (RunManager.instance == null)
        {
            return false;
        }

        return SemiFunc.NoTextInputsActive();
    }

    /// <summary>
    /// Reuses an AudioSource already on the object or adds one, then sets it up as a non-looping 2D
    /// source (spatialBlend 0) that only plays on demand.
    /// </summary>
    private void EnsureAudioSource()
    {
        if (uiAudioSource != null)
        {
            return;
        }

        uiAudioSource = GetComponent<AudioSource>();
        if (uiAudioSource == null)
        {
            uiAudioSource = gameObject.AddComponent<AudioSource>();
        }

        uiAudioSource.playOnAwake = false;
        uiAudioSource.loop = false;
        uiAudioSource.spatialBlend = 0f;
        uiAudioSource.volume = 0.55f;
        uiAudioSource.priority = 32;
        uiAudioSource.hideFlags = HideFlags.HideAndDontSave;
    }

    /// <summary>
    /// Synthesizes a mono 0.42 s clip at 44.1 kHz, about 18,500 samples, from two sine tones. The
    /// first tone swells and fades on a half-sine over 0–0.2 s. The second starts at 0.12 s, ramps
    /// in over 0.04 s and decays linearly to zero at 0.42 s, and a final envelope fades both over
    /// the last 0.08 s.
    /// </summary>
    private static AudioClip CreateCorrectDoorChimeClip()
    {
        const int sampleRate = 44100;
        const float duration = 0.42f;
        int sampleCount = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            float t = i / (float)sampleRate;
            float fundamentalEnv = t <= 0.2f ? Mathf.Sin(Mathf.PI * (t / 0.2f)) : 0f;
            // Example: at t = 0.38 s, shimmerEnv is 0.04 / 0.18 ≈ 0.22 and bellEnv is 0.5, so the
            // mix is already halved.
            float shimmerEnv = Mathf.Clamp01((0.42f - t) / 0.18f);
            float bellEnv = Mathf.Clamp01((0.42f - t) / 0.08f);

            float fundamental = Mathf.Sin((2f * Mathf.PI * 988f) * t) * fundamentalEnv * 0.28f;
            float shimmer = 0f;
            if (t >= 0.12f)
            {
                // The phase restarts when the second tone enters, so it begins at zero amplitude
                // rather than mid-cycle.
                float shimmerT = t - 0.12f;
                float shimmerAttack = Mathf.Clamp01(shimmerT / 0.04f);
                shimmer = Mathf.Sin((2f * Mathf.PI * 1480f) * shimmerT) * shimmerAttack * shimmerEnv * 0.24f;
            }

            // Peak amplitudes of 0.28 and 0.24 add up to at most 0.52, which keeps the mix inside
            // the -1..1 sample range.
            samples[i] = (fundamental + shimmer) * bellEnv;
        }

        AudioClip clip = AudioClip.Create("Kestrel.TwoDoors.CorrectDoorChime", sampleCount, 1, sampleRate, false);
        clip.hideFlags = HideFlags.HideAndDontSave;
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Combines UTC clock ticks, a Unity random number and, when connected, Photon's server
    /// timestamp with XOR, truncates the result to int and takes its absolute value.
    /// </summary>
    private static int GenerateSeedValue()
    {
        long ticks = DateTime.UtcNow.Ticks;
        int randomPart = UnityEngine.Random.Range(1000, 999999);
        int serverPart = PhotonNetwork.IsConnectedAndReady ? PhotonNetwork.ServerTimestamp : 0;
        return Mathf.Abs((int)(ticks ^ randomPart ^ serverPart));
    }
}
