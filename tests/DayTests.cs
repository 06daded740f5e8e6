/*
 * Checks what happens to idols as time passes. It covers what each idol takes from its bowl as
 * payment, the fair day or mood that follows, and the weather it sets around the player. It also
 * covers the lines printed and the glow of the idol's eyes. PaidDayKey in the idol's ZDO records
 * the last day paid for. Idols sit 600 apart on the x axis, so only the one at the centre is near
 * the player.
 */
namespace FreyrsPrayPal.Tests
{
  using System;
  using System.Linq;
  using UnityEngine;
  using Xunit;

  public sealed class DayTests : GameTest
  {
    [Fact]
    public void PlacingSaysWhenFreyrHasNoPower()
    {
      Place(0);
      Assert.Equal("", output.ToString());
      // Placing at 2500 prints the no-power message. A random event, and then a persistent event,
      // each give the cannot-wield message instead.
      Place(2500);
      Assert.Contains("PrayPal: Freyr has no power in these lands", output.ToString());
      RandEventSystem.instance.m_env = "ThunderStorm";
      Place(0);
      Assert.Contains("PrayPal: Freyr cannot wield his powers at this time", output.ToString());
      RandEventSystem.instance.m_env = null;
      PersistentEventSystem.instance.m_env = "Misty";
      output.GetStringBuilder().Clear();
      Place(0);
      Assert.Contains("Freyr cannot wield his powers at this time", output.ToString());
    }

    [Fact]
    public void AnOfferingOfTenPaysForTheDay()
    {
      // The price is ten coins, so 25 leave 15.
      var idol = Place(0, "Coins:25");
      Time.Pass(2);
      Assert.Equal(15, Count(idol, "coins"));
      Assert.Equal("<color=#66E066>Freyr is of sunny disposition today</color>", Status(idol));
    }

    [Fact]
    public void ValuablesAreTakenInGridOrderUpToThePrice()
    {
      // Payment goes in grid order until the price is reached. The 3 coins cover 3, two ambers at
      // 4 each bring it to 11, and the third amber and the ruby stay.
      var idol = Place(0, "Coins:3");
      var shared = new ItemDrop.ItemData.SharedData { m_name = "$item_amber", m_itemType = ItemDrop.ItemData.ItemType.Material, m_value = 4 };
      Bowl(idol).AddItem(new ItemDrop.ItemData { m_shared = shared, m_stack = 5 });
      Bowl(idol).AddItem("Ruby", 1);
      Time.Pass(2);
      Assert.Equal((0, 3, 1), (Count(idol, "coins"), Count(idol, "amber"), Count(idol, "ruby")));
      Assert.Equal("<color=#66E066>Freyr is of sunny disposition today</color>", Status(idol));
    }

    [Fact]
    public void AValuableOfTwentyPaysForTheNextDayToo()
    {
      var idol = Place(0, "Ruby:1", "Coins:10");
      Time.Pass(2);
      Assert.Equal((0, 10), (Count(idol, "ruby"), Count(idol, "coins")));
      Assert.Equal("<color=#66E066>Freyr is of sunny disposition for another 2 days</color>", Status(idol));
      // The single ruby paid for day 2 and day 3. At dawn of day 3 the coins are left alone and
      // PaidDay reads 3.
      ZNet.instance.m_netTime = EnvMan.instance.GetMorningStartSec(3);
      Time.Pass(2);
      Assert.Equal(10, Count(idol, "coins"));
      Assert.Equal(3, Zdo(idol).GetInt(PaidDayKey));
      Assert.Equal("<color=#66E066>Freyr is of sunny disposition today</color>", Status(idol));
    }

    [Fact]
    public void APoorOfferingBringsAMood()
    {
      // Five coins fall short, so all are taken and a mood follows. Its weather is what the game
      // now shows, and it is not Clear.
      var poor = Place(0, "Coins:5");
      var other = Place(600, "Raspberry:3", "KnifeFlint:1");
      Time.Pass(2);
      Assert.Equal(0, Count(poor, "coins"));
      Assert.Equal("<color=#FF5A4A>Freyr is feeling disrespected today</color>", Status(poor));
      Assert.Equal(poor.GetComponent<PrayPal>().CurrentWeather(), Weather);
      Assert.NotEqual("Clear", Weather);
      // The other idol takes only one raspberry and leaves the knife. It still stores a weather of
      // its own.
      Assert.Equal((2, 1), (Count(other, "raspberry"), Count(other, "knifeflint")));
      Assert.NotEqual("", Zdo(other).GetString("FreyrsPrayPal_Weather"));
      // Only the player in the poor idol's radius hears of it.
      Assert.Single(output.ToString().Split('\n'), line => line == "Freyr mocks the offering");
    }

    [Fact]
    public void AMoodIsNeitherFairNorYesterdaysNorTheCurrentWeather()
    {
      Time.Pass(1);
      // Rolls never give the weather passed as the first or the second argument, nor the current
      // weather. With freezing moods on, a snowy twilight can come up.
      var rolls = Enumerable.Range(0, 500).Select(roll => PrayPal.RollMoodWeather("Snow", "Misty")).ToList();
      Assert.DoesNotContain("Snow", rolls);
      Assert.DoesNotContain("Misty", rolls);
      Assert.DoesNotContain(Weather, rolls);
      Assert.Contains("Twilight_Snow", rolls);
      Plugin.FreezingMoodWeather.Value = false;
      // With freezing moods off, none of the snow or twilight weathers is rolled.
      rolls = Enumerable.Range(0, 500).Select(roll => PrayPal.RollMoodWeather("Clear", "")).ToList();
      Assert.Empty(rolls.Intersect(new[] { "Snow", "SnowStorm", "Twilight_Clear", "Twilight_Snow" }));
    }

    [Fact]
    public void NothingIsTakenWhenNothingIsAcceptedOrTheBowlIsOpen()
    {
      var weapon = Place(0, "KnifeFlint:1");
      var open = Place(600, "Coins:25");
      // The open bowl is skipped while in use and charged ten coins once it is closed.
      open.GetComponent<Container>().Interact();
      Time.Pass(2);
      Assert.Equal(1, Count(weapon, "knifeflint"));
      // A bowl holding only a weapon pays nothing, so the idol keeps the unpaid status.
      Assert.Equal("<color=#9A9A9A>Freyr is tending to personal matters</color>", Status(weapon));
      Assert.Equal(25, Count(open, "coins"));
      open.GetComponent<Container>().Close();
      Time.Pass(1);
      Assert.Equal(15, Count(open, "coins"));
    }

    [Fact]
    public void TheDayTurnsAtDawn()
    {
      // The clock starts 4 before dawn of day 3. The first pass pays day 2, and the later pass
      // crosses dawn, so another ten coins pay day 3.
      ZNet.instance.m_netTime = EnvMan.instance.GetMorningStartSec(3) - 4;
      var idol = Place(0, "Coins:25");
      Time.Pass(2);
      Assert.Equal((15, 2), (Count(idol, "coins"), Zdo(idol).GetInt(PaidDayKey)));
      Time.Pass(4);
      Assert.Equal((5, 3), (Count(idol, "coins"), Zdo(idol).GetInt(PaidDayKey)));
    }

    [Fact]
    public void OnlyAPlayerInItsRadiusClaimsAnUnownedIdol()
    {
      var idol = Place(0, "Coins:25");
      // With no owner, the idol is not charged while the player stands at 200. At 180 the player
      // claims it, and the price is taken.
      Zdo(idol).SetOwner(0);
      player.transform.position = new Vector3(0, 0, 200);
      Time.Pass(2);
      Assert.Equal((false, 25), (Zdo(idol).HasOwner(), Count(idol, "coins")));
      player.transform.position = new Vector3(0, 0, 180);
      Time.Pass(2);
      Assert.Equal((true, 15), (Zdo(idol).HasOwner(), Count(idol, "coins")));
    }

    [Fact]
    public void APaidIdolRulesTheWeatherInItsRadius()
    {
      Place(0, "Coins:25");
      Time.Pass(4);
      Assert.Equal("Clear", Weather);
      // The paid weather is logged once, however long it holds. At 200 away the player is outside
      // the radius and gets the game's own weather.
      Assert.Single(output.ToString().Split('\n'), line => line.EndsWith("Setting Paid Weather \"Clear\""));
      player.transform.position = new Vector3(200, 0, 0);
      Time.Pass(1);
      Assert.Equal("Rain", Weather);
    }

    [Fact]
    public void TheGameKeepsItsOwnWeatherWhereItRules()
    {
      Place(0, "Coins:25");
      Time.Pass(2);
      // Each game-driven weather overrides the paid one while it is set. Once all are cleared, the
      // paid Clear weather returns.
      Assert.Equal("Misty", WeatherWith(() => EnvMan.instance.m_debugEnv = "Misty", () => EnvMan.instance.m_debugEnv = ""));
      Assert.Equal("ThunderStorm", WeatherWith(() => player.m_intro = true, () => player.m_intro = false));
      Assert.Equal("Ashlands_storm", WeatherWith(() => RandEventSystem.instance.m_env = "Ashlands_storm", () => RandEventSystem.instance.m_env = null));
      Assert.Equal("Snow", WeatherWith(() => PersistentEventSystem.instance.m_env = "Snow", () => PersistentEventSystem.instance.m_env = null));
      Assert.Equal("Rain", WeatherWith(() => player.m_interior = true, () => player.m_interior = false));
      Assert.Equal("Crypt", WeatherWith(() => EnvZone.s_env = "Crypt", () => EnvZone.s_env = null));
      Time.Pass(1);
      Assert.Equal("Clear", Weather);
    }

    [Fact]
    public void EachIdolsEyesGlowByItsDay()
    {
      var fair = Place(0, "Coins:25");
      var mood = Place(600, "Coins:5");
      var unpaid = Place(-600);
      Time.Pass(2);
      // The tuple is emission on, red, then green.
      Assert.Equal((true, 0.3f, 1.8f), Glow(fair));
      Assert.Equal((true, 2f, 0f), Glow(mood));
      Assert.False(Glow(unpaid).Item1);
    }

    /// <summary>
    /// The override is cleared before the weather is read, so the result is what was picked during
    /// the single pass made while it was set.
    /// </summary>
    private static string WeatherWith(Action set, Action unset)
    {
      set();
      Time.Pass(1);
      unset();
      return Weather;
    }

    private static (bool, float, float) Glow(GameObject idol)
    {
      // Only the renderer named PrayPal_Eyes counts. Its shared material carries the emission that
      // the idol sets.
      var eyes = Array.Find(idol.GetComponentsInChildren<MeshRenderer>(), renderer => renderer.name == "PrayPal_Eyes").sharedMaterial;
      return (eyes.IsKeywordEnabled("_EMISSION"), eyes.GetColor("_EmissionColor").r, eyes.GetColor("_EmissionColor").g);
    }
  }
}
