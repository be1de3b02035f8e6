/*
 * Runs a BepInEx plugin that adds a "2 Doors" level and takes over how that level is generated. On
 * Awake the plugin binds two reward settings, starts a coroutine that clones an existing level and
 * registers it through REPOLib, and applies every Harmony patch in the assembly. The RestartScene
 * and UpdateLevel patches record whether the doors level is about to load. The
 * LevelGenerator.Generate prefix then swaps in a custom generation coroutine whenever the
 * generator's level or the current level is the doors level. Other patches replace the final truck
 * heal while Repo2Runtime reports a run and absorb null-reference errors in death-head updates;
 * seeded quiz data and reflection helpers support the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Repo2Mod;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Repo2Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "norvale.twodoors";
    public const string PluginName = "2 Doors";
    public const string PluginVersion = "0.3.14";

    private Harmony? _harmony;
    private static bool _applicationQuitting;

    /// <summary>
    /// Assigned in Awake, so Log and anything else reading Instance throws if it is used before the
    /// plugin has woken.
    /// </summary>
    internal static Repo2Plugin Instance { get; private set; } = null!;
    internal static ManualLogSource Log => Instance.Logger;
    internal static ConfigEntry<int> DoorReward { get; private set; } = null!;
    internal static ConfigEntry<int> FinalReward { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        gameObject.name = "Norvale.TwoDoors";
        // Hiding the object and marking it DontDestroyOnLoad keeps the plugin's host alive across
        // scene loads and out of the scene hierarchy, so its coroutine and patches are not torn
        // down by level changes.
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        transform.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        // Bind reads the saved value from the BepInEx config file, or creates the entry with the
        // default of 5 if it is absent.
        DoorReward = Config.Bind(
            "Doors",
            "DoorReward",
            5,
            "Base currency reward for each correct door, measured in REPO's displayed K units.");
        FinalReward = Config.Bind(
            "Doors",
            "FinalReward",
            25,
            "Bonus currency reward for clearing the final door, measured in REPO's displayed K units.");

        // A stored value of exactly 75 is rewritten to the default 5, and that change goes back
        // into the config file; any other stored value is left as the user set it.
        if (DoorReward.Value == 75)
        {
            DoorReward.Value = 5;
        }

        // Same reset as above: a stored 2000 becomes the default 25.
        if (FinalReward.Value == 2000)
        {
            FinalReward.Value = 25;
        }

        // Registration runs as a coroutine because it must wait for RunManager to load its level
        // list. Starting it before patching does not block Awake.
        StartCoroutine(Repo2LevelRegistry.EnsureRegistered());
        _harmony = new Harmony(PluginGuid);
        // Applies every [HarmonyPatch] class in this assembly, including the generation, scene,
        // heal and death-head patches below.
        _harmony.PatchAll(typeof(Repo2Plugin).Assembly);
        Log.LogInfo("2 Doors booted. Runtime online.");
    }

    private void OnDestroy()
    {
        // Patches are removed only during application shutdown. If this object is destroyed at any
        // other time, the patches stay active.
        if (_applicationQuitting)
        {
            _harmony?.UnpatchSelf();
        }
    }

    private void OnApplicationQuit()
    {
        // Unity calls this before OnDestroy at shutdown, so the flag is already set when OnDestroy
        // checks it.
        _applicationQuitting = true;
    }

    /// <summary>
    /// Idempotent: it returns early once a Repo2Runtime exists. Otherwise it builds one hidden,
    /// persistent host object, so repeated generation passes share a single runtime.
    /// </summary>
    internal static void EnsureRuntime()
    {
        if (Repo2Runtime.Instance != null)
        {
            return;
        }

        var runtimeObject = new GameObject("Norvale.TwoDoors.Runtime");
        runtimeObject.hideFlags = HideFlags.HideAndDontSave;
        runtimeObject.transform.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(runtimeObject);
        runtimeObject.AddComponent<Repo2Runtime>();
        Log.LogInfo("2 Doors runtime activated.");
    }
}

/// <summary>
/// One quiz entry. It pairs a display name with an asset key and derives a fixed accent colour from
/// that key.
/// </summary>
internal sealed class Repo2DoorsQuestion
{
    internal Repo2DoorsQuestion(string brandName, string assetKey)
    {
        BrandName = brandName;
        AssetKey = assetKey;
        AccentColor = CreateAccentColor(assetKey);
    }

    internal string BrandName { get; }
    internal string AssetKey { get; }
    internal string Prompt => $"Which logo is the real {BrandName} logo?";
    internal string LogoUrl => string.Empty;
    internal Color AccentColor { get; }

    /// <summary>
    /// Builds a near-miss of BrandName by changing exactly one letter. The same seed and name
    /// always pick the same letter and replacement within one process. A blank name yields "Fake".
    /// A name with no letters gets "X" appended.
    /// </summary>
    internal string CreateFakeBrandName(int seed)
    {
        if (string.IsNullOrWhiteSpace(BrandName))
        {
            return "Fake";
        }

        var characters = BrandName.ToCharArray();
        var letterIndices = new List<int>();
        for (var i = 0; i < characters.Length; i++)
        {
            if (char.IsLetter(characters[i]))
            {
                letterIndices.Add(i);
            }
        }

        if (letterIndices.Count == 0)
        {
            return BrandName + "X";
        }

        // Mixing the caller's seed with the name's hash makes two questions built from one seed
        // change different positions.
        var random = new System.Random(seed ^ BrandName.GetHashCode());
        var targetIndex = letterIndices[random.Next(letterIndices.Count)];
        var originalCharacter = characters[targetIndex];

        char replacement;
        if (IsVowel(originalCharacter))
        {
            var vowels = char.IsUpper(originalCharacter) ? new[] { 'A', 'E', 'I', 'O', 'U' } : new[] { 'a', 'e', 'i', 'o', 'u' };
            replacement = vowels[random.Next(vowels.Length)];
            // If the random vowel equals the original, the code moves to the next vowel and wraps
            // around, so 'u' (index 4) becomes 'a' at index (4 + 1) % 5 = 0. This guarantees that
            // a vowel always changes.
            if (replacement == originalCharacter)
            {
                var currentIndex = Array.IndexOf(vowels, replacement);
                replacement = vowels[(currentIndex + 1) % vowels.Length];
            }
        }
        else
        {
            // Consonants move one step up or down the alphabet within their own case. For example,
            // 'c' becomes 'd' or 'b'.
            var delta = random.Next(0, 2) == 0 ? 1 : -1;
            var isUpper = char.IsUpper(originalCharacter);
            var lowerBound = isUpper ? 'A' : 'a';
            var upperBound = isUpper ? 'Z' : 'z';
            replacement = (char)Mathf.Clamp(originalCharacter + delta, lowerBound, upperBound);
            // At an end of the alphabet the clamp can return the original letter. 'Z' + 1 clamps
            // back to 'Z', so the fallback 'X' or 'x' is used instead.
            if (!char.IsLetter(replacement) || replacement == originalCharacter)
            {
                replacement = isUpper ? 'X' : 'x';
            }
        }

        characters[targetIndex] = replacement;
        var fake = new string(characters);
        // Last guard against returning the real name unchanged. It appends an X whose case follows
        // the name's final character.
        if (string.Equals(fake, BrandName, StringComparison.Ordinal))
        {
            fake += char.IsUpper(BrandName[BrandName.Length - 1]) ? "X" : "x";
        }

        return fake;
    }

    /// <summary>
    /// Maps the key's hash onto the hue circle at fixed saturation 0.62 and full brightness. A hash
    /// of 725 gives 725 % 360 = 5, so the hue is 5 / 360 ≈ 0.014, a red.
    /// </summary>
    private static Color CreateAccentColor(string assetKey)
    {
        var hash = Math.Abs(assetKey.GetHashCode());
        var hue = (hash % 360) / 360f;
        return Color.HSVToRGB(hue, 0.62f, 1f);
    }

    private static bool IsVowel(char value)
    {
        var lower = char.ToLowerInvariant(value);
        return lower == 'a' || lower == 'e' || lower == 'i' || lower == 'o' || lower == 'u';
    }
}

internal static class Repo2DoorsQuizData
{
    /// <summary>
    /// The fixed pool of 24 questions. Each pairs the name shown in the prompt with a lowercase
    /// asset key, which also seeds the accent colour.
    /// </summary>
    private static readonly Repo2DoorsQuestion[] Questions =
    {
        new("Airbnb", "airbnb"),
        new("Chrome", "chrome"),
        new("Discord", "discord"),
        new("Domino's Pizza", "dominos"),
        new("FedEx", "fedex"),
        new("Gucci", "gucci"),
        new("Hewlett Packard", "hp"),
        new("Instagram", "instagram"),
        new("KFC", "kfc"),
        new("Nintendo Switch", "nintendo-switch"),
        new("Pepsi", "pepsi"),
        new("Pringles", "pringles"),
        new("Safari", "safari"),
        new("Sanrio", "sanrio"),
        new("Snickers", "snickers"),
        new("Starbucks", "starbucks"),
        new("Subway", "subway"),
        new("Target", "target"),
        new("TikTok", "tiktok"),
        new("Toyota", "toyota"),
        new("Twitter", "twitter"),
        new("Walmart", "walmart"),
        new("Wikipedia", "wikipedia"),
        new("YouTube Shorts", "youtube-shorts")
    };

    internal static int TotalQuestions => Questions.Length;

    /// <summary>
    /// Runs a Fisher–Yates shuffle over a copy of the pool with a seeded Random, so the same seed
    /// gives the same order. It then takes the first count entries, with count clamped to between 1
    /// and 24: 0 yields 1 question and 100 yields all 24.
    /// </summary>
    internal static IReadOnlyList<Repo2DoorsQuestion> BuildQuestionSet(int count, int seed)
    {
        var pool = Questions.ToList();
        var random = new System.Random(seed);
        for (var i = pool.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            (pool[i], pool[swapIndex]) = (pool[swapIndex], pool[i]);
        }

        return pool.Take(Mathf.Clamp(count, 1, pool.Count)).ToArray();
    }
}

[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Generate))]
internal static class Repo2LevelGeneratorPatch
{
    /// <summary>
    /// Returning false skips the game's Generate and hands back the coroutine in __result instead.
    /// Returning true lets vanilla generation run untouched.
    /// </summary>
    private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
    {
        if (!Repo2LevelRegistry.ShouldOverrideGeneration(__instance))
        {
            return true;
        }

        Repo2Plugin.EnsureRuntime();
        // The resolved level is used only for the log message below. Generation proceeds even when
        // no doors level can be found.
        var doorsLevel = Repo2LevelRegistry.ResolveDoorsLevel() ?? (RunManager.instance != null ? RunManager.instance.levelCurrent : null);
        // The pending flag is cleared before the custom generation starts, so a stale flag does
        // not carry into the next pass.
        Repo2LevelRegistry.ConsumePendingGeneration();

        if (doorsLevel != null)
        {
            Repo2Plugin.Log.LogInfo($"2 Doors generation override engaged for level '{doorsLevel.NarrativeName}'.");
        }
        else
        {
            Repo2Plugin.Log.LogInfo("2 Doors generation override engaged using pending level selection.");
        }

        __result = Repo2DoorsGeneration.Generate(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.RestartScene))]
internal static class Repo2RestartScenePatch
{
    private static void Prefix(RunManager __instance)
    {
        // Before a scene restart, records whether the level being restarted is the doors level.
        Repo2LevelRegistry.MarkPendingGeneration(__instance != null ? __instance.levelCurrent : null);
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.UpdateLevel))]
internal static class Repo2UpdateLevelPatch
{
    /// <summary>
    /// Harmony binds _levelName to the original method's argument of the same name. This marks the
    /// flag from the requested name before the level changes.
    /// </summary>
    private static void Prefix(string _levelName)
    {
        Repo2LevelRegistry.MarkPendingGeneration(_levelName);
    }

    /// <summary>
    /// Runs after UpdateLevel and overwrites the prefix's result, using the level that RunManager
    /// actually settled on.
    /// </summary>
    private static void Postfix(RunManager __instance)
    {
        Repo2LevelRegistry.MarkPendingGeneration(__instance != null ? __instance.levelCurrent : null);
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.FinalHealCheck))]
internal static class Repo2FinalHealPatch
{
    /// <summary>
    /// While a doors run is active, this always returns false, so the game's own FinalHealCheck
    /// never runs and this check replaces it.
    /// </summary>
    private static bool Prefix(PlayerAvatar __instance)
    {
        if (!Repo2Runtime.IsRepo2RunActive)
        {
            return true;
        }

        // Missing fields read through Repo2Reflect come back as false. A missing field therefore
        // blocks the heal rather than allowing it.
        var allExtractionPointsCompleted = RoundDirector.instance != null &&
                                          Repo2Reflect.GetField<bool>(RoundDirector.instance, "allExtractionPointsCompleted");
        var finalHeal = Repo2Reflect.GetField<bool>(__instance, "finalHeal");
        var photonView = __instance.GetComponent<PhotonView>();
        // In single player the local avatar always counts as owned. In multiplayer only the avatar
        // whose PhotonView is local can heal itself.
        var isMine = !GameManager.Multiplayer() || (photonView != null && photonView.IsMine);
        var roomCheck = __instance.GetComponent<RoomVolumeCheck>();
        var isRoundFinished = SemiFunc.RunIsLevel() || SemiFunc.RunIsTutorial();
        // Heals only when every gate passes. The gates are: locally owned; in a level or tutorial;
        // on the FPSImpulse5 tick; all extraction points completed; inside the truck; not already
        // healed; and either no truck healer or one in the Done state. A missing currentState
        // field defaults to Done.
        var allowHeal = isMine &&
                        isRoundFinished &&
                        SemiFunc.FPSImpulse5() &&
                        allExtractionPointsCompleted &&
                        roomCheck != null &&
                        Repo2Reflect.GetField<bool>(roomCheck, "inTruck") &&
                        !finalHeal &&
                        (TruckHealer.instance == null ||
                         Repo2Reflect.GetField<TruckHealer.State>(TruckHealer.instance, "currentState", TruckHealer.State.Done) == TruckHealer.State.Done);

        if (allowHeal)
        {
            __instance.FinalHeal();
        }

        return false;
    }
}

[HarmonyPatch(typeof(PlayerDeathHead), "Update")]
internal static class Repo2PlayerDeathHeadPatch
{
    /// <summary>
    /// Returning null from a Harmony finalizer suppresses the exception. Only
    /// NullReferenceException thrown from PlayerDeathHead.Update is swallowed, and every other
    /// exception is rethrown unchanged.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception)
    {
        if (__exception is NullReferenceException)
        {
            return null;
        }

        return __exception;
    }
}

internal static class Repo2LevelRegistry
{
    internal const string LevelName = "2 Doors";
    internal const string ResourcePath = "Repo2Doors";

    /// <summary>
    /// Prevents a second EnsureRegistered coroutine from running. It is set once and never cleared.
    /// </summary>
    private static bool registrationQueued;
    private static bool pendingGeneration;
    /// <summary>
    /// The cloned and registered doors level. ResolveDoorsLevel also fills it from RunManager's
    /// current level or level list.
    /// </summary>
    private static Level? registeredLevel;

    internal static bool HasPendingGeneration => pendingGeneration;

    /// <summary>
    /// A level counts as the doors level if it is the registered clone itself. It also counts if
    /// its object name, narrative name or resource path matches the constants, compared
    /// case-insensitively, which lets copies of the level be recognised too.
    /// </summary>
    internal static bool IsRepo2Level(Level? level)
    {
        if (level == null)
        {
            return false;
        }

        if (registeredLevel != null && level == registeredLevel)
        {
            return true;
        }

        if (string.Equals(level.name, LevelName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(level.NarrativeName, LevelName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(level.ResourcePath, ResourcePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    internal static void MarkPendingGeneration(Level? level)
    {
        pendingGeneration = IsRepo2Level(level);
    }

    internal static void MarkPendingGeneration(string? levelName)
    {
        pendingGeneration = string.Equals(levelName, LevelName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(levelName, ResourcePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only when the generator's Level field or RunManager's current level is the
    /// doors level. The pending flag is never read here, only cleared on each false path. Menu,
    /// lobby, tutorial, arena and shop runs are always rejected first.
    /// </summary>
    internal static bool ShouldOverrideGeneration(LevelGenerator generator)
    {
        if (SemiFunc.MenuLevel() ||
            SemiFunc.RunIsLobby() ||
            SemiFunc.RunIsLobbyMenu() ||
            SemiFunc.RunIsTutorial() ||
            SemiFunc.RunIsArena() ||
            SemiFunc.RunIsShop())
        {
            pendingGeneration = false;
            return false;
        }

        var currentLevel = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        // The generator's Level field is read by reflection. If the field is missing, null comes
        // back and the check falls through to the current level.
        var generatorLevel = Repo2Reflect.GetField<Level?>(generator, "Level");
        if (IsKnownNonDoorsLevel(generatorLevel))
        {
            pendingGeneration = false;
            return false;
        }

        if (IsRepo2Level(generatorLevel))
        {
            return true;
        }

        if (IsRepo2Level(currentLevel))
        {
            return true;
        }

        // If the player is not currently selecting 2 Doors, never hijack a vanilla generation pass.
        pendingGeneration = false;
        return false;
    }

    internal static void ConsumePendingGeneration()
    {
        pendingGeneration = false;
    }

    /// <summary>
    /// Lookup order: the current level if it matches, then the cached clone, then the first match
    /// in RunManager.levels. A hit from the current level or the level list also updates the cache.
    /// </summary>
    internal static Level? ResolveDoorsLevel()
    {
        var currentLevel = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        if (IsRepo2Level(currentLevel))
        {
            registeredLevel = currentLevel;
            return currentLevel;
        }

        if (registeredLevel != null)
        {
            return registeredLevel;
        }

        if (RunManager.instance?.levels == null)
        {
            return null;
        }

        foreach (var level in RunManager.instance.levels)
        {
            if (!IsRepo2Level(level))
            {
                continue;
            }

            registeredLevel = level;
            return level;
        }

        return null;
    }

    internal static IEnumerator EnsureRegistered()
    {
        if (registrationQueued)
        {
            yield break;
        }

        registrationQueued = true;

        // Polls once per frame until RunManager exists and has a non-empty level list. Cloning
        // earlier would find no base level.
        while (RunManager.instance == null || RunManager.instance.levels == null || RunManager.instance.levels.Count == 0)
        {
            yield return null;
        }

        // If ResolveDoorsLevel already cached a matching level while this coroutine waited,
        // nothing more is registered.
        if (registeredLevel != null)
        {
            yield break;
        }

        var baseLevel = PickBaseLevel(RunManager.instance.levels);
        if (baseLevel == null)
        {
            Repo2Plugin.Log.LogWarning("2 Doors could not find a base level to clone for REPOLib registration.");
            yield break;
        }

        // The clone copies the base level's settings. Its name, narrative name and resource path
        // are then renamed so that IsRepo2Level recognises it, and enemies are disabled. SetField
        // skips any field that does not exist, including either resourcePath spelling.
        var doorsLevel = Object.Instantiate(baseLevel);
        doorsLevel.name = LevelName;
        Repo2Reflect.SetField(doorsLevel, "NarrativeName", LevelName);
        Repo2Reflect.SetField(doorsLevel, "ResourcePath", ResourcePath);
        Repo2Reflect.SetField(doorsLevel, "resourcePath", ResourcePath);
        Repo2Reflect.SetField(doorsLevel, "HasEnemies", false);

        // The LevelContent given to REPOLib carries the clone and empty module lists, so whatever
        // registration does with the content sees no rooms.
        var levelContent = ScriptableObject.CreateInstance<LevelContent>();
        Repo2Reflect.SetField(levelContent, "_level", doorsLevel);
        Repo2Reflect.SetField(levelContent, "_startRooms", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesNormal1", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesPassage1", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesDeadEnd1", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesExtraction1", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesNormal2", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesPassage2", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesDeadEnd2", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesExtraction2", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesNormal3", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesPassage3", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesDeadEnd3", new List<GameObject>());
        Repo2Reflect.SetField(levelContent, "_modulesExtraction3", new List<GameObject>());
        Levels.RegisterLevel(levelContent);

        // After registration the clone receives its own lists holding the base level's prefab
        // references. Later edits to these lists therefore do not alter the base level's lists.
        doorsLevel.StartRooms = CopyPrefabRefs(baseLevel.StartRooms);
        doorsLevel.ModulesNormal1 = CopyPrefabRefs(baseLevel.ModulesNormal1);
        doorsLevel.ModulesPassage1 = CopyPrefabRefs(baseLevel.ModulesPassage1);
        doorsLevel.ModulesDeadEnd1 = CopyPrefabRefs(baseLevel.ModulesDeadEnd1);
        doorsLevel.ModulesExtraction1 = CopyPrefabRefs(baseLevel.ModulesExtraction1);
        doorsLevel.ModulesNormal2 = CopyPrefabRefs(baseLevel.ModulesNormal2);
        doorsLevel.ModulesPassage2 = CopyPrefabRefs(baseLevel.ModulesPassage2);
        doorsLevel.ModulesDeadEnd2 = CopyPrefabRefs(baseLevel.ModulesDeadEnd2);
        doorsLevel.ModulesExtraction2 = CopyPrefabRefs(baseLevel.ModulesExtraction2);
        doorsLevel.ModulesNormal3 = CopyPrefabRefs(baseLevel.ModulesNormal3);
        doorsLevel.ModulesPassage3 = CopyPrefabRefs(baseLevel.ModulesPassage3);
        doorsLevel.ModulesDeadEnd3 = CopyPrefabRefs(baseLevel.ModulesDeadEnd3);
        doorsLevel.ModulesExtraction3 = CopyPrefabRefs(baseLevel.ModulesExtraction3);
        doorsLevel.ConnectObject = baseLevel.ConnectObject;
        doorsLevel.BlockObject = baseLevel.BlockObject;

        registeredLevel = doorsLevel;
        Repo2Plugin.Log.LogInfo("2 Doors level registered with REPOLib.");
    }

    /// <summary>
    /// Returns the first non-null level that is not one of RunManager's seven special levels (menu,
    /// lobby, lobby menu, splash, tutorial, shop, arena). If RunManager.instance is null, every
    /// level is skipped and the result is null.
    /// </summary>
    private static Level? PickBaseLevel(IReadOnlyList<Level> levels)
    {
        foreach (var level in levels)
        {
            if (level == null)
            {
                continue;
            }

            if (RunManager.instance == null)
            {
                continue;
            }

            if (level == RunManager.instance.levelMainMenu ||
                level == RunManager.instance.levelLobby ||
                level == RunManager.instance.levelLobbyMenu ||
                level == RunManager.instance.levelSplashScreen ||
                level == RunManager.instance.levelTutorial ||
                level == RunManager.instance.levelShop ||
                level == RunManager.instance.levelArena)
            {
                continue;
            }

            return level;
        }

        return null;
    }

    /// <summary>
    /// A null source yields an empty list, so the clone never holds null module lists.
    /// </summary>
    private static List<PrefabRef> CopyPrefabRefs(List<PrefabRef>? source)
    {
        if (source == null)
        {
            return new List<PrefabRef>();
        }

        return new List<PrefabRef>(source);
    }

    /// <summary>
    /// Null, the doors level itself, or a missing RunManager all return false, so only a recognised
    /// special level stops generation early.
    /// </summary>
    private static bool IsKnownNonDoorsLevel(Level? level)
    {
        if (level == null || IsRepo2Level(level) || RunManager.instance == null)
        {
            return false;
        }

        return level == RunManager.instance.levelMainMenu ||
               level == RunManager.instance.levelLobby ||
               level == RunManager.instance.levelLobbyMenu ||
               level == RunManager.instance.levelSplashScreen ||
               level == RunManager.instance.levelTutorial ||
               level == RunManager.instance.levelShop ||
               level == RunManager.instance.levelArena;
    }
}

internal static class Repo2Reflect
{
    /// <summary>
    /// Reads a possibly private field through Harmony's Traverse. A null instance or a missing
    /// field returns the fallback instead of throwing.
    /// </summary>
    internal static T GetField<T>(object instance, string fieldName, T fallback = default!)
    {
        if (instance == null)
        {
            return fallback;
        }

        var traverse = Traverse.Create(instance).Field(fieldName);
        return traverse.FieldExists() ? traverse.GetValue<T>() : fallback;
    }

    /// <summary>
    /// Silently does nothing when the instance is null or the field does not exist. Callers cannot
    /// tell whether the write happened.
    /// </summary>
    internal static void SetField<T>(object instance, string fieldName, T value)
    {
        if (instance == null)
        {
            return;
        }

        var traverse = Traverse.Create(instance).Field(fieldName);
        if (traverse.FieldExists())
        {
            traverse.SetValue(value!);
        }
    }

    /// <summary>
    /// Returns the existing list, or stores and returns a new empty one. If the field does not
    /// exist, the new list is returned but not stored anywhere.
    /// </summary>
    internal static List<T> GetOrCreateList<T>(object instance, string fieldName)
    {
        var current = GetField<List<T>?>(instance, fieldName);
        if (current != null)
        {
            return current;
        }

        current = new List<T>();
        SetField(instance, fieldName, current);
        return current;
    }

    internal static bool TryInvokeMethod(object instance, string methodName, params object?[] args)
    {
        return TryInvokeMethod(instance, methodName, out object? _, args);
    }

    /// <summary>
    /// Returns true whenever a matching method was found and invoked, even when its return value is
    /// not a T. In that case result stays default. Exceptions thrown by the invoked method are not
    /// caught here.
    /// </summary>
    internal static bool TryInvokeMethod<T>(object instance, string methodName, out T result, params object?[] args)
    {
        result = default!;

        if (instance == null)
        {
            return false;
        }

        var method = ResolveMethod(instance.GetType(), methodName, args);
        if (method == null)
        {
            return false;
        }

        var value = method.Invoke(instance, BuildInvokeArguments(method, args));
        if (value is T typedValue)
        {
            result = typedValue;
        }

        return true;
    }

    /// <summary>
    /// Searches from the runtime type up through its base types and returns the first method with a
    /// matching name that fits the arguments. Every supplied argument must suit its parameter in
    /// order, and each parameter beyond them must be optional. For example, args (5) match Foo(int
    /// a, string b = "x") but not Foo(int a, string b).
    /// </summary>
    private static MethodInfo? ResolveMethod(Type type, string methodName, object?[] args)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            foreach (var method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!string.Equals(method.Name, methodName, StringComparison.Ordinal))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (args.Length > parameters.Length)
                {
                    continue;
                }

                var matches = true;
                for (var i = 0; i < args.Length; i++)
                {
                    if (!IsArgumentCompatible(parameters[i].ParameterType, args[i]))
                    {
                        matches = false;
                        break;
                    }
                }

                if (!matches)
                {
                    continue;
                }

                for (var i = args.Length; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOptional)
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    return method;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Pads the argument array to the method's full parameter count. Omitted optional parameters
    /// get their declared default. When the default is reported as Missing or DBNull, the type's
    /// zero value is used instead.
    /// </summary>
    private static object?[] BuildInvokeArguments(MethodInfo method, object?[] args)
    {
        var parameters = method.GetParameters();
        var invokeArgs = new object?[parameters.Length];

        for (var i = 0; i < parameters.Length; i++)
        {
            if (i < args.Length)
            {
                invokeArgs[i] = args[i];
                continue;
            }

            var defaultValue = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            invokeArgs[i] = defaultValue is Missing || defaultValue is DBNull
                ? GetDefaultValue(parameters[i].ParameterType)
                : defaultValue;
        }

        return invokeArgs;
    }

    /// <summary>
    /// Ref and out parameters are checked against their element type. Null fits reference types and
    /// Nullable&lt;T&gt; only. Non-null values must already be instances of the type, so a boxed
    /// int does not match a long parameter.
    /// </summary>
    private static bool IsArgumentCompatible(Type parameterType, object? value)
    {
        var type = parameterType.IsByRef ? parameterType.GetElementType()! : parameterType;

        if (value == null)
        {
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        return type.IsInstanceOfType(value);
    }

    /// <summary>
    /// Returns null for reference types and a zero-initialised instance for value types, for
    /// example 0 for int.
    /// </summary>
    private static object? GetDefaultValue(Type type)
    {
        var resolved = type.IsByRef ? type.GetElementType()! : type;
        if (!resolved.IsValueType)
        {
            return null;
        }

        return Activator.CreateInstance(resolved);
    }
}
