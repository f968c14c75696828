/*
 * Declares the manager contract, which dispatches LocalizationEvent values and returns translated
 * strings by resource id, font assets by name, and the settings that shape those lookups.
 */
using System;
using LANNOLIX.EventDispatch;
using UnityEngine;

namespace LANNOLIX.Localization
{
    public interface ILocalizationManager : ICommandEventDispatcher<LocalizationEvent>
    {
        /// <summary>
        /// Used to access some of the settings used to switch languages etc
        /// </summary>
        ILocalizationSettings localizationSettings { get; }

        bool GetFontAsset(string fontAssetName, out UnityEngine.Object asset);

        string GetString(string resourceID);
    }
}
