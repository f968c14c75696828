/*
 * Builds storage-bucket addresses by joining the content path of the given server environment
 * (the build's active one by default) with a caller-given suffix, and defines an
 * editor-creatable asset holding environment and endpoint names. The one-argument lookup checks
 * its input and the version settings before reading the current environment name and passing
 * both to the two-argument form.
 */
namespace LANNOLIX.EndpointConfigs
{
    using System;
    using Extensions;
    using UnityEngine;
    using Build;

    [CreateAssetMenu(fileName = "EndpointEnvConfig", menuName = "LANNOLIX/Endpoint/EndpointEnvConfig", order = 100)]
    public class EndpointEnvConfig : ScriptableObject
    {
        // Environment type
        public string environment;

        public string endpoint;
    }

    public static class EndpointManager
    {
        public static string CurrentServerEnv {get => GameVersionInfo.instance.activeServerEnv.envName;}

        private static void EndpointLog(string message)
        {
        }

        public static string GetS3Endpoint(string endpointPostfix)
        {
            // The suffix is checked first, so a null suffix is reported even when the version
            // settings are also missing.
            if (endpointPostfix == null) throw new Exception("S3 Endpoint url parameter is Null. Cannot determine serverEnv endpoints in EndpointManager in the LANNOLIX.EndpointConfigs package.");

            // Unity's bool conversion also treats a destroyed settings object as missing.
            if(!GameVersionInfo.instance)
                throw new Exception($"GameVersionInfo.instance is Null. Cannot determine serverEnv endpoints in EndpointManager in the LANNOLIX.EndpointConfigs package.");

            return GetS3Endpoint(CurrentServerEnv, endpointPostfix);
        }

        public static string GetS3Endpoint(string serverEnv, string endpointPostfix)
        {
            return GetS3EndpointBaseUrl(serverEnv).CombineUrlToString(endpointPostfix);
        }

        //Will return the appropriate S3 PATH MANDATORY for READ/WRITE S3 OP! - NOT TO BE CONFUSED WITH NON WRITABLE WEB ENDPOINTS
        private static string GetS3EndpointBaseUrl(string serverEnv)
        {
            // Yields null instead of throwing when the environment is not listed.
            return Array.Find(GameVersionInfo.instance.serverEnvs, env => env.envName == serverEnv)?.contentPath;
        }
    }
}
