/*
 * Parse splits a portal tag into kind, network and label. Any tag not shaped like a bracketed
 * network comes back as the default value: Ordinary, with null Network and Label.
 */
namespace PortalNetwork.Core
{
    public enum PortalTagKind { Ordinary, Parent, Child }

    // Тег портала: «(сеть)» — центральный, «(сеть)имя» — выход, всё прочее — обычный портал.
    public readonly struct PortalTag
    {
        public PortalTagKind Kind { get; }
        public string Network { get; }
        public string Label { get; }

        private PortalTag(PortalTagKind kind, string network, string label) { Kind = kind; Network = network; Label = label; }

        public static PortalTag Parse(string tag)
        {
            tag = tag?.Trim() ?? "";
            var close = tag.IndexOf(')');
            // Пустое имя сети «()» — обычный портал.
            if (!tag.StartsWith("(") || close < 2) return default;
            var label = tag.Substring(close + 1).Trim();
            // For "(farm)north", close is 5, giving network "farm", label "north" and Child.
            // "(farm)" leaves an empty label, so it is Parent.
            return new PortalTag(label.Length == 0 ? PortalTagKind.Parent : PortalTagKind.Child, tag.Substring(1, close - 1), label);
        }
    }
}
