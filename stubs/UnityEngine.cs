// Stand-in for the Unity engine, which is not rebuilt: objects and their components in a hierarchy,
// waking and destroying, InvokeRepeating and Update run by Time.Pass, materials, the maths that the
// mod uses, and AssetBundle reading the plugin's placeholder bundle.
namespace UnityEngine
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;

  public class Object
  {
    private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    private bool m_destroyed;

    public virtual string name { get; set; }

    public static implicit operator bool(Object obj)
    {
      return obj != null && !obj.m_destroyed;
    }

    public static void Destroy(Object obj)
    {
      // Destroys at once here, unlike Unity, which destroys the object at the end of the current
      // frame.
      DestroyImmediate(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
      if (obj is GameObject gameObject)
      {
        gameObject.transform.parent = null;
        foreach (var component in gameObject.GetComponentsInChildren<Component>())
        {
          component.gameObject.m_destroyed = true;
          Destroyed(component);
        }
      }
      else if (obj is Component component)
      {
        component.gameObject.m_components.Remove(component);
        Destroyed(component);
      }
    }

    private static void Destroyed(Component component)
    {
      component.m_destroyed = true;
      (component as MonoBehaviour)?.Sleep();
    }

    // A copy in the world, awake.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
      // The rotation is ignored here, since this Transform has no rotation, unlike Unity, which
      // sets it on the copy.
      var copy = Copy(original, null);
      copy.transform.position = position;
      copy.Wake();
      return copy;
    }

    // A copy below the parent, awake only where the parent is active.
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
      var copy = Copy(original, parent);
      copy.Wake();
      return copy;
    }

    private static GameObject Copy(GameObject original, Transform parent)
    {
      var copy = new GameObject(original.name) { layer = original.layer };
      copy.SetActive(original.activeSelf);
      copy.transform.parent = parent;
      copy.transform.position = original.transform.position;
      foreach (var component in original.m_components.Skip(1))
      {
        // Every field is copied here, private and unserialized ones included, unlike Unity, which
        // copies only serialized fields.
        var clone = (Component)CopyFields(component, s_memberwiseClone.Invoke(component, null));
        clone.gameObject = copy;
        copy.m_components.Add(clone);
      }
      foreach (var child in original.transform.m_children)
      {
        Copy(child.gameObject, copy.transform);
      }
      return copy;
    }

    // Serialized data is copied: lists, arrays and serializable classes. Other objects stay shared.
    private static object CopyData(object value)
    {
      if (value is Array array)
      {
        var copy = (Array)array.Clone();
        for (var i = 0; i < copy.Length; i++)
        {
          copy.SetValue(CopyData(copy.GetValue(i)), i);
        }
        return copy;
      }
      if (value is IList list && value.GetType().IsGenericType)
      {
        var copy = (IList)Activator.CreateInstance(value.GetType());
        foreach (var item in list)
        {
          copy.Add(CopyData(item));
        }
        return copy;
      }
      var type = value?.GetType();
      if (type == null || value is Object || !type.IsClass || !type.IsSerializable || type.Assembly == typeof(object).Assembly)
      {
        return value;
      }
      return CopyFields(value, s_memberwiseClone.Invoke(value, null));
    }

    private static object CopyFields(object value, object copy)
    {
      for (var type = value.GetType(); type != null; type = type.BaseType)
      {
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          field.SetValue(copy, CopyData(field.GetValue(value)));
        }
      }
      return copy;
    }
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> m_components = new List<Component>();

    public GameObject(string name)
    {
      this.name = name;
      transform = new Transform { gameObject = this };
      m_components.Add(transform);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf { get; private set; } = true;

    private bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
      // Only the flag changes here: unlike Unity, activating an object does not run Awake on its
      // behaviours, so they stay asleep until Wake is called.
      activeSelf = value;
    }

    public T AddComponent<T>() where T : Component
    {
      return (T)AddComponent(typeof(T));
    }

    public Component AddComponent(Type type)
    {
      var component = (Component)Activator.CreateInstance(type, true);
      component.gameObject = this;
      m_components.Add(component);
      if (activeInHierarchy)
      {
        (component as MonoBehaviour)?.Wake();
      }
      return component;
    }

    public T GetComponent<T>()
    {
      return GetComponents<T>().FirstOrDefault();
    }

    public T[] GetComponents<T>()
    {
      return m_components.OfType<T>().ToArray();
    }

    public T GetComponentInChildren<T>()
    {
      return GetComponentsInChildren<T>().FirstOrDefault();
    }

    // The object itself and all below it, inactive ones included.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
      // includeInactive is ignored here; Unity leaves inactive objects out unless it is true.
      return GetComponents<T>().Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    internal void Wake()
    {
      if (activeInHierarchy)
      {
        foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>())
        {
          behaviour.Wake();
        }
      }
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name
    {
      get => gameObject.name;
      set => gameObject.name = value;
    }

    public T GetComponent<T>()
    {
      return gameObject.GetComponent<T>();
    }

    public T GetComponentInChildren<T>()
    {
      return gameObject.GetComponentInChildren<T>();
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
      return gameObject.GetComponentsInChildren<T>();
    }
  }

  public sealed class Transform : Component
  {
    internal readonly List<Transform> m_children = new List<Transform>();
    private Transform m_parent;

    public Vector3 position { get; set; }

    public Transform parent
    {
      get => m_parent;
      set
      {
        m_parent?.m_children.Remove(this);
        m_parent = value;
        m_parent?.m_children.Add(this);
      }
    }

    public int childCount => m_children.Count;

    public Transform GetChild(int index)
    {
      return m_children[index];
    }

    public Transform Find(string name)
    {
      // Only direct children are matched by whole name here, unlike Unity, which also takes a path
      // such as "a/b".
      return m_children.Find(child => child.name == name);
    }
  }

  public class MonoBehaviour : Component
  {
    private static readonly List<MonoBehaviour> s_awake = new List<MonoBehaviour>();
    private static readonly List<Repeating> s_repeating = new List<Repeating>();

    public void InvokeRepeating(string methodName, float time, float repeatRate)
    {
      s_repeating.Add(new Repeating { m_behaviour = this, m_method = methodName, m_next = Time.time + time, m_rate = repeatRate });
    }

    internal void Wake()
    {
      if (!s_awake.Contains(this))
      {
        s_awake.Add(this);
        Call("Awake");
      }
    }

    internal void Sleep()
    {
      if (s_awake.Remove(this))
      {
        Call("OnDestroy");
      }
    }

    // One frame: the due repeated calls, then every awake behaviour's Update.
    internal static void Frame()
    {
      s_repeating.RemoveAll(repeating => !repeating.m_behaviour);
      foreach (var repeating in s_repeating.OrderBy(repeating => repeating.m_next).ToArray())
      {
        for (; repeating.m_behaviour && repeating.m_next <= Time.time; repeating.m_next += repeating.m_rate)
        {
          repeating.m_behaviour.Call(repeating.m_method);
        }
      }
      // Each awake behaviour gets Update here, even below an inactive parent, unlike Unity, which
      // calls it only for active and enabled ones.
      foreach (var behaviour in s_awake.ToArray())
      {
        behaviour.Call("Update");
      }
    }

    private void Call(string method)
    {
      GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    private sealed class Repeating
    {
      public MonoBehaviour m_behaviour;
      public string m_method;
      public float m_next;
      public float m_rate;
    }
  }

  public static class Time
  {
    /// <summary>
    /// A fixed step here, unlike Unity, where the frame time varies from frame to frame.
    /// </summary>
    public const float deltaTime = 0.25f;

    public static float time { get; private set; }

    // The engine step: lets the seconds pass frame by frame.
    public static void Pass(float seconds)
    {
      for (var end = time + seconds; time < end;)
      {
        time += deltaTime;
        MonoBehaviour.Frame();
      }
    }
  }

  public sealed class MeshRenderer : Component
  {
    private Material m_material;

    public Material[] sharedMaterials { get; set; } = new Material[0];

    public Material sharedMaterial
    {
      get => sharedMaterials.FirstOrDefault();
      set => sharedMaterials = new[] { value };
    }

    // The renderer's own copy, made on first use.
    public Material material => m_material ? m_material : sharedMaterial = m_material = new Material(sharedMaterial);
  }

  public sealed class MeshFilter : Component
  {
    public Mesh sharedMesh { get; set; }
  }

  public class Collider : Component
  {
  }

  public sealed class BoxCollider : Collider
  {
    public Vector3 center { get; set; }

    public Vector3 size { get; set; }
  }

  public sealed class CapsuleCollider : Collider
  {
    public Vector3 center { get; set; }

    public float height { get; set; }

    public float radius { get; set; }
  }

  public sealed class LODGroup : Component
  {
  }

  public sealed class Mesh : Object
  {
    public Bounds bounds { get; set; }
  }

  public sealed class Texture2D : Object
  {
  }

  public sealed class Sprite : Object
  {
  }

  public sealed class Material : Object
  {
    private readonly Dictionary<string, Texture2D> m_textures = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
    private readonly HashSet<string> m_keywords = new HashSet<string>();

    public Material(string name)
    {
      this.name = name;
    }

    public Material(Material source)
    {
      name = source.name;
      m_textures = new Dictionary<string, Texture2D>(source.m_textures);
      m_colors = new Dictionary<string, Color>(source.m_colors);
      m_keywords = new HashSet<string>(source.m_keywords);
    }

    public void SetTexture(string name, Texture2D value)
    {
      m_textures[name] = value;
    }

    public Texture2D GetTexture(string name)
    {
      return m_textures.TryGetValue(name, out var texture) ? texture : null;
    }

    public void SetColor(string name, Color value)
    {
      m_colors[name] = value;
    }

    public Color GetColor(string name)
    {
      return m_colors.TryGetValue(name, out var color) ? color : default;
    }

    public void EnableKeyword(string keyword)
    {
      m_keywords.Add(keyword);
    }

    public void DisableKeyword(string keyword)
    {
      m_keywords.Remove(keyword);
    }

    public bool IsKeywordEnabled(string keyword)
    {
      return m_keywords.Contains(keyword);
    }
  }

  public struct Vector3
  {
    public static readonly Vector3 zero = default;
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public static Vector3 operator -(Vector3 a, Vector3 b)
    {
      return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }
  }

  public struct Bounds
  {
    public Bounds(Vector3 center, Vector3 size)
    {
      this.center = center;
      this.size = size;
    }

    public Vector3 center { get; }

    public Vector3 size { get; }
  }

  public struct Quaternion
  {
    public static readonly Quaternion identity = new Quaternion(0, 0, 0, 1);
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    // Turns about z, then x, then y.
    public static Quaternion Euler(float x, float y, float z)
    {
      return About(0, 1, 0, y) * About(1, 0, 0, x) * About(0, 0, 1, z);
    }

    public static Quaternion Inverse(Quaternion rotation)
    {
      return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
      return new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    private static Quaternion About(float x, float y, float z, float degrees)
    {
      var half = degrees * Math.PI / 360;
      var sin = (float)Math.Sin(half);
      return new Quaternion(x * sin, y * sin, z * sin, (float)Math.Cos(half));
    }
  }

  public struct Color
  {
    public static readonly Color black = new Color(0, 0, 0);
    public float r;
    public float g;
    public float b;

    /// <summary>
    /// Unity's Color also has an alpha, set to 1 by this constructor; this stub has none.
    /// </summary>
    public Color(float r, float g, float b)
    {
      this.r = r;
      this.g = g;
      this.b = b;
    }
  }

  public static class Mathf
  {
    public static int Min(int a, int b)
    {
      return Math.Min(a, b);
    }

    public static float Max(float a, float b)
    {
      return Math.Max(a, b);
    }
  }

  public static class Random
  {
    private static readonly System.Random s_random = new System.Random();

    /// <summary>
    /// Gives 0 up to but not including 1 here, unlike Unity, whose value can also be 1.
    /// </summary>
    public static float value => (float)s_random.NextDouble();

    // The upper bound is excluded.
    public static int Range(int minInclusive, int maxExclusive)
    {
      return s_random.Next(minInclusive, maxExclusive);
    }
  }

  public sealed class AssetBundle : Object
  {
    private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

    // The placeholder bundle holds a line per asset: a model's name followed by its parts, each
    // with a renderer and a filter with a blank unit mesh, or a blank texture's name alone.
    public static AssetBundle LoadFromStream(Stream stream)
    {
      var bundle = new AssetBundle();
      var assets = new GameObject("AssetBundle");
      assets.SetActive(false);
      foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n'))
      {
        var names = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (names.Length == 1)
        {
          bundle.m_assets[names[0]] = new Texture2D { name = names[0] };
        }
        else if (names.Length > 1)
        {
          var model = new GameObject(names[0]);
          model.transform.parent = assets.transform;
          foreach (var name in names.Skip(1))
          {
            var part = new GameObject(name);
            part.transform.parent = model.transform;
            part.AddComponent<MeshRenderer>();
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(1, 1, 1)) };
          }
          bundle.m_assets[names[0]] = model;
        }
      }
      return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object
    {
      return m_assets.TryGetValue(name, out var asset) ? asset as T : null;
    }

    /// <summary>
    /// Empty here, unlike Unity, which frees the bundle and, when the argument is true, also
    /// destroys the assets loaded from it.
    /// </summary>
    public void Unload(bool unloadAllLoadedObjects)
    {
    }
  }
}
