using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RunicStorage.Runtime;

/// <summary>
/// Shows a control's help text above it while the pointer is over it. The text is built on
/// demand, so a control that is never hovered costs nothing.
/// </summary>
internal sealed class ChestControlHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal TMP_FontAsset Font;
    internal string Help = "";
    private GameObject _tip;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_tip || string.IsNullOrEmpty(Help)) return;
        _tip = new GameObject("ChestControlHint", typeof(RectTransform));
        _tip.transform.SetParent(transform, false);
        var rect = (RectTransform)_tip.transform;
        rect.anchoredPosition = new Vector2(0, 70); rect.sizeDelta = new Vector2(360, 90);
        var text = StorageTextFactory.Add(_tip, Font);
        text.text = Help; text.fontSize = 15; text.richText = false; text.raycastTarget = false;
    }

    public void OnPointerExit(PointerEventData eventData) => Hide();

    private void OnDisable() => Hide();

    private void Hide() { if (_tip) Destroy(_tip); _tip = null; }
}
