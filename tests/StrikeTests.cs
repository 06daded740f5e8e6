/*
 * Plays short scenes against the PrayPal idol through the GameTest helpers: idols are placed with
 * coins at positions, game time is passed, and the tests then read the weather, an idol's status
 * line, its coin count, its stored values and the captured chat output. The scenes cover the storm
 * a strike raises, hammer removal of a moody idol, and which of several overlapping idols rules.
 */
namespace FreyrsPrayPal.Tests
{
  using UnityEngine;
  using Xunit;

  public sealed class StrikeTests : GameTest
  {
    [Fact]
    public void AStrikeRaisesTheWrathStormOnce()
    {
      var idol = Place(0, "Coins:25");
      Time.Pass(2);
      Hit(idol, player);
      Time.Pass(1);
      Assert.Equal("Twilight_SnowStorm", Weather);
      Assert.Equal("<color=#FF5A4A>Freyr is furious today</color>", Status(idol));
      Assert.Contains("Freyr is raising a storm", output.ToString());
      // Clearing the captured output lets the next assert show that a second strike prints nothing
      // and raises no second storm.
      output.GetStringBuilder().Clear();
      Hit(idol, player);
      Assert.Equal("", output.ToString());

      var shaman = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf_Shaman"), Vector3.zero, Quaternion.identity);
      var other = Place(600);
      // A strike by a non-player character leaves the stored weather empty.
      Hit(other, shaman.GetComponent<Character>());
      Assert.Equal("", Zdo(other).GetString("FreyrsPrayPal_Weather"));
      Object.Destroy(shaman);
      // With the freezing option off, the same player strike stores ThunderStorm instead of the
      // snow storm.
      Plugin.FreezingMoodWeather.Value = false;
      Hit(other, player);
      Assert.Equal("ThunderStorm", Zdo(other).GetString("FreyrsPrayPal_Weather"));
    }

    [Fact]
    public void TheHammerCannotRemoveAnIdolInAMood()
    {
      var mood = Place(0, "Coins:5");
      var fair = Place(600, "Coins:25");
      var unpaid = Place(-600);
      Time.Pass(2);
      // The removal check itself still allows the piece and prints nothing; only the actual
      // removal refuses it, with the hammer message.
      Assert.True(player.CheckCanRemovePiece(mood.GetComponent<Piece>()));
      Assert.DoesNotContain("hammer", output.ToString());
      Assert.False(Remove(mood));
      Assert.True(mood);
      Assert.Contains("PrayPal: Freyr is unimpressed by your tiny hammer", output.ToString());
      Assert.True(Remove(fair));
      Assert.True(Remove(unpaid));
      Assert.False(fair || unpaid);
    }

    [Fact]
    public void WhereIdolsOverlapTheEarliestRules()
    {
      var first = Place(-150, "Coins:25");
      Time.Pass(2);
      var second = Place(150, "Coins:5");
      Time.Pass(2);
      // The first idol was placed two time steps earlier, so it rules the weather over the later
      // 5-coin one.
      Assert.Equal("Clear", Weather);
      var covered = Place(-100, "Coins:25");
      Time.Pass(2);
      Assert.Equal(25, Count(covered, "coins"));
      Assert.Equal("<color=#9A9A9A>Freyr is already weathering elsewhere</color>", Status(covered));
      output.GetStringBuilder().Clear();
      covered.GetComponent<Container>().Interact();
      Hit(covered, player);
      Assert.Equal("PrayPal: Freyr is already weathering elsewhere\nPrayPal: Freyr is too busy to rage right now\n", output.ToString());
      // A covered idol takes no coins and records no paid day.
      Assert.Equal(0, Zdo(covered).GetInt(PaidDayKey));

      covered.GetComponent<Container>().Close();
      Remove(first);
      Time.Pass(2);
      // With the first idol removed, the covered one now collects its payment, so 25 coins drop to
      // 15.
      Assert.Equal(15, Count(covered, "coins"));
      Assert.Equal(second.GetComponent<PrayPal>().CurrentWeather(), Weather);
    }

    [Fact]
    public void AnIdolPaidYesterdayKeepsItsPlace()
    {
      var rival = Place(0, "Coins:25");
      var older = Place(60, "Coins:25");
      PaidYesterday(older, 2000);
      older.GetComponent<Container>().Interact();
      Time.Pass(2);
      // Neither idol is charged while the older one, paid yesterday, is open.
      Assert.Equal((25, 25), (Count(rival, "coins"), Count(older, "coins")));
      older.GetComponent<Container>().Close();
      var oldest = Place(-60, "Coins:25");
      PaidYesterday(oldest, 1000);
      Time.Pass(2);
      Assert.Equal((25, 25, 15), (Count(rival, "coins"), Count(older, "coins"), Count(oldest, "coins")));
      // The start time of 1000 is the earliest, so this idol wins although it was placed last:
      // only it pays 10 coins, and its start time is kept.
      Assert.Equal(1000, Zdo(oldest).GetLong("FreyrsPrayPal_StartedAt"));
    }

    private static void PaidYesterday(GameObject idol, long startedAt)
    {
      // Marks the idol as paid with a day value of 1 and backdates its start, which decides
      // precedence among overlapping idols.
      Zdo(idol).Set(PaidDayKey, 1);
      Zdo(idol).Set("FreyrsPrayPal_StartedAt", startedAt);
    }
  }
}
