/*
 * Derives GUIDs deterministically from a tag and a value, and keeps them in maps from key to GUID.
 * ObjectGuid hashes the UTF-16 text of the tag followed by the value with MD5 and uses the 16-byte
 * digest as the GUID. NamedGuids applies its own tag to every key, and AccountNameGuids compares
 * keys ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HelmMigrator.Helm3Dumpers
{
  class ObjectGuid
  {
    private static System.Security.Cryptography.MD5 m_md5 =
      new System.Security.Cryptography.MD5CryptoServiceProvider();

    public static string ToGuidString(string tag, object value)
    {
      return ToGuid(tag, value).ToString();
    }
    /// <summary>
    /// The tag and value are joined without a separator, so 'ab' with 'c' and 'a' with 'bc' give
    /// the same GUID.
    /// </summary>
    public static System.Guid ToGuid(string tag, object value)
    {
      byte[] bytes = System.Text.Encoding.Unicode.GetBytes(tag + value.ToString());
      byte[] hash = m_md5.ComputeHash(bytes);
      return new System.Guid(hash);
    }
  }

  class NamedGuids<Key>
  {
    private Dictionary<Key, System.Guid> m_map;

    public NamedGuids(string tag)
    {
      Tag = tag;
      m_map = new Dictionary<Key, System.Guid>();
    }

    public NamedGuids(string tag, IEqualityComparer<Key> comparer)
    {
      Tag = tag;
      m_map = new Dictionary<Key, System.Guid>(comparer);
    }

    public string Tag { get; private set; }

    public string Add(Key key)
    {
      System.Guid guid = ObjectGuid.ToGuid(Tag, key);
      // Dictionary.Add throws on a key already present; GetOrAdd checks for the key first.
      m_map.Add(key, guid);
      return guid.ToString();
    }

    public void Add(Key key, string guid)
    {
      m_map.Add(key, new System.Guid(guid));
    }

    public bool Contains(Key key)
    {
      return m_map.ContainsKey(key);
    }

    public bool TryGet(Key key, out string guid)
    {
      System.Guid id;
      if (m_map.TryGetValue(key, out id)) {
        guid = id.ToString();
        return true;
      }
      guid = null;
      return false;
    }

    public string GetOrAdd(Key key)
    {
      if (Contains(key)) {
        return this[key];
      }
      return Add(key);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown key.
    /// </summary>
    public string this[Key key]
    {
      get { return m_map[key].ToString(); }
    }
  }

  class AccountNameGuids : NamedGuids<string>
  {
    public AccountNameGuids(string tag)
      : base(tag, StringComparer.OrdinalIgnoreCase)
    {
    }
  }
}
