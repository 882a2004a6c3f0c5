using System.Linq;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>NPCs: the manager the start creates with its displays, and the interaction of built props.</summary>
    [Collection("game")]
    public sealed class NpcTests
    {
        private readonly GameFixture _game;
        public NpcTests(GameFixture game) { _game = game; }

        [Fact]
        public void Start_CreatesNpcManagerWithHudDialogAndInteractUi()
        {
            var mgr = NpcManager.Instance;
            Assert.NotNull(mgr);
            Assert.NotNull(mgr.GetComponent<NpcHud>());
            Assert.NotNull(mgr.GetComponent<NpcDialogUi>());
            Assert.NotNull(mgr.GetComponent<ForgeInteractUi>());
            Assert.False(mgr.Running);
        }

        [Fact]
        public void ForgeInteract_FindClip_ByNameIgnoringCaseOrByIndex()
        {
            var go = new GameObject("clips");
            var anim = go.AddComponent<Animation>();
            anim.AddClip(new AnimationClip(), "Open");
            anim.AddClip(new AnimationClip(), "Close");
            Assert.Equal("Open", ForgeInteract.FindClip(anim, "Open"));
            Assert.Equal("Close", ForgeInteract.FindClip(anim, "close"));
            Assert.Equal("Close", ForgeInteract.FindClip(anim, ":1"));
            Assert.Null(ForgeInteract.FindClip(anim, "Jump"));
            Assert.Null(ForgeInteract.FindClip(anim, ""));
            Object.Destroy(go);
        }

        [Fact]
        public void ForgeInteract_Attach_OnlyWithSpec_AndNamesTheObject()
        {
            var go = new GameObject("counter");
            Assert.Null(ForgeInteract.Attach(go, null));
            var fi = ForgeInteract.Attach(go, new InteractSpec { Name = "Theke", NameEn = "Counter", Text = "Kaufen" });
            Assert.Same(fi, go.GetComponent<ForgeInteract>());
            // Without an interactible of its own, the prop gets the forge one.
            var target = go.GetComponent<ForgeInteractible>();
            Assert.NotNull(target);
            Assert.Contains(target.GetName(), new[] { "Theke", "Counter" });
            Assert.True(target.IsInteractible(null));
            Assert.StartsWith("_once_", fi.OnceFlag);
            Object.Destroy(go);
        }
    }
}
