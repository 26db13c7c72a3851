using RunicStorage.Engine;
using RunicStorage.ValheimAdapter;
using TMPro;
using UnityEngine;

namespace RunicStorage.Runtime;

/// <summary>
/// Shows a chest's rules label on the chest while its rules say ShowLabel. It follows the rules
/// text on the ZDO, so labels written by SmartSort, the authority or another client all appear; the
/// text is rebuilt only when that changes.
/// </summary>
internal sealed class ChestExteriorLabel : MonoBehaviour
{
    private Container _chest;
    private string _raw;
    private TextMeshProUGUI _text;

    /// <summary>
    /// The text shown on the chest now; empty while hidden or when no font is available.
    /// </summary>
    internal string Text => _text && _text.gameObject.activeSelf ? _text.text : "";

    private void Update()
    {
        if (!_chest) _chest = GetComponent<Container>();
        string raw = ChestRuleStore.Raw(_chest);
        if (raw == _raw) return;
        _raw = raw;
        string label = ChestRuleStore.Read(_chest, out ChestRules rules) && rules.ShowLabel ? rules.Label : "";
        if (!_text && label.Length != 0)
        {
            GameObject child = new GameObject("RunicStorage.ChestLabel");
            child.transform.SetParent(transform, false);
            _text = StorageTextFactory.Add(child, StorageText.Resolve());
        }
        if (!_text) return;
        _text.text = label;
        _text.gameObject.SetActive(label.Length != 0 && _text.font);
    }
}
