using System.IO;
using System.Linq;
using BepInEx;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The jobs that had no test yet, and the dev tools as a development build runs them.</summary>
    public class JobCoverTests
    {
        // ---------------------------------------------------------------- dev tools ---

        /// <summary>A request as the developer leaves it for the running game, and the frames it takes to be read.</summary>
        static void Request(string what)
        {
            string dir = Path.Combine(Paths.CachePath, "elrivia.ui");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "shot.request"), what);
            Host.FrameFor(1f);
        }

        [Fact]
        public void A_script_engine_start_runs_the_dev_tools()
        {
            Run.Script = true;
            try { Run.Load(false); } finally { Run.Script = false; }
            Assert.True(Jobs23Tests.Logged("this session, dev build)"));
            Host.FrameUntil(() => FejdStartup.instance != null);
            Host.Frame(30);
            GameHost.CreateCharacter("Tester"); Host.Frame(10);
            Player p = GameHost.EnterWorld("Tester", "Elrivia Flat");
            Host.Frame(60);
            Assert.Equal(31f, p.transform.position.y);

            Request("asis");
            Assert.True(File.Exists(Path.Combine(Paths.CachePath, "elrivia.ui", "shots", "shot-1.png")));

            WorldSession.AddItemPrefab("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.1f);
            Request("t:coins");
            Assert.True(Jobs23Tests.Logged("test coins: 100 weigh"));
            Request("t:juggle");
            Assert.True(Jobs23Tests.Logged("test: unknown command juggle"));

            // Far out, where the plains would be, the flat world is still meadow at the same height.
            Request("tp-at:3000,0");
            GameHost.OpenMap(); Host.Frame(5);
            Assert.Contains("meadows", Minimap.instance.m_biomeNameLarge.text);
            Assert.Equal(31f, WorldGenerator.instance.GetHeight(3000f, 0f));
            Run.Quit();
        }
    }
}
