/*
 * Picks a TextMeshPro font and attaches a text component that uses it. Resolve tries the given
 * font first, then the font of the inventory weight label, then the font of the text inside the
 * "sign" prefab, and returns null if none is ready. Add throws in that case rather than creating
 * text without a font.
 */
using System;
using RunicStorage;
using TMPro;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal static class StorageText
    {
        internal static TMP_FontAsset Resolve(TMP_FontAsset preferred = null)
        {
            if (preferred)
            {
                return preferred;
            }
            InventoryGui inv = InventoryGui.instance;
            if (inv && inv.m_weight && inv.m_weight.font)
            {
                return inv.m_weight.font;
            }
            GameObject signPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sign") : null;
            TMP_Text signText = signPrefab ? signPrefab.GetComponentInChildren<TMP_Text>(true) : null;
            return signText ? signText.font : null;
        }

        internal static TextMeshProUGUI Add(RectTransform rect, TMP_FontAsset preferred = null)
        {
            TMP_FontAsset font = Resolve(preferred);
            if (!font)
            {
                throw new InvalidOperationException("Valheim UI font is not ready.");
            }
            // The object is deactivated while the component is added and its font set, then
            // returned to its former active state.
            bool wasActive = rect.gameObject.activeSelf;
            rect.gameObject.SetActive(false);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            rect.gameObject.SetActive(wasActive);
            return text;
        }
    }
}
