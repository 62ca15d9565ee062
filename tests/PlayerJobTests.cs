using System;
using System.Linq;
using Prinodex.Core;
using Prinodex.Player;
using Prinodex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace Prinodex.Tests
{
    using Player = UnityEngine.StandIn.Player;

    [Collection("Scene")]
    public class PlayerJobTests
    {
        readonly ITestOutputHelper _out;
        public PlayerJobTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Explore()
        {
            try
            {
                Scene.Start("-batchmode", "-host", "-datadir", Scene.Folder());
                bool Standing() => LocalPlayer.Transform != null && LocalPlayer.Transform.GetComponent<PlayerMover>().SimGrounded;
                Assert.True(Scene.WaitUntil(Standing, 90f), "no player standing on the island");
                var p = LocalPlayer.Transform; var c = p.position;
                Scene.WaitUntil(() => IsleTree.Find(459124) != null, 60f);
                var t = IsleTree.Find(459124);
                _out.WriteLine($"bush {t.Label} {t.transform.position - c} {string.Join(",", t.GetComponents<Component>().Select(x => x.GetType().Name))}");
                UnityEngine.StandIn.Input.MouseButton(0, 0.05f);
                Scene.RunUntil(() => false, 0.3f);
                UnityEngine.StandIn.Input.Look(272, 0);
                Scene.RunUntil(() => false, 0.3f);
                UnityEngine.StandIn.Input.Press(Key.W, 18.5f);
                Scene.WaitUntil(() => false, 19.5f);
                _out.WriteLine($"player {p.position - c} grounded {p.GetComponent<PlayerMover>().SimGrounded} cam {Camera.main.transform.position - c} fwd {Camera.main.transform.forward}");
                UnityEngine.StandIn.Input.Look(0, -100);
                Scene.RunUntil(() => false, 1f);
                _out.WriteLine(UnityEngine.StandIn.Gui.ScreenText());
                UnityEngine.StandIn.Input.Press(Key.G, 2f);
                Scene.RunUntil(() => false, 2.5f);
                _out.WriteLine($"berries {p.GetComponent<PlayerInventory>().Count("berries")}");
            }
            finally { Scene.Reset(); }
        }
    }
}
