/*
 * Adds a text component with the given font, falling back to the TextMeshPro default font, and
 * leaves the object inactive if neither font exists.
 */
using TMPro;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal static class StorageTextFactory
    {
        internal static TextMeshProUGUI Add(GameObject target, TMP_FontAsset font)
        {
            bool wasActive = target.activeSelf;
            target.SetActive(false);
            TextMeshProUGUI label = target.AddComponent<TextMeshProUGUI>();
            label.font = font != null ? font : TMP_Settings.defaultFontAsset;
            target.SetActive(wasActive && label.font != null);
            return label;
        }
    }
}
