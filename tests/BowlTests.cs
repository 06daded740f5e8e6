/*
 * Checks the idol's bowl as a player meets it: the hover text with Freyr's status, the message
 * printed where Freyr has no power, which items the bowl accepts, and the German texts. Each test
 * starts from GameTest's setup, and Place puts an idol on the x axis at the given distance from
 * the centre.
 */
namespace FreyrsPrayPal.Tests
{
  using UnityEngine;
  using Xunit;

  public sealed class BowlTests : GameTest
  {
    [Fact]
    public void HoverTextOffersAndTellsFreyrsMood()
    {
      // A wooden chest is placed first as a baseline, because an ordinary container shows only its
      // name and the open prompt.
      var chest = player.PlacePiece(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(0, 0, 5));
      Assert.Equal("$piece_chestwood\n[E] Open", chest.GetComponent<Container>().GetHoverText());
      Object.Destroy(chest);
      // The bowl is empty and no time has passed, so nothing is paid and the third line is the
      // grey status for an unpaid idol.
      Assert.Equal("Freyr's PrayPal\n[E] Make Offering\n<color=#9A9A9A>Freyr is tending to personal matters</color>", Place(0).GetComponent<Container>().GetHoverText());
    }

    [Fact]
    public void NoInfluenceIsToldBeforeTaken()
    {
      // The paid idol at 1950 still lies where Freyr has power. The one at 2050 does not, so it
      // reports blocked even though a paid idol stands nearby.
      Place(1950, "Coins:25");
      Time.Pass(2);
      var swamp = Place(2050);
      Assert.True(swamp.GetComponent<PrayPal>().IsBlocked());
      Assert.Equal("<color=#9A9A9A>Freyr has no power in these lands</color>", Status(swamp));
      // Clearing the buffer means only what Interact prints is compared.
      output.GetStringBuilder().Clear();
      swamp.GetComponent<Container>().Interact();
      Assert.Equal("PrayPal: Freyr has no power in these lands\n", output.ToString());
    }

    [Fact]
    public void OpeningSaysOnlyWhenGrantedAndFreyrIsHindered()
    {
      var chest = player.PlacePiece(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(0, 0, 5)).GetComponent<Container>();
      chest.Interact();
      Assert.True(chest.IsInUse());
      Object.Destroy(chest.gameObject);
      var meadows = Place(0).GetComponent<Container>();
      var swamp = Place(2500).GetComponent<Container>();
      // Opening the meadows idol prints nothing. Across both opens of the swamp idol, only one
      // line is expected.
      output.GetStringBuilder().Clear();
      meadows.Interact();
      swamp.Interact();
      swamp.Interact();
      Assert.Equal("PrayPal: Freyr has no power in these lands\n", output.ToString());
    }

    [Fact]
    public void OnlyOfferingsGoIntoTheBowl()
    {
      var bowl = Bowl(Place(0));
      var inventory = player.GetInventory();
      var knife = inventory.AddItem("KnifeFlint", 1);
      var berries = inventory.AddItem("Raspberry", 5);
      Assert.False(new InventoryGrid(bowl).DropItem(inventory, knife, 1, new Vector2i(0, 0)));
      Assert.True(new InventoryGrid(bowl).DropItem(inventory, berries, 5, new Vector2i(0, 0)));
      // Moving the knife in directly is refused as well, so the berries stay the bowl's only item.
      bowl.MoveItemToThis(inventory, knife);
      Assert.Equal(new[] { berries }, bowl.GetAllItems());
      // Dropping out of the bowl onto an item swaps that item in.
      Assert.False(new InventoryGrid(inventory).DropItem(bowl, berries, 5, knife.m_gridPos));
      var coins = inventory.AddItem("Coins", 3);
      // Coins are an offering, so dropping the berries onto them swaps the coins into the bowl.
      Assert.True(new InventoryGrid(inventory).DropItem(bowl, berries, 5, coins.m_gridPos));
      Assert.Equal(new[] { coins }, bowl.GetAllItems());
      // Adding straight to the bowl also refuses the knife. The knife found afterwards is the one
      // still in the player's inventory.
      bowl.AddItem("KnifeFlint", 1);
      Assert.False(bowl.ContainsItemByName("$item_knifeflint"));
      Assert.True(bowl.ContainsItemByName("$item_coins"));
      Assert.True(inventory.ContainsItemByName("$item_knifeflint"));
    }

    [Fact]
    public void GermanPlayersReadGerman()
    {
      Localization.instance.m_language = "German";
      Assert.Equal("Freyrs PrayPal\n[E] Opfer darbringen\n<color=#9A9A9A>Freyr kümmert sich um persönliche Angelegenheiten</color>", Place(0).GetComponent<Container>().GetHoverText());
    }
  }
}
