/*
 * Choosing a destination on the large map. Open shows the map at the entered portal with one pin
 * per listed portal, dims every other pin and shows the list panel beside it. While it is active,
 * Tick keeps the pins styled (home colour, favourite ring, the highlighted one pulsing), mirrors
 * the pin under the pointer onto its row, and handles the set-home, travel-home and go-back keys.
 * A click on a pin, a gamepad confirm at the map's centre or a row's button ends in Teleport.
 * Close takes the pins away again, restores the others and hides the panel.
 */
using System.Collections.Generic;
using PortalNetwork.Core;
using PortalNetwork.Home;
using PortalNetwork.Network;
using PortalNetwork.Portals;
using PortalNetwork.UI;
using UnityEngine;

namespace PortalNetwork.Map
{
    internal static class PortalMapPicker
    {
        /// <summary>
        /// Pins by portal, in list order. Filled by Open, emptied by Close.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly List<PortalInfo> Portals = new List<PortalInfo>();
        private static ZDOID _current = ZDOID.None;
        private static Vector3 _origin;
        /// <summary>
        /// The portal whose row the pointer is on; it wins over the pin under the pointer.
        /// </summary>
        private static ZDOID _rowHover = ZDOID.None;

        internal static bool IsActive { get; private set; }
        internal static bool CanSetHome => IsActive && HomePortal.LocalPlayerCanSetHome();
        internal static bool AtHome => IsActive && HomePortal.IsHome(_current);
        internal static bool CanTravelHome => IsActive && !AtHome && TryFindHome(out _);
        internal static bool CanGoBack => IsActive && TryFindGoBack(out _);

        internal static void Open(List<PortalInfo> portals, ZDOID current, Vector3 origin)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            Close();
            Portals.AddRange(portals);
            _current = current;
            _origin = origin;
            map.ShowPointOnMap(origin);
            foreach (PortalInfo portal in Portals)
                Pins[portal.Id] = map.AddPin(portal.Position, Minimap.PinType.Icon4, PortalNames.Display(portal), false, false);
            IsActive = true;
            PortalPickerPanel.Show(Portals, current, origin);
        }

        internal static void Tick()
        {
            if (!IsActive) return;
            Minimap map = Minimap.instance;
            if (map == null || map.m_mode != Minimap.MapMode.Large)
            {
                Close();
                return;
            }

            ZDOID underPointer = PortalAt(ZInput.pointerPosition);
            PortalPickerPanel.ShowHighlight(underPointer);

            if (!KeyInput.IsTyping())
            {
                // One key per frame, in the order the hints list them.
                if (CanSetHome && PortalNetworkPlugin._setHomeKey.IsDown())
                {
                    PortalNetworkRpc.SendSetHomeRequest(_current, !AtHome);
                }
                else if (CanTravelHome && PortalNetworkPlugin._travelHomeKey.IsDown() && TryFindHome(out PortalInfo homePortal))
                {
                    Teleport(homePortal);
                    return;
                }
                else if (CanGoBack && PortalNetworkPlugin._goBackKey.IsDown() && TryFindGoBack(out PortalInfo back))
                {
                    Teleport(back);
                    return;
                }
            }

            ZDOID highlighted = _rowHover.IsNone() ? underPointer : _rowHover;
            Minimap.PinData home = null;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pin in Pins)
                if (HomePortal.IsHome(pin.Key)) home = pin.Value;
            PortalPinStyle.Apply(Pins.Values, home, Pins.TryGetValue(highlighted, out Minimap.PinData lit) ? lit : null);
            PortalPinStyle.DimOthers(new HashSet<Minimap.PinData>(Pins.Values), PortalNetworkPlugin._otherPinOpacity.Value);
        }

        internal static void Close()
        {
            if (!IsActive) return;
            IsActive = false;
            Minimap map = Minimap.instance;
            if (map != null)
                foreach (Minimap.PinData pin in Pins.Values) map.RemovePin(pin);
            Pins.Clear();
            Portals.Clear();
            _rowHover = ZDOID.None;
            // Full opacity puts the other pins back to how the game colours them.
            PortalPinStyle.DimOthers(new HashSet<Minimap.PinData>(), 1f);
            PortalPickerPanel.Hide();
        }

        internal static void HandleClick() => TravelToPortalAt(ZInput.pointerPosition);

        // Without a mouse the map's centre is the pointer.
        internal static void HandleGamepadConfirm() => TravelToPortalAt(new Vector2(Screen.width / 2f, Screen.height / 2f));

        internal static void Teleport(PortalInfo portal)
        {
            Vector3 origin = _origin;
            Close();
            PortalNetworkClient.TravelTo(portal, origin);
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        internal static void Highlight(ZDOID portal) => _rowHover = portal;

        internal static void Unhighlight(ZDOID portal)
        {
            if (_rowHover == portal) _rowHover = ZDOID.None;
        }

        internal static void OnHomeChanged(ZDOID home)
        {
            if (!IsActive) return;
            for (int i = 0; i < Portals.Count; i++)
            {
                PortalInfo portal = Portals[i];
                portal.IsHome = portal.Id == home;
                Portals[i] = portal;
            }
            PortalPickerPanel.SetHome(home);
        }

        private static void TravelToPortalAt(Vector2 screenPoint)
        {
            ZDOID id = PortalAt(screenPoint);
            if (id.IsNone() || id == _current) return;
            foreach (PortalInfo portal in Portals)
                if (portal.Id == id) { Teleport(portal); return; }
        }

        /// <summary>
        /// The portal whose pin lies within one pin's width of the screen point, the nearest if
        /// several do. The width is measured on the map, so it follows the zoom.
        /// </summary>
        private static ZDOID PortalAt(Vector2 screenPoint)
        {
            Minimap map = Minimap.instance;
            if (map == null) return ZDOID.None;
            Vector3 point = map.ScreenToWorldPoint(screenPoint);
            float reach = Vector3.Distance(point, map.ScreenToWorldPoint(screenPoint + new Vector2(map.m_pinSizeLarge, 0f)));
            ZDOID best = ZDOID.None;
            foreach (PortalInfo portal in Portals)
            {
                float distance = Utils.DistanceXZ(point, portal.Position);
                if (distance > reach) continue;
                reach = distance;
                best = portal.Id;
            }
            return best;
        }

        private static bool TryFindHome(out PortalInfo home)
        {
            foreach (PortalInfo portal in Portals)
                if (HomePortal.IsHome(portal.Id)) { home = portal; return true; }
            home = default;
            return false;
        }

        private static bool TryFindGoBack(out PortalInfo back)
        {
            back = default;
            if (!PortalFavourites.TryGetGoBackKey(_origin, out string key)) return false;
            foreach (PortalInfo portal in Portals)
                if (portal.Id != _current && PortalFavourites.Key(portal.Position) == key) { back = portal; return true; }
            return false;
        }
    }
}
