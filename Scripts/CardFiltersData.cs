/*
 * The card-filter options of the cardFilters document, and the on/off state of each option that
 * is built at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using Newtonsoft.Json;

namespace SharedLogicUtils.Config.Models
{
    [Serializable]
    public class CardFiltersData
    {
        [Serializable]
        public class FilterOption
        {
            public string id;
            /// <summary>
            /// The game modes in which the option is on by default.
            /// </summary>
            public List<GameMode> defaultOnFor = new List<GameMode>();
        }

        public List<FilterOption> options = new List<FilterOption>();

        /// <summary>
        /// Option id to whether the option is on; built by InitializeRuntimeData.
        /// </summary>
        [JsonIgnore] public Dictionary<string, bool> optionStates;

        public void InitializeRuntimeData()
        {
            optionStates = options.ToDictionary(o => o.id, o => false);
        }

        public void SetDefaultOptionStates(GameMode mode)
        {
            foreach (var option in options)
            {
                optionStates[option.id] = option.defaultOnFor.Contains(mode);
            }
        }
    }
}
