/*
 * Checks that loading the mod set everything up. The plugin must be registered with BepInEx, and
 * its config file must hold every setting key. Every Harmony prefix and postfix declared in its
 * assembly must be applied, and the patched-method count it logs must be the real one. Every
 * reflection member it caches must be found, and a second of frames must run with no errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tidekeeper.Tests
{
    public class LoadTests
    {
        public LoadTests() { Game.Start(); }

        [Fact]
        public void J1_LoadBindsSettingsAppliesEveryPatchAndRunsFrames()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("dalvolin.Tidekeeper"));
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "dalvolin.Tidekeeper.cfg"));
            foreach (string key in new[] { "LineTension", "CastBar", "Sounds", "BiteAlerts", "Volume", "Key", "Scale",
                "PrimitiveRod", "RodParts", "AutomaticBait", "BiomeDishes", "ResetLog", "DetailedLog" })
                Assert.Contains(key + " = ", cfg);

            // Every prefix and postfix of the mod is on its target, and the count logged is the real one.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("dalvolin.Tidekeeper")).ToList();
            var applied = patched.SelectMany(m => { var i = Harmony.GetPatchInfo(m); return i.Prefixes.Concat(i.Postfixes); })
                .Select(p => p.PatchMethod).ToList();
            // Every static method in the mod's assembly marked as a prefix or postfix must be
            // among the patches applied.
            var declared = typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix))).ToList();
            Assert.All(declared, m => Assert.Contains(m, applied));
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith("Tidekeeper 0.9.0 loaded, " + patched.Count + " game methods patched"));

            // The mod's reflection finds every game member it names.
            foreach (FieldInfo f in typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                .Where(f => f.IsInitOnly && (typeof(MemberInfo).IsAssignableFrom(f.FieldType) || typeof(System.Delegate).IsAssignableFrom(f.FieldType))))
                Assert.True(f.GetValue(null) != null, f.DeclaringType.Name + "." + f.Name);

            Loop.Run(1f);
            Assert.Empty(Loop.Errors);
        }
    }
}
