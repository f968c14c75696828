/*
 * The build's version settings: the server environment the build talks to and every environment
 * it can address, loaded once from the GameVersionInfo settings file in Resources.
 */
using System;
using UnityEngine;

namespace LANNOLIX.Build
{
    [CreateAssetMenu(fileName = "GameVersionInfo", menuName = "LANNOLIX/Build/GameVersionInfo", order = 100)]
    public class GameVersionInfo : ScriptableObject
    {
        [Serializable]
        public class ServerEnv
        {
            public string envName;
            /// <summary>
            /// Base address of the environment's storage bucket.
            /// </summary>
            public string contentPath;
        }

        private static GameVersionInfo loaded;

        public static GameVersionInfo instance => loaded ? loaded : loaded = Resources.Load<GameVersionInfo>("GameVersionInfo");

        public ServerEnv activeServerEnv;

        /// <summary>
        /// Every environment the build can address, the active one included.
        /// </summary>
        public ServerEnv[] serverEnvs;
    }
}
