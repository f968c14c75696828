/*
 * Stand-ins for the analytics services (telemetry and insights): each prints the events it sends
 * with their data instead of posting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LANNOLIX.Telemetry
{
    public enum Verbosity
    {
        Standard,
    }

    public class CustomEvent
    {
        public readonly string name;
        public readonly Verbosity verbosity;
        public readonly Dictionary<string, object> data;

        public CustomEvent(string name, Verbosity verbosity, Dictionary<string, object> data)
        {
            this.name = name;
            this.verbosity = verbosity;
            this.data = data;
        }
    }

    public class TelemetryManager
    {
        public void Send(CustomEvent customEvent)
        {
            Console.WriteLine($"[Telemetry] {customEvent.name} {string.Join(", ", customEvent.data.Select(d => $"{d.Key}={d.Value}"))}");
        }
    }

    public class TelemetryManagerWrapper : MonoBehaviour
    {
        public readonly TelemetryManager manager = new TelemetryManager();
    }
}

namespace LANNOLIX.NewRelic
{
    public interface IInsightsEvent
    {
        string Name { get; }
        IReadOnlyDictionary<string, string> Attributes { get; }
    }

    public class InsightsEvent : IInsightsEvent
    {
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        public string Name { get; private set; }
        public IReadOnlyDictionary<string, string> Attributes => attributes;

        public static InsightsEvent GetSESEvent(string name) => new InsightsEvent { Name = name };

        public InsightsEvent Add(string key, string value)
        {
            attributes[key] = value;
            return this;
        }
    }

    public class InsightsApi
    {
        private readonly List<IInsightsEvent> postQueue = new List<IInsightsEvent>();

        public void AddToPostQueue(IInsightsEvent insightsEvent)
        {
            lock (postQueue)
            {
                postQueue.Add(insightsEvent);
            }
        }

        public void SendPostQueueYield()
        {
            lock (postQueue)
            {
                foreach (var e in postQueue)
                {
                    Console.WriteLine($"[Insights] {e.Name} {string.Join(", ", e.Attributes.Select(a => $"{a.Key}={a.Value}"))}");
                }
                postQueue.Clear();
            }
        }
    }

    public class NewRelicManager : MonoBehaviour
    {
        public readonly InsightsApi api = new InsightsApi();
    }
}
