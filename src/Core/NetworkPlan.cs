using System.Collections.Generic;

namespace PortalNetwork.Core
{
    public sealed class NetworkChild<TId>
    {
        public TId Id { get; }
        public string Label { get; }
        public NetworkChild(TId id, string label) { Id = id; Label = label; }
    }
    public sealed class Network<TId>
    {
        public string Name { get; }
        public TId ParentId { get; }
        public IReadOnlyList<NetworkChild<TId>> Children { get; }
        public int Overflow { get; }
        public Network(string name, TId parentId, IReadOnlyList<NetworkChild<TId>> children, int overflow)
        { Name = name; ParentId = parentId; Children = children; Overflow = overflow; }
    }
}
