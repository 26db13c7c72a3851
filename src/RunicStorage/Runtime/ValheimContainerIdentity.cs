namespace RunicStorage.Runtime;

internal static class ValheimContainerIdentity
{
    /// <summary>
    /// The prefab name, the form ProductionChestPolicy compares against; an item without a drop
    /// prefab falls back to its shared name.
    /// </summary>
    internal static string ResourceId(ItemDrop.ItemData item) =>
        item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared.m_name;

    /// <summary>
    /// Null for a missing chest or one without a network view; the same view the authority uses.
    /// </summary>
    internal static ZNetView NetworkView(Container chest) => RunicAutomation.ContainerAuthority.View(chest);

    /// <summary>
    /// The chest's ZDO id, or "" when it has none.
    /// </summary>
    internal static string EndpointId(Container chest) => NetworkView(chest)?.GetZDO()?.m_uid.ToString() ?? "";
}
