// Stand-in for the game's crafting and production stations, recipes and piece requirements; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only the fields read elsewhere are kept; none of these stations burns fuel, converts items or
/// crafts, unlike the game's.
/// </summary>
public class Fireplace : MonoBehaviour { public ItemDrop m_fuelItem; }

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from; }
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from; }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from; }
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Beehive : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public bool m_upgraderResource; }
}
