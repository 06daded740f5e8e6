// The host's part: loads the plugin as the mod loader does, starts the game stand-in, places an idol
// beside the local player, moves the given items (PREFAB:COUNT) from the player's inventory into its
// bowl, lets a few seconds pass, and prints the idol's hover text and the weather.
namespace Example
{
  using FreyrsPrayPal;
  using System;
  using UnityEngine;

  public static class Program
  {
    // The mod loader adds the plugin before the game's prefabs exist, then the game starts.
    public static Player Start()
    {
      new GameObject("BepInEx").AddComponent<Plugin>();
      return Game.Start();
    }

    public static void Main(string[] args)
    {
      var player = Start();
      var bowl = player.PlacePiece(ZNetScene.instance.GetPrefab("PrayPal"), new Vector3(2, 0, 0)).GetComponent<Container>();
      foreach (var arg in args)
      {
        var parts = arg.Split(':');
        var inventory = player.GetInventory();
        bowl.GetInventory().MoveItemToThis(inventory, inventory.AddItem(parts[0], int.Parse(parts[1])));
      }
      Time.Pass(3);
      Console.WriteLine(bowl.GetHoverText());
      Console.WriteLine("Weather: " + EnvMan.instance.GetCurrentEnvironment().m_name);
    }
  }
}
