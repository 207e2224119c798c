/*
 * Display runs the stored name through the game's content filter, passing the tag author's
 * platform id when one is recorded, and then strips rich-text tags. A null name, or one the filter
 * leaves empty, falls back to the localised default name.
 */
namespace PortalNetwork.Portals;

using PortalNetwork.Core;
using Splatform;
using UnityEngine;
using static StringExtensionMethods;

/// <summary>
/// How a portal's name reads: a typed name with the game's content filter applied and its
/// rich text removed, or the default name translated. Shared by anything that labels a portal.
/// </summary>
internal static class PortalNames
{
    internal static string Display(PortalInfo portal)
    {
        string name = portal.Name ?? "";
        // An empty or missing author is passed as PlatformUserID.None instead of constructing an
        // id from an empty string.
        PlatformUserID author = string.IsNullOrEmpty(portal.TagAuthor)
            ? PlatformUserID.None
            : new PlatformUserID(portal.TagAuthor);
        string filtered = CensorShittyWords.FilterUGC(name, UGCType.Text, author, 0L, null);
        return string.IsNullOrEmpty(filtered)
            ? PortalNetworkLocalization.Localize("$portalnetwork_default_name")
            : filtered.RemoveRichTextTags();
    }
}
