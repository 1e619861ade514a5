/*
 * Checks the pure rules behind the layout, hover, key-name, slot-id, text, ledger and icon
 * helpers, with no world loaded. Each test feeds inputs straight to a helper and compares exact
 * outputs, so a changed format or limit fails here first. LayoutStore and HoverCard hold static
 * state that lives across tests. The store tests therefore end with Load(null), and each hover
 * case is judged only on the Parse call just before it. The ledger and icon tests make their own
 * GameObjects and sprites and destroy them at the end.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PriteVel.Example;
using UnityEngine;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The rules under the jobs of Es .. Pins: formats, limits, branches and error paths.</summary>
    public class EsToPinsRulesTests
    {
        // ───── the layout text format ─────

        [Fact]
        public void A_layout_written_and_read_back_keeps_every_field()
        {
            // Every field is set away from its likely default, so a field that Write drops or Read
            // ignores changes the round trip and fails the test.
            var d = new LayoutData { grid = false, gridSize = 24, snapPieces = false, style = 1 };
            d.pieces.Add(new PieceState { id = "compass", anchor = -1, x = 12.345f, y = -7f, scale = 1.5f, alpha = 0.4f, order = 1, off = true });
            d.pieces[0].opts["size"] = 36.71f;
            d.pieces[0].opts["clock"] = 0f;
            d.tabOrder.AddRange(new[] { "Crafting", "New Recipes" });

            string text = d.Write();
            // The expected text pins the format: a version tag, then grid flag, grid size and snap
            // flag, then one comma entry per piece. Each entry holds id, anchor, x, y, scale,
            // alpha, order and off, then key=value options. Style and tabs sections follow, with
            // tab names split by ';'. Numbers are written to at most two decimals, so 12.345
            // becomes 12.35 and -7 becomes -7.
            Assert.Equal("v2|0|24|0|compass,-1,12.35,-7,1.5,0.4,1,1,size=36.71,clock=0|style:1|tabs:Crafting;New Recipes", text);
            var back = LayoutData.Read(text);
            // Comparing text with text, not field with field, lets the two-decimal rounding pass.
            // A second Write of what was read must match the first exactly.
            Assert.Equal(text, back.Write());
            Assert.True(back.pieces[0].off);
            // This piece has anchor -1 and is off, and it reports not Placed.
            Assert.False(back.pieces[0].Placed);
        }

        /// <summary>
        /// Each case must make Read give up on the whole text rather than keep the good parts. The
        /// cases are: null, an unknown version, too few header fields, and a v1 entry where only v2
        /// is allowed. Then options on a v1 piece, an anchor past the last cell, a NaN number, an
        /// upper-case or empty key, a non-finite value, an unknown style, an empty tab name, a
        /// stray section and an empty id.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("v3|1|16|1")]
        [InlineData("v2|1|16")]
        [InlineData("v1|1|16|1|hp,-1,0,0,1,1,0,0")]          // the captured default is v2 only
        [InlineData("v1|1|16|1|hp,0,0,0,1,1,0,0,size=2")]     // v1 pieces carry no options
        [InlineData("v2|1|16|1|hp,9,0,0,1,1,0,0")]            // past the last grid cell
        [InlineData("v2|1|16|1|hp,0,NaN,0,1,1,0,0")]
        [InlineData("v2|1|16|1|hp,0,0,0,1,1,0,0,Size=2")]     // keys are lower case
        [InlineData("v2|1|16|1|hp,0,0,0,1,1,0,0,=2")]
        [InlineData("v2|1|16|1|hp,0,0,0,1,1,0,0,size=Infinity")]
        [InlineData("v2|1|16|1|style:2")]
        [InlineData("v2|1|16|1|tabs:Crafting;")]              // an empty tab name
        [InlineData("v2|1|16|1|tabs:a|b")]                    // "b" is no piece
        [InlineData("v2|1|16|1|,0,0,0,1,1,0,0")]
        public void A_layout_with_any_malformed_entry_reads_as_junk(string text)
        {
            // Null is the single junk signal, and callers use it to fall back to defaults.
            Assert.Null(LayoutData.Read(text));
        }

        [Fact]
        public void Read_clamps_sizes_and_places_and_bounds_its_lists()
        {
            // Out-of-range numbers are clamped, not rejected. Grid size 999 becomes 128, x 20000
            // becomes 10000, y -20000 becomes -10000, scale 9 becomes 2, and alpha 0 is raised to
            // 0.1. Anchor 8 is accepted, while 9 was junk above, so 8 is the last cell.
            var d = LayoutData.Read("v1|1|999|1|hp,8,20000,-20000,9,0,2,0");
            Assert.Equal(128, d.gridSize);
            var s = d.pieces[0];
            Assert.Equal((10000f, -10000f, 2f, 0.1f), (s.x, s.y, s.scale, s.alpha));
            // A grid size that is not a number falls back to 16 instead of making the whole text
            // junk.
            Assert.Equal(16, LayoutData.Read("v2|1|x|1").gridSize);

            // MaxOpts tab names are read in full, which the assert shows to be 32. One more name,
            // as in the next line, makes the whole text junk.
            string tabs = string.Join(";", Enumerable.Range(0, LayoutData.MaxOpts).Select(i => "t" + i));
            Assert.Equal(32, LayoutData.Read("v2|1|16|1|tabs:" + tabs).tabOrder.Count);
            Assert.Null(LayoutData.Read("v2|1|16|1|tabs:" + tabs + ";one"));
            // The same MaxOpts cap applies to the options on a single piece. One option over the
            // cap rejects the text.
            string opts = string.Join(",", Enumerable.Range(0, LayoutData.MaxOpts + 1).Select(i => "k" + i + "=1"));
            Assert.Null(LayoutData.Read("v2|1|16|1|hp,0,0,0,1,1,0,0," + opts));
            // A 33-character piece id is junk, a tighter limit than the 40 characters that NameOk
            // accepts below.
            Assert.Null(LayoutData.Read("v2|1|16|1|" + new string('a', 33) + ",0,0,0,1,1,0,0"));
            // A repeated key keeps its last value.
            Assert.Equal(3f, LayoutData.Read("v2|1|16|1|hp,0,0,0,1,1,0,0,size=2,size=3").pieces[0].opts["size"]);
        }

        [Fact]
        public void Tab_and_piece_names_pass_only_printable_separator_free_text()
        {
            // Letters, digits, spaces, hyphens, underscores and dots all pass.
            Assert.True(LayoutData.NameOk("New Recipes-2_b.c"));
            Assert.False(LayoutData.NameOk(""));
            // Forty-one characters fail, so 40 is the longest accepted name.
            Assert.False(LayoutData.NameOk(new string('a', 41)));
            // '=' and ',' split options and entries in the layout text, so a name holding either
            // would be read back as a different entry.
            Assert.False(LayoutData.NameOk("a=b"));
            Assert.False(LayoutData.NameOk("a,b"));
        }

        [Fact]
        public void Keep_carries_the_old_settings_but_not_the_place_and_shares_no_options()
        {
            var old = new PieceState { id = "hp", anchor = 1, x = 5, scale = 1.4f, alpha = 0.5f, order = -1, off = true };
            old.opts["size"] = 3f;
            // Keep takes scale, alpha, order, off and the options from old, but the new record's
            // anchor and x stay in place.
            var now = new PieceState { id = "hp", anchor = 7, x = 40 }.Keep(old);
            Assert.Equal((7, 40f, 1.4f, 0.5f, -1, true), (now.anchor, now.x, now.scale, now.alpha, now.order, now.off));
            // The new record gets its own options dictionary. Writing 9 into it leaves old's value
            // at 3.
            now.opts["size"] = 9f;
            Assert.Equal(3f, old.opts["size"]);
            // Copy also clones the options, so a change in the copy does not reach the source.
            var copy = old.Copy();
            copy.opts["size"] = 1f;
            Assert.Equal(3f, old.opts["size"]);
        }

        [Fact]
        public void An_option_value_is_brought_into_range_whole_for_all_but_a_slide()
        {
            // The arguments are default 3 and range 1 to 8, as the results below show: 12 clamps
            // to 8 and -4 rises to 1.
            var whole = PieceOption.Whole("n", "N", 3, 1, 8);
            Assert.Equal(8f, whole.Fit(12f));
            Assert.Equal(1f, whole.Fit(-4f));
            // Rounding goes half to even, so 2.5 gives 2 and 3.5 would give 4.
            Assert.Equal(2f, whole.Fit(2.5f)); // halves go to the even number
            // NaN and infinity both return the default 3, not a clamped bound, so infinity does
            // not become 8.
            Assert.Equal(3f, whole.Fit(float.NaN));
            Assert.Equal(3f, whole.Fit(float.PositiveInfinity));
            // A slide keeps fractions, so 0.35 passes unchanged.
            Assert.Equal(0.35f, PieceOption.Slide("s", "S", 0.5f, 0.1f, 1f).Fit(0.35f));
            // A choice with three labels takes indexes 0 to 2, so 7 clamps to 2. A choice with no
            // labels always gives 0.
            var choice = PieceOption.Choice("c", "C", 0, "a", "b", "c");
            Assert.Equal(2f, choice.Fit(7f));
            Assert.Equal(0f, PieceOption.Choice("e", "E", 0).Fit(5f));
            // A switch rounds to 0 or 1, so 0.7 turns it on.
            Assert.Equal(1f, PieceOption.Switch("w", "W", true).Fit(0.7f));
        }

        // ───── the layout store: per character, undo, reset ─────

        [Fact]
        public void The_store_loads_per_character_falls_back_to_defaults_and_undoes_newest_first()
        {
            // Load reads the layout text under LayoutStore.Key from the given dictionary, which
            // stands for the character's custom data. Save later writes back into that same
            // dictionary.
            var mine = new Dictionary<string, string> { [LayoutStore.Key] = "v2|1|16|1|hp,0,5,5,1,1,0,0" };
            LayoutStore.Load(mine);
            Assert.Equal(5f, LayoutStore.Get("hp").x);

            // Push snapshots the current layout, and Undo returns to the newest snapshot.
            LayoutStore.Push();
            LayoutStore.Set(new PieceState { id = "hp", anchor = 0, x = 50 });
            // Set replaces the record with the same id instead of adding a second one.
            Assert.Single(LayoutStore.Data.pieces, s => s.id == "hp");
            LayoutStore.Save();
            Assert.Contains("hp,0,50,", mine[LayoutStore.Key]);
            Assert.True(LayoutStore.Undo());
            Assert.Equal(5f, LayoutStore.Get("hp").x);
            // Only one snapshot was pushed, so the second Undo finds nothing and returns false.
            Assert.False(LayoutStore.Undo());

            // Unreadable text gives the defaults, and another character's undo is gone.
            LayoutStore.Push();
            // An undo snapshot is pushed before this Load, so the test can show that loading
            // another character clears the undo stack.
            var junk = new Dictionary<string, string> { [LayoutStore.Key] = "v2|junk" };
            LayoutStore.Load(junk);
            // Junk text gives the default layout, which has no hp record but does place vitals.
            Assert.Null(LayoutStore.Get("hp"));
            Assert.True(LayoutStore.Placed("vitals"));
            Assert.False(LayoutStore.Undo());

            // Revert brings back the default record or none.
            LayoutStore.Set(new PieceState { id = "vitals", anchor = 0, x = 1 });
            // Vitals has a default record, so Revert restores it with its default anchor 7.
            LayoutStore.Revert("vitals");
            Assert.Equal(7, LayoutStore.Get("vitals").anchor);
            LayoutStore.Set(new PieceState { id = "hp", anchor = 0 });
            // Hp has no default record, so Revert removes it.
            LayoutStore.Revert("hp");
            Assert.Null(LayoutStore.Get("hp"));
            // Loading null resets the static store so later tests start from the defaults. The
            // cast picks the dictionary overload.
            LayoutStore.Load((Dictionary<string, string>)null);
        }

        [Fact]
        public void Undo_keeps_only_the_last_fifty_states()
        {
            LayoutStore.Load(new Dictionary<string, string>());
            // Each pass sets x = i and then pushes, giving 60 snapshots with x from 0 to 59. Only
            // the newest 50 are kept, x from 10 to 59. Undoing all of them ends on x = 10.
            for (int i = 0; i < 60; i++)
            {
                LayoutStore.Set(new PieceState { id = "hp", anchor = 0, x = i });
                LayoutStore.Push();
            }
            int undone = 0;
            while (LayoutStore.Undo()) undone++;
            Assert.Equal(50, undone);
            Assert.Equal(10f, LayoutStore.Get("hp").x);
            LayoutStore.Load((Dictionary<string, string>)null);
        }

        // ───── the hover text ─────

        [Fact]
        public void The_hover_text_splits_into_a_tinted_title_notes_and_key_rows()
        {
            // The first line starts with a colour tag, so it becomes the title with its tags
            // stripped and its tint taken from #FF0000. The blank line is skipped. Plain lines
            // become notes with their tags removed. Lines shaped like [<color>key</color>] label
            // become key rows, with surrounding space and tags trimmed from both parts.
            HoverCard.Parse("<color=#FF0000>Chest</color> (empty)\n  \nOwner <b>Tester</b>\n[<color=yellow><b>E</b></color>] Open\n[<color=yellow>Shift E</color>]  <b>Stack</b>\nlater note");
            Assert.Equal("Chest (empty)", HoverCard.Title);
            Assert.Equal(Color.red, HoverCard.TitleColor);
            Assert.Equal(new[] { "Owner Tester", "later note" }, HoverCard.Notes);
            Assert.Equal(new[] { ("E", "Open"), ("Shift E", "Stack") }, HoverCard.Actions);

            // A colour tag not at the start leaves the title white; a bracket with no colour tag is
            // plain text; a line after a key row is never the title.
            HoverCard.Parse("Plain <color=#FF0000>red</color>\n[E] Use");
            Assert.Equal(Color.white, HoverCard.TitleColor);
            Assert.Equal(new[] { "[E] Use" }, HoverCard.Notes);
            HoverCard.Parse("[<color=yellow>E</color>] Use\nSign");
            Assert.Equal("", HoverCard.Title);
            Assert.Equal(new[] { "Sign" }, HoverCard.Notes);
            // Parsing null clears the key rows left from the earlier parse.
            HoverCard.Parse(null);
            Assert.Empty(HoverCard.Actions);
        }

        // ───── key names ─────

        [Fact]
        public void A_shortcut_reads_short_with_its_modifiers_first_and_a_cap_dims_them()
        {
            // KeyCode.None gives an empty string, not "None".
            Assert.Equal("", HudView.Short(new KeyboardShortcut(KeyCode.None)));
            Assert.Equal("1", HudView.Short(new KeyboardShortcut(KeyCode.Alpha1)));
            Assert.Equal("Alt Mouse2", HudView.Short(new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt)));
            // The modifiers were given as RightShift then LeftControl, yet the text reads Ctrl
            // Shift. Modifiers come out in a fixed order, with left and right dropped.
            Assert.Equal("Ctrl Shift U", HudView.Short(new KeyboardShortcut(KeyCode.U, KeyCode.RightShift, KeyCode.LeftControl)));
            var t = new ThemeData();
            // Text with no modifier part, even with a leading space, is returned unchanged.
            Assert.Equal("U", HudView.CapText("U", t));
            Assert.Equal(" U", HudView.CapText(" U", t));
            // Everything before the last space is wrapped in a size-9 colour tag, so the modifiers
            // are dimmed and the key stays full size.
            string cap = HudView.CapText("Ctrl Shift U", t);
            Assert.StartsWith("<size=9><color=#", cap);
            Assert.EndsWith(">Ctrl Shift</color></size> U", cap);
        }

        // ───── ExtraSlots ids ─────

        [Fact]
        public void ExtraSlots_ids_map_to_doll_cells_and_one_based_numbers()
        {
            // DollCell maps a slot id to a cell name, or to null for slots that have none.
            Assert.Equal("Cape", Es.DollCell("Shoulder"));
            Assert.Equal("Wishbone", Es.DollCell("ExtraUtility1"));
            Assert.Null(Es.DollCell("Quick1"));
            // Quick, Food and Ammo turn the one-based number in an id into a zero-based index, so
            // Quick3 gives 2. They return -1 when the id has the wrong prefix or no number. IsRing
            // ignores case and counts neck slots as rings.
            Assert.Equal(2, Es.Quick("Quick3"));
            Assert.Equal(-1, Es.Quick("QuickX"));
            Assert.Equal(0, Es.Food("Food1"));
            Assert.Equal(-1, Es.Food("Ammo1"));
            Assert.Equal(3, Es.Ammo("Ammo4"));
            Assert.True(Es.IsRing("LeftRING"));
            Assert.True(Es.IsRing("neck"));
            Assert.False(Es.IsRing("Trinket"));
        }

        // ───── text ─────

        [Fact]
        public void Plain_text_cannot_open_a_rich_text_tag()
        {
            // Plain adds a zero-width space after each '<' and each backslash, so the text can no
            // longer open a rich-text tag or an escape. Null gives "".
            Assert.Equal("a<\u200Bb>\\\u200Bn", Kit.Plain("a<b>\\n"));
            Assert.Equal("", Kit.Plain(null));
            // 725 splits as 12 × 60 + 5, which reads as 12:05.
            Assert.Equal("12:05", Pages.Clock(725));
        }

        [Fact]
        public void The_codex_names_an_item_kind_and_chapter()
        {
            // KindOf groups item types: shoulder items count as armour, non-equipable ammo as
            // ammunition, left-hand two-handers as weapons, and anything unlisted as Item.
            Assert.Equal("Armour", Lore.KindOf(ItemDrop.ItemData.ItemType.Shoulder));
            Assert.Equal("Ammunition", Lore.KindOf(ItemDrop.ItemData.ItemType.AmmoNonEquipable));
            Assert.Equal("Weapon", Lore.KindOf(ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft));
            Assert.Equal("Item", Lore.KindOf(ItemDrop.ItemData.ItemType.Misc));
        }

        // ───── the restyle ledger ─────

        [Fact]
        public void Undo_restores_newest_first_only_what_the_ledger_changed_and_survives_a_failing_step()
        {
            var go = new GameObject("ledger-test", typeof(RectTransform));
            var hiddenBefore = new GameObject("already-off");
            hiddenBefore.SetActive(false);
            var img = go.AddComponent<UnityEngine.UI.Image>();
            img.color = Color.red;
            var l = new Ledger();
            // Every Ledger call records how to undo itself. Undo runs those steps newest first, so
            // the green change is undone after the blue one and the image ends on red.
            l.Img(img, null, Color.green);
            l.Img(img, null, Color.blue);                   // twice: undo ends on the oldest state
            // The object is already inactive, so Hide records nothing, and Undo must not switch it
            // on.
            l.Hide(hiddenBefore);                           // was off already: nothing to undo
            // This step's undo throws. Undo must go on past it to the other steps.
            l.Do(() => { }, () => throw new System.Exception("broken"));
            var size0 = ((RectTransform)go.transform).sizeDelta;
            // Rect records sizeDelta before running the change, so Undo can put back size0.
            l.Rect((RectTransform)go.transform, r => r.sizeDelta = new Vector2(40, 40));
            // Own registers an object the restyle made. Undo switches it off and unparents it.
            var clone = l.Own(new GameObject("clone", typeof(RectTransform)).transform);

            l.Undo();
            Assert.Equal(Color.red, img.color);
            Assert.Equal(UnityEngine.UI.Image.Type.Simple, img.type);
            Assert.False(hiddenBefore.activeSelf);
            Assert.Equal(size0, ((RectTransform)go.transform).sizeDelta);
            Assert.False(clone.gameObject.activeSelf);
            Assert.Null(clone.parent);
            // Cleared: a second undo changes nothing.
            img.color = Color.white;
            l.Undo();
            Assert.Equal(Color.white, img.color);
            // These objects are destroyed here so they do not leak into later tests in the same
            // process.
            Object.DestroyImmediate(go);
            Object.DestroyImmediate(hiddenBefore);
        }

        // ───── icons ─────

        [Fact]
        public void An_icon_comes_from_the_embedded_png_once_else_from_a_game_sprite_of_that_name()
        {
            // The embedded icon is made once and cached, so a second call returns the very same
            // sprite.
            var own = Kit.Icon("hammer");
            Assert.NotNull(own);
            Assert.Same(own, Kit.Icon("hammer"));
            var game = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            game.name = "zz_game_only_icon";
            // With no embedded PNG of that name, an existing sprite with the matching name is
            // returned as it is.
            Assert.Same(game, Kit.Icon("zz_game_only_icon"));
            Assert.Null(Kit.Icon("zz_no_such_icon"));
            Object.DestroyImmediate(game);
        }
    }
}
