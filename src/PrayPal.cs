/*
 * Runs a weather sanctuary that players pay each day through its offering container; while it is
 * paid for today, it sets the weather within a fixed horizontal radius. Each instance in a biome
 * with a known fair weather joins a shared static list. Once a second, the owning client tries to
 * pay for the current day from prepaid days or from offerings, and stores the paid day, the chosen
 * weather and a start timestamp in the networked ZDO. A full payment keeps the biome's fair
 * weather, a short one rolls a random mood weather, and hitting the effigy sets a storm.
 * GetActiveAt lets weather code choose among overlapping sanctuaries, and the earliest established
 * one wins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FreyrsPrayPal
{
    internal sealed class PrayPal : MonoBehaviour, IPlaced
    {
        public const string BowlName = "$piece_praypal";

        /// <summary>
        /// Only the biomes listed here give a sanctuary influence; anywhere else the fair weather
        /// stays null and the sanctuary is inert.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string> FairWeather = new()
        {
            { Heightmap.Biome.Meadows, "Clear" },
            { Heightmap.Biome.BlackForest, "DeepForest Mist" },
            { Heightmap.Biome.Mountain, "Snow" },
            { Heightmap.Biome.Plains, "Heath clear" },
            { Heightmap.Biome.Mistlands, "Mistlands_clear" },
            { Heightmap.Biome.DeepNorth, "Twilight_Clear" },
            { Heightmap.Biome.Ocean, "Clear" }
        };

        // Weather a disrespected sanctuary may roll into.
        private static readonly string[] MoodWeather =
        {
            "Misty",
            "LightRain",
            "Rain",
            "SwampRain",
            "nofogts",
            "Mistlands_rain",
            "Mistlands_thunder",
            "Ashlands_ashrain",
            "Ashlands_ashrain_clear",
            "Ashlands_storm",
            "Ashlands_meteorshower",
            "Ashlands_misty",
            "Ashlands_CinderRain",
            "Ashlands_SeaStorm"
        };

        /// <summary>
        /// Covers compares squared horizontal distances, so this radius is used as 184 squared,
        /// which is 33856.
        /// </summary>
        private const float WeatherRadius = 184f;
        /// <summary>
        /// These are the ZDO keys shared over the network: the day last paid for, today's weather
        /// (empty when fair), the start time in milliseconds and the number of days already paid
        /// ahead.
        /// </summary>
        private const string PaidDayKey = "FreyrsPrayPal_PaidDay";
        private const string WeatherKey = "FreyrsPrayPal_Weather";
        private const string StartedAtKey = "FreyrsPrayPal_StartedAt";
        private const string PrepaidDaysKey = "FreyrsPrayPal_PrepaidDays";
        /// <summary>
        /// These are the RPC names that Awake registers and that the owner invokes to show messages
        /// on clients.
        /// </summary>
        private const string UnworthyRpc = "FreyrsPrayPal_Unworthy";
        private const string WrathRpc = "FreyrsPrayPal_Wrath";
        private const string BusyRpc = "FreyrsPrayPal_Busy";
        private const string WrathStorm = "Twilight_SnowStorm";
        private const string WrathStormWithoutFreezing = "ThunderStorm";
        /// <summary>
        /// This is the price of one day in summed item value; TakeValuables stops taking items once
        /// it is reached.
        /// </summary>
        private const int GoldPerDay = 10;
        private const float SpeechCullDistance = 20f;
        private const float SpeechSeconds = 4f;

        private ZNetView m_nview;
        private Container m_container;
        private Material m_glow;
        private string m_fairWeather;

        /// <summary>
        /// Holds every loaded sanctuary with influence; GetActiveAt and IsBlocked scan it, and
        /// OnDestroy removes entries.
        /// </summary>
        private static readonly List<PrayPal> s_influencing = new();
        private static readonly Vector3 SpeechOffset = new(0f, 1.3f, 0f);

        public bool HasInfluence => m_fairWeather != null;

        /// <summary>
        /// A fair paid day stores an empty string, so any non-empty weather, wrath storms included,
        /// counts as a mood.
        /// </summary>
        public bool InMood => !string.IsNullOrEmpty(m_nview.GetZDO().GetString(WeatherKey));

        private bool InWrath
        {
            get
            {
                string weather = m_nview.GetZDO().GetString(WeatherKey);
                return weather == WrathStorm || weather == WrathStormWithoutFreezing;
            }
        }

        private const string FairText = "#66E066";
        private const string MoodText = "#FF5A4A";
        private const string InactiveText = "#9A9A9A";
        private static readonly Color FairGlow = new(0.3f, 1.8f, 0.3f);
        private static readonly Color MoodGlow = new(2f, 0f, 0f);

        public static string FairWeatherAt(Vector3 position)
        {
            // TryGetValue leaves weather null for unlisted biomes, and HasInfluence tests for
            // exactly that null.
            FairWeather.TryGetValue(WorldGenerator.instance.GetBiome(position), out string weather);
            return weather;
        }

        public static bool IsBowl(Inventory inventory)
        {
            return inventory != null && inventory.GetName() == BowlName;
        }

        /// <summary>Materials (valuables among them) and consumables are accepted.</summary>
        public static bool IsAcceptedOffering(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Consumable;
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();
            // Without a ZDO nothing is registered and m_fairWeather stays null, so this instance
            // never influences weather.
            if (m_nview.GetZDO() == null)
            {
                return;
            }

            m_fairWeather = FairWeatherAt(transform.position);
            if (HasInfluence)
            {
                s_influencing.Add(this);
                m_nview.Register(UnworthyRpc, RPC_Unworthy);
                m_nview.Register(WrathRpc, RPC_Wrath);
                m_nview.Register(BusyRpc, RPC_Busy);
                // The glow material comes from the renderer named by PrayPalPiece.EyesName;
                // reading .material gives this instance its own copy, so tinting one sanctuary
                // leaves the others unchanged.
                m_glow = System.Array.Find(GetComponentsInChildren<MeshRenderer>(), renderer => renderer.name == PrayPalPiece.EyesName).material;
                // Payment is tried every second after a one second delay, and the glow refreshes
                // every second starting at once.
                InvokeRepeating(nameof(PayForToday), 1f, 1f);
                InvokeRepeating(nameof(UpdateGlow), 0f, 1f);
            }
        }

        private void OnDestroy()
        {
            s_influencing.Remove(this);
        }

        public void OnPlaced()
        {
            if (!HasInfluence)
            {
                Say("$msg_praypal_noinfluence");
            }
            else if (!string.IsNullOrEmpty(EnvManPatches.GetEventWeather()))
            {
                Say("$msg_praypal_overpowered");
            }
        }

        public void Say(string text)
        {
            // The line appears at SpeechOffset above the effigy, with a cull distance of 20 and a
            // duration of 4 seconds.
            Chat.instance.SetNpcText(gameObject, SpeechOffset, SpeechCullDistance, SpeechSeconds, "", text, false);
        }

        /// <summary>The earliest established sanctuary that is paid for today and covers the position.</summary>
        public static PrayPal GetActiveAt(Vector3 position)
        {
            // Of the valid, covering sanctuaries paid for today, keeps the one that StartedBefore
            // ranks first; returns null when none qualifies.
            PrayPal active = null;
            foreach (PrayPal prayPal in s_influencing)
            {
                if (prayPal.m_nview.IsValid() && prayPal.Covers(position) && prayPal.IsPaidForToday()
                    && (active == null || prayPal.StartedBefore(active)))
                {
                    active = prayPal;
                }
            }

            return active;
        }

        public void Strike(Player attacker)
        {
            // Only the owner writes the ZDO, so non-owning clients ignore the hit.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !HasInfluence)
            {
                return;
            }

            if (IsBlocked())
            {
                // The busy reply goes only to the client that owns the attacker, and that client
                // shows the speech line.
                m_nview.InvokeRPC(attacker.GetOwner(), BusyRpc);
                return;
            }

            // The storm depends on the freezing option; further hits on a day already set to this
            // storm change nothing and send no second message.
            string storm = Plugin.FreezingMoodWeather.Value ? WrathStorm : WrathStormWithoutFreezing;
            if (IsPaidForToday() && m_nview.GetZDO().GetString(WeatherKey) == storm)
            {
                return;
            }

            // Setting the storm also marks today as paid, so a struck sanctuary keeps its
            // influence in wrath for the rest of the in-game day even without offerings.
            SetToday(storm);
            m_nview.InvokeRPC(ZNetView.Everybody, WrathRpc);
        }

        /// <summary>True while a paid weather mood is active, so the sanctuary cannot be removed.</summary>
        public bool RefusesRemoval()
        {
            return IsPaidForToday() && InMood;
        }

        /// <summary>True when a different sanctuary established earlier still holds Freyr's influence here.</summary>
        public bool IsBlocked()
        {
            // A sanctuary already paid for today is never blocked by this check.
            if (!m_nview.IsValid() || IsPaidForToday())
            {
                return false;
            }

            // If this sanctuary was paid for yesterday, a rival that keeps running here blocks it
            // only when the rival started earlier. A sanctuary with no payment yesterday always yields.
            bool carriesOver = m_nview.GetZDO().GetInt(PaidDayKey, int.MinValue) == CurrentDay() - 1;
            foreach (PrayPal other in s_influencing)
            {
                // The rival must cover this sanctuary's position, measured from the rival's own
                // centre with the rival's radius.
                if (other != this && other.m_nview.IsValid() && other.Covers(transform.position) && other.KeepsRunning())
                {
                    if (!carriesOver || other.StartedBefore(this))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>True while this sanctuary keeps Freyr's influence alive: paid for today, or carrying prayers over one day.</summary>
        private bool KeepsRunning()
        {
            if (IsPaidForToday())
            {
                return true;
            }

            ZDO zdo = m_nview.GetZDO();
            // A sanctuary unpaid today still counts if it paid yesterday and holds what a payment
            // would use: a prepaid day or any accepted offering.
            return zdo.GetInt(PaidDayKey, int.MinValue) == CurrentDay() - 1
                && (zdo.GetInt(PrepaidDaysKey) > 0
                    || m_container.GetInventory().GetAllItems().Exists(IsAcceptedOffering));
        }

        private bool StartedBefore(PrayPal other)
        {
            ZDO zdo = m_nview.GetZDO();
            ZDO otherZdo = other.m_nview.GetZDO();
            long time = zdo.GetLong(StartedAtKey);
            long otherTime = otherZdo.GetLong(StartedAtKey);
            // Start times are in milliseconds; equal times fall back to comparing ZDO ids, so
            // every pair has a fixed order and GetActiveAt picks the same winner whatever the list
            // order.
            return time < otherTime || (time == otherTime && zdo.m_uid.CompareTo(otherZdo.m_uid) < 0);
        }

        /// <summary>A colored inspection line, or null when the network view is not valid.</summary>
        public string GetStatusText()
        {
            if (!m_nview.IsValid())
            {
                return null;
            }

            if (!HasInfluence)
            {
                return Colored(InactiveText, "$msg_praypal_noinfluence");
            }

            // A blocked sanctuary shows as taken before its payment state is checked, and wrath is
            // tested before the general mood because a storm is also a mood.
            if (IsBlocked())
            {
                return Colored(InactiveText, "$msg_praypal_taken");
            }

            if (!IsPaidForToday())
            {
                return Colored(InactiveText, "$msg_praypal_inactive");
            }

            if (InWrath)
            {
                return Colored(MoodText, "$msg_praypal_wrath");
            }

            if (InMood)
            {
                return Colored(MoodText, "$msg_praypal_disrespected");
            }

            // Today counts as one day on top of the prepaid ones: 2 prepaid days show as 3 sunny
            // days through the formatted string.
            int days = m_nview.GetZDO().GetInt(PrepaidDaysKey) + 1;
            return Colored(FairText, days == 1 ? "$msg_praypal_sunny_day" : string.Format(Localization.instance.Localize("$msg_praypal_sunny_days"), days));
        }

        private static string Colored(string color, string text)
        {
            // The token is localized first and then wrapped in Unity rich text color tags.
            return "<color=" + color + ">" + Localization.instance.Localize(text) + "</color>";
        }

        /// <summary>True when the position falls within the fixed weather radius.</summary>
        private bool Covers(Vector3 position)
        {
            Vector3 offset = transform.position - position;
            // Height is ignored, so the covered area is a vertical cylinder.
            return offset.x * offset.x + offset.z * offset.z <= WeatherRadius * WeatherRadius;
        }

        private bool IsPaidForToday()
        {
            // The int.MinValue default means a sanctuary that was never paid matches no day.
            return m_nview.IsValid() && m_nview.GetZDO().GetInt(PaidDayKey, int.MinValue) == CurrentDay();
        }

        /// <summary>This sanctuary's weather: its mood while in one, otherwise its own fair weather.</summary>
        public string CurrentWeather()
        {
            return InMood ? m_nview.GetZDO().GetString(WeatherKey) : m_fairWeather;
        }

        private void PayForToday()
        {
            if (!m_nview.IsValid())
            {
                return;
            }

            // Sanctuaries without an owner are claimed by a nearby player.
            if (!m_nview.GetZDO().HasOwner())
            {
                // Claiming ends this tick; payment waits for the next tick, once this client owns
                // the ZDO.
                if (Player.m_localPlayer && Covers(Player.m_localPlayer.transform.position))
                {
                    m_nview.ClaimOwnership();
                }

                return;
            }

            // Only the owner pays, and it leaves the inventory alone while the container is in
            // use, once today is paid, or while a rival blocks it.
            if (!m_nview.IsOwner() || m_container.IsInUse() || IsPaidForToday() || IsBlocked())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            int prepaid = zdo.GetInt(PrepaidDaysKey);

            string weather;
            // A prepaid day is used before any item is taken and always gives fair weather.
            if (prepaid > 0)
            {
                zdo.Set(PrepaidDaysKey, prepaid - 1);
                weather = "";
            }
            else
            {
                Inventory inventory = m_container.GetInventory();
                // Example: one item worth 25 meets the price in a single take, so gold is 25 and
                // 25 / 10 - 1 = 1 prepaid day remains after today.
                int gold = TakeValuables(inventory);
                if (gold >= GoldPerDay)
                {
                    // Paying ahead: today is covered now and any surplus counts as prepaid days.
                    zdo.Set(PrepaidDaysKey, gold / GoldPerDay - 1);
                    weather = "";
                }
                else
                {
                    // Gold from 1 to 9 stays taken but only buys a mood day; with no valued
                    // offering, one item of any accepted kind is taken, and an empty bowl leaves
                    // the day unpaid.
                    if (gold == 0)
                    {
                        ItemDrop.ItemData offering = inventory.GetAllItemsInGridOrder().Find(IsAcceptedOffering);
                        if (offering == null)
                        {
                            return;
                        }

                        inventory.RemoveOneItem(offering);
                    }

                    // Yesterday's stored weather is passed in so that a new mood differs from it.
                    weather = RollMoodWeather(m_fairWeather, zdo.GetString(WeatherKey));
                    // Every client receives the message but shows it only when its own player
                    // stands inside the radius.
                    m_nview.InvokeRPC(ZNetView.Everybody, UnworthyRpc);
                }
            }

            SetToday(weather);
        }

        /// <summary>Changes today's weather. Keeps the started-at timestamp when continuing yesterday.</summary>
        private void SetToday(string weather)
        {
            ZDO zdo = m_nview.GetZDO();
            int today = CurrentDay();
            int paidDay = zdo.GetInt(PaidDayKey, int.MinValue);
            // A streak continues when the last paid day is today or yesterday; otherwise, the
            // int.MinValue default included, a fresh millisecond start time is stored, which ranks
            // this sanctuary after any continuing rival.
            if (paidDay != today && paidDay != today - 1)
            {
                zdo.Set(StartedAtKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            }

            zdo.Set(WeatherKey, weather);
            zdo.Set(PaidDayKey, today);
        }

        /// <summary>A disrespected sanctuary picks a different mood weather at random.</summary>
        public static string RollMoodWeather(string fairWeather, string previousWeather)
        {
            // The list is a copy, so removals leave the static arrays intact.
            List<string> options = new(MoodWeather);
            if (Plugin.FreezingMoodWeather.Value)
            {
                options.AddRange(FreezingMoodWeather);
            }

            // Removing the fair weather, the previous weather and the current environment name
            // makes the result differ from each of them; Remove drops only the first match and
            // ignores names that are absent.
            options.Remove(fairWeather);
            options.Remove(previousWeather);
            EnvSetup current = EnvMan.instance.GetCurrentEnvironment();
            if (current != null)
            {
                options.Remove(current.m_name);
            }

            // The integer Random.Range excludes its upper bound, so any index of the remaining
            // list can be drawn.
            return options[Random.Range(0, options.Count)];
        }

        // Freezing weather, rolled only when enabled in the configuration.
        private static readonly string[] FreezingMoodWeather =
        {
            "Snow",
            "SnowStorm",
            "Twilight_Clear",
            "Twilight_Snow"
        };

        /// <summary>Takes accepted items that have a value until the daily price is met, and returns the value taken.</summary>
        private static int TakeValuables(Inventory inventory)
        {
            int gold = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
            {
                int value = item.m_shared.m_value;
                if (value <= 0 || !IsAcceptedOffering(item))
                {
                    continue;
                }

                // This is ceiling division of the remaining price by the item value: with 0 gold
                // and a value of 3, (10 - 0 + 3 - 1) / 3 = 4, so four are taken for 12. A shorter
                // stack is taken whole, and the loop moves to the next item.
                int needed = (GoldPerDay - gold + value - 1) / value;
                int taken = Mathf.Min(item.m_stack, needed);
                inventory.RemoveItem(item, taken);
                gold += taken * value;
                // Stopping at the price leaves later items for future days; the total can pass the
                // price by less than one item's value.
                if (gold >= GoldPerDay)
                {
                    break;
                }
            }

            return gold;
        }

        private void RPC_Unworthy(long sender)
        {
            MessageInArea("$msg_praypal_unworthy");
        }

        private void RPC_Wrath(long sender)
        {
            MessageInArea("$msg_praypal_wrath_begins");
        }

        private void RPC_Busy(long sender)
        {
            Say("$msg_praypal_busy");
        }

        private void MessageInArea(string message)
        {
            // Each client checks its own player's position against this sanctuary's radius.
            if (Player.m_localPlayer && Covers(Player.m_localPlayer.transform.position))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }

        /// <summary>The in-game day, which begins at the morning start rather than at midnight.</summary>
        private static int CurrentDay()
        {
            double seconds = ZNet.instance.GetTimeSeconds();
            int day = EnvMan.instance.GetDay(seconds);
            // Example: if the time is still before day 5's morning start, the day counts as 4, so
            // a night keeps the previous day's payment.
            return seconds < EnvMan.instance.GetMorningStartSec(day) ? day - 1 : day;
        }

        private void UpdateGlow()
        {
            if (!m_nview.IsValid())
            {
                return;
            }

            // Emission is off unless the sanctuary is paid for today; a paid sanctuary glows green
            // when fair and red in any mood, wrath included.
            if (!IsPaidForToday())
            {
                m_glow.DisableKeyword("_EMISSION");
                return;
            }

            m_glow.SetColor("_EmissionColor", InMood ? MoodGlow : FairGlow);
            m_glow.EnableKeyword("_EMISSION");
        }
    }

    /// <summary>Lets players provoke a sanctuary by hitting it.</summary>
    [HarmonyPatch(typeof(WearNTear))]
    internal static class WearNTearPatches
    {
        /// <summary>A blow delivered to the effigy by a player provokes Freyr's wrath.</summary>
        [HarmonyPostfix]
        [HarmonyPatch("RPC_Damage")]
        private static void RPC_Damage(WearNTear __instance, HitData hit)
        {
            PrayPal prayPal = __instance.GetComponent<PrayPal>();
            if (prayPal && hit.GetAttacker() is Player attacker)
            {
                prayPal.Strike(attacker);
            }
        }
    }
}
