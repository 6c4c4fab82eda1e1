// Stand-in for Valheim's small helpers (StringExtensionMethods, Utils, Vector2i, Version, UserInfo), written from the plug-in's calls.
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab's name of an instance: "Chest(Clone)" or "Chest (2)" give "Chest".</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut < 0 ? name : name.Substring(0, cut)).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;
}

/// <summary>A cell in an inventory grid.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 65537 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "stand-in (items " + Item.WritableWeight + ")";

    /// <summary>The item save format that ItemDrop.ItemData.Save writes and Inventory.Save heads its bytes with.</summary>
    public static class Item
    {
        public const int WritableWeight = 110;
    }
}

/// <summary>The platform's user behind this game.</summary>
public class UserInfo
{
    public string Name = "Player";
    public PlatformUserID UserId = new() { m_platform = "Steam", m_userID = "0" };

    /// <summary>The local user; the start may replace it.</summary>
    public static UserInfo m_localUser = new();

    public static UserInfo GetLocalUser() => m_localUser;
}

public struct PlatformUserID
{
    public string m_platform;
    public string m_userID;

    public override string ToString() => m_platform + "_" + m_userID;
}
