// Replacement for the mod loader BepInEx: the plugin's attributes, and its config file at
// BepInEx/config/<GUID>.cfg below the working directory.
namespace BepInEx
{
  using BepInEx.Configuration;
  using System;
  using System.IO;
  using UnityEngine;

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    /// <summary>
    /// Name and Version are dropped here, unlike BepInEx, whose attribute keeps them; only the GUID
    /// is stored, to name the config file.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
    }

    public string GUID { get; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInDependency : Attribute
  {
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
    {
    }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Configuration
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;

  public sealed class ConfigFile
  {
    private readonly string m_path;
    private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
    private readonly List<string[]> m_entries = new List<string[]>();

    // Reads the values that the file holds, in lines "Key = Value" below "[Section]".
    public ConfigFile(string path)
    {
      m_path = path;
      var section = "";
      foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : new string[0])
      {
        if (line.StartsWith("["))
        {
          section = line.Trim('[', ']');
        }
        else if (!line.StartsWith("#") && line.Contains("="))
        {
          var parts = line.Split(new[] { '=' }, 2);
          m_saved[section + "." + parts[0].Trim()] = parts[1].Trim();
        }
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
      return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    // The saved value, else the default, which is saved with its description.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var entry = new ConfigEntry<T> { Value = defaultValue };
      if (m_saved.TryGetValue(section + "." + key, out var saved))
      {
        entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), saved) : Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
      }
      var text = entry.Value is bool ? entry.Value.ToString().ToLowerInvariant() : entry.Value.ToString();
      m_entries.Add(new[] { section, "## " + configDescription.Description, key + " = " + text });
      Directory.CreateDirectory(Path.GetDirectoryName(m_path));
      File.WriteAllLines(m_path, m_entries.GroupBy(entry => entry[0]).SelectMany(group => new[] { "[" + group.Key + "]", "" }
        .Concat(group.SelectMany(entry => new[] { entry[1], entry[2], "" }))));
      return entry;
    }
  }

  public sealed class ConfigEntry<T>
  {
    /// <summary>
    /// Setting Value neither saves the file nor raises a change event here, unlike BepInEx.
    /// </summary>
    public T Value { get; set; }
  }

  public sealed class ConfigDescription
  {
    /// <summary>
    /// The acceptable values and the tags are ignored here, unlike BepInEx, which keeps them on the
    /// description.
    /// </summary>
    public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
    {
      Description = description;
    }

    public string Description { get; }
  }
}
