/*
 * A scene object that runs coroutines for static code, which has no MonoBehaviour of its own.
 */
using System.Collections;
using LANNOLIX.Commands;
using UnityEngine;

namespace LANNOLIX.Coroutines
{
    public class AnywhereCoroutine : ManagerSingleton<AnywhereCoroutine>
    {
        public static AnywhereCoroutine Instance => instance;

        /// <summary>
        /// Starts nothing by itself: ThenExecute on the result runs a command once that many
        /// seconds have passed.
        /// </summary>
        public Delay YieldForSeconds(float seconds) => new Delay(this, seconds);

        public readonly struct Delay
        {
            private readonly AnywhereCoroutine host;
            private readonly float seconds;

            public Delay(AnywhereCoroutine host, float seconds)
            {
                this.host = host;
                this.seconds = seconds;
            }

            public Coroutine ThenExecute(Command command) => host.StartCoroutine(WaitThenExecute(seconds, command));

            private static IEnumerator WaitThenExecute(float seconds, Command command)
            {
                var endTime = Time.time + seconds;
                while (Time.time < endTime)
                {
                    yield return null;
                }
                command.Execute();
            }
        }
    }
}
