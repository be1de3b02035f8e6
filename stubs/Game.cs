// Stand-in for the game's own classes (global namespace): the run's levels and level flow
// (RunManager.ChangeLevel, UpdateLevel, RestartScene rebuilding the level scene), the stock level
// generator, level points, spawn points, the players' avatars and controller, the directors and
// managers the plug-in calls, and SemiFunc's helpers. Methods the plug-in patches are really called
// here and kept from inlining, so the patches hold.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class PrefabRef
{
    public string ResourcePath = string.Empty;
    public GameObject Prefab;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath) || Prefab != null;
}

public sealed class LevelValuables : ScriptableObject
{
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
}

public sealed class ValuableObject : MonoBehaviour
{
    public void DollarValueSetLogic()
    {
    }
}

public class Level : ScriptableObject
{
    public string NarrativeName = string.Empty;
    public string ResourcePath = string.Empty;
    public bool HasEnemies = true;
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction3 = new List<PrefabRef>();
    public GameObject ConnectObject;
    public GameObject BlockObject;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public sealed class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }

    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level levelPrevious;
    public Level levelMainMenu;
    public Level levelLobby;
    public Level levelLobbyMenu;
    public Level levelSplashScreen;
    public Level levelTutorial;
    public Level levelShop;
    public Level levelArena;
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    internal IEnumerable<Level> SpecialLevels() =>
        new[] { levelMainMenu, levelLobby, levelLobbyMenu, levelSplashScreen, levelTutorial, levelShop, levelArena }.Where(l => l != null);

    internal bool IsGameplayLevel(Level level) => level != null && !SpecialLevels().Contains(level);

    /// <summary>
    /// After a completed gameplay level the shop comes next and the count of completed levels rises;
    /// otherwise the next gameplay level in turn. Only the master or a single player changes levels.
    /// </summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        Level next;
        if (_completedLevel && IsGameplayLevel(levelCurrent))
        {
            levelsCompleted++;
            next = levelShop;
        }
        else
        {
            List<Level> gameplay = levels.Where(IsGameplayLevel).ToList();
            next = gameplay[levelsCompleted % gameplay.Count];
        }

        UpdateLevel(next.name, levelsCompleted, false);
        RestartScene();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        levelPrevious = levelCurrent;
        levelCurrent = levels.Concat(SpecialLevels()).FirstOrDefault(l => l.name == _levelName) ?? levelCurrent;
        levelsCompleted = _levelsCompleted;
    }

    /// <summary>Unloads the level scene and builds it anew for the current level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        Engine.UnloadScene();
        BuildLevelScene();
    }

    /// <summary>The level scene: generator, directors, one avatar per player in the room, the local controller.</summary>
    private static void BuildLevelScene()
    {
        var generatorObject = new GameObject("Level Generator");
        generatorObject.AddComponent<PhotonView>();
        generatorObject.AddComponent<LevelGenerator>();

        var directors = new GameObject("Directors");
        directors.AddComponent<GameDirector>();
        directors.AddComponent<ValuableDirector>();
        directors.AddComponent<RoundDirector>();
        directors.AddComponent<EnvironmentDirector>();
        directors.AddComponent<PostProcessing>();
        directors.AddComponent<LevelMusic>();
        directors.AddComponent<ConstantMusic>();
        directors.AddComponent<SessionManager>();
        directors.AddComponent<CameraAim>();
        directors.AddComponent<AssetManager>();

        var controllerObject = new GameObject("Player Controller");
        controllerObject.AddComponent<PlayerCollisionController>();
        controllerObject.AddComponent<PlayerController>();

        PlayerAvatar.instance = null;
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            var avatarObject = new GameObject("Player Avatar " + player.ActorNumber);
            PhotonView view = avatarObject.AddComponent<PhotonView>();
            view.OwnerActorNr = player.ActorNumber;
            avatarObject.AddComponent<Rigidbody>().isKinematic = true;
            BoxCollider body = avatarObject.AddComponent<BoxCollider>();
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            body.center = new Vector3(0f, 0.9f, 0f);
            avatarObject.AddComponent<PlayerHealth>();
            avatarObject.AddComponent<RoomVolumeCheck>();
            PlayerAvatar avatar = avatarObject.AddComponent<PlayerAvatar>();
            GameDirector.instance.PlayerList.Add(avatar);
            if (view.IsMine)
            {
                PlayerAvatar.instance = avatar;
            }
        }
    }
}

public sealed class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Load, Wait, Tutorial, Start, TruckScrew, ModuleGeneration, ModuleSetup, Level, LevelPoints, LevelPoint, Item, Items, Valuable, PlayerSetup, PlayerSpawn, SpawnPlayers, Enemy, GenerateDone, Done }

    public static LevelGenerator Instance;
    public Level Level;
    public LevelState State;
    public bool Generated;
    public bool AllPlayersReady;
    public GameObject LevelParent;
    public GameObject EnemyParent;
    public GameObject ItemParent;
    public int LevelWidth;
    public int LevelHeight;
    public int ModuleAmount;
    public int ModulesSpawned;
    public int ModulesReadyPlayers;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public int EnemiesSpawned;
    public int EnemiesSpawnTarget;
    public int EnemyReadyPlayers;
    public List<Player> EnemyReadyPlayerList = new List<Player>();
    public bool EnemyReady;
    public int playerSpawned;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    private void Awake()
    {
        Instance = this;
        Level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        // Every stand-in player is in the room from the start, so all are ready at once.
        AllPlayersReady = true;
    }

    private void Start()
    {
        StartCoroutine(Generate());
    }

    /// <summary>The stock generation: a start room with spawn points and a level point, then the players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Generate()
    {
        State = LevelState.ModuleGeneration;
        LevelParent = new GameObject("Level");
        LevelParent.transform.SetParent(transform, false);
        var startRoom = new GameObject("Start Room");
        startRoom.transform.SetParent(LevelParent.transform, false);
        startRoom.AddComponent<StartRoom>();
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.SetParent(startRoom.transform, false);
        floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        floor.transform.localScale = new Vector3(10f, 1f, 10f);
        var spawn = new GameObject("Spawn Point");
        spawn.transform.SetParent(startRoom.transform, false);
        spawn.AddComponent<SpawnPoint>();
        var point = new GameObject("Level Point");
        point.transform.SetParent(startRoom.transform, false);
        point.AddComponent<LevelPoint>();

        while (LevelPathPoints.Count == 0)
        {
            State = LevelState.LevelPoint;
            yield return null;
        }

        ItemSetup();
        NavMeshSetup();
        PlayerSpawn();
        yield return null;
        State = LevelState.Done;
        GenerateDone();
    }

    [PunRPC]
    public void ItemSetup()
    {
        State = LevelState.Item;
    }

    public void NavMeshSetup()
    {
    }

    /// <summary>Spawns each listed avatar on the next spawn point in turn, counting playerSpawned.</summary>
    public void PlayerSpawn()
    {
        SpawnPoint[] points = FindObjectsOfType<SpawnPoint>();
        if (points.Length == 0)
        {
            return;
        }

        int index = 0;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            Transform spot = points[index++ % points.Length].transform;
            avatar.Spawn(spot.position, spot.rotation);
            playerSpawned++;
        }
    }

    [PunRPC]
    public void GenerateDone()
    {
        Generated = true;
        SemiFunc.OnLevelGenDone();
        GameDirector.instance.SetStart();
    }
}

public sealed class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();

    private void Start()
    {
        LevelGenerator.Instance.LevelPathPoints.Add(this);
    }
}

public sealed class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public sealed class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public sealed class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

public sealed class StartRoom : MonoBehaviour
{
}

public sealed class Module : MonoBehaviour
{
}

public sealed class ExtractionPoint : MonoBehaviour
{
}

public sealed class ItemVolume : MonoBehaviour
{
}

public sealed class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public bool gameStarted;

    private void Awake()
    {
        instance = this;
    }

    public void SetStart()
    {
        gameStarted = true;
    }
}

public sealed class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public bool setupComplete;

    private void Awake()
    {
        instance = this;
    }

    public IEnumerator SetupHost()
    {
        yield return null;
        setupComplete = true;
    }
}

public sealed class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}

public sealed class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    private void Awake() => Instance = this;
    public void Setup() { }
}

public sealed class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    private void Awake() => Instance = this;
    public void Setup() { }
}

public sealed class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;
    private void Awake() => instance = this;
    public void Setup() { }
}

public sealed class ConstantMusic : MonoBehaviour
{
    public static ConstantMusic instance;
    private void Awake() => instance = this;
    public void Setup() { }
}

public sealed class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    private void Awake() => instance = this;
}

public sealed class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    private void Awake() => Instance = this;

    public void SetPlayerAim(Quaternion rotation, bool setSteps)
    {
        transform.rotation = rotation;
    }
}

public sealed class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject prefabTeleportEffect;
    private void Awake() => instance = this;
}

public sealed class TruckHealer : MonoBehaviour
{
    public enum State { Closed, Open, Healing, Done }

    public static TruckHealer instance;
    public State currentState;
    private void Awake() => instance = this;
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        health = Mathf.Max(0, health - damage);
    }

    public void Heal(int amount)
    {
        health = Mathf.Min(maxHealth, health + amount);
    }
}

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
}

public sealed class PlayerLocalCamera : MonoBehaviour
{
    public void Teleported()
    {
    }
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public Rigidbody rb;
    public bool spawned;
    public bool isDisabled;
    public bool deadSet;
    public bool finalHeal;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerLocalCamera localCamera;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        FinalHealCheck();
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        spawned = true;
    }

    /// <summary>Kills the avatar: it is marked dead and disabled.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
    }

    /// <summary>The game's own rule: once all extractions are done, heal in the truck, once a level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalHealCheck()
    {
        RoomVolumeCheck room = GetComponent<RoomVolumeCheck>();
        if (!finalHeal && RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted && room != null && room.inTruck)
        {
            FinalHeal();
        }
    }

    public void FinalHeal()
    {
        finalHeal = true;
        GetComponent<PlayerHealth>()?.Heal(25);
    }
}

public sealed class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    /// <summary>The head follows its dead avatar; a head whose avatar is gone throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (playerAvatar.deadSet)
        {
            transform.position = playerAvatar.transform.position;
        }
    }
}

public sealed class PlayerCollisionController : MonoBehaviour
{
    public bool falling;
    public void ResetFalling() => falling = false;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;
    public float InputDisableTimer;
    public float KinematicTimer;

    private void Awake()
    {
        instance = this;
        rb = gameObject.AddComponent<Rigidbody>();
        CollisionController = GetComponent<PlayerCollisionController>();
    }

    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);

    public void Kinematic(float time) => KinematicTimer = Mathf.Max(KinematicTimer, time);
}

public static class SemiFunc
{
    public enum itemVolume { small, medium, large, large_wide, large_high, huge, power_crystal, upgrade }

    private static int runCurrency;

    /// <summary>Stand-in: whether a text field (chat, a menu input) has the keyboard.</summary>
    public static bool textInputFocused;

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);
    public static int StatGetRunCurrency() => runCurrency;
    public static void StatSetRunCurrency(int value) => runCurrency = value;
    public static bool NoTextInputsActive() => !textInputFocused;

    /// <summary>Five frames a second at the fixed step.</summary>
    public static bool FPSImpulse5() => Time.frameCount % Mathf.Max(1, Mathf.RoundToInt(0.2f / Engine.FixedStep)) == 0;

    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    public static void CameraShakeDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax)
    {
    }

    public static void OnLevelGenDone()
    {
    }

    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    private static bool CurrentIs(Level level) => Current != null && Current == level;
    public static bool MenuLevel() => RunManager.instance != null && (CurrentIs(RunManager.instance.levelMainMenu) || CurrentIs(RunManager.instance.levelLobbyMenu) || CurrentIs(RunManager.instance.levelSplashScreen));
    public static bool RunIsLobby() => RunManager.instance != null && CurrentIs(RunManager.instance.levelLobby);
    public static bool RunIsLobbyMenu() => RunManager.instance != null && CurrentIs(RunManager.instance.levelLobbyMenu);
    public static bool RunIsTutorial() => RunManager.instance != null && CurrentIs(RunManager.instance.levelTutorial);
    public static bool RunIsArena() => RunManager.instance != null && CurrentIs(RunManager.instance.levelArena);
    public static bool RunIsShop() => RunManager.instance != null && CurrentIs(RunManager.instance.levelShop);
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.IsGameplayLevel(Current);
}
