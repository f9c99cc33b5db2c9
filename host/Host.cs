// Host example: the loader's part and no more. It loads the API's replacement, then the plug-in from its build
// output beside the host, each through AddComponent (so its Awake runs) once its dependencies are loaded, then
// runs their Start. The plug-ins log to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    public static List<BaseUnityPlugin> Load(params Assembly[] assemblies)
    {
        var pending = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        var manager = new GameObject("BepInEx_Manager");
        var loaded = new List<BaseUnityPlugin>();
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                .All(d => loaded.Any(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
            if (next == null)
            {
                foreach (var type in pending) Console.WriteLine("[Error : BepInEx] " + type.Name + " skipped: a dependency is missing");
                break;
            }
            pending.Remove(next);
            loaded.Add((BaseUnityPlugin)manager.AddComponent(next));
        }
        foreach (var plugin in loaded)
            plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
        return loaded;
    }

    private static void Main() =>
        Load(typeof(InscryptionAPI.InscryptionAPIPlugin).Assembly, Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NeedMoreWater.Compat.dll")));
}
