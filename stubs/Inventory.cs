// Stand-in for the game's items, inventories and containers, which are not rebuilt: what the mod
// reads of them, and the game's own calls that the mod patches (hovering, opening, dragging and
// quick moving).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
  public ItemData m_itemData = new ItemData();

  [Serializable]
  public sealed class ItemData
  {
    public SharedData m_shared = new SharedData();
    public int m_stack = 1;
    public Vector2i m_gridPos;

    // Items of a kind share their data.
    public ItemData Clone()
    {
      return (ItemData)MemberwiseClone();
    }

    public enum ItemType
    {
      Material,
      Consumable,
      OneHandedWeapon
    }

    [Serializable]
    public sealed class SharedData
    {
      public string m_name;
      public string m_description;
      public ItemType m_itemType;
      public int m_value;
      public int m_maxStackSize = 1;
      public Sprite[] m_icons = new Sprite[0];
    }
  }
}

public struct Vector2i
{
  public int x;
  public int y;

  public Vector2i(int x, int y)
  {
    this.x = x;
    this.y = y;
  }
}

public sealed class Inventory
{
  private readonly string m_name;
  private readonly int m_width;
  private readonly int m_height;
  private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

  public Inventory(string name, Sprite bkg, int w, int h)
  {
    m_name = name;
    m_width = w;
    m_height = h;
  }

  public string GetName()
  {
    return m_name;
  }

  public List<ItemDrop.ItemData> GetAllItems()
  {
    return m_inventory;
  }

  // A new list, row by row.
  public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
  {
    return m_inventory.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
  }

  public ItemDrop.ItemData GetItemAt(int x, int y)
  {
    return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
  }

  // A stack of the named item in the first free slot.
  public ItemDrop.ItemData AddItem(string name, int stack)
  {
    var item = ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_stack = stack;
    return AddItem(item) ? item : null;
  }

  public bool AddItem(ItemDrop.ItemData item)
  {
    for (var y = 0; y < m_height; y++)
    {
      for (var x = 0; x < m_width; x++)
      {
        if (GetItemAt(x, y) == null)
        {
          item.m_gridPos = new Vector2i(x, y);
          m_inventory.Add(item);
          return true;
        }
      }
    }
    return false;
  }

  public void RemoveItem(ItemDrop.ItemData item, int amount)
  {
    item.m_stack -= amount;
    if (item.m_stack <= 0)
    {
      m_inventory.Remove(item);
    }
  }

  public void RemoveOneItem(ItemDrop.ItemData item)
  {
    RemoveItem(item, 1);
  }

  public bool ContainsItemByName(string name)
  {
    return m_inventory.Exists(item => item.m_shared.m_name == name);
  }

  // The game's quick move into this inventory.
  public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
  {
    fromInventory.m_inventory.Remove(item);
    if (!AddItem(item))
    {
      fromInventory.m_inventory.Add(item);
    }
  }
}

// The grid that shows an inventory, where items are dragged to.
public sealed class InventoryGrid
{
  private readonly Inventory m_inventory;

  public InventoryGrid(Inventory inventory)
  {
    m_inventory = inventory;
  }

  public Inventory GetInventory()
  {
    return m_inventory;
  }

  // Drops the dragged item on the slot; an item already there swaps to where the dragged one was.
  public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
  {
    var onItem = m_inventory.GetItemAt(pos.x, pos.y);
    fromInventory.GetAllItems().Remove(item);
    if (onItem != null && onItem != item)
    {
      m_inventory.GetAllItems().Remove(onItem);
      onItem.m_gridPos = item.m_gridPos;
      fromInventory.GetAllItems().Add(onItem);
    }
    item.m_gridPos = pos;
    m_inventory.GetAllItems().Add(item);
    return true;
  }
}

public sealed class Container : MonoBehaviour
{
  public string m_name = "Container";
  public int m_width = 5;
  public int m_height = 2;
  public Sprite m_bkg;
  public PrivacySetting m_privacy = PrivacySetting.Public;
  public bool m_checkGuardStone;
  public EffectList m_openEffects = new EffectList();
  public EffectList m_closeEffects = new EffectList();
  public string m_discoverStat;
  private Inventory m_inventory;
  private bool m_inUse;

  public enum PrivacySetting
  {
    Private,
    Group,
    Public
  }

  private void Awake()
  {
    m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
  }

  public Inventory GetInventory()
  {
    return m_inventory;
  }

  public string GetHoverText()
  {
    return Localization.instance.Localize(m_name + "\n[E] $piece_container_open");
  }

  // Opening is granted unless the container is in use, and then it is in use until closed.
  public void Interact()
  {
    RPC_OpenResponse(ZNet.instance.GetUID(), !m_inUse);
  }

  public void RPC_OpenResponse(long uid, bool granted)
  {
    m_inUse |= granted;
  }

  public void Close()
  {
    m_inUse = false;
  }

  public bool IsInUse()
  {
    return m_inUse;
  }
}
