using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Player = Photon.Realtime.Player;
using Random = System.Random;

namespace Repo2Mod;

internal static class Repo2MazeGeneration
{
    /// <summary>
    /// Spacing between neighbouring cell centres. Rooms are narrower than this, so CreateConnector
    /// bridges the gap: two 20-unit rooms leave 24 - 10 - 10 = 4 units, plus the overlap on both
    /// ends.
    /// </summary>
    private const float CellSize = 24f;
    private const float FloorThickness = 1f;
    private const float RoomHeight = 8f;
    /// <summary>
    /// Width of the gap CreateWall leaves in an open wall; it stays 7 whatever the room size, since
    /// the segments are offset by half of it.
    /// </summary>
    private const float DoorWidth = 7f;
    /// <summary>
    /// Corridor floor width; one unit wider than the door gap, so corridor walls sit just outside
    /// the door segments.
    /// </summary>
    private const float CorridorWidth = 8f;
    /// <summary>
    /// Added at each end of a corridor so it runs 0.6 into each room's wall. Two normal rooms: 24 -
    /// 10 - 10 + 1.2 = 5.2 long; normal to extraction: 24 - 10 - 12 + 1.2 = 3.2; two extraction
    /// rooms: 1.2.
    /// </summary>
    private const float CorridorOverlap = 0.6f;
    /// <summary>
    /// Side length of ordinary cells; also the room volume size used for the hub.
    /// </summary>
    private const float NormalRoomSize = 20f;
    /// <summary>
    /// Extraction cells are larger, which shortens their corridors.
    /// </summary>
    private const float ExtractionRoomSize = 24f;
    private const float HubRoomSize = 22f;

    /// <summary>
    /// Module field names that ConfigureModule sets to true on every generated module, right before
    /// SetupDone.
    /// </summary>
    private static readonly string[] ModuleChecklistFields =
    [
        "wallsInside",
        "wallsMap",
        "levelPointsEntrance",
        "levelPointsWaypoints",
        "levelPointsRoomVolume",
        "levelPointsNavmesh",
        "levelPointsConnected",
        "lightsMax",
        "lightsPrefab",
        "roomVolumeDoors",
        "roomVolumeHeight",
        "roomVolumeSpace",
        "navmeshConnected",
        "navmeshPitfalls",
        "valuablesAllTypes",
        "valuablesMaxed",
        "valuablesSwitch",
        "valuablesSwitchNavmesh",
        "valuablesTest",
        "ModulePropSwitchSetup",
        "ModulePropSwitchNavmesh"
    ];

    /// <summary>
    /// Depth at which the host spawns extraction prefabs. RehomeExtractionPoints finds them again
    /// by looking below y = -100, which also covers the start room at -180.
    /// </summary>
    private const float SupportStagingY = -240f;

    /// <summary>
    /// Entry coroutine run on every machine. The states set inside each wait loop keep the
    /// generator's State field reflecting the current phase while polling; the host branch does all
    /// item, valuable, enemy and completion work, and other clients only wait for Generated.
    /// </summary>
    public static IEnumerator Generate(LevelGenerator generator)
    {
        var runtime = Repo2Runtime.Instance;
        yield return new WaitForSeconds(0.2f);

        // Singleplayer has no one to report readiness, so the flag is forced on and the loop below
        // exits at once.
        if (!SemiFunc.IsMultiplayer())
        {
            SetGeneratorField(generator, "AllPlayersReady", true);
        }

        // Held at Wait, re-checked every 0.1 s, until AllPlayersReady is set.
        while (!GetGeneratorField(generator, "AllPlayersReady", false))
        {
            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Wait);
            yield return new WaitForSeconds(0.1f);
        }

        // Counters from a previous run must be cleared before any wait loop below compares them
        // with player counts, otherwise stale values such as ModulesReadyPlayers or playerSpawned
        // could end those loops early.
        ResetGenerator(generator);
        EnsureParents(generator);

        // The generator gets a recoloured clone of the current level; the untouched original is
        // recorded as the run's previous level.
        var baseLevel = RunManager.instance.levelCurrent;
        SetGeneratorField(generator, "Level", CreateRepo2Level(baseLevel));
        Repo2Reflect.SetField(RunManager.instance, "levelPrevious", baseLevel);

        // Every machine waits for the same seed. BuildBlueprint depends only on it and on
        // levelsCompleted, so each client derives an identical maze locally and no geometry needs
        // to be sent over the network.
        yield return runtime.WaitForSharedSeed();

        var seed = runtime.CurrentRunSeed;
        var blueprint = BuildBlueprint(seed);
        runtime.BeginRun(blueprint.SectorName, seed, blueprint.Width, blueprint.Height);
        SetGeneratorField(generator, "LevelWidth", blueprint.Width);
        SetGeneratorField(generator, "LevelHeight", blueprint.Height);
        // Module count is every grid cell plus one per extraction cell plus one; a 5x5 maze with 2
        // extraction cells gives 25 + 2 + 1 = 28.
        SetGeneratorField(generator, "ModuleAmount", blueprint.Width * blueprint.Height + blueprint.ExtractionCells.Count + 1);

        // Extraction and valuable bookkeeping is cleared before anything is spawned, so the
        // directors start this level with empty lists and zero counts.
        ResetRoundDirector();
        ResetValuableDirector();

        // Only the host spawns the support prefabs; in network mode SpawnSupportPrefab uses room
        // objects, which then appear on the other clients.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Repo2Plugin.Log.LogInfo($"Repo 2 generation started for seed {seed} with maze {blueprint.Width}x{blueprint.Height}.");
            SpawnSupportPrefabs(generator, blueprint);
        }

        // Geometry is built on every machine from the shared blueprint, not instantiated over the
        // network.
        BuildMazeLocal(generator, blueprint, seed);

        if (SemiFunc.IsMultiplayer())
        {
            // Buffered to all, so the ready report also reaches players whose messages arrive
            // late; the loop below waits until ModulesReadyPlayers reaches the room's player
            // count.
            GetGeneratorPhotonView(generator).RPC("ModulesReadyRPC", RpcTarget.AllBuffered);
        }

        while (SemiFunc.IsMultiplayer() && GetGeneratorField(generator, "ModulesReadyPlayers", 0) < PhotonNetwork.CurrentRoom.PlayerCount)
        {
            SetGeneratorField(generator, "State", LevelGenerator.LevelState.ModuleSetup);
            yield return new WaitForSeconds(0.1f);
        }

        // Waits until the host's staged start room and extraction points exist on this machine;
        // RehomeExtractionPoints below needs them present.
        yield return WaitForSupportObjects(GetGeneratorField(generator, "Level", null as Level), blueprint.ExtractionCells.Count);
        // Removes the staged start room's item volumes, leaving the ones CreateStartHub placed in
        // the hub for item setup.
        SanitizeSupportStartRoom();

        // Must follow BuildMazeLocal, which sets each cell's RootObject, and
        // WaitForSupportObjects, which ensures the points exist.
        RehomeExtractionPoints(blueprint, generator);

        // Runs after all geometry exists so the downward raycasts have floors to hit.
        SnapLevelPointsToFloor();
        SetGeneratorField(generator, "State", LevelGenerator.LevelState.Level);

        EnvironmentDirector.Instance.Setup();
        PostProcessing.Instance.Setup();
        LevelMusic.instance.Setup();
        ConstantMusic.instance.Setup();

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Waits until something else fills LevelPathPoints; ResetGenerator cleared it earlier,
            // so an empty list means this level's points are not registered yet.
            while (GetGeneratorList<LevelPoint>(generator, "LevelPathPoints").Count == 0)
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.LevelPoints);
                yield return new WaitForSeconds(0.1f);
            }

            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Items);

            // In multiplayer ItemSetup goes out as a buffered RPC to everyone; singleplayer calls
            // it directly.
            if (SemiFunc.IsMultiplayer())
            {
                GetGeneratorPhotonView(generator).RPC("ItemSetup", RpcTarget.AllBuffered);
            }
            else
            {
                Repo2Reflect.TryInvokeMethod(generator, "ItemSetup");
            }

            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Valuable);
            // These counters are reset again right before SetupHost so its own progress tracking
            // starts from zero.
            Repo2Reflect.SetField(ValuableDirector.instance, "setupComplete", false);
            Repo2Reflect.SetField(ValuableDirector.instance, "valuableSpawnPlayerReady", 0);
            Repo2Reflect.SetField(ValuableDirector.instance, "switchSetupPlayerReady", 0);

            // SetupHost is invoked by name; when it hands back a coroutine it is run on the
            // ValuableDirector and awaited, and the loop below still polls setupComplete in case
            // setup finishes later or elsewhere.
            if (Repo2Reflect.TryInvokeMethod(ValuableDirector.instance, "SetupHost", out IEnumerator valuableSetup) && valuableSetup != null)
            {
                yield return ValuableDirector.instance.StartCoroutine(valuableSetup);
            }

            while (!Repo2Reflect.GetField(ValuableDirector.instance, "setupComplete", false))
            {
                yield return new WaitForSeconds(0.1f);
            }

            // Extra valuables go in after the regular setup has finished, on top of what SetupHost
            // spawned.
            SpawnBonusValuables(generator, blueprint, seed);

            Repo2Reflect.TryInvokeMethod(generator, "NavMeshSetup");
            yield return null;

            // Player spawning needs a non-empty player list, so the host stalls here in the
            // TruckScrew state until one exists.
            while (GameDirector.instance.PlayerList.Count == 0)
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.TruckScrew);
                yield return new WaitForSeconds(0.1f);
            }

            Repo2Reflect.TryInvokeMethod(generator, "PlayerSpawn");
            yield return null;

            // Waits until the generator's playerSpawned count catches up with every listed player.
            while (GetGeneratorField(generator, "playerSpawned", 0) < GameDirector.instance.PlayerList.Count)
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.SpawnPlayers);
                yield return new WaitForSeconds(0.1f);
            }

            var currentLevel = GetGeneratorField(generator, "Level", null as Level);
            // CreateRepo2Level sets HasEnemies on the cloned level, so this branch runs unless
            // that field cannot be read.
            if (currentLevel != null && Repo2Reflect.GetField(currentLevel, "HasEnemies", false))
            {
                if (Repo2Reflect.TryInvokeMethod(generator, "EnemySetup", out IEnumerator enemyRoutine) && enemyRoutine != null)
                {
                    yield return generator.StartCoroutine(enemyRoutine);
                }

                if (SemiFunc.IsMultiplayer())
                {
                    while (!GetGeneratorField(generator, "EnemyReady", false))
                    {
                        SetGeneratorField(generator, "State", LevelGenerator.LevelState.Enemy);
                        // Enemy setup finishes once every player in the room has reported ready,
                        // or immediately when there is nothing to spawn; the host then broadcasts
                        // readiness and sets the flag that ends the loop.
                        if (GetGeneratorField(generator, "EnemyReadyPlayers", 0) >= PhotonNetwork.CurrentRoom.PlayerCount ||
                            GetGeneratorField(generator, "EnemiesSpawnTarget", 0) <= 0)
                        {
                            GetGeneratorPhotonView(generator).RPC("EnemyReadyAllRPC", RpcTarget.AllBuffered);
                            SetGeneratorField(generator, "EnemyReady", true);
                        }

                        yield return new WaitForSeconds(0.1f);
                    }
                }
                else
                {
                    // Singleplayer waits until the spawned count reaches the target; a target of
                    // zero ends the loop at once.
                    while (GetGeneratorField(generator, "EnemiesSpawned", 0) < GetGeneratorField(generator, "EnemiesSpawnTarget", 0))
                    {
                        SetGeneratorField(generator, "State", LevelGenerator.LevelState.Enemy);
                        yield return new WaitForSeconds(0.1f);
                    }
                }
            }

            // Multiplayer completion goes through the buffered GenerateDone RPC so every client
            // runs it; singleplayer completes locally with a fallback path.
            SetGeneratorField(generator, "State", LevelGenerator.LevelState.GenerateDone);
            if (SemiFunc.IsMultiplayer())
            {
                GetGeneratorPhotonView(generator).RPC("GenerateDone", RpcTarget.AllBuffered);
            }
            else
            {
                CompleteGeneration(generator);
            }

            // Run only on the host, after completion has been triggered.
            Repo2Reflect.TryInvokeMethod(SessionManager.instance, "CrownPlayer");
        }
        else
        {
            // Non-host clients do no setup of their own and just poll until Generated becomes true
            // on this machine.
            while (!GetGeneratorField(generator, "Generated", false))
            {
                yield return new WaitForSeconds(0.1f);
            }
        }
    }

    /// <summary>
    /// Clears every counter, flag and list that the wait loops in Generate compare against, so each
    /// run starts from zero players ready, zero enemies and no path points.
    /// </summary>
    private static void ResetGenerator(LevelGenerator generator)
    {
        SetGeneratorField(generator, "Generated", false);
        SetGeneratorField(generator, "ModulesSpawned", 0);
        SetGeneratorField(generator, "ModulesReadyPlayers", 0);
        GetGeneratorList<Player>(generator, "ModulesReadyPlayerList").Clear();
        SetGeneratorField(generator, "EnemiesSpawned", 0);
        SetGeneratorField(generator, "EnemiesSpawnTarget", 0);
        SetGeneratorField(generator, "EnemyReadyPlayers", 0);
        GetGeneratorList<Player>(generator, "EnemyReadyPlayerList").Clear();
        SetGeneratorField(generator, "EnemyReady", false);
        SetGeneratorField(generator, "playerSpawned", 0);
        SetGeneratorField(generator, "waitingForSubCoroutine", false);
        GetGeneratorList<LevelPoint>(generator, "LevelPathPoints").Clear();
        SetGeneratorField(generator, "LevelPathTruck", null as LevelPoint);
    }

    /// <summary>
    /// Prefers the generator's own GenerateDone. If it cannot be invoked, the level-done hook and
    /// the game director's start are called directly and Generated is set so waiting code sees
    /// completion.
    /// </summary>
    private static void CompleteGeneration(LevelGenerator generator)
    {
        if (Repo2Reflect.TryInvokeMethod(generator, "GenerateDone"))
        {
            return;
        }

        Repo2Plugin.Log.LogWarning("Repo 2 fell back to manual GenerateDone completion.");
        SemiFunc.OnLevelGenDone();
        Repo2Reflect.TryInvokeMethod(GameDirector.instance, "SetStart");
        SetGeneratorField(generator, "Generated", true);
    }

    /// <summary>
    /// Makes sure the level, enemy and item containers exist and hang under the generator before
    /// anything is spawned into them.
    /// </summary>
    private static void EnsureParents(LevelGenerator generator)
    {
        GetOrCreateGeneratorParent(generator, "LevelParent", "Level");
        GetOrCreateGeneratorParent(generator, "EnemyParent", "Enemies");
        GetOrCreateGeneratorParent(generator, "ItemParent", "Items");
    }

    /// <summary>
    /// Does nothing when no RoundDirector exists; otherwise zeroes extraction counts, clears the
    /// current point and empties the point list so the rehomed points of this level are the only
    /// ones fetched.
    /// </summary>
    private static void ResetRoundDirector()
    {
        if (RoundDirector.instance == null)
        {
            return;
        }

        Repo2Reflect.SetField(RoundDirector.instance, "extractionPoints", 0);
        Repo2Reflect.SetField(RoundDirector.instance, "extractionPointsCompleted", 0);
        Repo2Reflect.SetField(RoundDirector.instance, "extractionPointSurplus", 0);
        Repo2Reflect.SetField(RoundDirector.instance, "extractionPointActive", false);
        Repo2Reflect.SetField(RoundDirector.instance, "extractionPointCurrent", null as ExtractionPoint);
        Repo2Reflect.GetOrCreateList<GameObject>(RoundDirector.instance, "extractionPointList").Clear();
        Repo2Reflect.SetField(RoundDirector.instance, "extractionPointsFetched", false);
        Repo2Reflect.SetField(RoundDirector.instance, "allExtractionPointsCompleted", false);
    }

    /// <summary>
    /// Does nothing when no ValuableDirector exists. The target amount is set to -1 while the other
    /// counts and flags go to zero or false.
    /// </summary>
    private static void ResetValuableDirector()
    {
        if (ValuableDirector.instance == null)
        {
            return;
        }

        Repo2Reflect.SetField(ValuableDirector.instance, "setupComplete", false);
        Repo2Reflect.SetField(ValuableDirector.instance, "valuablesSpawned", false);
        Repo2Reflect.SetField(ValuableDirector.instance, "valuableSpawnPlayerReady", 0);
        Repo2Reflect.SetField(ValuableDirector.instance, "switchSetupPlayerReady", 0);
        Repo2Reflect.SetField(ValuableDirector.instance, "valuableSpawnAmount", 0);
        Repo2Reflect.SetField(ValuableDirector.instance, "valuableTargetAmount", -1);
    }

    /// <summary>
    /// Clones the level asset so the new fog, ambient, colour grading, bloom and vignette values
    /// apply to this run only and the base level keeps its settings. The narrative name falls back
    /// to the asset name when the field is missing.
    /// </summary>
    private static Level CreateRepo2Level(Level baseLevel)
    {
        var level = Object.Instantiate(baseLevel);
        level.name = baseLevel.name + " [Repo2]";
        var narrativeName = Repo2Reflect.GetField(baseLevel, "NarrativeName", baseLevel.name);
        Repo2Reflect.SetField(level, "NarrativeName", $"REPO 2 // {narrativeName}");
        Repo2Reflect.SetField(level, "FogColor", new Color(0.03f, 0.05f, 0.08f));
        Repo2Reflect.SetField(level, "FogStartDistance", 0f);
        Repo2Reflect.SetField(level, "FogEndDistance", 30f);
        Repo2Reflect.SetField(level, "AmbientColor", new Color(0.02f, 0.04f, 0.08f));
        Repo2Reflect.SetField(level, "AmbientColorAdaptation", new Color(0.12f, 0.2f, 0.3f));
        Repo2Reflect.SetField(level, "ColorTemperature", -6f);
        Repo2Reflect.SetField(level, "ColorFilter", new Color(0.72f, 0.88f, 1f));
        Repo2Reflect.SetField(level, "BloomIntensity", 3.5f);
        Repo2Reflect.SetField(level, "BloomThreshold", 0.92f);
        Repo2Reflect.SetField(level, "VignetteColor", new Color(0f, 0f, 0f, 0.2f));
        Repo2Reflect.SetField(level, "VignetteIntensity", 0.34f);
        Repo2Reflect.SetField(level, "VignetteSmoothness", 0.82f);
        Repo2Reflect.SetField(level, "HasEnemies", true);
        return level;
    }

    /// <summary>
    /// Derives the whole maze from the seed and the run depth alone, with no scene access besides
    /// reading levelsCompleted and the runtime's portal and hazard counts, so every client computes
    /// the same layout when those agree.
    /// </summary>
    private static MazeBlueprint BuildBlueprint(int seed)
    {
        // Run depth is levels completed, floored at zero and treated as zero when no RunManager
        // exists.
        var runDepth = Mathf.Max(0, RunManager.instance != null ? Repo2Reflect.GetField(RunManager.instance, "levelsCompleted", 0) : 0);
        // Grows one step every two levels: depth 0 or 1 gives 5x5, depth 2 gives 6x6, and depth 6
        // or more is capped at 8x8. The lower clamp of 4 is never reached because depth cannot go
        // below zero.
        var width = Mathf.Clamp(5 + runDepth / 2, 4, 8);
        var height = width;
        var random = new Random(seed);

        var cells = new MazeCell[width, height];
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                cells[x, y] = new MazeCell(x, y);
            }
        }

        // Start is the middle column of the bottom row; GetWorldPosition puts row 0 one cell north
        // of the hub at the origin.
        var startCell = cells[width / 2, 0];
        var visited = new bool[width, height];
        var stack = new Stack<MazeCell>();
        stack.Push(startCell);
        visited[startCell.X, startCell.Y] = true;

        // Depth-first backtracking carve: from the cell on top of the stack, link to a random
        // unvisited neighbour and push it, or pop when none is left. Every cell ends up visited,
        // so the carved links form a spanning tree and all cells are reachable from the start.
        while (stack.Count > 0)
        {
            var current = stack.Peek();
            var options = new List<(MazeCell cell, Direction direction)>();
            foreach (var (neighbor, direction) in GetNeighborDirections(cells, current))
            {
                if (!visited[neighbor.X, neighbor.Y])
                {
                    options.Add((neighbor, direction));
                }
            }

            if (options.Count == 0)
            {
                stack.Pop();
                continue;
            }

            var (nextCell, carveDirection) = options[random.Next(options.Count)];
            ConnectCells(current, nextCell, carveDirection);
            visited[nextCell.X, nextCell.Y] = true;
            stack.Push(nextCell);
        }

        // Adds extra links to create loops: a 5x5 maze gets max(2, 25 / 6) = 4 attempts and an 8x8
        // gets 10. An attempt that lands on a cell with every side already open adds nothing.
        var cycleAttempts = Mathf.Max(2, (width * height) / 6);
        for (var attempt = 0; attempt < cycleAttempts; attempt++)
        {
            var cell = cells[random.Next(width), random.Next(height)];
            var options = GetNeighborDirections(cells, cell).Where(pair => !IsConnected(cell, pair.direction)).ToList();
            if (options.Count == 0)
            {
                continue;
            }

            var (neighbor, direction) = options[random.Next(options.Count)];
            ConnectCells(cell, neighbor, direction);
        }

        var distances = ComputeDistances(cells, startCell);
        // All cells are in the distance map because the carve reached every cell; sorting by
        // descending path length puts the farthest cells first.
        var orderedCells = distances
            .OrderByDescending(pair => pair.Value)
            .Select(pair => pair.Key)
            .ToList();

        // Extraction count grows one every three levels, from 2 up to at most 4 and at most one
        // per five cells: a 5x5 maze allows min(4, 5) = 4, so depth 0 gives 2 and depth 6 gives 4.
        var extractionTarget = Mathf.Clamp(2 + runDepth / 3, 2, Mathf.Min(4, width * height / 5));
        // The farthest cells by path length from the start become extraction cells.
        var extractionCells = orderedCells
            .Where(cell => cell != startCell)
            .Take(extractionTarget)
            .ToList();

        foreach (var extractionCell in extractionCells)
        {
            extractionCell.IsExtraction = true;
        }

        // Portal endpoints are drawn only from ordinary cells more than two steps from the start,
        // shuffled with the same seeded random.
        var normalCells = orderedCells
            .Where(cell => cell != startCell && !cell.IsExtraction && distances[cell] > 2)
            .ToList();
        Shuffle(normalCells, random);

        // Pair count is capped by half the available cells, so each portal cell belongs to exactly
        // one pair; a non-positive request makes no pairs.
        var desiredPortalPairs = Mathf.Min(Repo2Runtime.Instance.ResolvePortalPairs(), normalCells.Count / 2);
        var portalPairs = new List<(MazeCell a, MazeCell b)>();
        for (var index = 0; index < desiredPortalPairs * 2; index += 2)
        {
            var portalA = normalCells[index];
            var portalB = normalCells[index + 1];
            portalA.PortalTarget = portalB;
            portalB.PortalTarget = portalA;
            portalPairs.Add((portalA, portalB));
        }

        // Hazard cells may be any cell other than the start, extraction and portal cells,
        // including ones near the start.
        var hazardCandidates = orderedCells
            .Where(cell => cell != startCell && !cell.IsExtraction && cell.PortalTarget == null)
            .ToList();
        Shuffle(hazardCandidates, random);

        var hazardCount = Mathf.Min(Repo2Runtime.Instance.ResolveHazardCount(), hazardCandidates.Count);
        // Sentinels and mines each take a third of the hazards but at least 2, drones get the
        // remainder but at least 1. With 9 hazards that is 3, 3 and 3; with 4 it is 2, 2 and a
        // drone that never gets placed because the loop stops at index 4.
        var sentinelCount = Mathf.Max(2, hazardCount / 3);
        var mineCount = Mathf.Max(2, hazardCount / 3);
        var droneCount = Mathf.Max(1, hazardCount - sentinelCount - mineCount);

        // Candidates are assigned in order, sentinels first, then mines, then drones, so each cell
        // gets at most one hazard and small counts go mostly to sentinels.
        for (var index = 0; index < hazardCandidates.Count && index < hazardCount; index++)
        {
            if (index < sentinelCount)
            {
                hazardCandidates[index].HasSentinel = true;
            }
            else if (index < sentinelCount + mineCount)
            {
                hazardCandidates[index].HasMine = true;
            }
            else if (index < sentinelCount + mineCount + droneCount)
            {
                hazardCandidates[index].HasDrone = true;
            }
        }

        var blueprint = new MazeBlueprint
        {
            Width = width,
            Height = height,
            SectorName = GenerateSectorName(seed),
            Cells = cells,
            StartCell = startCell,
            ExtractionCells = extractionCells,
            PortalPairs = portalPairs
        };

        // Second pass ties each cell back to the finished blueprint and fixes its world position.
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                var cell = cells[x, y];
                cell.Blueprint = blueprint;
                cell.WorldPosition = GetWorldPosition(cell.X, cell.Y, width);
                // Extraction cells are opened on every side that stays inside the grid. This
                // happens after distances and role selection, so these extra openings do not
                // change which cells were chosen; the neighbour's own side flag is left as carved.
                if (cell.IsExtraction)
                {
                    cell.North = cell.Y + 1 < height;
                    cell.East = cell.X + 1 < width;
                    cell.South = cell.Y > 0;
                    cell.West = cell.X > 0;
                }
            }
        }

        return blueprint;
    }

    /// <summary>
    /// Breadth-first search over carved links only, so each value is the shortest path length in
    /// steps from the start, which maps to 0.
    /// </summary>
    private static Dictionary<MazeCell, int> ComputeDistances(MazeCell[,] cells, MazeCell startCell)
    {
        var distances = new Dictionary<MazeCell, int> { [startCell] = 0 };
        var queue = new Queue<MazeCell>();
        queue.Enqueue(startCell);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var neighbor in GetConnectedNeighbors(cells, current))
            {
                if (distances.ContainsKey(neighbor))
                {
                    continue;
                }

                distances[neighbor] = distances[current] + 1;
                queue.Enqueue(neighbor);
            }
        }

        return distances;
    }

    /// <summary>
    /// Host-only staging: the first valid start room prefab is placed at y = -180 and one
    /// extraction prefab per extraction cell at y = -240, spaced 48 units along x. With 3
    /// extraction cells and 2 prefabs, prefabs 0, 1 and 0 land at x = 0, 48 and 96.
    /// </summary>
    private static void SpawnSupportPrefabs(LevelGenerator generator, MazeBlueprint blueprint)
    {
        var level = GetGeneratorField(generator, "Level", null as Level);
        var startRooms = Repo2Reflect.GetField(level, "StartRooms", new List<PrefabRef>());
        var startRoom = startRooms.FirstOrDefault(prefab => prefab != null && prefab.IsValid());
        if (startRoom != null)
        {
            SpawnSupportPrefab(startRoom, new Vector3(0f, -180f, 0f), generator);
        }

        var extractionPrefabs = GetExtractionPrefabs(level);
        // Without extraction prefabs the staging stops here; WaitForSupportObjects then does not
        // wait for extraction points either.
        if (extractionPrefabs.Count == 0)
        {
            Repo2Plugin.Log.LogWarning("No extraction prefabs were available for the current level.");
            return;
        }

        for (var index = 0; index < blueprint.ExtractionCells.Count; index++)
        {
            var prefab = extractionPrefabs[index % extractionPrefabs.Count];
            SpawnSupportPrefab(prefab, new Vector3(index * 48f, SupportStagingY, 0f), generator);
        }
    }

    /// <summary>
    /// In network mode the prefab is created as a room object from its resource path so all clients
    /// receive it; otherwise it is a plain local instance. Either way it is parented under the
    /// level container with its world position kept.
    /// </summary>
    private static void SpawnSupportPrefab(PrefabRef prefab, Vector3 position, LevelGenerator generator)
    {
        var instance = GameManager.instance.gameMode == 1
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.identity, 0)
            : Object.Instantiate(prefab.Prefab, position, Quaternion.identity);
        instance.transform.SetParent(GetOrCreateGeneratorParent(generator, "LevelParent", "Level").transform, true);
    }

    /// <summary>
    /// Concatenates the valid entries of the three extraction module lists in order, keeping
    /// duplicates; SpawnSupportPrefabs cycles through the result by index.
    /// </summary>
    private static List<PrefabRef> GetExtractionPrefabs(Level level)
    {
        var prefabs = new List<PrefabRef>();
        void AddValid(List<PrefabRef> source)
        {
            foreach (var prefab in source)
            {
                if (prefab != null && prefab.IsValid())
                {
                    prefabs.Add(prefab);
                }
            }
        }

        AddValid(Repo2Reflect.GetField(level, "ModulesExtraction1", new List<PrefabRef>()));
        AddValid(Repo2Reflect.GetField(level, "ModulesExtraction2", new List<PrefabRef>()));
        AddValid(Repo2Reflect.GetField(level, "ModulesExtraction3", new List<PrefabRef>()));
        return prefabs;
    }

    /// <summary>
    /// Polls every 0.1 s with no timeout. FindObjectsOfType with true also counts inactive objects,
    /// and the extraction check counts every ExtractionPoint in the scene against the number of
    /// extraction cells.
    /// </summary>
    private static IEnumerator WaitForSupportObjects(Level level, int extractionCount)
    {
        // Only what SpawnSupportPrefabs could spawn from the level's valid prefabs is waited for.
        var startRoomExpected = Repo2Reflect.GetField(level, "StartRooms", new List<PrefabRef>()).Any(prefab => prefab != null && prefab.IsValid());
        var extractionExpected = GetExtractionPrefabs(level).Count > 0;
        while (startRoomExpected && Object.FindObjectsOfType<StartRoom>(true).Length == 0)
        {
            yield return new WaitForSeconds(0.1f);
        }

        while (extractionExpected && Object.FindObjectsOfType<ExtractionPoint>(true).Length < extractionCount)
        {
            yield return new WaitForSeconds(0.1f);
        }
    }

    private static void SanitizeSupportStartRoom()
    {
        // Only the first StartRoom found is handled; all item volumes beneath it, active or not,
        // are destroyed.
        var startRoom = Object.FindObjectOfType<StartRoom>(true);
        if (startRoom == null)
        {
            return;
        }

        foreach (var itemVolume in startRoom.GetComponentsInChildren<ItemVolume>(true))
        {
            Object.Destroy(itemVolume.gameObject);
        }
    }

    /// <summary>
    /// Builds the maze on every machine from the blueprint. Any earlier active root named "Repo2
    /// Generated" is destroyed; that destruction is deferred to the end of the frame, so the old
    /// and new roots briefly coexist.
    /// </summary>
    private static void BuildMazeLocal(LevelGenerator generator, MazeBlueprint blueprint, int seed)
    {
        Repo2MaterialLibrary.Initialize();
        var generatedRoot = GameObject.Find("Repo2 Generated");
        if (generatedRoot != null)
        {
            Object.Destroy(generatedRoot);
        }

        var rootObject = new GameObject("Repo2 Generated");
        rootObject.transform.SetParent(GetOrCreateGeneratorParent(generator, "LevelParent", "Level").transform, false);
        var runController = rootObject.AddComponent<Repo2RunController>();
        runController.SectorName = blueprint.SectorName;
        runController.Seed = seed;

        // Holds one key per corridor already built, shared by both linking passes below so a pair
        // of cells never gets two corridors.
        var corridorKeys = new HashSet<string>();
        var startHub = CreateStartHub(rootObject.transform, blueprint.StartCell);
        foreach (var cell in blueprint.Cells)
        {
            CreateCell(rootObject.transform, cell, blueprint.Width, blueprint.Height, seed);
        }

        // The hub and the start cell are linked both in the level point graph and with a corridor.
        ConnectPoints(startHub, blueprint.StartCell.Point);
        CreateConnector(rootObject.transform, Vector3.zero, HubRoomSize, blueprint.StartCell.WorldPosition, GetRoomSize(blueprint.StartCell));

        foreach (var cell in blueprint.Cells)
        {
            // Carved links are walked from both cells of a pair, so the ordering test below keeps
            // just one visit per pair.
            foreach (var neighbor in GetConnectedNeighbors(blueprint.Cells, cell))
            {
                // Link each pair once, from the cell with the smaller coordinates.
                bool shouldConnect = (cell.X < neighbor.X) || (cell.X == neighbor.X && cell.Y < neighbor.Y);
                if (!shouldConnect)
                {
                    continue;
                }

                ConnectPoints(cell.Point, neighbor.Point);
                CreateConnectorOnce(rootObject.transform, cell, neighbor, corridorKeys);
            }

            // Extraction cells are linked to every in-grid neighbour, carved or not; pairs already
            // handled above are skipped by the corridor key and by ConnectPoints' duplicate check.
            if (!cell.IsExtraction)
            {
                continue;
            }

            foreach (var (neighbor, _) in GetNeighborDirections(blueprint.Cells, cell))
            {
                ConnectPoints(cell.Point, neighbor.Point);
                CreateConnectorOnce(rootObject.transform, cell, neighbor, corridorKeys);
            }
        }

        // Portals are added last because they attach to each cell's RootObject, which CreateCell
        // sets.
        foreach (var (portalA, portalB) in blueprint.PortalPairs)
        {
            CreatePortalPair(portalA, portalB);
        }
    }

    /// <summary>
    /// The hub sits at the origin with only its north side open toward the start cell. Its room
    /// volume is flagged as truck and uses the 20-unit normal size inside the 22-unit hub. Its
    /// level point, also flagged as truck, is returned so it can be linked to the start cell.
    /// </summary>
    private static LevelPoint CreateStartHub(Transform parent, MazeCell startCell)
    {
        var hubRoot = CreateModuleRoot(
            "Repo2 Start Hub",
            parent,
            Vector3.zero,
            startRoom: true,
            top: true,
            right: false,
            bottom: false,
            left: false,
            first: true,
            gridX: startCell.X,
            gridY: startCell.Y);

        CreateRoomShell(
            hubRoot.transform,
            northOpen: true,
            eastOpen: false,
            southOpen: false,
            westOpen: false,
            extractionCell: false,
            roomSize: HubRoomSize);
        CreateReactorPillars(hubRoot.transform, 18f, 5);
        CreateRoomLighting(hubRoot.transform, HubRoomSize, new Color(0.45f, 0.75f, 1f), 1.7f);

        var roomVolume = CreateRoomVolume(hubRoot.transform, "Repo2 Hub Volume", new Vector3(NormalRoomSize, RoomHeight, NormalRoomSize), true, false);
        var levelPoint = CreateLevelPoint(hubRoot.transform, "Repo2 Hub Point", Vector3.zero, true);
        Repo2Reflect.SetField(levelPoint, "Room", roomVolume);

        CreateSpawnPoints(hubRoot.transform);
        CreateItemVolumes(hubRoot.transform);
        CreateHubSign(hubRoot.transform);
        return levelPoint;
    }

    /// <summary>
    /// Builds one cell's module, shell, lights, room volume, level point, valuable volumes and
    /// hazard. The start cell always opens south toward the hub, and extraction cells open on every
    /// side that stays inside the grid.
    /// </summary>
    private static void CreateCell(Transform parent, MazeCell cell, int width, int height, int seed)
    {
        var northOpen = cell.IsExtraction ? cell.Y + 1 < height : cell.North;
        var eastOpen = cell.IsExtraction ? cell.X + 1 < width : cell.East;
        var southOpen = cell == cell.Blueprint.StartCell || (cell.IsExtraction ? cell.Y > 0 : cell.South);
        var westOpen = cell.IsExtraction ? cell.X > 0 : cell.West;
        var isStart = cell == cell.Blueprint.StartCell;
        var roomSize = GetRoomSize(cell);
        var cellRoot = CreateModuleRoot(
            $"Repo2 Cell {cell.X}-{cell.Y}",
            parent,
            cell.WorldPosition,
            startRoom: false,
            top: northOpen,
            right: eastOpen,
            bottom: southOpen,
            left: westOpen,
            first: isStart,
            gridX: cell.X,
            gridY: cell.Y);
        // Stored for later stages: portals, extraction rehoming and bonus valuables all parent to
        // or position from this root.
        cell.RootObject = cellRoot;

        CreateRoomShell(
            cellRoot.transform,
            northOpen: northOpen,
            eastOpen: eastOpen,
            southOpen: southOpen,
            westOpen: westOpen,
            extractionCell: cell.IsExtraction,
            roomSize: roomSize);
        CreateReactorPillars(cellRoot.transform, cell.IsExtraction ? NormalRoomSize : 16f, cell.IsExtraction ? 6 : 4);
        CreateRoomLighting(
            cellRoot.transform,
            roomSize,
            cell.IsExtraction ? new Color(1f, 0.55f, 0.24f) : new Color(0.28f, 0.55f, 0.95f),
            cell.IsExtraction ? 1.5f : 1.15f);

        // Room volume is 2 units smaller than the room on each horizontal axis so it stays inside
        // the walls.
        var roomVolume = CreateRoomVolume(cellRoot.transform, $"Repo2 Room Volume {cell.X}-{cell.Y}", new Vector3(roomSize - 2f, RoomHeight, roomSize - 2f), false, cell.IsExtraction);
        var levelPoint = CreateLevelPoint(cellRoot.transform, $"Repo2 Level Point {cell.X}-{cell.Y}", Vector3.zero, false);
        Repo2Reflect.SetField(levelPoint, "Room", roomVolume);
        cell.Point = levelPoint;

        // Extraction cells get no valuable volumes.
        if (!cell.IsExtraction)
        {
            CreateValuableVolumes(cellRoot.transform, cell, seed);
        }

        if (cell.HasSentinel)
        {
            CreatePulseSentinel(cellRoot.transform);
        }

        if (cell.HasMine)
        {
            CreateGlitchMine(cellRoot.transform);
        }

        if (cell.HasDrone)
        {
            CreateHunterDrone(cellRoot.transform);
        }
    }

    /// <summary>
    /// Module roots are positioned in world space, on layer 0, with a PhotonView whose observed
    /// list is emptied and a Module whose grid coordinates, open sides and setup flags are filled
    /// by reflection.
    /// </summary>
    private static GameObject CreateModuleRoot(string name, Transform parent, Vector3 position, bool startRoom, bool top, bool right, bool bottom, bool left, bool first, int gridX, int gridY)
    {
        var moduleRoot = new GameObject(name);
        moduleRoot.transform.SetParent(parent, false);
        moduleRoot.transform.position = position;
        moduleRoot.layer = 0;

        var photonView = moduleRoot.AddComponent<PhotonView>();
        EnsurePhotonViewObservedComponents(photonView);
        var module = moduleRoot.AddComponent<Module>();
        ConfigureModule(module, photonView, startRoom, top, right, bottom, left, first, gridX, gridY);
        return moduleRoot;
    }

    /// <summary>
    /// Tries three member names in turn. The first matching field gets a new list if it is null and
    /// is then cleared; a matching readable property is cleared the same way, but a null
    /// non-writable property moves on to the next name. If nothing matches, the view is left
    /// unchanged.
    /// </summary>
    private static void EnsurePhotonViewObservedComponents(PhotonView photonView)
    {
        var type = photonView.GetType();
        var candidateFields = new[] { "ObservedComponents", "observedComponents", "<ObservedComponents>k__BackingField" };
        foreach (var fieldName in candidateFields)
        {
            var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                var fieldList = field.GetValue(photonView) as System.Collections.IList;
                if (fieldList == null)
                {
                    field.SetValue(photonView, new List<Component>());
                    fieldList = field.GetValue(photonView) as System.Collections.IList;
                }

                fieldList?.Clear();
                return;
            }

            var property = type.GetProperty(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property == null || !property.CanRead)
            {
                continue;
            }

            var current = property.GetValue(photonView) as System.Collections.IList;
            if (current == null)
            {
                if (!property.CanWrite)
                {
                    continue;
                }

                current = new List<Component>();
                property.SetValue(photonView, current);
            }

            current.Clear();
            return;
        }
    }

    /// <summary>
    /// Every checklist field and SetupDone are set to true so the module reports its setup as
    /// finished.
    /// </summary>
    private static void ConfigureModule(Module module, PhotonView photonView, bool startRoom, bool top, bool right, bool bottom, bool left, bool first, int gridX, int gridY)
    {
        Repo2Reflect.SetField(module, "photonView", photonView);
        Repo2Reflect.SetField(module, "GridX", gridX);
        Repo2Reflect.SetField(module, "GridY", gridY);
        Repo2Reflect.SetField(module, "StartRoom", startRoom);
        Repo2Reflect.SetField(module, "ConnectingTop", top);
        Repo2Reflect.SetField(module, "ConnectingRight", right);
        Repo2Reflect.SetField(module, "ConnectingBottom", bottom);
        Repo2Reflect.SetField(module, "ConnectingLeft", left);
        Repo2Reflect.SetField(module, "First", first);

        foreach (var field in ModuleChecklistFields)
        {
            Repo2Reflect.SetField(module, field, true);
        }

        Repo2Reflect.SetField(module, "SetupDone", true);
    }

    /// <summary>
    /// Floor spans y -1 to 0 and ceiling y 8 to 9, so the walkable surface is at y = 0. Walls sit
    /// on the four edges at half room height; an open side becomes two segments around a door gap.
    /// </summary>
    private static void CreateRoomShell(Transform parent, bool northOpen, bool eastOpen, bool southOpen, bool westOpen, bool extractionCell, float roomSize)
    {
        CreateBlock(parent, "Floor", new Vector3(0f, -FloorThickness / 2f, 0f), new Vector3(roomSize, FloorThickness, roomSize), Repo2MaterialLibrary.Floor);
        CreateBlock(parent, "Ceiling", new Vector3(0f, RoomHeight + FloorThickness / 2f, 0f), new Vector3(roomSize, FloorThickness, roomSize), Repo2MaterialLibrary.Ceiling);

        CreateWall(parent, "North", new Vector3(0f, RoomHeight / 2f, roomSize / 2f), new Vector3(roomSize, RoomHeight, FloorThickness), northOpen);
        CreateWall(parent, "East", new Vector3(roomSize / 2f, RoomHeight / 2f, 0f), new Vector3(FloorThickness, RoomHeight, roomSize), eastOpen);
        CreateWall(parent, "South", new Vector3(0f, RoomHeight / 2f, -roomSize / 2f), new Vector3(roomSize, RoomHeight, FloorThickness), southOpen);
        CreateWall(parent, "West", new Vector3(-roomSize / 2f, RoomHeight / 2f, 0f), new Vector3(FloorThickness, RoomHeight, roomSize), westOpen);

        if (extractionCell)
        {
            // A thin slab 6 units smaller than the room marks extraction cells.
            CreateBlock(parent, "Extraction Halo", new Vector3(0f, 0.05f, 0f), new Vector3(roomSize - 6f, 0.2f, roomSize - 6f), Repo2MaterialLibrary.Accent);
        }
    }

    /// <summary>
    /// A wall is horizontal when it is longer along x than z. Each open-wall segment is 35% of the
    /// wall length: a 20-unit wall gives 7-unit segments centred at 3.5 + 3.5 = 7 from the middle,
    /// spanning 3.5 to 10.5, leaving a 7-unit gap; a 24-unit wall gives 8.4-unit segments at 7.7.
    /// </summary>
    private static void CreateWall(Transform parent, string name, Vector3 localPosition, Vector3 scale, bool open)
    {
        if (!open)
        {
            CreateBlock(parent, name, localPosition, scale, Repo2MaterialLibrary.Wall);
            return;
        }

        var horizontal = scale.x > scale.z;
        var segmentLength = (horizontal ? scale.x : scale.z) * 0.35f;
        var segmentOffset = DoorWidth / 2f + segmentLength / 2f;

        if (horizontal)
        {
            CreateBlock(parent, name + " Left", localPosition + new Vector3(-segmentOffset, 0f, 0f), new Vector3(segmentLength, scale.y, scale.z), Repo2MaterialLibrary.Wall);
            CreateBlock(parent, name + " Right", localPosition + new Vector3(segmentOffset, 0f, 0f), new Vector3(segmentLength, scale.y, scale.z), Repo2MaterialLibrary.Wall);
            return;
        }

        CreateBlock(parent, name + " Left", localPosition + new Vector3(0f, 0f, -segmentOffset), new Vector3(scale.x, scale.y, segmentLength), Repo2MaterialLibrary.Wall);
        CreateBlock(parent, name + " Right", localPosition + new Vector3(0f, 0f, segmentOffset), new Vector3(scale.x, scale.y, segmentLength), Repo2MaterialLibrary.Wall);
    }

    /// <summary>
    /// Pillars are spaced evenly on a circle of 0.35 times the given radius, e.g. 5.6 units for the
    /// 16 used in normal cells and 7 for extraction cells. A cylinder primitive scaled 1.5 in
    /// height is 3 tall and spans y 0 to 3; the glow sphere sits 3.35 above the pillar centre.
    /// </summary>
    private static void CreateReactorPillars(Transform parent, float radius, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var angle = (Mathf.PI * 2f * i) / count;
            var center = new Vector3(Mathf.Cos(angle) * radius * 0.35f, 1.5f, Mathf.Sin(angle) * radius * 0.35f);
            var pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pillar.name = $"Reactor Pillar {i}";
            pillar.transform.SetParent(parent, false);
            pillar.transform.localPosition = center;
            pillar.transform.localScale = new Vector3(1.2f, 1.5f, 1.2f);
            pillar.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.Accent;

            var glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glow.name = $"Reactor Glow {i}";
            glow.transform.SetParent(parent, false);
            glow.transform.localPosition = center + new Vector3(0f, 3.35f, 0f);
            glow.transform.localScale = Vector3.one * 0.55f;
            glow.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.PortalA;
            // The glow sphere's collider is removed so it does not obstruct movement or raycasts.
            Object.Destroy(glow.GetComponent<Collider>());
            var light = glow.AddComponent<Light>();
            light.range = 7f;
            light.intensity = 1.1f;
            light.color = new Color(0.34f, 0.72f, 1f);
        }
    }

    /// <summary>
    /// One uncast point light hangs 6.75 units up; range is 95% of the room size with a floor of
    /// 12, so 19 for a 20-unit room and 22.8 for a 24-unit room.
    /// </summary>
    private static void CreateRoomLighting(Transform parent, float roomSize, Color color, float intensity)
    {
        var lightRoot = new GameObject("Repo2 Room Light");
        lightRoot.transform.SetParent(parent, false);
        lightRoot.transform.localPosition = new Vector3(0f, RoomHeight - 1.25f, 0f);

        var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        orb.name = "Glow Orb";
        orb.transform.SetParent(lightRoot.transform, false);
        orb.transform.localScale = Vector3.one * 0.55f;
        orb.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.PortalA;
        // The orb is purely visual, so its collider is removed.
        Object.Destroy(orb.GetComponent<Collider>());

        var light = lightRoot.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = Mathf.Max(12f, roomSize * 0.95f);
        light.intensity = intensity;
        light.color = color;
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Placed 3 units in from the hub's closed south wall, at z = -8, 6 units up.
    /// </summary>
    private static void CreateHubSign(Transform parent)
    {
        var sign = GameObject.CreatePrimitive(PrimitiveType.Cube);
        sign.name = "Repo2 Sign";
        sign.transform.SetParent(parent, false);
        sign.transform.localPosition = new Vector3(0f, 6f, -(HubRoomSize / 2f - 3f));
        sign.transform.localScale = new Vector3(8f, 1f, 0.5f);
        sign.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.PortalA;
    }

    /// <summary>
    /// Four spawn points form a 7 by 6 rectangle around the hub centre, slightly above the floor.
    /// </summary>
    private static void CreateSpawnPoints(Transform parent)
    {
        var offsets = new[]
        {
            new Vector3(-3.5f, 0.2f, -3f),
            new Vector3(3.5f, 0.2f, -3f),
            new Vector3(-3.5f, 0.2f, 3f),
            new Vector3(3.5f, 0.2f, 3f)
        };

        for (var i = 0; i < offsets.Length; i++)
        {
            var spawn = new GameObject($"Repo2 Spawn {i + 1}");
            spawn.transform.SetParent(parent, false);
            spawn.transform.localPosition = offsets[i];
            var spawnPoint = spawn.AddComponent<SpawnPoint>();
            Repo2Reflect.SetField(spawnPoint, "debug", true);
        }
    }

    /// <summary>
    /// One item volume per value of the item volume enum, laid out in rows of three, 8 units apart
    /// starting at x = -8, each row 4 units further south from z = 8. The fifth value, index 4,
    /// lands at x = 0, z = 4.
    /// </summary>
    private static void CreateItemVolumes(Transform parent)
    {
        var volumeValues = Enum.GetValues(typeof(SemiFunc.itemVolume));
        for (var i = 0; i < volumeValues.Length; i++)
        {
            var x = -8f + (i % 3) * 8f;
            var z = 8f - (i / 3) * 4f;
            var itemVolumeObject = new GameObject($"Repo2 Item Volume {i + 1}");
            itemVolumeObject.transform.SetParent(parent, false);
            itemVolumeObject.transform.localPosition = new Vector3(x, 0.5f, z);
            var itemVolume = itemVolumeObject.AddComponent<ItemVolume>();
            Repo2Reflect.SetField(itemVolume, "itemVolume", (SemiFunc.itemVolume)volumeValues.GetValue(i));
        }
    }

    /// <summary>
    /// The cell's own random stream mixes the seed with its coordinates, so each cell's placements
    /// are reproducible on every client and differ between cells.
    /// </summary>
    private static void CreateValuableVolumes(Transform parent, MazeCell cell, int seed)
    {
        var random = new Random(seed ^ (cell.X * 397) ^ (cell.Y * 941));
        var placements = new[]
        {
            new Vector3(-5f, 0.2f, -4f),
            new Vector3(5f, 0.2f, -4f),
            new Vector3(-4f, 0.2f, 5f),
            new Vector3(4f, 0.2f, 5f),
            new Vector3(-6.5f, 0.2f, 0f),
            new Vector3(6.5f, 0.2f, 0f),
            new Vector3(0f, 0.2f, -6.5f),
            new Vector3(0f, 0.2f, 6.5f)
        };
        var pool = new[]
        {
            ValuableVolume.Type.Small,
            ValuableVolume.Type.Medium,
            ValuableVolume.Type.Tall,
            ValuableVolume.Type.Wide
        };

        // Two to four volumes per cell.
        var volumeCount = 2 + random.Next(3);
        var usedPlacements = new HashSet<int>();
        for (var index = 0; index < volumeCount; index++)
        {
            var placementIndex = random.Next(placements.Length);
            var safeguard = 0;
            // Re-rolls a taken slot up to 16 times; after that the last roll is accepted, even if
            // taken.
            while (usedPlacements.Contains(placementIndex) && safeguard++ < placements.Length * 2)
            {
                placementIndex = random.Next(placements.Length);
            }

            usedPlacements.Add(placementIndex);
            var volumeObject = new GameObject($"Repo2 Valuable Volume {cell.X}-{cell.Y}-{index}");
            volumeObject.transform.SetParent(parent, false);
            volumeObject.transform.localPosition = placements[placementIndex];
            // Rotation is a random multiple of 90 degrees.
            volumeObject.transform.localRotation = Quaternion.Euler(0f, random.Next(0, 4) * 90f, 0f);
            var valuableVolume = volumeObject.AddComponent<ValuableVolume>();
            // Types follow the coordinates rather than the random stream: cell (1, 2) with index 0
            // gives (1 + 2 + 0) % 4 = 3, which is Wide.
            Repo2Reflect.SetField(valuableVolume, "VolumeType", pool[(cell.X + cell.Y + index) % pool.Length]);
        }
    }

    /// <summary>
    /// Root is raised 0.5; the 2-unit body spans local y 0 to 2 under it and the core sphere sits
    /// above at 2.8. The sentinel component is handed the core's light.
    /// </summary>
    private static void CreatePulseSentinel(Transform parent)
    {
        var root = new GameObject("Repo2 Pulse Sentinel");
        root.transform.SetParent(parent, false);
        root.transform.localPosition = new Vector3(0f, 0.5f, 0f);

        var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = new Vector3(0f, 1f, 0f);
        body.transform.localScale = new Vector3(1.2f, 1f, 1.2f);
        body.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.Wall;

        var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        core.transform.SetParent(root.transform, false);
        core.transform.localPosition = new Vector3(0f, 2.8f, 0f);
        core.transform.localScale = Vector3.one * 1.2f;
        core.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.PortalA;
        var light = core.AddComponent<Light>();
        light.range = 8f;
        light.intensity = 2.5f;
        light.color = new Color(0.24f, 0.8f, 1f);

        var sentinel = root.AddComponent<Repo2PulseSentinel>();
        sentinel.CoreLight = light;
    }

    /// <summary>
    /// A low red cube at the cell centre with the mine component attached; its box collider from
    /// the primitive stays in place.
    /// </summary>
    private static void CreateGlitchMine(Transform parent)
    {
        var mine = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mine.name = "Repo2 Glitch Mine";
        mine.transform.SetParent(parent, false);
        mine.transform.localPosition = new Vector3(0f, 0.35f, 0f);
        mine.transform.localScale = new Vector3(1.1f, 0.7f, 1.1f);
        mine.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.Hazard;
        mine.AddComponent<Repo2GlitchMine>();
    }

    /// <summary>
    /// The drone's collider is made a trigger. Patrol ends are world positions 5 units west and
    /// east of the cell centre at 2 units up, and the drone starts at the west end.
    /// </summary>
    private static void CreateHunterDrone(Transform parent)
    {
        var drone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        drone.name = "Repo2 Hunter Drone";
        drone.transform.SetParent(parent, false);
        drone.transform.localScale = new Vector3(0.9f, 0.9f, 0.9f);
        drone.GetComponent<Collider>().isTrigger = true;
        drone.GetComponent<Renderer>().sharedMaterial = Repo2MaterialLibrary.PortalB;
        var mover = drone.AddComponent<Repo2HunterDrone>();
        mover.PointA = parent.position + new Vector3(-5f, 2f, 0f);
        mover.PointB = parent.position + new Vector3(5f, 2f, 0f);
        drone.transform.position = mover.PointA;
    }

    /// <summary>
    /// Anchor A sits 6 units west of its cell centre and anchor B 6 units east of its own; each
    /// targets the other.
    /// </summary>
    private static void CreatePortalPair(MazeCell a, MazeCell b)
    {
        var portalA = CreatePortalAnchor(a.RootObject.transform, "Repo2 Portal A", new Vector3(-6f, 0.7f, 0f), Repo2MaterialLibrary.PortalA);
        var portalB = CreatePortalAnchor(b.RootObject.transform, "Repo2 Portal B", new Vector3(6f, 0.7f, 0f), Repo2MaterialLibrary.PortalB);
        portalA.Target = portalB;
        portalB.Target = portalA;
    }

    /// <summary>
    /// Builds a corridor only the first time a pair's key is seen in the shared set.
    /// </summary>
    private static void CreateConnectorOnce(Transform parent, MazeCell a, MazeCell b, HashSet<string> corridorKeys)
    {
        var key = GetConnectionKey(a, b);
        if (!corridorKeys.Add(key))
        {
            return;
        }

        CreateConnector(parent, a.WorldPosition, GetRoomSize(a), b.WorldPosition, GetRoomSize(b));
    }

    /// <summary>
    /// Key is independent of argument order, the smaller cell by X then Y coming first: cells (2,
    /// 1) and (1, 3) give "1,3:2,1" either way round.
    /// </summary>
    private static string GetConnectionKey(MazeCell a, MazeCell b)
    {
        var start = a.X < b.X || (a.X == b.X && a.Y < b.Y) ? a : b;
        var end = start == a ? b : a;
        return $"{start.X},{start.Y}:{end.X},{end.Y}";
    }

    /// <summary>
    /// Extraction cells are 24 units wide, all others 20.
    /// </summary>
    private static float GetRoomSize(MazeCell cell)
    {
        if (!cell.IsExtraction)
        {
            return NormalRoomSize;
        }

        return ExtractionRoomSize;
    }

    /// <summary>
    /// The corridor runs along whichever axis has the larger offset, which is the only nonzero one
    /// for grid neighbours. It is skipped when the computed length is 0.05 or less. Blocks take the
    /// centre as a local position while the light sets a world position, so they line up only while
    /// the parent sits at the origin unrotated.
    /// </summary>
    private static void CreateConnector(Transform parent, Vector3 fromCenter, float fromRoomSize, Vector3 toCenter, float toRoomSize)
    {
        var delta = toCenter - fromCenter;
        var isHorizontal = Mathf.Abs(delta.x) > Mathf.Abs(delta.z);
        var distance = isHorizontal ? Mathf.Abs(delta.x) : Mathf.Abs(delta.z);
        var corridorLength = distance - fromRoomSize / 2f - toRoomSize / 2f + CorridorOverlap * 2f;
        if (corridorLength <= 0.05f)
        {
            return;
        }

        var center = (fromCenter + toCenter) / 2f;
        var floorScale = isHorizontal
            ? new Vector3(corridorLength, FloorThickness, CorridorWidth)
            : new Vector3(CorridorWidth, FloorThickness, corridorLength);
        var wallScale = isHorizontal
            ? new Vector3(corridorLength, RoomHeight, FloorThickness)
            : new Vector3(FloorThickness, RoomHeight, corridorLength);

        CreateBlock(parent, $"Connector Floor {center}", center + new Vector3(0f, -FloorThickness / 2f, 0f), floorScale, Repo2MaterialLibrary.Floor);
        CreateBlock(parent, $"Connector Ceiling {center}", center + new Vector3(0f, RoomHeight + FloorThickness / 2f, 0f), floorScale, Repo2MaterialLibrary.Ceiling);
        // Side walls sit half a wall thickness outside the 8-unit floor, 4.5 units from the centre
        // line.
        var wallOffset = CorridorWidth / 2f + FloorThickness / 2f;
        if (isHorizontal)
        {
            CreateBlock(parent, $"Connector Wall L {center}", center + new Vector3(0f, RoomHeight / 2f, -wallOffset), wallScale, Repo2MaterialLibrary.Wall);
            CreateBlock(parent, $"Connector Wall R {center}", center + new Vector3(0f, RoomHeight / 2f, wallOffset), wallScale, Repo2MaterialLibrary.Wall);
        }
        else
        {
            CreateBlock(parent, $"Connector Wall L {center}", center + new Vector3(-wallOffset, RoomHeight / 2f, 0f), wallScale, Repo2MaterialLibrary.Wall);
            CreateBlock(parent, $"Connector Wall R {center}", center + new Vector3(wallOffset, RoomHeight / 2f, 0f), wallScale, Repo2MaterialLibrary.Wall);
        }

        var lightObject = new GameObject($"Connector Light {center}");
        lightObject.transform.SetParent(parent, false);
        lightObject.transform.position = center + new Vector3(0f, RoomHeight - 1.35f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 11f;
        light.intensity = 1.05f;
        light.color = new Color(0.22f, 0.5f, 0.95f);
    }

    /// <summary>
    /// Staged extraction points are found below y = -100 and sorted by x, matching the order
    /// SpawnSupportPrefabs placed them at x = index * 48, so the i-th point goes to the i-th
    /// extraction cell. Points beyond the number of cells are left in place.
    /// </summary>
    private static void RehomeExtractionPoints(MazeBlueprint blueprint, LevelGenerator generator)
    {
        var levelParent = GetOrCreateGeneratorParent(generator, "LevelParent", "Level").transform;
        var points = Object.FindObjectsOfType<ExtractionPoint>(true)
            .Where(point => point != null && point.transform.position.y < -100f)
            .OrderBy(point => point.transform.position.x)
            .ToList();

        for (var index = 0; index < blueprint.ExtractionCells.Count && index < points.Count; index++)
        {
            var cell = blueprint.ExtractionCells[index];
            var point = points[index];
            var pointTransform = point.transform;
            // The top-level object under the level container is found before reparenting, while
            // the point is still inside its staged prefab.
            var originalTopLevelRoot = GetTopLevelChild(pointTransform, levelParent);
            var targetRoot = cell.RootObject.transform;

            // Local position is reset to the cell root's origin, putting the point at the room
            // centre on the floor level.
            pointTransform.SetParent(targetRoot, false);
            pointTransform.localPosition = new Vector3(0f, 0f, 0f);
            pointTransform.localRotation = Quaternion.identity;

            // After the point has left it, the rest of the staged prefab is destroyed; a point
            // that was itself the top-level object is kept.
            if (originalTopLevelRoot != pointTransform)
            {
                Object.Destroy(originalTopLevelRoot.gameObject);
            }
        }
    }

    /// <summary>
    /// Walks up until the parent is the stop parent or there is none; for a transform not under the
    /// stop parent this returns its scene root.
    /// </summary>
    private static Transform GetTopLevelChild(Transform transform, Transform stopParent)
    {
        var current = transform;
        while (current.parent != null && current.parent != stopParent)
        {
            current = current.parent;
        }

        return current;
    }

    /// <summary>
    /// Each level point is dropped onto the first non-trigger Default-layer surface found from 3
    /// units above it down an 8-unit ray, i.e. up to 5 units below it, then lifted 0.03. The
    /// points' own trigger spheres and the room volumes are ignored; a point at y 0.05 above a
    /// floor at y 0 ends at y 0.03. Points with no hit stay where they are.
    /// </summary>
    private static void SnapLevelPointsToFloor()
    {
        var levelMask = LayerMask.GetMask("Default");
        var levelPoints = Object.FindObjectsOfType<LevelPoint>(true);
        foreach (var levelPoint in levelPoints)
        {
            var origin = levelPoint.transform.position + Vector3.up * 3f;
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 8f, levelMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            levelPoint.transform.position = hit.point + Vector3.up * 0.03f;
        }
    }

    /// <summary>
    /// Host-only extra loot. Eligible cells are every non-extraction cell with a root, the start
    /// cell included, ordered by a seed-mixed hash of their coordinates so the choice varies by
    /// seed.
    /// </summary>
    private static void SpawnBonusValuables(LevelGenerator generator, MazeBlueprint blueprint, int seed)
    {
        var level = GetGeneratorField(generator, "Level", null as Level);
        var valuablePrefabs = CollectBonusValuables(level);
        if (valuablePrefabs.Count == 0)
        {
            return;
        }

        var offsets = new[]
        {
            new Vector3(-6f, 0.35f, -5f),
            new Vector3(6f, 0.35f, -5f),
            new Vector3(-5f, 0.35f, 6f),
            new Vector3(5f, 0.35f, 6f),
            new Vector3(0f, 0.35f, 0f)
        };

        var eligibleCells = blueprint.Cells.Cast<MazeCell>()
            .Where(cell => !cell.IsExtraction && cell.RootObject != null)
            .OrderBy(cell => cell.X * 92821 ^ cell.Y * 68917 ^ seed)
            .ToList();
        // Half the eligible cells, between 4 and 12: a 5x5 maze with 2 extraction cells has 23
        // eligible, giving 11.
        var targetCount = Mathf.Clamp(eligibleCells.Count / 2, 4, 12);
        for (var index = 0; index < targetCount && index < eligibleCells.Count; index++)
        {
            var cell = eligibleCells[index];
            var offset = offsets[index % offsets.Length];
            // Yaw and prefab choice step with the index: index 2 with seed 10 gives a yaw of 156
            // and prefab (10 + 2) modulo the prefab count.
            var rotation = Quaternion.Euler(0f, (index * 73 + seed) % 360, 0f);
            var prefab = valuablePrefabs[(Mathf.Abs(seed) + index) % valuablePrefabs.Count];
            var spawnPosition = cell.RootObject.transform.TransformPoint(offset);
            // Network mode spawns room objects so clients receive them; otherwise the instance is
            // local.
            var spawned = GameManager.instance.gameMode == 1
                ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, spawnPosition, rotation, 0)
                : Object.Instantiate(prefab.Prefab, spawnPosition, rotation);

            var valuable = spawned.GetComponent<ValuableObject>();
            // The value is set only when the spawned object carries a ValuableObject.
            valuable?.DollarValueSetLogic();
        }
    }

    /// <summary>
    /// Flattens the small, medium, big, wide and tall lists of every valuable preset into one list
    /// of valid prefabs; duplicates are kept, so a prefab listed more than once is picked more
    /// often.
    /// </summary>
    private static List<PrefabRef> CollectBonusValuables(Level level)
    {
        var prefabs = new List<PrefabRef>();
        void AddRange(List<PrefabRef> target, List<PrefabRef> source)
        {
            foreach (var prefab in source)
            {
                if (prefab != null && prefab.IsValid())
                {
                    target.Add(prefab);
                }
            }
        }

        foreach (var preset in level.ValuablePresets)
        {
            AddRange(prefabs, preset.small);
            AddRange(prefabs, preset.medium);
            AddRange(prefabs, preset.big);
            AddRange(prefabs, preset.wide);
            AddRange(prefabs, preset.tall);
        }

        return prefabs;
    }

    /// <summary>
    /// A flattened cylinder ring marks the portal, and a 1.6-radius trigger sphere on the anchor
    /// object detects entry.
    /// </summary>
    private static Repo2PortalAnchor CreatePortalAnchor(Transform parent, string name, Vector3 localPosition, Material material)
    {
        var portalObject = new GameObject(name);
        portalObject.transform.SetParent(parent, false);
        portalObject.transform.localPosition = localPosition;

        var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        ring.transform.SetParent(portalObject.transform, false);
        ring.transform.localScale = new Vector3(1.7f, 0.2f, 1.7f);
        ring.GetComponent<Renderer>().sharedMaterial = material;

        var collider = portalObject.AddComponent<SphereCollider>();
        collider.radius = 1.6f;
        collider.isTrigger = true;
        return portalObject.AddComponent<Repo2PortalAnchor>();
    }

    /// <summary>
    /// The box spans the room from floor to ceiling because its centre is at half room height.
    /// Layer falls back to 0 when "RoomVolume" is not defined.
    /// </summary>
    private static RoomVolume CreateRoomVolume(Transform parent, string name, Vector3 size, bool truck, bool extraction)
    {
        var volumeObject = new GameObject(name);
        volumeObject.transform.SetParent(parent, false);
        volumeObject.layer = GetLayer("RoomVolume", 0);
        var collider = volumeObject.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = size;
        collider.center = new Vector3(0f, RoomHeight / 2f, 0f);
        var room = volumeObject.AddComponent<RoomVolume>();
        Repo2Reflect.SetField(room, "Truck", truck);
        Repo2Reflect.SetField(room, "Extraction", extraction);
        return room;
    }

    /// <summary>
    /// Points start 0.05 above the floor with a small trigger sphere, and are later moved by
    /// SnapLevelPointsToFloor. Layer falls back to 0 when "Other" is not defined.
    /// </summary>
    private static LevelPoint CreateLevelPoint(Transform parent, string name, Vector3 localPosition, bool truck)
    {
        var pointObject = new GameObject(name);
        pointObject.transform.SetParent(parent, false);
        pointObject.transform.localPosition = localPosition + Vector3.up * 0.05f;
        pointObject.layer = GetLayer("Other", 0);

        var collider = pointObject.AddComponent<SphereCollider>();
        collider.isTrigger = true;
        collider.radius = 0.45f;

        var levelPoint = pointObject.AddComponent<LevelPoint>();
        Repo2Reflect.SetField(levelPoint, "Truck", truck);
        Repo2Reflect.SetField(levelPoint, "DebugMeshActive", false);
        return levelPoint;
    }

    /// <summary>
    /// Links two points in both directions, ignoring null or self links and skipping entries
    /// already present.
    /// </summary>
    private static void ConnectPoints(LevelPoint a, LevelPoint b)
    {
        if (a == null || b == null || a == b)
        {
            return;
        }

        var aList = Repo2Reflect.GetOrCreateList<LevelPoint>(a, "ConnectedPoints");
        var bList = Repo2Reflect.GetOrCreateList<LevelPoint>(b, "ConnectedPoints");
        if (!aList.Contains(b))
        {
            aList.Add(b);
        }

        if (!bList.Contains(a))
        {
            bList.Add(a);
        }
    }

    /// <summary>
    /// Cube primitive with its default collider, placed in the parent's local space.
    /// </summary>
    private static void CreateBlock(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = localPosition;
        block.transform.localScale = localScale;
        block.GetComponent<Renderer>().sharedMaterial = material;
    }

    private static T GetGeneratorField<T>(LevelGenerator generator, string fieldName, T fallback = default)
    {
        return Repo2Reflect.GetField(generator, fieldName, fallback);
    }

    private static void SetGeneratorField<T>(LevelGenerator generator, string fieldName, T value)
    {
        Repo2Reflect.SetField(generator, fieldName, value);
    }

    private static List<T> GetGeneratorList<T>(LevelGenerator generator, string fieldName)
    {
        return Repo2Reflect.GetOrCreateList<T>(generator, fieldName);
    }

    private static PhotonView GetGeneratorPhotonView(LevelGenerator generator)
    {
        // Adds a PhotonView to the generator when none is found.
        return generator.GetComponent<PhotonView>() ?? generator.gameObject.AddComponent<PhotonView>();
    }

    /// <summary>
    /// Creates and stores the container when the field is empty, and reparents it under the
    /// generator at zero local position and rotation when it sits elsewhere.
    /// </summary>
    private static GameObject GetOrCreateGeneratorParent(LevelGenerator generator, string fieldName, string defaultName)
    {
        var parent = GetGeneratorField(generator, fieldName, null as GameObject);
        if (parent == null)
        {
            parent = new GameObject(defaultName);
            SetGeneratorField(generator, fieldName, parent);
        }

        if (parent.transform.parent != generator.transform)
        {
            parent.transform.SetParent(generator.transform, false);
            parent.transform.localPosition = Vector3.zero;
            parent.transform.localRotation = Quaternion.identity;
        }

        return parent;
    }

    /// <summary>
    /// Columns are centred on x = 0 and rows start one cell north of the origin: with width 5,
    /// column 0 is at x = -48, column 4 at x = 48, and row 0 at z = 24.
    /// </summary>
    private static Vector3 GetWorldPosition(int x, int y, int width)
    {
        var worldX = (x - (width - 1) * 0.5f) * CellSize;
        var worldZ = CellSize + y * CellSize;
        return new Vector3(worldX, 0f, worldZ);
    }

    /// <summary>
    /// Yields in-grid neighbours in the order north, east, south, west; edge cells get fewer, e.g.
    /// a corner cell gets two.
    /// </summary>
    private static IEnumerable<(MazeCell cell, Direction direction)> GetNeighborDirections(MazeCell[,] cells, MazeCell current)
    {
        var width = cells.GetLength(0);
        var height = cells.GetLength(1);
        if (current.Y + 1 < height)
        {
            yield return (cells[current.X, current.Y + 1], Direction.North);
        }

        if (current.X + 1 < width)
        {
            yield return (cells[current.X + 1, current.Y], Direction.East);
        }

        if (current.Y > 0)
        {
            yield return (cells[current.X, current.Y - 1], Direction.South);
        }

        if (current.X > 0)
        {
            yield return (cells[current.X - 1, current.Y], Direction.West);
        }
    }

    /// <summary>
    /// Keeps only neighbours whose side on the current cell is open; the neighbour's own flag is
    /// not checked.
    /// </summary>
    private static IEnumerable<MazeCell> GetConnectedNeighbors(MazeCell[,] cells, MazeCell current)
    {
        foreach (var (neighbor, direction) in GetNeighborDirections(cells, current))
        {
            if (IsConnected(current, direction))
            {
                yield return neighbor;
            }
        }
    }

    /// <summary>
    /// Opens the matching sides on both cells, so the link reads the same from either end.
    /// </summary>
    private static void ConnectCells(MazeCell a, MazeCell b, Direction direction)
    {
        switch (direction)
        {
            case Direction.North:
                a.North = true;
                b.South = true;
                break;
            case Direction.East:
                a.East = true;
                b.West = true;
                break;
            case Direction.South:
                a.South = true;
                b.North = true;
                break;
            case Direction.West:
                a.West = true;
                b.East = true;
                break;
        }
    }

    private static bool IsConnected(MazeCell cell, Direction direction)
    {
        return direction switch
        {
            Direction.North => cell.North,
            Direction.East => cell.East,
            Direction.South => cell.South,
            Direction.West => cell.West,
            _ => false
        };
    }

    /// <summary>
    /// Fisher-Yates shuffle in place, driven by the passed random so the order is reproducible for
    /// a given seed.
    /// </summary>
    private static void Shuffle<T>(IList<T> list, Random random)
    {
        for (var index = list.Count - 1; index > 0; index--)
        {
            var swapIndex = random.Next(index + 1);
            (list[index], list[swapIndex]) = (list[swapIndex], list[index]);
        }
    }

    /// <summary>
    /// Prefix comes from the seed's magnitude modulo 8 and suffix from the seed divided by 7: seed
    /// 100 gives index 4 and 14 % 8 = 6, which is "Signal-Sector".
    /// </summary>
    private static string GenerateSectorName(int seed)
    {
        var prefixes = new[] { "Null", "Glass", "Vector", "Deep", "Signal", "Fracture", "Lost", "Cold" };
        var suffixes = new[] { "Spine", "Vault", "Transit", "Archive", "Circuit", "Maze", "Sector", "Frame" };
        return $"{prefixes[Mathf.Abs(seed) % prefixes.Length]}-{suffixes[Mathf.Abs(seed / 7) % suffixes.Length]}";
    }

    /// <summary>
    /// NameToLayer returns -1 for an undefined name, in which case the fallback is used.
    /// </summary>
    private static int GetLayer(string name, int fallback)
    {
        var layer = LayerMask.NameToLayer(name);
        return layer >= 0 ? layer : fallback;
    }

    /// <summary>
    /// Result of BuildBlueprint, shared by reference with every cell through MazeCell.Blueprint.
    /// </summary>
    private sealed class MazeBlueprint
    {
        internal MazeCell[,] Cells;
        internal MazeCell StartCell;
        internal int Width = 1;
        internal int Height = 1;
        internal string SectorName = string.Empty;
        internal List<MazeCell> ExtractionCells = new();
        internal List<(MazeCell a, MazeCell b)> PortalPairs = new();
    }

    /// <summary>
    /// One grid cell. The side flags mean an opening toward the neighbour on that side; the role
    /// and hazard flags are set by BuildBlueprint, and RootObject and Point stay null until
    /// CreateCell builds the cell.
    /// </summary>
    private sealed class MazeCell
    {
        internal int X;
        internal int Y;
        internal bool North;
        internal bool East;
        internal bool South;
        internal bool West;
        internal bool IsExtraction;
        internal bool HasSentinel;
        internal bool HasMine;
        internal bool HasDrone;
        internal Vector3 WorldPosition;
        /// <summary>
        /// Partner cell of a portal pair, null for cells without a portal.
        /// </summary>
        internal MazeCell PortalTarget;
        internal GameObject RootObject;
        internal LevelPoint Point;
        internal MazeBlueprint Blueprint;

        internal MazeCell(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    private enum Direction
    {
        North,
        East,
        South,
        West
    }

    /// <summary>
    /// Materials shared by all generated geometry, created once per process.
    /// </summary>
    private static class Repo2MaterialLibrary
    {
        internal static Material Floor;
        internal static Material Ceiling;
        internal static Material Wall;
        internal static Material Accent;
        internal static Material PortalA;
        internal static Material PortalB;
        internal static Material Hazard;
        private static bool initialized;

        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // The shader is the first one found among the listed render pipelines.
            initialized = true;
            var shader = Shader.Find("HDRP/Lit")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Standard")
                ?? Shader.Find("Legacy Shaders/Diffuse");

            Floor = Create("Repo2 Floor", shader, new Color(0.05f, 0.07f, 0.09f), Color.black);
            Ceiling = Create("Repo2 Ceiling", shader, new Color(0.02f, 0.03f, 0.05f), Color.black);
            Wall = Create("Repo2 Wall", shader, new Color(0.11f, 0.15f, 0.2f), new Color(0.02f, 0.03f, 0.04f));
            Accent = Create("Repo2 Accent", shader, new Color(0.08f, 0.3f, 0.55f), new Color(0.06f, 0.4f, 0.9f));
            PortalA = Create("Repo2 Portal A", shader, new Color(0.12f, 0.78f, 1f), new Color(0.12f, 0.78f, 1f));
            PortalB = Create("Repo2 Portal B", shader, new Color(1f, 0.4f, 0.18f), new Color(1f, 0.4f, 0.18f));
            Hazard = Create("Repo2 Hazard", shader, new Color(0.75f, 0.08f, 0.1f), new Color(0.9f, 0.12f, 0.2f));
        }

        /// <summary>
        /// Materials are hidden and not saved or unloaded with the scene. Base colour goes through
        /// the color property and also _Color when present, and emission is set only when the
        /// shader has _EmissionColor.
        /// </summary>
        private static Material Create(string name, Shader shader, Color color, Color emission)
        {
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave, color = color };
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", emission);
            }

            return material;
        }
    }
}
