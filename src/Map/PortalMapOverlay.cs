/*
 * Portal icons on the map and minimap, switched by the toggle key while the large map is open, no
 * text field has focus and no destination is being picked. Switching on asks the server for the
 * portals this player may see and pins each one; switching off removes the pins. The pins are
 * styled like the picker's, without a highlight, and left alone while a pick is going on.
 */
using System.Collections.Generic;
using PortalNetwork.Core;
using PortalNetwork.Home;
using PortalNetwork.Network;
using PortalNetwork.Portals;

namespace PortalNetwork.Map
{
    internal static class PortalMapOverlay
    {
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        private static bool _shown;
        /// <summary>
        /// The map the pins were added to; a new map (a new world) starts with the icons off.
        /// </summary>
        private static Minimap _map;

        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            if (map != _map)
            {
                _map = map;
                _shown = false;
                Pins.Clear();
            }

            if (map.m_mode == Minimap.MapMode.Large && !PortalMapPicker.IsActive && !KeyInput.IsTyping()
                && PortalNetworkPlugin._toggleKey.IsDown())
            {
                _shown = !_shown;
                if (_shown) PortalNetworkRpc.SendListRequest(Show);
                else Clear();
            }

            if (!_shown || PortalMapPicker.IsActive || Pins.Count == 0) return;
            Minimap.PinData home = null;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pin in Pins)
                if (HomePortal.IsHome(pin.Key)) home = pin.Value;
            PortalPinStyle.Apply(Pins.Values, home);
        }

        private static void Show(List<PortalInfo> portals)
        {
            // The reply may come after the icons were switched off again.
            if (!_shown || _map == null) return;
            Clear();
            foreach (PortalInfo portal in portals)
                Pins[portal.Id] = _map.AddPin(portal.Position, Minimap.PinType.Icon4, PortalNames.Display(portal), false, false);
        }

        private static void Clear()
        {
            if (_map != null)
                foreach (Minimap.PinData pin in Pins.Values) _map.RemovePin(pin);
            Pins.Clear();
        }
    }
}
