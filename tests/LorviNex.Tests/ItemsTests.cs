using System;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Items;
using UnityEngine;
using Zorro.Core;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>Player-made items (peakitem/1): built from their item.json, given, used.</summary>
    [Collection("game")]
    public sealed class ItemsTests
    {
        private readonly GameFixture _game;
        public ItemsTests(GameFixture game) { _game = game; }

        private string ItemDir(string id, string json)
        {
            // The random suffix lets one id be written several times, each into its own folder, as
            // the reload test does.
            string dir = Path.Combine(_game.Root, "items", id + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, CustomItems.FileName), json);
            return dir;
        }

        /// <summary>The local character, in the airport when there is none yet.</summary>
        private Character Me()
        {
            if (Character.localCharacter == null)
            {
                GameFlow.StartSolo();
                // Waits up to 600 frames for the character to spawn; the assert below fails if it
                // never does.
                for (int i = 0; i < 600 && Character.localCharacter == null; i++) _game.Frames(1);
            }
            Assert.NotNull(Character.localCharacter);
            var me = Character.localCharacter;
            // Unequips and empties every slot, so each test starts with nothing held whatever an
            // earlier test left.
            me.refs.items.EquipSlot(Optionable<byte>.None);
            foreach (var s in me.player.itemSlots) s.EmptyOut();
            return me;
        }

        [Fact]
        public void ItemJson_BuildsAnItemThatIsGivenIntoTheHand()
        {
            string dir = ItemDir("torchsword", "{\"format\":\"peakitem/1\",\"id\":\"torchsword\",\"title\":\"Torch Sword\",\"use\":\"melee\"," +
                                               "\"melee\":{\"damage\":0.3,\"motion\":\"stab\"},\"weight\":2}");
            var e = CustomItems.LoadOne(dir, "Workshop");
            Assert.Null(e.Error);
            Assert.Equal("item:torchsword", e.Prefab.gameObject.name);
            // A second item on the same template keeps its name to itself.
            CustomItems.LoadOne(ItemDir("clubsword", "{\"id\":\"clubsword\",\"title\":\"Club Sword\",\"use\":\"melee\"}"), "Workshop");
            Assert.True(ItemCatalog.TryGet(CustomItems.TemplateFor(e.Def), out var template));
            Assert.NotEqual("Club Sword", template.GetComponent<Item>().GetItemName());
            var me = Me();

            Assert.True(CustomItems.GiveToLocal(e.Name, out string err), err);

            var held = me.data.currentItem;
            Assert.Equal(e.Id, held.itemID);
            Assert.Equal("Torch Sword", held.GetItemName());
            var weapon = held.GetComponent<ForgeWeapon>();
            Assert.Equal(ForgeWeapon.ModeMelee, weapon.Mode);
            Assert.Equal(ForgeWeapon.MotionStab, weapon.Motion);
            Assert.Equal(0.3f, weapon.Damage, 3);
        }

        [Fact]
        public void Ability_LaunchesTheHolderWhenUsed()
        {
            string dir = ItemDir("springboot", "{\"id\":\"springboot\",\"title\":\"Spring\",\"abilities\":[{\"on\":\"press\",\"do\":\"launch\",\"dir\":\"up\",\"force\":20}]}");
            var e = CustomItems.LoadOne(dir, "Workshop");
            var me = Me();
            Assert.True(CustomItems.GiveToLocal(e.Name, out string err), err);
            var held = me.data.currentItem;
            // Frames after giving let the held item set itself up before its use event is raised.
            _game.Frames(2);

            // Raises the primary-use event directly, without player input. With no handler
            // attached nothing runs, and the LastLaunch assert fails.
            held.OnPrimaryStarted?.Invoke();

            // "dir":"up" with "force":20 gives a launch of 20 on y.
            Assert.Equal(20f, ForgeAbilities.LastLaunch.y, 2);
            Assert.True(me.refs.hip.Rig.linearVelocity.y > 10f);
        }

        [Fact]
        public void Pack_WheelOpensWithTheItemsOwnSlots()
        {
            var e = CustomItems.LoadOne(ItemDir("pouch", "{\"id\":\"pouch\",\"title\":\"Pouch\",\"wear\":\"backpack\",\"pack\":{\"slots\":2}}"), "Workshop");
            Assert.Null(e.Error);
            Me();
            // A pack lying in the world, as its wheel is opened from the ground.
            var bag = UnityEngine.Object.Instantiate(e.Prefab.gameObject).GetComponent<Item>();

            GUIManager.instance.OpenBackpackWheel(BackpackReference.GetFromBackpackItem(bag), 4);

            // The wear slice and the pack's own two pockets.
            Assert.Equal(3, GUIManager.instance.backpackWheel.slices.Length);
            // The bag and the wheel are removed again so they don't carry over into later tests
            // that share the game.
            GUIManager.instance.CloseBackpackWheel();
            UnityEngine.Object.Destroy(bag.gameObject);
        }

        // ---- rules the jobs rest on -------------------------------------------------------------

        [Fact]
        public void ItemIds_FollowTheItemsOwnIdAndSurviveAReload()
        {
            var a = CustomItems.LoadOne(ItemDir("pebble", "{\"id\":\"pebble\",\"use\":\"throw\"}"), "Karte");
            ushort first = a.Id;
            // The same id loaded from a new folder keeps its numeric id and replaces the earlier
            // entry rather than adding a second one.
            var again = CustomItems.LoadOne(ItemDir("pebble", "{\"id\":\"pebble\",\"use\":\"throw\"}"), "Karte");
            var other = CustomItems.LoadOne(ItemDir("boulder", "{\"id\":\"boulder\",\"use\":\"throw\"}"), "Karte");
            Assert.Equal(first, again.Id);
            Assert.NotEqual(first, other.Id);
            Assert.Same(again, CustomItems.FindById(first));
            Assert.Single(CustomItems.All, x => x.Name == "item:pebble");
        }

        [Fact]
        public void Read_SettlesAHandEditedFile()
        {
            // Each field is off in its own way: an unknown use, a wear in capitals, a weight of 9
            // and a sound key "sing".
            var def = CustomItems.Read(ItemDir("odd", "{\"title\":\"Odd Thing\",\"use\":\"juggle\",\"wear\":\"BACKPACK\",\"weight\":9," +
                                                       "\"sounds\":{\"use\":\"a.wav\",\"sing\":\"b.wav\"}}"));
            // An unknown use kind settles to "none", the wear is matched regardless of case, the
            // weight is capped at 4, and only the known sound key "use" is kept.
            Assert.Equal("none", def.UseKind);
            Assert.Equal(ItemDef.WearBackpack, def.Wear);
            Assert.Equal(4, def.Weight);
            Assert.Equal(new[] { "use" }, def.Sounds.Keys.ToArray());
            Assert.Equal("Backpack", CustomItems.TemplateFor(def));
            Assert.Empty(ItemSounds.EventsFor(def));
            // A folder without the item file gives null, not an exception.
            Assert.Null(CustomItems.Read(Path.Combine(_game.Root, "nowhere")));
        }

        [Fact]
        public void SpeedBoost_DelaysDrowsinessUntilItEnds()
        {
            var fx = new[] { new EffectDef { Type = "speed", Seconds = 8f, Amount = 0.5f }, new EffectDef { Type = "speed", Seconds = 12f, Amount = -0.3f } }.ToList();
            // The delay is the boost's 8 seconds. The 12-second effect with a negative amount does
            // not lengthen it.
            Assert.Equal(8f, ForgeEffects.DrowsyDelay(fx));
            Assert.Equal(0f, ForgeEffects.DrowsyDelay(null));
        }
    }
}
