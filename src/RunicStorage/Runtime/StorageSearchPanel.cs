using System;
using System.Linq;
using UnityEngine;

namespace RunicStorage.Runtime;

/// <summary>
/// A one-line search over nearby storage. While it is open it owns the typed text: Enter searches,
/// Backspace deletes, Escape closes. Each search replaces the highlights of the last one, and
/// closing removes them.
/// </summary>
internal static class StorageSearchPanel
{
    internal static bool Open { get; private set; }
    private static string _text = "";
    /// <summary>
    /// Indexed by StorageSearchMenuFontColor.
    /// </summary>
    private static readonly Color[] Colors =
    {
        new(.83f, .83f, .83f), new(1, 1, 1), new(1, .84f, 0), new(1, 1, 0), new(1, .6f, 0), new(1, .25f, .25f), new(1, .6f, .8f),
        new(.7f, .4f, 1), new(.35f, .55f, 1), new(0, 1, 1), new(.25f, .88f, .82f), new(.2f, .85f, .2f), new(.7f, 1, .2f),
    };

    internal static void Toggle() { if (Open) Close(); else { Open = true; _text = ""; } }

    internal static void Close() { Open = false; _text = ""; StorageSearchHighlight.ClearAll(); }

    internal static void Update()
    {
        if (!Open) return;
        if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null) { Close(); return; }
        foreach (char c in Input.inputString)
            if (c == '\b') { if (_text.Length > 0) _text = _text.Substring(0, _text.Length - 1); }
            else if (c is '\n' or '\r') Search();
            else if (!char.IsControl(c)) _text += c;
    }

    internal static void Draw()
    {
        if (!Open) return;
        var previous = GUI.contentColor;
        int color = (int)PluginConfig.SearchMenuFontColor.Value;
        GUI.contentColor = Colors[color >= 0 && color < Colors.Length ? color : 0];
        GUI.Box(new Rect(Screen.width / 2 - 220, 80, 440, 30), "Search storage: " + _text);
        GUI.Label(new Rect(Screen.width / 2 - 220, 112, 440, 24), "Enter to search, Esc to close");
        GUI.contentColor = previous;
    }

    /// <summary>
    /// Matches the localized item name or the prefab name, ignoring case, in every chest within
    /// the storage range. An empty search only clears.
    /// </summary>
    private static void Search()
    {
        StorageSearchHighlight.ClearAll();
        string text = _text.Trim();
        var player = Player.m_localPlayer;
        if (text.Length == 0 || player == null) return;
        float range = Mathf.Clamp(PluginConfig.RangeMeters.Value, 1f, 50f);
        int found = 0;
        foreach (var chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(player.transform.position, chest.transform.position) > range ||
                chest.GetInventory()?.GetAllItems().Any(item => Has(Localization.instance.Localize(item.m_shared.m_name), text) ||
                    Has(ValheimContainerIdentity.ResourceId(item), text)) != true) continue;
            chest.gameObject.AddComponent<StorageSearchHighlight>().Activate();
            found++;
        }
        player.Message(MessageHud.MessageType.Center, found == 0 ? $"No nearby storage holds \"{text}\"." : $"\"{text}\" found in {found} nearby chests.");
    }

    private static bool Has(string value, string text) => value != null && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
}
