// Stand-in for REPOLib, the game's modding library: LevelContent with the private fields a level is
// described by, and Levels.RegisterLevel adding the content's level to the game's RunManager.levels.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class LevelContent : ScriptableObject
    {
        private Level _level;
        private List<GameObject> _startRooms = new List<GameObject>();
        private List<GameObject> _modulesNormal1 = new List<GameObject>();
        private List<GameObject> _modulesPassage1 = new List<GameObject>();
        private List<GameObject> _modulesDeadEnd1 = new List<GameObject>();
        private List<GameObject> _modulesExtraction1 = new List<GameObject>();
        private List<GameObject> _modulesNormal2 = new List<GameObject>();
        private List<GameObject> _modulesPassage2 = new List<GameObject>();
        private List<GameObject> _modulesDeadEnd2 = new List<GameObject>();
        private List<GameObject> _modulesExtraction2 = new List<GameObject>();
        private List<GameObject> _modulesNormal3 = new List<GameObject>();
        private List<GameObject> _modulesPassage3 = new List<GameObject>();
        private List<GameObject> _modulesDeadEnd3 = new List<GameObject>();
        private List<GameObject> _modulesExtraction3 = new List<GameObject>();

        public Level Level => _level;
        public IReadOnlyList<GameObject> StartRooms => _startRooms;
    }
}

namespace REPOLib.Modules
{
    public static class Levels
    {
        private static readonly List<Level> registered = new List<Level>();

        /// <summary>Adds the content's level to the game's level list, once.</summary>
        public static void RegisterLevel(REPOLib.Objects.Sdk.LevelContent levelContent)
        {
            Level level = levelContent?.Level;
            if (level == null || registered.Contains(level))
            {
                return;
            }

            registered.Add(level);
            if (RunManager.instance != null && !RunManager.instance.levels.Contains(level))
            {
                RunManager.instance.levels.Add(level);
            }
        }
    }
}
