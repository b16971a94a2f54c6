// Stand-in for Jotunn (modding library, host library, not served here) and the game's soft-referenced asset
// runtime: only the members src/ uses. No asset bundles exist here, so soft references load nothing and icons
// render blank placeholders; translations go to the stand-in Localization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Extensions
{
    /// <summary>src/ imports this namespace but calls none of its extensions.</summary>
    public static class ObjectExtension { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        /// <summary>Any loaded object of that name, prefabs (made first) before their instances.</summary>
        public GameObject GetPrefab(string name) => Engine.Live().FirstOrDefault(p => p.name == name);
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new();
        public bool IsReady() => SoftReferenceableAssets.Runtime.Loadable;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);
        public class RenderRequest
        {
            public GameObject Target; public Quaternion Rotation; public int Width = 128, Height = 128;
            public RenderRequest(GameObject target) => Target = target;
        }
        /// <summary>No renderer exists here: the icon is a blank sprite of the requested size.</summary>
        public Sprite Render(RenderRequest request) =>
            Sprite.Create(new Texture2D(request.Width, request.Height), new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            foreach (var pair in words) Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly CustomLocalization localization = new();
        public CustomLocalization GetLocalization() => localization;
    }

    /// <summary>Admin-only settings are shared by every session in this process, so there is nothing to send.</summary>
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        /// <summary>The current session is on its server's admin list.</summary>
        public bool PlayerIsAdmin => ZNet.instance && ZNet.instance.OnAdminList;
        internal int Broadcasts;
        void SynchronizeChangedConfig() => Broadcasts++;
    }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        readonly ulong high, low;
        AssetID(ulong high, ulong low) { this.high = high; this.low = low; }
        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            if (text is not { Length: 32 } || !ulong.TryParse(text.Substring(0, 16), NumberStyles.HexNumber, null, out ulong h) ||
                !ulong.TryParse(text.Substring(16), NumberStyles.HexNumber, null, out ulong l)) return false;
            id = new AssetID(h, l);
            return true;
        }
        public bool Equals(AssetID o) => high == o.high && low == o.low;
        public override bool Equals(object o) => o is AssetID a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(high, low);
        public override string ToString() => high.ToString("x16") + low.ToString("x16");
    }

    public static class Runtime
    {
        internal static bool Loadable;
        public static void MakeAllAssetsLoadable() => Loadable = true;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public SoftReference(AssetID id) { m_assetID = id; Asset = null; }
        public T Asset { get; private set; }
        /// <summary>No asset bundle holds the id here, so nothing loads.</summary>
        public void Load() => Asset = null;
    }
}
