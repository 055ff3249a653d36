// The tutorial's five stops, read from the route's data files (one JSON file a stop, with
// MapDefinition's own serialized fields) in route order.
using System;
using System.IO;
using UnityEngine;

namespace EmberRail.Player
{
    public static class TutorialRoute
    {
        public static MapDefinition[] Load()
        {
            var maps = new MapDefinition[5];
            for (int i = 0; i < maps.Length; i++)
            {
                maps[i] = ScriptableObject.CreateInstance<MapDefinition>();
                maps[i].name = "Tutorial" + (i + 1);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Tutorial", "stop" + (i + 1) + ".json")), maps[i]);
            }
            return maps;
        }
    }
}
