// The host's part and no more: the stand-in loader loads the built mod, a world starts as host with
// a local player beside a few placed portals, frames run, and the log is printed.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

LogSink.Echo = true;
string configDirectory = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.LoadPlugins(configDirectory,
    typeof(Jotunn.Main).Assembly.Location, Path.Combine(AppContext.BaseDirectory, "PortalNetwork.dll"));

GameHost.StartHost(new Vector3(0f, 0f, -5f));
GameHost.PlacePortal(new Vector3(0f, 0f, 0f), Quaternion.identity, "(farm)");
GameHost.PlacePortal(new Vector3(400f, 0f, 0f), Quaternion.identity, "(farm)north");
GameHost.PlacePortal(new Vector3(-400f, 0f, 0f), Quaternion.identity, "(farm)south");
GameHost.PlacePortal(new Vector3(0f, 0f, 900f), Quaternion.identity, "harbour");
Frames.Run(300);
GameHost.Stop();
