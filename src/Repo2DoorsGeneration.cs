/*
 * Builds a two-door quiz course out of primitive geometry and drives the game's LevelGenerator
 * through its load states in place of its usual generation, setting its private fields by
 * reflection. Generate is the coroutine that controls the run: it waits for player readiness,
 * resets generator counters, resolves the level, waits for a shared seed, builds a seeded
 * blueprint, then builds the rooms and nav mesh bounds before stepping through the item, valuable,
 * nav mesh, player-spawn and done states. Under Photon, only the master client sends the ItemSetup
 * and GenerateDone RPCs and invokes PlayerSpawn; offline the local client does all of it. The
 * geometry helpers share the nested material library, whose Initialize call in BuildCourseLocal
 * comes before any block is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = System.Random;

namespace Repo2Mod
{
    /// <summary>
    /// Stateless apart from the nested material library, so every call to Generate rebuilds its
    /// course from the blueprint it is given.
    /// </summary>
    internal static class Repo2DoorsGeneration
    {
        /// <summary>
        /// Room size along X; the side walls at x = ±12 and the door wall math both depend on half
        /// of this being 12.
        /// </summary>
        private const float RoomWidth = 24f;
        /// <summary>
        /// Room depth along Z; the back wall sits at z = -10 and the door wall at z = +10, both
        /// half of this value.
        /// </summary>
        private const float RoomLength = 20f;
        /// <summary>
        /// Interior height; floor blocks have their top at y = 0 and ceiling blocks their bottom at
        /// y = 8.
        /// </summary>
        private const float RoomHeight = 8f;
        private const float WallThickness = 1f;
        /// <summary>
        /// Width of each door gap; the two gaps are centered at ±DoorOffsetX.
        /// </summary>
        private const float DoorWidth = 4.8f;
        /// <summary>
        /// Height of the door gaps; the front wall header fills the remaining RoomHeight -
        /// DoorHeight = 2.8 above them.
        /// </summary>
        private const float DoorHeight = 5.2f;
        private const float DoorOffsetX = 6.6f;
        /// <summary>
        /// Depth of the tunnel behind each door; the tunnel is centered at z = 12.2, so it spans z
        /// = 10.0 to 14.4.
        /// </summary>
        private const float DoorTunnelLength = 4.4f;
        /// <summary>
        /// Grid spacing between room centers. With 4 columns, room X centers are -87, -29, 29 and
        /// 87, and rows step 34 along Z.
        /// </summary>
        private const float RoomSpacingX = 58f;
        private const float RoomSpacingZ = 34f;
        private const int RoomColumns = 4;

        /// <summary>
        /// Runs over many frames and must be started as a coroutine. spawnAuthority is the client
        /// that sends the buffered RPCs and spawns players: the master client in a Photon room, or
        /// the local client offline.
        /// </summary>
        public static IEnumerator Generate(LevelGenerator generator)
        {
            Repo2Runtime runtime = Repo2Runtime.Instance;
            bool photonRoomActive = Repo2Runtime.IsPhotonRoomActive;
            bool spawnAuthority = !photonRoomActive || PhotonNetwork.IsMasterClient;

            // Short pause before touching generator state.
            yield return new WaitForSeconds(0.2f);
            // Offline there is no other client to mark players ready, so the flag is set here;
            // otherwise the wait loop below would never end.
            if (!photonRoomActive)
            {
                SetGeneratorField(generator, "AllPlayersReady", true);
            }

            // Keeps the generator in the Load state, re-asserted every 0.1 s, until all players
            // are ready. There is no timeout.
            while (!GetGeneratorField<bool>(generator, "AllPlayersReady"))
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.Load);
                yield return new WaitForSeconds(0.1f);
            }

            // Counters and lists from an earlier level are cleared first, so the later waits on
            // LevelPathPoints and playerSpawned cannot be satisfied by stale values.
            ResetGenerator(generator);
            EnsureParents(generator);

            // Falls back to the run's current level when the registry resolves none. If both are
            // null, generation stops here without reaching the Done state.
            Level doorsLevel = Repo2LevelRegistry.ResolveDoorsLevel() ?? (RunManager.instance != null ? RunManager.instance.levelCurrent : null);
            if (doorsLevel == null)
            {
                Repo2Plugin.Log.LogError("2 Doors could not resolve its registered level before generation.");
                yield break;
            }

            // Reached only after a level was resolved, so a failed resolution never gets this far.
            Repo2LevelRegistry.ConsumePendingGeneration();
            if (RunManager.instance != null)
            {
                // Makes the run point at the resolved level before its presentation fields are set
                // and it is handed to the generator.
                RunManager.instance.levelCurrent = doorsLevel;
            }

            ConfigureDoorsLevel(doorsLevel);
            SetGeneratorField(generator, "Level", doorsLevel);

            // The blueprint is built only after the shared seed arrives. Door sides and fake-label
            // seeds come only from that seed, so clients with the same seed get the same layout.
            yield return runtime.WaitForSharedSeed();

            int seed = runtime.CurrentRunSeed;
            int questionCount = Repo2DoorsQuizData.TotalQuestions;
            DoorsBlueprint blueprint = BuildBlueprint(seed, questionCount);

            // Starts the run with the course name, the seed and one entry per room in the
            // blueprint.
            runtime.BeginRun(blueprint.CourseName, seed, blueprint.Rooms.Count, 1);
            // Extraction and valuable state are cleared before any geometry exists.
            ResetRoundDirector();
            ResetValuableDirector();
            // Geometry is built before the nav mesh surface is sized, because the surface bounds
            // come from the same blueprint positions.
            BuildCourseLocal(generator, blueprint);
            ConfigureNavMeshSurface(generator, blueprint);

            // Reports the course as one column whose height is the room count. ModuleAmount and
            // ModulesSpawned both count the support start room too, so with 10 rooms both are 11
            // and the spawned count already equals the total.
            SetGeneratorField(generator, "LevelWidth", 1);
            SetGeneratorField(generator, "LevelHeight", blueprint.Rooms.Count);
            SetGeneratorField(generator, "ModuleAmount", blueprint.Rooms.Count + 1);
            SetGeneratorField(generator, "ModulesSpawned", blueprint.Rooms.Count + 1);
            SetGeneratorField(generator, "State", LevelGenerator.LevelState.ModuleGeneration);

            // Environment, post-processing and music setup run once the level fields have been
            // configured above.
            EnvironmentDirector.Instance.Setup();
            PostProcessing.Instance.Setup();
            LevelMusic.instance.Setup();
            ConstantMusic.instance.Setup();

            // LevelPathPoints was emptied in ResetGenerator, so this holds the LevelPoint state
            // until the list is filled again. There is no timeout.
            while (GetGeneratorList<LevelPoint>(generator, "LevelPathPoints").Count == 0)
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.LevelPoint);
                yield return new WaitForSeconds(0.1f);
            }

            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Item);
            if (photonRoomActive)
            {
                // Only the authority sends ItemSetup, so it runs once on every client; AllBuffered
                // lets clients who join later still run it.
                if (spawnAuthority)
                {
                    PhotonView photonView = GetGeneratorPhotonView(generator);
                    photonView.RPC("ItemSetup", RpcTarget.AllBuffered);
                }
            }
            else
            {
                // Offline, ItemSetup is invoked directly on the generator and no RPC is sent.
                Repo2Reflect.TryInvokeMethod(generator, "ItemSetup");
            }
            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Valuable);

            // Clearing setupComplete first lets the poll below detect when SetupHost finishes. The
            // coroutine is awaited only if the method was found and returned one.
            Repo2Reflect.SetField(ValuableDirector.instance, "setupComplete", false);
            if (Repo2Reflect.TryInvokeMethod<IEnumerator>(ValuableDirector.instance, "SetupHost", out IEnumerator valuableSetupCoroutine) && valuableSetupCoroutine != null)
            {
                yield return ValuableDirector.instance.StartCoroutine(valuableSetupCoroutine);
            }

            // Polls for up to about 3 s (30 steps of 0.1 s). The flag is then forced to true
            // either way, so a stalled valuable setup cannot block generation.
            float valuableWait = 0f;
            while (!Repo2Reflect.GetField<bool>(ValuableDirector.instance, "setupComplete") && valuableWait < 3f)
            {
                valuableWait += 0.1f;
                yield return new WaitForSeconds(0.1f);
            }

            Repo2Reflect.SetField(ValuableDirector.instance, "setupComplete", true);

            // SnapLevelPointsToNavMesh samples the nav mesh, so it runs after NavMeshSetup and one
            // frame later.
            Repo2Reflect.TryInvokeMethod(generator, "NavMeshSetup");
            yield return null;
            SnapLevelPointsToNavMesh(generator);

            // Holds PlayerSetup until at least one avatar is listed. There is no timeout.
            while (GameDirector.instance.PlayerList.Count == 0)
            {
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.PlayerSetup);
                yield return new WaitForSeconds(0.1f);
            }

            if (spawnAuthority)
            {
                // Only the authority spawns players. The one-frame yield gives the spawn a frame
                // before the counters are polled.
                Repo2Reflect.TryInvokeMethod(generator, "PlayerSpawn");
                yield return null;
            }

            // Waits up to 4 s for both the generator's playerSpawned counter and the avatars' own
            // spawned flags to reach the player count, leaving early once both do.
            const float spawnTimeout = 4f;
            float spawnWait = 0f;
            while (spawnWait < spawnTimeout)
            {
                int localSpawned = GetGeneratorField<int>(generator, "playerSpawned");
                int avatarsSpawned = CountSpawnedPlayers();
                if (localSpawned >= GameDirector.instance.PlayerList.Count &&
                    avatarsSpawned >= GameDirector.instance.PlayerList.Count)
                {
                    break;
                }

                spawnWait += 0.1f;
                SetGeneratorField(generator, "State", LevelGenerator.LevelState.PlayerSpawn);
                yield return new WaitForSeconds(0.1f);
            }

            int expectedPlayers = GameDirector.instance.PlayerList.Count;
            // After a timeout the counter is raised to the player count. For example, 3 players
            // with a counter of 2 becomes 3, while a larger value is kept.
            SetGeneratorField(generator, "playerSpawned", Mathf.Max(GetGeneratorField<int>(generator, "playerSpawned"), expectedPlayers));
            // Stabilization runs twice, once now and once after the end of the frame. The two pass
            // counts are added together and logged only when the total is above zero.
            int stabilizedSpawnPasses = Repo2DoorsAvatarTransfer.StabilizeSpawnedLocalAvatars();
            yield return new WaitForEndOfFrame();
            stabilizedSpawnPasses += Repo2DoorsAvatarTransfer.StabilizeSpawnedLocalAvatars();
            if (stabilizedSpawnPasses > 0)
            {
                Repo2Plugin.Log.LogInfo($"2 Doors stabilized {stabilizedSpawnPasses} local spawn pass(es) after room load.");
            }

            SetGeneratorField(generator, "State", LevelGenerator.LevelState.Done);

            // The authority sends GenerateDone buffered to all clients, so late joiners also
            // finish. Offline, CompleteGeneration finishes locally.
            if (photonRoomActive)
            {
                if (spawnAuthority)
                {
                    PhotonView photonView = GetGeneratorPhotonView(generator);
                    photonView.RPC("GenerateDone", RpcTarget.AllBuffered);
                }
            }
            else
            {
                CompleteGeneration(generator);
            }

            // Invoked on every client, after the Done state is set.
            Repo2Reflect.TryInvokeMethod(SessionManager.instance, "CrownPlayer");
        }

        /// <summary>
        /// Builds every room on this client with AddComponent rather than network instantiation, so
        /// each client must run it with the same blueprint. It reuses an existing run controller if
        /// the generator already has one. Level points form a chain: support start, room 1, room 2,
        /// and so on, each linked both ways.
        /// </summary>
        private static void BuildCourseLocal(LevelGenerator generator, DoorsBlueprint blueprint)
        {
            Repo2DoorsMaterialLibrary.Initialize();
            Transform levelParent = GetOrCreateGeneratorParent(generator, "LevelParent", "Level").transform;
            Repo2DoorsRunController controller = generator.GetComponent<Repo2DoorsRunController>() ?? generator.gameObject.AddComponent<Repo2DoorsRunController>();
            List<Repo2DoorRoomVisual> rooms = new List<Repo2DoorRoomVisual>();
            // The support room's level point is the head of the point chain and is linked to the
            // first quiz room.
            LevelPoint previousPoint = CreateSupportRoom(levelParent);

            for (int index = 0; index < blueprint.Rooms.Count; index++)
            {
                DoorRoomData room = blueprint.Rooms[index];
                // The first quiz room is flagged First and every room gets gridY equal to its
                // index, while the support room uses gridY -1, which keeps the vertical order of
                // the one-column grid.
                GameObject roomRoot = CreateModuleRoot($"2 Doors Room {room.RoomNumber}", levelParent, room.WorldPosition, startRoom: false, first: index == 0, 0, index);
                room.RootObject = roomRoot;

                CreateRoomFrame(roomRoot.transform);
                CreateRoomLighting(roomRoot.transform, room.Question.AccentColor);

                // The 22 x 8 x 19 volume is slightly smaller than the 24 x 20 room footprint.
                RoomVolume roomVolume = CreateRoomVolume(roomRoot.transform, $"2 Doors Volume {room.RoomNumber}", new Vector3(22f, RoomHeight, 19f), truck: false, extraction: false);
                LevelPoint levelPoint = CreateLevelPoint(roomRoot.transform, $"2 Doors Point {room.RoomNumber}", Vector3.zero, truck: false);
                Repo2Reflect.SetField(levelPoint, "Room", roomVolume);
                // Links the previous point to this one both ways, then advances the chain.
                ConnectPoints(previousPoint, levelPoint);
                previousPoint = levelPoint;

                Transform entryAnchor = CreateRoomEntryAnchor(roomRoot.transform);
                // Spawn points exist only in the first quiz room, so players always start there.
                if (index == 0)
                {
                    CreateSpawnPoints(roomRoot.transform);
                }

                // Question board and meta text sit on the front wall between the two doors.
                TextMesh questionText = CreateQuestionBoard(roomRoot.transform, room);
                // Sits below the question board on the same wall plane and shows the room number.
                TextMesh metaText = CreateMetaText(roomRoot.transform, room);
                Light questionLight = CreateQuestionLight(roomRoot.transform, room.Question.AccentColor);
                // Each panel also creates the choice trigger for its door, bound to the controller
                // with this room's zero-based index.
                Repo2LogoPanel leftPanel = CreateDoorPanel(roomRoot.transform, controller, room, leftDoor: true);
                Repo2LogoPanel rightPanel = CreateDoorPanel(roomRoot.transform, controller, room, leftDoor: false);

                Repo2DoorRoomVisual roomVisual = roomRoot.AddComponent<Repo2DoorRoomVisual>();
                // Gathers the room's prompt, labels, reward, correct side, both panels, texts,
                // focus light and entry anchor into one component. The controller receives the
                // full list in room order.
                roomVisual.Configure(room.RoomNumber, room.Question.Prompt, room.LeftChoiceLabel, room.RightChoiceLabel, room.Reward, room.CorrectIsLeft, leftPanel, rightPanel, questionText, metaText, questionLight, entryAnchor);
                rooms.Add(roomVisual);
            }

            controller.Configure(rooms);
        }

        /// <summary>
        /// Produces one room per question that BuildQuestionSet returns. The room count follows the
        /// returned set, not the count passed in.
        /// </summary>
        private static DoorsBlueprint BuildBlueprint(int seed, int count)
        {
            IReadOnlyList<Repo2DoorsQuestion> questions = Repo2DoorsQuizData.BuildQuestionSet(count, seed);
            // A derived seed keeps door sides reproducible per run. For example, seed 5 gives (5 *
            // 31) + 17 = 172.
            Random random = new Random((seed * 31) + 17);
            List<DoorRoomData> rooms = new List<DoorRoomData>(questions.Count);

            for (int i = 0; i < questions.Count; i++)
            {
                Repo2DoorsQuestion question = questions[i];
                // Next(0, 2) returns 0 or 1, so each side is equally likely; 0 puts the correct
                // answer on the left.
                bool correctIsLeft = random.Next(0, 2) == 0;
                // The reward is read from the plugin config for each room, so every room uses the
                // current config value.
                int reward = Repo2Plugin.DoorReward.Value;
                // Each room gets its own fake-label seed. For example, seed 5 and index 2 give 5 +
                // 38 = 43.
                string wrongLabel = question.CreateFakeBrandName(seed + (i * 19));
                // The correct brand and the fake label always land on opposite sides.
                string leftLabel = correctIsLeft ? question.BrandName : wrongLabel;
                string rightLabel = correctIsLeft ? wrongLabel : question.BrandName;

                rooms.Add(new DoorRoomData
                {
                    RoomNumber = i + 1,
                    Question = question,
                    CorrectIsLeft = correctIsLeft,
                    LeftChoiceLabel = leftLabel,
                    RightChoiceLabel = rightLabel,
                    Reward = reward,
                    WorldPosition = ResolveRoomPosition(i)
                });
            }

            return new DoorsBlueprint
            {
                CourseName = "2 Doors",
                Rooms = rooms
            };
        }

        /// <summary>
        /// Applies the course's fog, ambient light, color grading, bloom and vignette by
        /// reflection. HasEnemies is set to false. A null level is ignored.
        /// </summary>
        private static void ConfigureDoorsLevel(Level level)
        {
            if (level == null)
            {
                return;
            }

            Repo2Reflect.SetField(level, "NarrativeName", "2 Doors");
            Repo2Reflect.SetField(level, "FogColor", new Color(0.02f, 0.03f, 0.06f));
            Repo2Reflect.SetField(level, "FogStartDistance", 0f);
            Repo2Reflect.SetField(level, "FogEndDistance", 42f);
            Repo2Reflect.SetField(level, "AmbientColor", new Color(0.06f, 0.08f, 0.12f));
            Repo2Reflect.SetField(level, "AmbientColorAdaptation", new Color(0.18f, 0.22f, 0.30f));
            Repo2Reflect.SetField(level, "ColorTemperature", -2f);
            Repo2Reflect.SetField(level, "ColorFilter", new Color(0.92f, 0.97f, 1f));
            Repo2Reflect.SetField(level, "BloomIntensity", 2.8f);
            Repo2Reflect.SetField(level, "BloomThreshold", 0.88f);
            Repo2Reflect.SetField(level, "VignetteIntensity", 0.22f);
            Repo2Reflect.SetField(level, "VignetteSmoothness", 0.72f);
            Repo2Reflect.SetField(level, "HasEnemies", false);
        }

        /// <summary>
        /// Builds a closed 10 x 10 x 8 box at z = -59.5 that serves as the game's start room. It is
        /// flagged StartRoom and First with gridY -1, and both its volume and its level point are
        /// marked Truck.
        /// </summary>
        private static LevelPoint CreateSupportRoom(Transform parent)
        {
            GameObject root = CreateModuleRoot("2 Doors Support Start", parent, new Vector3(0f, 0f, -59.5f), startRoom: true, first: true, 0, -1);

            root.AddComponent<StartRoom>();

            // The walls sit at ±5 with thickness 1, so the inner space is 9 x 9 and the 8 x 8 x 8
            // volume fits inside it.
            CreateBlock(root.transform, "Support Floor", new Vector3(0f, -0.5f, 0f), new Vector3(10f, 1f, 10f), Repo2DoorsMaterialLibrary.Floor);
            CreateBlock(root.transform, "Support Ceiling", new Vector3(0f, 8.5f, 0f), new Vector3(10f, 1f, 10f), Repo2DoorsMaterialLibrary.Ceiling);
            CreateBlock(root.transform, "Support Back", new Vector3(0f, 4f, -5f), new Vector3(10f, 8f, 1f), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(root.transform, "Support Front", new Vector3(0f, 4f, 5f), new Vector3(10f, 8f, 1f), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(root.transform, "Support Left", new Vector3(-5f, 4f, 0f), new Vector3(1f, 8f, 10f), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(root.transform, "Support Right", new Vector3(5f, 4f, 0f), new Vector3(1f, 8f, 10f), Repo2DoorsMaterialLibrary.Wall);
            RoomVolume startVolume = CreateRoomVolume(root.transform, "2 Doors Support Volume", new Vector3(8f, 8f, 8f), true, false);
            // The returned point is linked to the first quiz room by BuildCourseLocal.
            LevelPoint point = CreateLevelPoint(root.transform, "2 Doors Support Point", Vector3.zero, true);
            Repo2Reflect.SetField(point, "Room", startVolume);
            return point;
        }

        /// <summary>
        /// The numbers here are hard-coded to match the constants: floor top at y = 0, ceiling
        /// bottom at y = 8, side walls at ±RoomWidth/2 and the back wall at -RoomLength/2. They
        /// must change together with the constants.
        /// </summary>
        private static void CreateRoomFrame(Transform parent)
        {
            CreateBlock(parent, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(RoomWidth, 1f, RoomLength), Repo2DoorsMaterialLibrary.Floor);
            CreateBlock(parent, "Ceiling", new Vector3(0f, 8.5f, 0f), new Vector3(RoomWidth, 1f, RoomLength), Repo2DoorsMaterialLibrary.Ceiling);
            CreateBlock(parent, "Wall Left", new Vector3(-12f, 4f, 0f), new Vector3(WallThickness, RoomHeight, RoomLength), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(parent, "Wall Right", new Vector3(12f, 4f, 0f), new Vector3(WallThickness, RoomHeight, RoomLength), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(parent, "Wall Back", new Vector3(0f, 4f, -10f), new Vector3(RoomWidth, RoomHeight, WallThickness), Repo2DoorsMaterialLibrary.Wall);
            // The front wall at z = +10 is built with two door gaps instead of as a solid block.
            CreateTwoDoorWall(parent, 10f);
        }

        /// <summary>
        /// Wall gaps sit at x = ±6.6, each 4.8 wide: the left gap runs from -9.0 to -4.2 and the
        /// right one from 4.2 to 9.0. That gives segments 3.0 wide centered at ±10.5 and 8.4 wide
        /// centered at 0.
        /// </summary>
        private static void CreateTwoDoorWall(Transform parent, float zPosition)
        {
            float outerHalfWidth = RoomWidth * 0.5f;
            float doorCenterLeft = -DoorOffsetX;
            float doorCenterRight = DoorOffsetX;
            float doorHalfWidth = DoorWidth * 0.5f;
            float leftDoorOuterEdge = doorCenterLeft - doorHalfWidth;
            // The names mix sides: rightDoorInnerEdge is 4.2, the near edge of the right gap, and
            // leftDoorInnerEdge is -4.2. The center segment spans between them.
            float rightDoorInnerEdge = doorCenterRight - doorHalfWidth;
            float leftDoorInnerEdge = doorCenterLeft + doorHalfWidth;
            float rightDoorOuterEdge = doorCenterRight + doorHalfWidth;

            // Widths come out as 3.0, 8.4 and 3.0. Each segment is DoorHeight tall, so the gaps
            // stay open up to y = 5.2.
            CreateWallSegment(parent, "Front Outer Left", (-outerHalfWidth + leftDoorOuterEdge) * 0.5f, zPosition, leftDoorOuterEdge + outerHalfWidth);
            CreateWallSegment(parent, "Front Center", (leftDoorInnerEdge + rightDoorInnerEdge) * 0.5f, zPosition, rightDoorInnerEdge - leftDoorInnerEdge);
            CreateWallSegment(parent, "Front Outer Right", (rightDoorOuterEdge + outerHalfWidth) * 0.5f, zPosition, outerHalfWidth - rightDoorOuterEdge);

            // The header spans the full width from y = 5.2 to 8. Its height is 8 - 5.2 = 2.8 and
            // its center is 5.2 + 1.4 = 6.6.
            CreateBlock(parent, "Front Header", new Vector3(0f, 6.6f, zPosition), new Vector3(RoomWidth, RoomHeight - DoorHeight, WallThickness), Repo2DoorsMaterialLibrary.Wall);
            // The frames sit 0.05 toward the room so they stand proud of the wall face.
            CreateDoorFrame(parent, new Vector3(-DoorOffsetX, DoorHeight * 0.5f, zPosition - 0.05f));
            CreateDoorFrame(parent, new Vector3(DoorOffsetX, DoorHeight * 0.5f, zPosition - 0.05f));

            // A tunnel is added behind each gap, on the far side of the front wall.
            CreateDoorTransit(parent, -DoorOffsetX);
            CreateDoorTransit(parent, DoorOffsetX);
        }

        /// <summary>
        /// Builds a short tunnel behind one door gap, spanning z = 10.0 to 14.4. The side walls are
        /// centered DoorWidth/2 + 0.25 out, so with thickness 0.5 their inner faces line up with
        /// the gap edges at ±2.4.
        /// </summary>
        private static void CreateDoorTransit(Transform parent, float xOffset)
        {
            float transitZ = 12.2f;
            float transitWidth = DoorWidth + 0.8f;

            CreateBlock(parent, $"Transit Floor {xOffset}", new Vector3(xOffset, -0.5f, transitZ), new Vector3(transitWidth, 1f, DoorTunnelLength), Repo2DoorsMaterialLibrary.Floor);
            // The ceiling slab is 0.55 thick, centered at 5.55, so it spans 5.275 to 5.825, just
            // above the 5.2 door height.
            CreateBlock(parent, $"Transit Ceiling {xOffset}", new Vector3(xOffset, 5.55f, transitZ), new Vector3(transitWidth, 0.55f, DoorTunnelLength), Repo2DoorsMaterialLibrary.Ceiling);
            CreateBlock(parent, $"Transit Wall Left {xOffset}", new Vector3(xOffset - (DoorWidth * 0.5f) - 0.25f, DoorHeight * 0.5f, transitZ), new Vector3(0.5f, DoorHeight, DoorTunnelLength), Repo2DoorsMaterialLibrary.Wall);
            CreateBlock(parent, $"Transit Wall Right {xOffset}", new Vector3(xOffset + (DoorWidth * 0.5f) + 0.25f, DoorHeight * 0.5f, transitZ), new Vector3(0.5f, DoorHeight, DoorTunnelLength), Repo2DoorsMaterialLibrary.Wall);
            // The veil near the tunnel's far end is a visual cube with its collider removed, so it
            // does not block movement or enter the nav mesh bake.
            CreateVisualCube(parent, $"Transit Veil {xOffset}", new Vector3(xOffset, DoorHeight * 0.5f, 14.32f), new Vector3(DoorWidth - 0.25f, DoorHeight - 0.15f, 0.16f), Repo2DoorsMaterialLibrary.Transition);
            CreateLight(parent, $"Transit Glow {xOffset}", new Vector3(xOffset, 4.95f, 13.95f), new Color(0.78f, 0.9f, 1f), 1.55f, 5.5f);
        }

        private static void CreateWallSegment(Transform parent, string name, float centerX, float zPosition, float width)
        {
            // Skips slivers of 0.05 or less, for example when a gap reaches the room edge. With
            // the current constants all three segments are wider.
            if (width <= 0.05f)
            {
                return;
            }

            CreateBlock(parent, name, new Vector3(centerX, DoorHeight * 0.5f, zPosition), new Vector3(width, DoorHeight, WallThickness), Repo2DoorsMaterialLibrary.Wall);
        }

        private static void CreateDoorFrame(Transform parent, Vector3 center)
        {
            // The posts sit on the gap edges, and the header sits at the top of the door opening,
            // DoorHeight/2 above the frame center.
            CreateBlock(parent, "Door Post Left", center + new Vector3(-DoorWidth * 0.5f, 0f, 0f), new Vector3(0.55f, DoorHeight, 0.85f), Repo2DoorsMaterialLibrary.Accent);
            CreateBlock(parent, "Door Post Right", center + new Vector3(DoorWidth * 0.5f, 0f, 0f), new Vector3(0.55f, DoorHeight, 0.85f), Repo2DoorsMaterialLibrary.Accent);
            CreateBlock(parent, "Door Header", center + new Vector3(0f, DoorHeight * 0.5f, 0f), new Vector3(DoorWidth + 0.55f, 0.55f, 0.85f), Repo2DoorsMaterialLibrary.Accent);
        }

        private static void CreateRoomLighting(Transform parent, Color accentColor)
        {
            // Two accent-colored lights over the room's back half, plus a warm wash near the door
            // wall.
            CreateLight(parent, "Light Left", new Vector3(-7f, 6.8f, -2f), accentColor, 1.45f, 11f);
            CreateLight(parent, "Light Right", new Vector3(7f, 6.8f, -2f), accentColor, 1.45f, 11f);
            CreateLight(parent, "Door Wash", new Vector3(0f, 7.2f, 7f), new Color(1f, 0.96f, 0.84f), 1.15f, 13f);
        }

        private static Light CreateQuestionLight(Transform parent, Color accentColor)
        {
            // Returned so the room visual can hold the question's focus light.
            return CreateLight(parent, "Question Focus", new Vector3(0f, 6.65f, 0f), accentColor, 1.85f, 10f);
        }

        private static Transform CreateRoomEntryAnchor(Transform parent)
        {
            // Placed 3.35 in front of the back wall (z = -6.65) and 0.08 above the floor. With
            // identity rotation it faces +Z, toward the doors.
            GameObject anchor = new GameObject("Room Entry Anchor");
            anchor.transform.SetParent(parent, false);
            anchor.transform.localPosition = new Vector3(0f, 0.08f, -6.65f);
            anchor.transform.localRotation = Quaternion.identity;
            return anchor.transform;
        }

        /// <summary>
        /// All lights made here are point lights with the given color, intensity and range.
        /// </summary>
        private static Light CreateLight(Transform parent, string name, Vector3 localPosition, Color color, float intensity, float range)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(parent, false);
            lightObject.transform.localPosition = localPosition;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            return light;
        }

        private static TextMesh CreateQuestionBoard(Transform parent, DoorRoomData room)
        {
            // z = 9.4 puts the text 0.1 in front of the front wall face at 9.5. At x = 0 it falls
            // on the 8.4-wide center segment between the doors.
            return CreateText(parent, "Question Board", new Vector3(0f, 4.1f, 9.4f), 64, 0.06f, room.Question.Prompt, Color.white, TextAnchor.MiddleCenter);
        }

        private static TextMesh CreateMetaText(Transform parent, DoorRoomData room)
        {
            // Smaller text below the question board, labeled with the one-based room number.
            return CreateText(parent, "Question Meta", new Vector3(0f, 1.9f, 9.4f), 48, 0.045f, $"QUESTION {room.RoomNumber}", new Color(0.72f, 0.86f, 0.97f), TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Builds one door's logo panel in the door gap at z = 9.72, with visual-only parts so
        /// players can pass. It also places that door's choice trigger inside the tunnel. isCorrect
        /// is true only for the side the blueprint marked correct.
        /// </summary>
        private static Repo2LogoPanel CreateDoorPanel(Transform parent, Repo2DoorsRunController controller, DoorRoomData room, bool leftDoor)
        {
            float xOffset = leftDoor ? -DoorOffsetX : DoorOffsetX;
            bool isCorrect = leftDoor == room.CorrectIsLeft;
            GameObject panelRoot = new GameObject(leftDoor ? "Door Panel Left" : "Door Panel Right");
            panelRoot.transform.SetParent(parent, false);
            panelRoot.transform.localPosition = new Vector3(xOffset, 2.95f, 9.72f);

            // The frame is 5.7 wide and 3.55 tall around y = 2.95. Both cubes have no collider.
            GameObject frame = CreateVisualCube(panelRoot.transform, "Frame", Vector3.zero, new Vector3(DoorWidth + 0.9f, DoorHeight - 1.65f, 0.35f), Repo2DoorsMaterialLibrary.Accent);
            GameObject screenBacking = CreateVisualCube(panelRoot.transform, "Screen Backing", new Vector3(0f, 0f, -0.08f), new Vector3(DoorWidth + 0.22f, DoorHeight - 2.34f, 0.18f), Repo2DoorsMaterialLibrary.Question);
            // The screen canvas is returned along with its aspect fitter, which is handed to the
            // panel below.
            RawImage logoScreen = CreateDoorScreen(panelRoot.transform, out AspectRatioFitter aspectFitter);

            GameObject lampObject = new GameObject("Door Lamp");
            lampObject.transform.SetParent(panelRoot.transform, false);
            lampObject.transform.localPosition = new Vector3(0f, 1.95f, -0.05f);
            Light indicator = lampObject.AddComponent<Light>();
            indicator.type = LightType.Point;
            indicator.range = 5.5f;
            // The lamp sits 1.95 above the panel center. Its color is not set here.
            indicator.intensity = 2.2f;

            Repo2LogoPanel panel = panelRoot.AddComponent<Repo2LogoPanel>();
            panel.ScreenRenderer = screenBacking.GetComponent<Renderer>();
            panel.ScreenImage = logoScreen;
            panel.AspectFitter = aspectFitter;
            panel.FrameRenderer = frame.GetComponent<Renderer>();
            panel.IndicatorLight = indicator;
            panel.LogoKey = room.Question.AssetKey;
            panel.LogoUrl = room.Question.LogoUrl;
            panel.AccentColor = room.Question.AccentColor;
            // The wrong door shows the fake variant of the same logo.
            panel.UseFakeVariant = !isCorrect;
            // Each door gets a distinct variant seed. For example, room 3 gives 428 on the left
            // and 442 on the right.
            panel.VariantSeed = room.RoomNumber * 137 + (leftDoor ? 17 : 31);
            panel.Initialize();

            // The trigger is parented to the room root, not the panel, and uses the zero-based
            // room index. z = 11.15 lies inside the tunnel.
            CreateChoiceTrigger(parent, controller, room.RoomNumber - 1, isCorrect, new Vector3(xOffset, 1.8f, 11.15f));
            return panel;
        }

        /// <summary>
        /// Makes a world-space canvas of 768 x 432 units scaled by 0.0099, about 7.60 x 4.28 world
        /// units. It sits at z = -0.26, in front of the backing's front face at -0.17.
        /// </summary>
        private static RawImage CreateDoorScreen(Transform parent, out AspectRatioFitter aspectFitter)
        {
            GameObject canvasObject = new GameObject("Screen Canvas");
            canvasObject.transform.SetParent(parent, false);
            canvasObject.transform.localPosition = new Vector3(0f, 0f, -0.26f);
            canvasObject.transform.localRotation = Quaternion.identity;
            canvasObject.transform.localScale = Vector3.one * 0.0099f;

            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.pixelPerfect = false;
            RectTransform canvasRect = canvas.GetComponent<RectTransform>();
            canvasRect.sizeDelta = new Vector2(768f, 432f);

            GameObject imageObject = new GameObject("Screen Image");
            imageObject.transform.SetParent(canvasObject.transform, false);
            RectTransform imageRect = imageObject.AddComponent<RectTransform>();
            // The image first stretches over the whole canvas. The fitter then sizes it inside
            // that area.
            imageRect.anchorMin = Vector2.zero;
            imageRect.anchorMax = Vector2.one;
            imageRect.offsetMin = Vector2.zero;
            imageRect.offsetMax = Vector2.zero;
            imageRect.localScale = Vector3.one;

            RawImage image = imageObject.AddComponent<RawImage>();
            image.color = Color.white;
            // Turning off raycastTarget keeps the screen out of UI raycasts.
            image.raycastTarget = false;

            aspectFitter = imageObject.AddComponent<AspectRatioFitter>();
            aspectFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // FitInParent with ratio 1 starts the image as a square limited by the canvas height.
            aspectFitter.aspectRatio = 1f;

            return image;
        }

        /// <summary>
        /// The box is 4.45 x 5.2 x 1.3 as a trigger, so it reports passage rather than blocking. It
        /// is placed on the Triggers layer, or layer 0 if that layer does not exist.
        /// </summary>
        private static void CreateChoiceTrigger(Transform parent, Repo2DoorsRunController controller, int roomIndex, bool isCorrect, Vector3 localPosition)
        {
            GameObject triggerObject = new GameObject(isCorrect ? "Correct Door Trigger" : "Wrong Door Trigger");
            triggerObject.transform.SetParent(parent, false);
            triggerObject.transform.localPosition = localPosition;
            triggerObject.layer = GetLayer("Triggers");

            BoxCollider collider = triggerObject.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(DoorWidth - 0.35f, DoorHeight, 1.3f);

            Repo2DoorChoiceTrigger trigger = triggerObject.AddComponent<Repo2DoorChoiceTrigger>();
            trigger.Controller = controller;
            trigger.RoomIndex = roomIndex;
            trigger.IsCorrect = isCorrect;
        }

        private static void CreateSpawnPoints(Transform parent)
        {
            // Eight spots in the back half of the first room, 0.1 above the floor: two rows and
            // one spot nearer the doors.
            Vector3[] points =
            {
                new Vector3(-4.2f, 0.1f, -6.25f),
                new Vector3(-1.4f, 0.1f, -6.25f),
                new Vector3(1.4f, 0.1f, -6.25f),
                new Vector3(4.2f, 0.1f, -6.25f),
                new Vector3(-2.8f, 0.1f, -8.15f),
                new Vector3(0f, 0.1f, -8.15f),
                new Vector3(2.8f, 0.1f, -8.15f),
                new Vector3(0f, 0.1f, -4.6f)
            };

            foreach (Vector3 point in points)
            {
                CreateSpawnPoint(parent, point);
            }
        }

        private static void CreateSpawnPoint(Transform parent, Vector3 localPosition)
        {
            GameObject obj = new GameObject("2 Doors Spawn");
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = localPosition;

            SpawnPoint spawnPoint = obj.AddComponent<SpawnPoint>();
            // The debug flag is set on each spawn point.
            spawnPoint.debug = true;
        }

        /// <summary>
        /// The NavMeshSurface component is looked up by name and configured only through
        /// reflection. If the generator has none, nothing is changed.
        /// </summary>
        private static void ConfigureNavMeshSurface(LevelGenerator generator, DoorsBlueprint blueprint)
        {
            Component navMeshSurface = generator.GetComponent("NavMeshSurface");
            if (navMeshSurface == null)
            {
                return;
            }

            Bounds bounds = CalculateCourseBounds(blueprint);
            // The course bounds are padded by 72 x 28 x 96 and the center is lifted 6 so the
            // surface box covers every room with margin.
            Vector3 surfaceSize = bounds.size + new Vector3(72f, 28f, 96f);
            Vector3 surfaceCenter = bounds.center + Vector3.up * 6f;

            // Both the public and the serialized names are tried. Each setter ignores names that
            // do not exist or values of the wrong type.
            SetMemberIfExists(navMeshSurface, "center", surfaceCenter);
            SetMemberIfExists(navMeshSurface, "m_Center", surfaceCenter);
            SetMemberIfExists(navMeshSurface, "size", surfaceSize);
            SetMemberIfExists(navMeshSurface, "m_Size", surfaceSize);
            SetEnumMemberIfExists(navMeshSurface, "collectObjects", "All");
            SetEnumMemberIfExists(navMeshSurface, "m_CollectObjects", "All");
            // Collecting from physics colliders means only CreateBlock geometry shapes the nav
            // mesh; visual cubes have lost their colliders.
            SetEnumMemberIfExists(navMeshSurface, "useGeometry", "PhysicsColliders");
            SetEnumMemberIfExists(navMeshSurface, "m_UseGeometry", "PhysicsColliders");
        }

        /// <summary>
        /// Starts from a box around the support room and grows it per room. The front corner
        /// reaches RoomLength * 0.72 = 14.4, the tunnel ends, and the back corner reaches the
        /// floor's underside at y = -1.
        /// </summary>
        private static Bounds CalculateCourseBounds(DoorsBlueprint blueprint)
        {
            Bounds bounds = new Bounds(new Vector3(0f, RoomHeight * 0.5f, -59.5f), new Vector3(RoomWidth * 0.5f, 10f, 16f));
            foreach (DoorRoomData room in blueprint.Rooms)
            {
                bounds.Encapsulate(room.WorldPosition + new Vector3(0f, RoomHeight * 0.5f, 0f));
                bounds.Encapsulate(room.WorldPosition + new Vector3(RoomWidth * 0.5f, RoomHeight + 1f, RoomLength * 0.72f));
                bounds.Encapsulate(room.WorldPosition - new Vector3(RoomWidth * 0.5f, 1f, RoomLength * 0.5f));
            }

            return bounds;
        }

        /// <summary>
        /// The first pass snaps every point and remembers the first one that succeeded as the
        /// anchor. If none succeeds, all points stay where they are.
        /// </summary>
        private static void SnapLevelPointsToNavMesh(LevelGenerator generator)
        {
            Transform levelParent = GetOrCreateGeneratorParent(generator, "LevelParent", "Level").transform;
            LevelPoint[] points = levelParent.GetComponentsInChildren<LevelPoint>(true);
            if (points.Length == 0)
            {
                return;
            }

            LevelPoint anchor = null;
            foreach (LevelPoint point in points)
            {
                if (TrySnapLevelPoint(point) && anchor == null)
                {
                    anchor = point;
                }
            }

            if (anchor == null)
            {
                return;
            }

            // Points already snapped sample again from their new spot. Points that still fail are
            // moved just above the anchor and linked to it, so no point is left off the graph.
            foreach (LevelPoint point in points)
            {
                if (!TrySnapLevelPoint(point) && point != anchor)
                {
                    point.transform.position = anchor.transform.position + Vector3.up * 0.03f;
                    ConnectPoints(point, anchor);
                }
            }
        }

        private static bool TrySnapLevelPoint(LevelPoint point)
        {
            // Samples from 0.2 above the point with radii 1, 3, 8, 16 and 28. The first hit wins
            // and the point rests 0.03 above it. It returns false if none of the radii finds the
            // nav mesh.
            Vector3 source = point.transform.position + Vector3.up * 0.2f;
            float[] radii = { 1f, 3f, 8f, 16f, 28f };
            foreach (float radius in radii)
            {
                if (NavMesh.SamplePosition(source, out NavMeshHit hit, radius, NavMesh.AllAreas))
                {
                    point.transform.position = hit.position + Vector3.up * 0.03f;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lays rooms out in a serpentine grid so consecutive rooms stay adjacent. Index 3 is at x
        /// = 87, z = 0. Index 5 is row 1, column 1, reversed to 2, so x = (2 - 1.5) * 58 = 29 and z
        /// = 34.
        /// </summary>
        private static Vector3 ResolveRoomPosition(int roomIndex)
        {
            int row = roomIndex / RoomColumns;
            int column = roomIndex % RoomColumns;
            if ((row % 2) == 1)
            {
                column = (RoomColumns - 1) - column;
            }

            float x = (column - ((RoomColumns - 1) * 0.5f)) * RoomSpacingX;
            return new Vector3(x, 0f, row * RoomSpacingZ);
        }

        private static TextMesh CreateText(Transform parent, string name, Vector3 localPosition, int fontSize, float characterSize, string text, Color color, TextAnchor anchor)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = localPosition;

            TextMesh textMesh = obj.AddComponent<TextMesh>();
            textMesh.text = text;
            // Uses Unity's built-in Arial font. With richText off, angle brackets in prompts show
            // as typed.
            textMesh.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            textMesh.fontSize = fontSize;
            textMesh.characterSize = characterSize;
            textMesh.anchor = anchor;
            textMesh.alignment = TextAlignment.Center;
            textMesh.color = color;
            textMesh.richText = false;
            return textMesh;
        }

        /// <summary>
        /// Like CreateBlock, but it removes the primitive's collider so the cube is visual only.
        /// Object.Destroy takes effect at the end of the frame.
        /// </summary>
        private static GameObject CreateVisualCube(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name;
            cube.transform.SetParent(parent, false);
            cube.transform.localPosition = localPosition;
            cube.transform.localScale = localScale;

            Renderer renderer = cube.GetComponent<Renderer>();
            renderer.sharedMaterial = material;

            Collider collider = cube.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            return cube;
        }

        /// <summary>
        /// The world position is set after parenting, so the room lands at the given spot whatever
        /// the parent's transform is. Each module gets its own PhotonView with an empty observed
        /// list, plus a Module component configured by reflection.
        /// </summary>
        private static GameObject CreateModuleRoot(string name, Transform parent, Vector3 position, bool startRoom, bool first, int gridX, int gridY)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.layer = 0;

            PhotonView photonView = root.AddComponent<PhotonView>();
            EnsurePhotonViewObservedComponents(photonView);
            Module module = root.AddComponent<Module>();
            ConfigureModule(module, photonView, startRoom, first, gridX, gridY);
            return root;
        }

        /// <summary>
        /// Tries each candidate name in order, a field before a property. The first list found is
        /// created if null, then cleared, and the search stops. A null list on a read-only property
        /// moves on to the next name. If no name matches, nothing is changed.
        /// </summary>
        private static void EnsurePhotonViewObservedComponents(PhotonView photonView)
        {
            string[] candidateNames =
            {
                "ObservedComponents",
                "observedComponents",
                "<ObservedComponents>k__BackingField"
            };

            foreach (string candidateName in candidateNames)
            {
                FieldInfo field = photonView.GetType().GetField(candidateName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    IList list = field.GetValue(photonView) as IList;
                    if (list == null)
                    {
                        field.SetValue(photonView, new List<Component>());
                        list = field.GetValue(photonView) as IList;
                    }

                    list?.Clear();
                    return;
                }

                PropertyInfo property = photonView.GetType().GetProperty(candidateName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property == null || !property.CanRead)
                {
                    continue;
                }

                IList value = property.GetValue(photonView) as IList;
                if (value == null)
                {
                    if (!property.CanWrite)
                    {
                        continue;
                    }

                    value = new List<Component>();
                    property.SetValue(photonView, value, null);
                }

                value.Clear();
                return;
            }
        }

        /// <summary>
        /// Modules connect only at the top and bottom, which matches the single column reported to
        /// the generator. Every checklist flag and SetupDone are set to true.
        /// </summary>
        private static void ConfigureModule(Module module, PhotonView photonView, bool startRoom, bool first, int gridX, int gridY)
        {
            Repo2Reflect.SetField(module, "photonView", photonView);
            Repo2Reflect.SetField(module, "GridX", gridX);
            Repo2Reflect.SetField(module, "GridY", gridY);
            Repo2Reflect.SetField(module, "StartRoom", startRoom);
            Repo2Reflect.SetField(module, "ConnectingTop", true);
            Repo2Reflect.SetField(module, "ConnectingRight", false);
            Repo2Reflect.SetField(module, "ConnectingBottom", true);
            Repo2Reflect.SetField(module, "ConnectingLeft", false);
            Repo2Reflect.SetField(module, "First", first);
            foreach (string flagName in ModuleChecklistFields)
            {
                Repo2Reflect.SetField(module, flagName, true);
            }
            Repo2Reflect.SetField(module, "SetupDone", true);
        }

        /// <summary>
        /// The collider's center is raised by RoomHeight/2, so the box rests on the floor. For
        /// example, height 8 spans y = 0 to 8.
        /// </summary>
        private static RoomVolume CreateRoomVolume(Transform parent, string name, Vector3 size, bool truck, bool extraction)
        {
            GameObject volumeObject = new GameObject(name);
            volumeObject.transform.SetParent(parent, false);
            volumeObject.layer = GetLayer("RoomVolume");

            BoxCollider collider = volumeObject.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = size;
            collider.center = new Vector3(0f, RoomHeight * 0.5f, 0f);

            RoomVolume roomVolume = volumeObject.AddComponent<RoomVolume>();
            Repo2Reflect.SetField(roomVolume, "Truck", truck);
            Repo2Reflect.SetField(roomVolume, "Extraction", extraction);
            return roomVolume;
        }

        /// <summary>
        /// Each point is raised 0.03 above the given spot and carries a small 0.45-radius trigger
        /// sphere on the Other layer.
        /// </summary>
        private static LevelPoint CreateLevelPoint(Transform parent, string name, Vector3 localPosition, bool truck)
        {
            GameObject pointObject = new GameObject(name);
            pointObject.transform.SetParent(parent, false);
            pointObject.transform.localPosition = localPosition + Vector3.up * 0.03f;
            pointObject.layer = GetLayer("Other");

            SphereCollider collider = pointObject.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = 0.45f;

            LevelPoint point = pointObject.AddComponent<LevelPoint>();
            Repo2Reflect.SetField(point, "Truck", truck);
            Repo2Reflect.SetField(point, "DebugMeshActive", false);
            return point;
        }

        /// <summary>
        /// Links both ways, skipping null or self links and never adding a duplicate.
        /// </summary>
        private static void ConnectPoints(LevelPoint a, LevelPoint b)
        {
            if (a == null || b == null || a == b)
            {
                return;
            }

            List<LevelPoint> left = Repo2Reflect.GetOrCreateList<LevelPoint>(a, "ConnectedPoints");
            List<LevelPoint> right = Repo2Reflect.GetOrCreateList<LevelPoint>(b, "ConnectedPoints");

            if (!left.Contains(b))
            {
                left.Add(b);
            }

            if (!right.Contains(a))
            {
                right.Add(a);
            }
        }

        /// <summary>
        /// Unlike CreateVisualCube, the primitive's collider is kept, so these blocks are walkable
        /// and included in the nav mesh bake.
        /// </summary>
        private static void CreateBlock(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.SetParent(parent, false);
            block.transform.localPosition = localPosition;
            block.transform.localScale = localScale;

            Renderer renderer = block.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Zeroes spawn and readiness counters and empties the ready-player and path-point lists,
        /// so the waits in Generate start from scratch.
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
            GetGeneratorList<LevelPoint>(generator, "LevelPathPoints").Clear();
            SetGeneratorField(generator, "LevelPathTruck", (LevelPoint)null);
        }

        /// <summary>
        /// Offline completion. If invoking GenerateDone reports success, nothing else runs.
        /// Otherwise the level-done hook, the director's SetStart and the Generated flag are
        /// applied directly.
        /// </summary>
        private static void CompleteGeneration(LevelGenerator generator)
        {
            if (Repo2Reflect.TryInvokeMethod(generator, "GenerateDone"))
            {
                return;
            }

            SemiFunc.OnLevelGenDone();
            Repo2Reflect.TryInvokeMethod(GameDirector.instance, "SetStart");
            SetGeneratorField(generator, "Generated", true);
        }

        /// <summary>
        /// Makes sure the level, enemy and item containers exist under the generator before
        /// anything is parented to them.
        /// </summary>
        private static void EnsureParents(LevelGenerator generator)
        {
            GetOrCreateGeneratorParent(generator, "LevelParent", "Level");
            GetOrCreateGeneratorParent(generator, "EnemyParent", "Enemies");
            GetOrCreateGeneratorParent(generator, "ItemParent", "Items");
        }

        /// <summary>
        /// Sets up a run with no extraction points: counts zeroed, flags cleared, current point
        /// nulled and the list emptied. A missing director is skipped.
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
            Repo2Reflect.SetField<ExtractionPoint>(RoundDirector.instance, "extractionPointCurrent", null);
            Repo2Reflect.GetOrCreateList<GameObject>(RoundDirector.instance, "extractionPointList").Clear();
            Repo2Reflect.SetField(RoundDirector.instance, "extractionPointsFetched", false);
            Repo2Reflect.SetField(RoundDirector.instance, "allExtractionPointsCompleted", false);
        }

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
            // The target amount is set to -1, unlike the other counters, which are set to 0.
            Repo2Reflect.SetField(ValuableDirector.instance, "valuableTargetAmount", -1);
        }

        /// <summary>
        /// Counts listed avatars that are non-null and whose spawned field reads true. It returns 0
        /// when there is no game director.
        /// </summary>
        private static int CountSpawnedPlayers()
        {
            if (GameDirector.instance == null)
            {
                return 0;
            }

            int spawned = 0;
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar != null && Repo2Reflect.GetField<bool>(avatar, "spawned"))
                {
                    spawned++;
                }
            }

            return spawned;
        }

        /// <summary>
        /// If the field cannot be read, the fallback is passed through to the reflection helper,
        /// defaulting to the type's default value.
        /// </summary>
        private static T GetGeneratorField<T>(LevelGenerator generator, string fieldName, T fallback = default)
        {
            return Repo2Reflect.GetField<T>(generator, fieldName, fallback);
        }

        private static void SetGeneratorField<T>(LevelGenerator generator, string fieldName, T value)
        {
            Repo2Reflect.SetField(generator, fieldName, value);
        }

        private static List<T> GetGeneratorList<T>(LevelGenerator generator, string fieldName)
        {
            return Repo2Reflect.GetOrCreateList<T>(generator, fieldName);
        }

        /// <summary>
        /// Adds a PhotonView to the generator if it lacks one, so the RPC calls always have a view
        /// to use.
        /// </summary>
        private static PhotonView GetGeneratorPhotonView(LevelGenerator generator)
        {
            PhotonView photonView = generator.GetComponent<PhotonView>();
            return photonView ?? generator.gameObject.AddComponent<PhotonView>();
        }

        /// <summary>
        /// Creates and stores a container if the generator's field is empty. The container is
        /// re-parented under the generator, with local position and rotation zeroed, only when it
        /// is not already a direct child.
        /// </summary>
        private static GameObject GetOrCreateGeneratorParent(LevelGenerator generator, string fieldName, string defaultName)
        {
            GameObject parent = GetGeneratorField<GameObject>(generator, fieldName);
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
        /// NameToLayer returns -1 for an unknown name, so missing layers fall back to the given
        /// index, 0 by default.
        /// </summary>
        private static int GetLayer(string name, int fallback = 0)
        {
            int index = LayerMask.NameToLayer(name);
            return index >= 0 ? index : fallback;
        }

        /// <summary>
        /// A writable property is tried first, then a field. The name lookup ignores case, and the
        /// value's type must fit the member. If neither matches, the call does nothing.
        /// </summary>
        private static void SetMemberIfExists(object instance, string memberName, object value)
        {
            PropertyInfo property = instance.GetType().GetProperty(memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(value))
            {
                property.SetValue(instance, value);
                return;
            }

            FieldInfo field = instance.GetType().GetField(memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (field != null && field.FieldType.IsInstanceOfType(value))
            {
                field.SetValue(instance, value);
            }
        }

        /// <summary>
        /// A writable enum property takes precedence and ends the call even when the requested name
        /// is not a member, so the field is not tried then. The name is checked before Enum.Parse
        /// so a missing name never throws.
        /// </summary>
        private static void SetEnumMemberIfExists(object instance, string memberName, string enumName)
        {
            PropertyInfo property = instance.GetType().GetProperty(memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (property != null && property.CanWrite && property.PropertyType.IsEnum)
            {
                if (Array.Exists(Enum.GetNames(property.PropertyType), name => string.Equals(name, enumName, StringComparison.OrdinalIgnoreCase)))
                {
                    object value = Enum.Parse(property.PropertyType, enumName, true);
                    property.SetValue(instance, value);
                }

                return;
            }

            FieldInfo field = instance.GetType().GetField(memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (field != null && field.FieldType.IsEnum &&
                Array.Exists(Enum.GetNames(field.FieldType), name => string.Equals(name, enumName, StringComparison.OrdinalIgnoreCase)))
            {
                object value = Enum.Parse(field.FieldType, enumName, true);
                field.SetValue(instance, value);
            }
        }

        /// <summary>
        /// The 21 checklist flags set to true on every module. Being a static readonly field, it is
        /// initialized before the class's first use, even though it is declared after the methods.
        /// </summary>
        private static readonly string[] ModuleChecklistFields =
        {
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
        };

        /// <summary>
        /// The seeded plan for one course: its name and rooms in play order.
        /// </summary>
        private sealed class DoorsBlueprint
        {
            internal string CourseName = "2 Doors";
            internal List<DoorRoomData> Rooms = new List<DoorRoomData>();
        }

        /// <summary>
        /// Per-room plan. RoomNumber is one-based, the labels place the correct brand on
        /// CorrectIsLeft's side, WorldPosition is the room's world center, and RootObject is set
        /// once the room is built.
        /// </summary>
        private sealed class DoorRoomData
        {
            internal int RoomNumber;
            internal Repo2DoorsQuestion Question;
            internal bool CorrectIsLeft;
            internal string LeftChoiceLabel = string.Empty;
            internal string RightChoiceLabel = string.Empty;
            internal int Reward;
            internal Vector3 WorldPosition;
            internal GameObject RootObject;
        }

        /// <summary>
        /// Materials shared by every room and the support room. They are created once per process,
        /// guarded by the initialized flag.
        /// </summary>
        private static class Repo2DoorsMaterialLibrary
        {
            internal static Material Floor;
            internal static Material Ceiling;
            internal static Material Wall;
            internal static Material Accent;
            internal static Material Question;
            internal static Material Transition;
            internal static Material Guide;
            private static bool initialized;

            /// <summary>
            /// The flag is set before the materials are created, so a second call returns at once.
            /// The shader is the first of four found, tried in order.
            /// </summary>
            internal static void Initialize()
            {
                if (initialized)
                {
                    return;
                }

                initialized = true;
                Shader shader = Shader.Find("HDRP/Lit") ??
                                Shader.Find("Universal Render Pipeline/Lit") ??
                                Shader.Find("Standard") ??
                                Shader.Find("Legacy Shaders/Diffuse");

                Floor = Create("2 Doors Floor", shader, new Color(0.07f, 0.07f, 0.09f), new Color(0.01f, 0.01f, 0.02f));
                Ceiling = Create("2 Doors Ceiling", shader, new Color(0.03f, 0.04f, 0.06f), Color.black);
                Wall = Create("2 Doors Wall", shader, new Color(0.11f, 0.13f, 0.17f), new Color(0.02f, 0.03f, 0.05f));
                Accent = Create("2 Doors Accent", shader, new Color(0.08f, 0.32f, 0.60f), new Color(0.05f, 0.35f, 0.78f));
                Question = Create("2 Doors Question", shader, new Color(0.04f, 0.05f, 0.08f), new Color(0.01f, 0.04f, 0.08f));
                Transition = Create("2 Doors Transition", shader, new Color(0.02f, 0.03f, 0.05f), new Color(0.08f, 0.14f, 0.18f));
                Guide = Create("2 Doors Guide", shader, new Color(0.93f, 0.95f, 0.98f), new Color(0.20f, 0.22f, 0.24f));
            }

            private static Material Create(string name, Shader shader, Color color, Color emission)
            {
                // HideAndDontSave keeps the material out of the hierarchy and scene saves and
                // prevents it from being unloaded with scenes.
                Material material = new Material(shader)
                {
                    name = name,
                    hideFlags = HideFlags.HideAndDontSave
                };

                // Only the color properties the chosen shader declares are set, so the same call
                // works with any of the fallback shaders.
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
}
