/*
 * Service requests made from coroutines. TimeGatedRequest runs an asynchronous request at most
 * once in a given number of seconds and waits for it frame by frame.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

public class ProfileServiceManager
{
    public class TimeGatedRequest
    {
        public enum ResultCode
        {
            REQUEST_FAILED,
            REQUEST_SUCCESS,
            /// <summary>
            /// The request was not made because the last one started too recently.
            /// </summary>
            REQUEST_TOO_SOON,
        }

        private readonly Func<Task<bool>> request;
        private readonly float timeToElapseBetweenRequests;
        private float? lastRequestTime;
        private ResultCode result;

        public TimeGatedRequest(Func<Task<bool>> request, float timeToElapseBetweenRequests)
        {
            this.request = request;
            this.timeToElapseBetweenRequests = timeToElapseBetweenRequests;
        }

        public IEnumerator DoRequest()
        {
            if (lastRequestTime.HasValue && Time.time - lastRequestTime.Value < timeToElapseBetweenRequests)
            {
                result = ResultCode.REQUEST_TOO_SOON;
                yield break;
            }

            lastRequestTime = Time.time;
            var task = request();
            while (!task.IsCompleted)
            {
                yield return null;
            }
            result = task.Status == TaskStatus.RanToCompletion && task.Result ? ResultCode.REQUEST_SUCCESS : ResultCode.REQUEST_FAILED;
        }

        public ResultCode GetResult() => result;
    }
}
