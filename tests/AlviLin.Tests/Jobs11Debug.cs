using System.Linq;
using AlviLin;
using UnityEngine;
using Xunit;
namespace AlviLin.Tests
{
    [Collection("Game")]
    public class Jobs11Debug
    {
        readonly Game _game;
        public Jobs11Debug(Game game) { _game = game; }
        [Fact]
        public void Dbg()
        {
            var sb = new System.Text.StringBuilder();
            var p = _game.Player; var body = p.GetComponent<Rigidbody>();
            var home = p.transform.position;
            ZoneSystem.instance.LoadArea(Game.OnGround(-260, 236));
            p.transform.position = Game.OnGround(-320, 316); body.position = p.transform.position;
            var poly = _game.Place("alvilin_polychrome", Game.OnGround(-320f, 320f));
            _game.Frames(1);
            sb.AppendLine(string.Join(" | ", poly.GetComponentsInChildren<MonoBehaviour>().OfType<Hoverable>().Select(h => h.GetType().Name + ": " + h.GetHoverText())));
            p.transform.position = Game.OnGround(-440, 416); body.position = p.transform.position;
            var table = _game.Place("alvilin_worldmap", Game.OnGround(-440f, 420f));
            var map = table.GetComponent<WorldMapDisplay>();
            _game.Frames(2);
            sb.AppendLine($"radius {map.Radius} renderer {map.Renderer.transform.position} up {map.Renderer.transform.up} parent {map.Renderer.transform.parent.name} {map.Renderer.transform.parent.position} scale {map.Renderer.transform.lossyScale}");
            World.Aim(map.Renderer.transform.position);
            _game.Frames(1);
            sb.AppendLine("hover obj " + p.GetHoverObject()?.name + " cam " + GameCamera.instance.transform.position + " fwd " + GameCamera.instance.transform.forward);
            sb.AppendLine(string.Join(" | ", table.GetComponentsInChildren<MonoBehaviour>().OfType<Hoverable>().Select(h => h.GetType().Name + ": " + h.GetHoverText())));
            sb.AppendLine(map.HoverLines());
            p.transform.position = home; body.position = home;
            ZNetScene.instance.Destroy(poly); ZNetScene.instance.Destroy(table);
            Assert.Fail(sb.ToString());
        }
    }
}
