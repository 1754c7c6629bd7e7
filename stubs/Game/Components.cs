// Stand-in for the game's prefab components (Container, Piece, Ship, PrivateArea, CraftingStation, Smelter, ...) (host stand-in, not the game's code).
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
}

public class Piece : MonoBehaviour { public string m_name = ""; }
public class Ship : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class TerrainComp : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_enabledByDefault;
}

public class CraftingStation : MonoBehaviour
{
    public float m_rangeBuild = 10f;
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
}

public class Character : MonoBehaviour
{
    // The world-wide key set when this character is defeated (bosses), empty for none.
    public string m_defeatSetGlobalKey = "";
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}
