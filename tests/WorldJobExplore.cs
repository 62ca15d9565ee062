using System;
using System.IO;
using System.Linq;
using Prinodex.Core;
using Prinodex.Combat;
using Prinodex.Creatures;
using Prinodex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Prinodex.Tests
{
    [Collection("Scene")]
    public class WorldJobExplore
    {
        static void Note(string s) => File.AppendAllText("/tmp/worldjobs/explore.txt", s + "\n");

        [Fact]
        public void Explore()
        {
            try
            {
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder(), "-input", "/tmp/worldjobs/e3.txt");
                bool noted = false;
                Scene.WaitUntil(() =>
                {
                    if (Time.time > 14.9f && !noted)
                    {
                        noted = true;
                        var deer = Creature.All.OfType<Deer>().FirstOrDefault(d => d.Spawner != null && d.Spawner.name == "Network");
                        var cam = Camera.main.transform;
                        var p = LocalPlayer.Transform;
                        Note($"player {p.position} deer {deer?.transform.position} cam {cam.position} fwd {cam.forward} aim {p.GetComponent<PlayerMover>().AimOrigin}");
                        foreach (var h in Physics.RaycastAll(new Ray(cam.position, cam.forward), 70f)) Note($"  cam ray hits {h.collider.name} {h.collider.GetType().Name} at {h.point} d={h.distance:F1}");
                    }
                    return Time.time > 17f;
                }, 40f);
                foreach (var l in Scene.Log.Where(l => l.Contains("shot") || l.Contains("Deer") || l.Contains("deer"))) Note("LOG " + l);
                Note("errors: " + string.Join("\n", Scene.Errors));
            }
            finally { Scene.Reset(); }
        }
    }
}
