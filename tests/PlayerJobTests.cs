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
                Scene.WaitUntil(() => RecyclingStation.All.Count > 0, 30f);
                var r = RecyclingStation.All.OrderBy(r => Vector3.Distance(r.transform.position, c)).First();
                var to = r.transform.position - c;
                float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                _out.WriteLine($"recycler {to} yaw {yaw} parent {r.transform.parent?.name} cols {string.Join(",", r.GetComponentsInChildren<Collider>().Select(x => x.GetType().Name + x.bounds.size))}");
                UnityEngine.StandIn.Input.MouseButton(0, 0.05f);
                Scene.RunUntil(() => false, 0.3f);
                UnityEngine.StandIn.Input.Look(yaw / 0.12f, 0);
                Scene.RunUntil(() => false, 0.3f);
                UnityEngine.StandIn.Input.Press(Key.W, 28f);
                UnityEngine.StandIn.Input.Press(Key.LeftShift, 28f);
                for (int i = 0; i < 30; i++)
                {
                    Scene.WaitUntil(() => false, 1f);
                    _out.WriteLine($"{i} {p.position - c} g={p.GetComponent<PlayerMover>().SimGrounded} d={Vector3.Distance(p.position, r.transform.position):F1} use '{p.GetComponent<PlayerUse>().Prompt}'");
                }
            }
            finally { Scene.Reset(); }
        }
    }
}
