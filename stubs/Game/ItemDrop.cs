// Stand-in for the game's ItemDrop and ItemDrop.ItemData (host stand-in, not the game's code).
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_cheated;
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        // Shares m_shared (as the prefab's items do); copies the rest.
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return c;
        }

        public override string ToString() => $"{m_stack}x {m_shared?.m_name} (q{m_quality})";
    }

    public ItemData m_itemData = new ItemData();
}
