using System;
using System.Collections.Generic;
using Prinodex.Combat;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>The hotbar — bottom-centre of the HUD: a health bar over a hunger bar, then the slot groups of your
    /// own layout. The numbers on the health bar are exact.</summary>
    public static class HotbarView
    {
        /// <summary>What's drawn as a slot's picture, so a slot reads at a glance.</summary>
        public enum Icon
        {
            /// <summary>
            /// None is the only value MakeIcons paints no texture for, so Picture(Icon.None)
            /// returns null and Draw leaves that slot without a picture.
            /// </summary>
            None, Grapple, Pistol, Berries, Meat, Bag, Crew, Post, Slipway, Campfire,
            Wood, CookedMeat, Hide, Bone, Ammo, Glider, Metal, Gear, Coil, Valve, Circuit, Disk, PartCrafter, Reviver, Crate, Ore, Repair, Meal
        }

        /// <summary>
        /// Key is drawn bottom-right and Count bottom-left, and Count only when it is non-empty.
        /// Dim draws the picture at 30% alpha, and Selected gives the slot a thicker, warmer
        /// outline.
        /// </summary>
        public struct Slot { public string Key; public Icon Icon; public string Count; public bool Selected; public bool Dim; }

        /// <summary>The top of the band the hotbar takes at the bottom of the screen, scaled with the screen
        /// height.</summary>
        public static float Top => Screen.height - Scale * 100f;

        /// <summary>
        /// These sizes are for a 1080-pixel-high screen, and Draw multiplies them by Scale.
        /// </summary>
        const float BaseSlot = 56f, BaseGap = 5f, BaseGroupGap = 16f;

        static Dictionary<Icon, Texture2D> _icons;
        static GUIStyle _small;
        static GUIStyle _barText;

        /// <summary>
        /// At 1080 px high this gives 1.0 and at 2160 px it gives 2.0. At 720 px it would give
        /// 0.667, but it is held at 0.75 so text and slots stay legible.
        /// </summary>
        static float Scale => Mathf.Max(0.75f, Screen.height / 1080f);

        /// <summary>
        /// Draws the bars, then the groups left to right, as one block centred along the bottom
        /// edge. A full bar means health equals maxHealth, and a value outside 0..max still fills
        /// between empty and full.
        /// </summary>
        public static void Draw(float health, float maxHealth, float hunger, float maxHunger, bool hungry, Slot[][] groups)
        {
            // Lazily — a static constructor would build the icon textures too early.
            if (_icons == null)
                _icons = MakeIcons();
            // Scale is read once, so every size drawn in this call uses the same factor even if
            // the screen changes mid-frame.
            float uiScale = Scale;

            // GUI.skin can only be used during OnGUI, so the styles are built on the first draw
            // rather than up front.
            _small ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
            _barText ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
            // The font sizes are set again on every call because Scale follows Screen.height,
            // which can change while these styles persist.
            _small.fontSize = Mathf.RoundToInt(12 * uiScale);
            _barText.fontSize = Mathf.RoundToInt(12 * uiScale);
            float slot = BaseSlot * uiScale, gap = BaseGap * uiScale, groupGap = BaseGroupGap * uiScale;
            float width = 0;
            // Example at scale 1 with groups of 4 and 3 slots: (4·56 + 3·5) + (3·56 + 2·5) + 16 =
            // 239 + 178 + 16 = 433.
            foreach (Slot[] group in groups)
                width += group.Length * slot + (group.Length - 1) * gap;
            width += (groups.Length - 1) * groupGap;
            // If the block is wider than the screen, left goes negative and the block overhangs
            // both edges equally.
            float left = (Screen.width - width) * 0.5f;
            // y is the top of the slot row, which leaves 14 units of screen below it.
            float y = Screen.height - slot - 14 * uiScale;

            // The whole thing sits on a dark plate — bars and slots, one unit — so it still reads over a bright
            // background.
            float pad = 6 * uiScale;
            // This puts barsTop at Screen.height − (56 + 14 + 30)·Scale = Screen.height −
            // 100·Scale, the same value as Top.
            float barsTop = y - 30 * uiScale;
            // The plate runs from 106 units to 6 units above the bottom edge. That is 6 units of
            // padding above the bars and 8 units below the slots.
            Rect plate = new Rect(left - pad, barsTop - pad, width + pad * 2, Screen.height - (barsTop - pad) - 6 * uiScale);
            Fill(plate, new Color(0, 0, 0, 0.25f));
            // The frame stays at least 1 px thick, so it does not vanish when scale is below 1.
            Outline(plate, Frame, Mathf.Max(1f, uiScale));

            // Health, over hunger: the two numbers you watch most, drawn as bars.
            float barW = width, barH = BaseGroupGap * uiScale;
            // The health bar is BaseGroupGap, 16 units, tall and spans the full width of the
            // slots.
            Rect bar = new Rect(left, barsTop, barW, barH);
            Fill(bar, new Color(0.15f, 0.03f, 0.03f, 0.75f));
            // Clamp01 keeps the red fill inside the bar when health is above maxHealth or below
            // zero.
            Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(health / maxHealth), bar.height), new Color(0.78f, 0.12f, 0.10f, 0.95f));
            Outline(bar, new Color(0, 0, 0, 0.6f), 1);
            // The heart sits at the left end. The right-aligned number stops 6 units short of the
            // right end, so the two never overlap.
            GUI.DrawTexture(new Rect(bar.x + 3 * uiScale, bar.y + 1 * uiScale, 14 * uiScale, 14 * uiScale), Heart);
            GUI.Label(new Rect(bar.x, bar.y - 1, barW - 6 * uiScale, barH + 2), $"{health:F0}/{maxHealth:F0}", _barText);
            // The hunger bar starts 3 units below the health bar and is 4 units tall, so it ends
            // 23 units under barsTop, 7 units above the slots.
            float hungerTop = bar.yMax + 3 * uiScale;
            Rect hungerBar = new Rect(left, hungerTop, barW, 4 * uiScale);
            Fill(hungerBar, new Color(0.10f, 0.08f, 0.02f, 0.7f));
            // Your hunger, on the thin bar — a warmer colour while you're hungry.
            Fill(new Rect(hungerBar.x, hungerBar.y, hungerBar.width * Mathf.Clamp01(hunger / maxHunger), hungerBar.height),
                hungry ? new Color(0.95f, 0.45f, 0.15f, 0.95f) : new Color(0.92f, 0.72f, 0.25f, 0.95f));

            // x advances by slot + gap per slot and by the extra group gap per group, which
            // reproduces the width summed above.
            float x = left;
            foreach (Slot[] group in groups)
            {
                foreach (Slot s in group)
                {
                    Rect r = new Rect(x, y, slot, slot);
                    Fill(r, SlotFill);
                    // Icons with no painted texture get only the plain slot fill.
                    if (s.Icon != Icon.None && _icons.TryGetValue(s.Icon, out Texture2D picture))
                    {
                        // The picture sits above the key line, dimmed until the thing is actually there to use.
                        float inset = slot * 0.16f;
                        // At slot 56 the inset is about 9, which gives a 38-unit picture 7 units
                        // from the top and 11 from the bottom. That leaves room for the key and
                        // count text underneath.
                        Rect picRect = new Rect(r.x + inset, r.y + inset * 0.8f, slot - inset * 2f, slot - inset * 2f);
                        Color prev = GUI.color;
                        // GUI.color tints every later draw, so it is restored straight after the
                        // picture.
                        GUI.color = s.Dim ? new Color(1f, 1f, 1f, 0.3f) : Color.white;
                        GUI.DrawTexture(picRect, picture);
                        GUI.color = prev;
                    }
                    // The selected slot gets a warm outline 2 units thick. The others get a faded
                    // Frame edge at least 1 px wide.
                    Outline(r, s.Selected ? new Color(1f, 0.86f, 0.55f, 1f) : new Color(Frame.r, Frame.g, Frame.b, 0.45f),
                        s.Selected ? 2 * uiScale : Mathf.Max(1f, uiScale * 0.8f));
                    GUI.Label(new Rect(r.x, r.y + 2 * uiScale, r.width - 4 * uiScale, r.height - 2 * uiScale), s.Key, _small);
                    if (!string.IsNullOrEmpty(s.Count))
                    {
                        // _small is shared by every slot and expects LowerRight for the key label,
                        // so it is switched only for this label and restored before the next slot.
                        _small.alignment = TextAnchor.LowerLeft;
                        GUI.Label(new Rect(r.x + 4 * uiScale, r.y, r.width, r.height - 2 * uiScale), s.Count, _small);
                        _small.alignment = TextAnchor.LowerRight;
                    }
                    x += slot + gap;
                }
                // The loop already added one gap after the group's last slot. Adding groupGap −
                // gap makes the space between groups exactly groupGap.
                x += groupGap - gap;
            }
        }

        /// <summary>The icon behind an item's name.</summary>
        public static Icon IconOf(string item) => item switch
        {
            "wood" => Icon.Wood,
            "raw_meat" => Icon.Meat,
            "cooked_meat" => Icon.CookedMeat,
            "venison" => Icon.Meat,
            "cooked_venison" => Icon.CookedMeat,
            "antler" => Icon.Bone,
            "berries" => Icon.Berries,
            "hide" => Icon.Hide,
            "bone" => Icon.Bone,
            "pistol_ammo" or "swivel_shot" or "cannonball" => Icon.Ammo,
            "campfire" => Icon.Campfire,
            "mooring_post" => Icon.Post,
            "glider" => Icon.Glider,
            "slipway" or "large_slipway" => Icon.Slipway,
            "metal" => Icon.Metal,
            "corroded_gear" => Icon.Gear,
            "copper_coil" => Icon.Coil,
            "brass_valve" => Icon.Valve,
            "circuit_plate" => Icon.Circuit,
            _ when Items.IsDisk(item) => Icon.Disk,
            // The fixtures, then the other meats, hides and bones, each to its own symbol.
            "part_crafter" => Icon.PartCrafter,
            "personal_reviver" => Icon.Reviver,
            "storage_crate" => Icon.Crate,
            "pistol" => Icon.Pistol,
            "repair_tool" => Icon.Repair,
            "bunk" => Icon.Reviver,
            "locker" => Icon.Crate,
            "crew_chest" => Icon.Crate,
            "ship_table" => Icon.PartCrafter,
            "ship_stove" or "deck_lamp" or "furnace" => Icon.Campfire,
            "mutton" or "strider_meat" => Icon.Meat,
            "cooked_mutton" or "cooked_strider" => Icon.CookedMeat,
            "wool" or "ash_hide" => Icon.Hide,
            "horn" => Icon.Bone,
            _ when Foods.IsFood(item) => Icon.Berries,
            _ when Meals.IsMeal(item) => Icon.Meal,
            // Any material without its own symbol still reads as what it's made of.
            _ => Materials.Of(item)?.Kind switch
            {
                Materials.Kind.Wood => Icon.Wood,
                Materials.Kind.Metal => Icon.Metal,
                Materials.Kind.Ore => Icon.Ore,
                _ => Icon.None
            },
        };

        /// <summary>An item's picture — its icon, shaded in its material's colour when it has one. Null when the
        /// item has no icon.</summary>
        public static Texture2D PictureFor(string item)
        {
            // The untinted icon comes back unchanged, and null stays null, whenever the item has
            // no material or its colour string does not parse.
            Texture2D icon = Picture(IconOf(item));
            if (icon == null || Materials.Of(item) is not Materials.Material mat || !ColorUtility.TryParseHtmlString(mat.Colour, out Color tone))
                return icon;
            // A per-item cache, so each tinted picture is painted once rather than on every repaint.
            if (Tinted.TryGetValue(item, out Texture2D cached) && cached != null)
                return cached;
            // The icon's own lightness becomes the material's shading, rather than filling a flat silhouette.
            Color[] pixels = icon.GetPixels();
            // Each pixel's lightness scales the tone, so the icon's own light and dark areas
            // survive the recolour.
            for (int i = 0; i < pixels.Length; i++)
            {
                Color src = pixels[i];
                // These weights sum to 1, so white gives lum 1 and black gives lum 0.
                float lum = 0.3f * src.r + 0.59f * src.g + 0.11f * src.b;
                // Black becomes 0.45 × tone and white becomes 1.35 × tone, clamped. With tone
                // (0.8, 0.5, 0.2), a white pixel becomes (1, 0.675, 0.27).
                Color shaded = tone * (0.45f + 0.9f * lum);
                pixels[i] = new Color(Mathf.Clamp01(shaded.r), Mathf.Clamp01(shaded.g), Mathf.Clamp01(shaded.b), src.a);
            }
            // The tint goes into a new texture, so the shared icon in _icons stays untouched for
            // other items.
            var t = new Texture2D(icon.width, icon.height, TextureFormat.RGBA32, false)
            { filterMode = icon.filterMode, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(pixels);
            t.Apply();
            // The cache is keyed by item name, not by icon, because two items sharing an icon can
            // have different material colours.
            return Tinted[item] = t;
        }

        /// <summary>The icon directly — for callers that have resolved the icon themselves.</summary>
        public static Texture2D Picture(Icon icon)
        {
            // This is the same lazy build as in Draw, so callers can get icons before the first
            // draw.
            if (_icons == null)
                _icons = MakeIcons();
            return _icons.TryGetValue(icon, out Texture2D tex) ? tex : null;
        }

        /// <summary>
        /// Fills by tinting Unity's built-in white texture through GUI.color, then puts the
        /// caller's tint back.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }
        /// <summary>
        /// The four strips lie inside r, so an outline never grows the rect. With a translucent
        /// colour the corners, drawn twice, come out darker.
        /// </summary>
        static void Outline(Rect r, Color c, float w)
        {
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        // ---- The icons: painted once, in code, at heraldic scale ------------------------------------------------

        static readonly Color Frame = new(0.86f, 0.66f, 0.42f, 0.85f);
        static readonly Color SlotFill = new(0.05f, 0.05f, 0.06f, 0.5f);
        static readonly Dictionary<string, Texture2D> Tinted = new();
        static Texture2D _heart;

        /// <summary>
        /// The heart is the union of two circles with Tri's downward-pointing triangle below them.
        /// It is painted on first use and then kept.
        /// </summary>
        static Texture2D Heart => _heart ??= Paint(
            Layer(p => Mathf.Min(Circle(p, new Vector2(-0.32f, 0.2f), 0.42f), Mathf.Min(Circle(p, new Vector2(0.32f, 0.2f), 0.42f), Tri(p))), new Color(1f, 0.92f, 0.9f)));

        /// <summary>
        /// Layers are painted in the order given, each over the ones before it.
        /// </summary>
        static (Func<Vector2, float>, Color) Layer(Func<Vector2, float> shape, Color colour) => (shape, colour);

        /// <summary>
        /// In these shapes Min is a union and Max an intersection. Subtracting a constant grows a
        /// shape by that much and rounds its corners. Max with a negated offset in y keeps only one
        /// side of a horizontal line.
        /// </summary>
        static Dictionary<Icon, Texture2D> MakeIcons()
        {
            var ivory = new Color(0.95f, 0.9f, 0.82f);
            var st = new Color(0.78f, 0.78f, 0.80f);
            var wd = new Color(0.70f, 0.48f, 0.30f);
            var d = new Dictionary<Icon, Texture2D>();
            // The handle box is turned 45° to line up with the shaft from (−0.55, −0.55) to (0.35,
            // 0.35). The hook ring keeps only its part below y = 0.33.
            d[Icon.Grapple] = Paint(
                Layer(p => Capsule(p, new Vector2(-0.55f, -0.55f), new Vector2(0.35f, 0.35f), 0.04f), ivory),
                Layer(p => Box(p, new Vector2(-0.55f, -0.55f), new Vector2(0.28f, 0.17f), 45), wd),
                Layer(p => Mathf.Max(Ring(p, new Vector2(0.45f, 0.35f), 0.28f, 0.07f), -(p.y - 0.33f)), st),
                Layer(p => Capsule(p, new Vector2(0.35f, 0.35f), new Vector2(0.45f, 0.75f), 0.07f), st));
            d[Icon.Pistol] = Paint(
                Layer(p => Box(p, new Vector2(0.05f, 0.22f), new Vector2(0.62f, 0.13f)), st),
                Layer(p => Box(p, new Vector2(-0.38f, -0.25f), new Vector2(0.16f, 0.38f), -16), wd),
                Layer(p => Mathf.Max(Ring(p, new Vector2(-0.05f, 0f), 0.18f, 0.045f), p.y - 0.05f), st),
                Layer(p => Circle(p, new Vector2(-0.3f, 0.22f), 0.15f), new Color(0.6f, 0.6f, 0.62f)));
            d[Icon.Berries] = Paint(
                Layer(p => Capsule(p, new Vector2(0.05f, 0.45f), new Vector2(0.5f, 0.75f), 0.12f), new Color(0.4f, 0.7f, 0.3f)),
                Layer(p => Circle(p, new Vector2(-0.28f, -0.2f), 0.30f), new Color(0.75f, 0.1f, 0.25f)),
                Layer(p => Circle(p, new Vector2(0.28f, -0.22f), 0.30f), new Color(0.82f, 0.15f, 0.3f)),
                Layer(p => Circle(p, new Vector2(0f, 0.22f), 0.30f), new Color(0.88f, 0.2f, 0.35f)));
            d[Icon.Meat] = Paint(
                Layer(p => Capsule(p, new Vector2(0.15f, -0.15f), new Vector2(0.6f, -0.6f), 0.09f), ivory),
                Layer(p => Mathf.Min(Circle(p, new Vector2(0.72f, -0.5f), 0.13f), Circle(p, new Vector2(0.5f, -0.72f), 0.13f)), ivory),
                Layer(p => Circle(p, new Vector2(-0.15f, 0.15f), 0.48f), new Color(0.72f, 0.28f, 0.22f)),
                Layer(p => Circle(p, new Vector2(-0.25f, 0.28f), 0.18f), new Color(0.85f, 0.45f, 0.38f)));
            d[Icon.Post] = Paint(
                Layer(p => Box(p, new Vector2(0f, -0.72f), new Vector2(0.5f, 0.08f)), new Color(0.5f, 0.32f, 0.2f)),
                Layer(p => Box(p, new Vector2(0f, -0.05f), new Vector2(0.14f, 0.68f)), wd),
                Layer(p => Box(p, new Vector2(0f, -0.45f), new Vector2(0.17f, 0.05f)), new Color(0.75f, 0.55f, 0.3f)),
                Layer(p => Box(p, new Vector2(0f, 0.45f), new Vector2(0.17f, 0.05f)), new Color(0.75f, 0.55f, 0.3f)),
                Layer(p => Ring(p, new Vector2(0.35f, 0.05f), 0.2f, 0.06f), ivory));
            d[Icon.Slipway] = Paint(
                Layer(p => Box(p, new Vector2(-0.45f, -0.45f), new Vector2(0.06f, 0.35f)), new Color(0.5f, 0.32f, 0.2f)),
                Layer(p => Box(p, new Vector2(0.45f, -0.45f), new Vector2(0.06f, 0.35f)), new Color(0.5f, 0.32f, 0.2f)),
                Layer(p => Box(p, new Vector2(0f, -0.1f), new Vector2(0.62f, 0.06f)), new Color(0.5f, 0.32f, 0.2f)),
                Layer(p => Mathf.Max(Circle(p, new Vector2(0f, 0.55f), 0.62f), p.y - 0.32f), wd),
                Layer(p => Box(p, new Vector2(0f, 0.36f), new Vector2(0.66f, 0.04f)), new Color(0.75f, 0.55f, 0.3f)));
            // The flame uses Tri flipped upright and scaled to 0.6. Multiplying the result by 0.6
            // brings the distance back into icon units.
            d[Icon.Campfire] = Paint(
                Layer(p => Capsule(p, new Vector2(-0.55f, -0.65f), new Vector2(0.55f, -0.35f), 0.11f), wd),
                Layer(p => Capsule(p, new Vector2(-0.55f, -0.35f), new Vector2(0.55f, -0.65f), 0.11f), new Color(0.55f, 0.36f, 0.22f)),
                Layer(p => Mathf.Min(Circle(p, new Vector2(0f, -0.12f), 0.30f), Tri(new Vector2(p.x / 0.6f, -(p.y + 0.1f) / 0.6f)) * 0.6f), new Color(1f, 0.55f, 0.18f)),
                Layer(p => Circle(p, new Vector2(0f, -0.15f), 0.15f), new Color(1f, 0.85f, 0.4f)));
            // The provisions and materials — each its own symbol, so a stack reads as what it is rather than a
            // generic nugget.
            d[Icon.Wood] = Paint( // a stack of logs — three rings end on, heartwood flecks
                Layer(p => Capsule(p, new Vector2(-0.6f, -0.35f), new Vector2(0.55f, -0.35f), 0.20f), wd),
                Layer(p => Capsule(p, new Vector2(-0.6f, 0.05f), new Vector2(0.55f, 0.05f), 0.20f), new Color(0.6f, 0.4f, 0.25f)),
                Layer(p => Capsule(p, new Vector2(-0.4f, 0.42f), new Vector2(0.65f, 0.42f), 0.20f), wd),
                Layer(p => Mathf.Min(Circle(p, new Vector2(-0.6f, -0.35f), 0.16f), Mathf.Min(Circle(p, new Vector2(-0.6f, 0.05f), 0.16f), Circle(p, new Vector2(-0.4f, 0.42f), 0.16f))), new Color(0.9f, 0.75f, 0.52f)),
                Layer(p => Mathf.Min(Ring(p, new Vector2(-0.6f, -0.35f), 0.07f, 0.02f), Mathf.Min(Ring(p, new Vector2(-0.6f, 0.05f), 0.07f, 0.02f), Ring(p, new Vector2(-0.4f, 0.42f), 0.07f, 0.02f))), new Color(0.6f, 0.42f, 0.26f)));
            d[Icon.CookedMeat] = Paint( // the roast: the leg, its marbling seared in, the bone still in it
                Layer(p => Capsule(p, new Vector2(0.15f, -0.15f), new Vector2(0.6f, -0.6f), 0.09f), ivory),
                Layer(p => Mathf.Min(Circle(p, new Vector2(0.72f, -0.5f), 0.13f), Circle(p, new Vector2(0.5f, -0.72f), 0.13f)), ivory),
                Layer(p => Circle(p, new Vector2(-0.15f, 0.15f), 0.48f), new Color(0.5f, 0.28f, 0.14f)),
                Layer(p => Mathf.Min(Capsule(p, new Vector2(-0.45f, 0f), new Vector2(-0.05f, 0.4f), 0.04f), Capsule(p, new Vector2(-0.3f, -0.15f), new Vector2(0.1f, 0.25f), 0.04f)), new Color(0.3f, 0.16f, 0.08f)),
                Layer(p => Circle(p, new Vector2(-0.3f, 0.32f), 0.12f), new Color(0.75f, 0.48f, 0.25f)));
            d[Icon.Meal] = Paint( // a bowl with the steam off it
                Layer(p => Mathf.Min(Capsule(p, new Vector2(-0.22f, 0.25f), new Vector2(-0.12f, 0.6f), 0.05f), Capsule(p, new Vector2(0.12f, 0.25f), new Vector2(0.22f, 0.6f), 0.05f)), new Color(0.92f, 0.92f, 0.92f, 0.8f)),
                Layer(p => Mathf.Max(Circle(p, new Vector2(0f, 0.05f), 0.68f), p.y - 0.05f), new Color(0.62f, 0.4f, 0.24f)),
                Layer(p => Box(p, new Vector2(0f, 0.05f), new Vector2(0.66f, 0.07f)), new Color(0.72f, 0.38f, 0.16f)),
                Layer(p => Mathf.Min(Circle(p, new Vector2(-0.25f, 0.08f), 0.1f), Circle(p, new Vector2(0.2f, 0.07f), 0.09f)), new Color(0.45f, 0.65f, 0.3f)),
                Layer(p => Box(p, new Vector2(0f, -0.25f), new Vector2(0.4f, 0.04f)), new Color(0.72f, 0.5f, 0.3f)));
            d[Icon.Hide] = Paint( // a stretched skin: one hide outlined by the dressed one above it
                Layer(p => Box(p, new Vector2(0f, 0f), new Vector2(0.5f, 0.6f), 8) - 0.12f, new Color(0.62f, 0.45f, 0.3f)),
                Layer(p => Box(p, new Vector2(0.05f, 0.05f), new Vector2(0.28f, 0.36f), 8) - 0.08f, new Color(0.72f, 0.55f, 0.38f)));
            d[Icon.Bone] = Paint( // a long bone — shaft, knobs at the ends
                Layer(p => Capsule(p, new Vector2(-0.45f, -0.45f), new Vector2(0.45f, 0.45f), 0.11f), ivory),
                Layer(p => Mathf.Min(Mathf.Min(Circle(p, new Vector2(-0.62f, -0.4f), 0.15f), Circle(p, new Vector2(-0.4f, -0.62f), 0.15f)), Mathf.Min(Circle(p, new Vector2(0.62f, 0.4f), 0.15f), Circle(p, new Vector2(0.4f, 0.62f), 0.15f))), ivory));
            d[Icon.Ammo] = Paint( // two bundled casings, brass with a round tip
                Layer(p => Box(p, new Vector2(-0.3f, -0.15f), new Vector2(0.12f, 0.4f)), new Color(0.78f, 0.6f, 0.3f)),
                Layer(p => Circle(p, new Vector2(-0.3f, 0.27f), 0.12f), st),
                Layer(p => Box(p, new Vector2(0.2f, -0.25f), new Vector2(0.12f, 0.4f)), new Color(0.78f, 0.6f, 0.3f)),
                Layer(p => Circle(p, new Vector2(0.2f, 0.17f), 0.12f), st));
            d[Icon.Glider] = Paint( // a sail and its rigging
                Layer(p => Mathf.Max(-p.y - 0.1f + Mathf.Abs(p.x) * 0.9f, Mathf.Max(p.y - 0.45f + Mathf.Abs(p.x) * 0.2f, Mathf.Abs(p.x) - 0.85f)), new Color(0.88f, 0.82f, 0.68f)),
                Layer(p => Capsule(p, new Vector2(0f, -0.6f), new Vector2(0f, 0.45f), 0.05f), wd),
                Layer(p => Capsule(p, new Vector2(-0.8f, 0.3f), new Vector2(0.8f, 0.3f), 0.04f), wd));
            d[Icon.Metal] = Paint( // an ingot: the slab with its top face catching the light
                Layer(p => Box(p, new Vector2(0f, -0.3f), new Vector2(0.62f, 0.18f), 0) - 0.04f, new Color(0.55f, 0.57f, 0.62f)),
                Layer(p => Box(p, new Vector2(0.05f, 0.08f), new Vector2(0.5f, 0.17f), 0) - 0.04f, new Color(0.7f, 0.72f, 0.77f)),
                Layer(p => Box(p, new Vector2(0.05f, 0.16f), new Vector2(0.42f, 0.05f), 0), new Color(0.86f, 0.88f, 0.92f)));
            d[Icon.Repair] = Paint( // the wrench
                Layer(p => Capsule(p, new Vector2(-0.45f, -0.55f), new Vector2(0.2f, 0.25f), 0.07f), wd),
                Layer(p => Box(p, new Vector2(0.24f, 0.32f), new Vector2(0.34f, 0.14f), -51) - 0.03f, st),
                Layer(p => Ring(p, new Vector2(0.42f, -0.38f), 0.16f, 0.05f), new Color(0.75f, 0.6f, 0.3f)));
            d[Icon.Gear] = Paint( // the cog: a ring of teeth, an axle-hole
                Layer(p => Mathf.Min(Ring(p, Vector2.zero, 0.42f, 0.14f), Mathf.Min(Box(p, Vector2.zero, new Vector2(0.72f, 0.12f), 0), Mathf.Min(Box(p, Vector2.zero, new Vector2(0.72f, 0.12f), 60), Box(p, Vector2.zero, new Vector2(0.72f, 0.12f), -60)))), new Color(0.62f, 0.42f, 0.28f)),
                Layer(p => Ring(p, Vector2.zero, 0.15f, 0.06f), new Color(0.45f, 0.3f, 0.2f)));
            d[Icon.Coil] = Paint( // the coil: a spindle, the wire wrapped along it
                Layer(p => Box(p, Vector2.zero, new Vector2(0.18f, 0.62f)), new Color(0.35f, 0.33f, 0.32f)),
                Layer(p => Mathf.Min(Box(p, new Vector2(0f, -0.4f), new Vector2(0.42f, 0.07f)), Mathf.Min(Box(p, new Vector2(0f, -0.15f), new Vector2(0.42f, 0.07f)), Mathf.Min(Box(p, new Vector2(0f, 0.1f), new Vector2(0.42f, 0.07f)), Box(p, new Vector2(0f, 0.35f), new Vector2(0.42f, 0.07f))))), new Color(0.85f, 0.5f, 0.28f)));
            d[Icon.Valve] = Paint( // the valve: a body, a stem, its red wheel at the top
                Layer(p => Box(p, new Vector2(0f, -0.25f), new Vector2(0.62f, 0.14f)), new Color(0.75f, 0.6f, 0.3f)),
                Layer(p => Box(p, new Vector2(0f, 0.05f), new Vector2(0.1f, 0.3f)), new Color(0.75f, 0.6f, 0.3f)),
                Layer(p => Ring(p, new Vector2(0f, 0.42f), 0.24f, 0.06f), new Color(0.85f, 0.25f, 0.2f)));
            d[Icon.Circuit] = Paint( // the board: chips on it, traces between
                Layer(p => Box(p, Vector2.zero, new Vector2(0.62f, 0.45f), 0) - 0.04f, new Color(0.2f, 0.45f, 0.3f)),
                Layer(p => Mathf.Min(Box(p, new Vector2(-0.2f, 0.1f), new Vector2(0.14f, 0.12f), 0), Box(p, new Vector2(0.25f, -0.12f), new Vector2(0.18f, 0.1f), 0)), new Color(0.15f, 0.15f, 0.17f)),
                Layer(p => Mathf.Min(Capsule(p, new Vector2(-0.5f, -0.25f), new Vector2(0.05f, -0.25f), 0.025f), Capsule(p, new Vector2(0.05f, 0.25f), new Vector2(0.5f, 0.25f), 0.025f)), new Color(0.85f, 0.75f, 0.35f)));
            // The pale arc keeps only the half of its ring with y ≥ 0, which is the half above the
            // hub.
            d[Icon.Disk] = Paint( // a sealed disk — a bronze rim, a dark face, a pale-blue arc above the hub
                Layer(p => Circle(p, Vector2.zero, 0.7f), new Color(0.72f, 0.58f, 0.3f)),
                Layer(p => Circle(p, Vector2.zero, 0.6f), new Color(0.16f, 0.2f, 0.3f)),
                Layer(p => Ring(p, Vector2.zero, 0.42f, 0.02f), new Color(0.35f, 0.5f, 0.7f)),
                Layer(p => Mathf.Max(Ring(p, Vector2.zero, 0.27f, 0.07f), -(p.y + 0f)), new Color(0.55f, 0.85f, 1f)),
                Layer(p => Circle(p, Vector2.zero, 0.09f), new Color(0.85f, 0.75f, 0.5f)));
            d[Icon.PartCrafter] = Paint( // the crafter: the workbench, its tools on top
                Layer(p => Box(p, new Vector2(0f, 0.05f), new Vector2(0.7f, 0.1f)), wd),
                Layer(p => Mathf.Min(Box(p, new Vector2(-0.55f, -0.45f), new Vector2(0.07f, 0.4f)), Box(p, new Vector2(0.55f, -0.45f), new Vector2(0.07f, 0.4f))), new Color(0.5f, 0.32f, 0.2f)),
                Layer(p => Ring(p, new Vector2(0.2f, 0.42f), 0.22f, 0.07f), st),
                Layer(p => Box(p, new Vector2(-0.35f, 0.28f), new Vector2(0.14f, 0.12f)), st));
            d[Icon.Reviver] = Paint( // the bed head, and a light above it
                Layer(p => Box(p, new Vector2(0f, -0.62f), new Vector2(0.45f, 0.12f)), new Color(0.7f, 0.68f, 0.64f)),
                Layer(p => Box(p, new Vector2(0f, -0.2f), new Vector2(0.22f, 0.36f)), new Color(0.7f, 0.68f, 0.64f)),
                Layer(p => Mathf.Max(Mathf.Abs(p.x) * 1.6f + Mathf.Abs(p.y - 0.42f) - 0.38f, 0f) - 0f, new Color(0.55f, 0.85f, 1f)));
            d[Icon.Ore] = Paint( // the unrefined rock: two boulders broken together, flecks of ore showing
                Layer(p => Mathf.Min(Circle(p, new Vector2(-0.12f, -0.1f), 0.5f), Circle(p, new Vector2(0.3f, -0.22f), 0.36f)), new Color(0.45f, 0.45f, 0.47f)),
                Layer(p => Circle(p, new Vector2(0.05f, 0.18f), 0.3f), new Color(0.55f, 0.55f, 0.57f)),
                Layer(p => Mathf.Min(Circle(p, new Vector2(-0.25f, 0.02f), 0.12f), Mathf.Min(Circle(p, new Vector2(0.2f, -0.12f), 0.1f), Circle(p, new Vector2(0.02f, 0.3f), 0.09f))), new Color(0.95f, 0.95f, 0.95f)));
            d[Icon.Crate] = Paint( // the crate: its body, two bands, the lid
                Layer(p => Box(p, new Vector2(0f, -0.08f), new Vector2(0.62f, 0.45f)), wd),
                Layer(p => Mathf.Min(Box(p, new Vector2(-0.38f, -0.08f), new Vector2(0.05f, 0.46f)), Box(p, new Vector2(0.38f, -0.08f), new Vector2(0.05f, 0.46f))), st),
                Layer(p => Box(p, new Vector2(0f, 0.4f), new Vector2(0.66f, 0.06f)), new Color(0.5f, 0.32f, 0.2f)));
            d[Icon.Bag] = Paint( // a satchel: its strap, body, flap and clasp
                Layer(p => Mathf.Max(Ring(p, new Vector2(0f, 0.35f), 0.3f, 0.06f), -(p.y - 0.3f)), wd),
                Layer(p => Box(p, new Vector2(0f, -0.2f), new Vector2(0.58f, 0.5f)) - 0.06f, wd),
                Layer(p => Box(p, new Vector2(0f, 0.08f), new Vector2(0.58f, 0.18f)), new Color(0.55f, 0.36f, 0.22f)),
                Layer(p => Circle(p, new Vector2(0f, -0.08f), 0.08f), st));
            d[Icon.Crew] = Paint( // two figures side by side: shoulders and heads
                Layer(p => Mathf.Max(Circle(p, new Vector2(-0.32f, -0.55f), 0.42f), -(p.y + 0.5f) + 0f), ivory),
                Layer(p => Circle(p, new Vector2(-0.32f, 0.2f), 0.22f), ivory),
                Layer(p => Mathf.Max(Circle(p, new Vector2(0.32f, -0.55f), 0.42f), -(p.y + 0.5f) + 0f), ivory),
                Layer(p => Circle(p, new Vector2(0.32f, 0.2f), 0.22f), ivory));
            return d;
        }

        // ---- Shapes, in icon space: x across (-1..1), y up (-1..1) ----------------------------------------------
        // Small signed distance functions: each layer is a shape, coverage is a one-pixel ramp across its
        // boundary, and a soft dark halo sits around the union. That gives every silhouette a clean edge and a
        // flat fill without needing art.
        static float Circle(Vector2 p, Vector2 c, float r) => Vector2.Distance(p, c) - r;
        /// <summary>
        /// This is a band of half-width half around the circle of radius r, so the full thickness
        /// is 2·half.
        /// </summary>
        static float Ring(Vector2 p, Vector2 c, float r, float half) => Mathf.Abs(Vector2.Distance(p, c) - r) - half;
        /// <summary>
        /// Projects p onto the segment, clamped to its ends, then subtracts the radius. a and b
        /// must differ, since the projection divides by the squared length.
        /// </summary>
        static float Capsule(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t) - r;
        }
        /// <summary>
        /// Rotating p by −degrees into the box's own frame turns the box counter-clockwise by
        /// degrees, with y up. The result is the exact distance: positive outside and negative
        /// inside.
        /// </summary>
        static float Box(Vector2 p, Vector2 c, Vector2 half, float degrees = 0f)
        {
            Vector2 local = p - c;
            float a = -degrees * Mathf.Deg2Rad;
            local = new Vector2(local.x * Mathf.Cos(a) - local.y * Mathf.Sin(a), local.x * Mathf.Sin(a) + local.y * Mathf.Cos(a));
            Vector2 d = new Vector2(Mathf.Abs(local.x) - half.x, Mathf.Abs(local.y) - half.y);
            return Vector2.Max(d, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0f);
        }
        /// <summary>
        /// A triangle pointing down, with its apex at (0, −0.8) and a flat top at y = 0.25. The
        /// slanted edges have a gradient of about 1.80, so × 0.55 brings them near unit distance
        /// and keeps their edge ramp about one pixel wide.
        /// </summary>
        static float Tri(Vector2 p) => Mathf.Max(p.y - 0.25f, -0.8f + 1.5f * Mathf.Abs(p.x) - p.y) * 0.55f;

        /// <summary>
        /// Renders the layers into a 64×64 texture: each layer's fill colour, plus a translucent
        /// black halo around all of them.
        /// </summary>
        static Texture2D Paint(params (Func<Vector2, float> shape, Color colour)[] layers)
        {
            const int N = 64;
            // DontSave keeps the texture from being unloaded as an unused asset, so the cached
            // icons stay valid.
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color[N * N];
            // Icon space spans 2 units over 64 pixels: 2 / 64 = 0.03125.
            const float stroke = 0.03125f; // one pixel, in icon space
            // Texture row 0 is the bottom row in Unity, which matches icon space's y-up.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Samples at pixel centres, so x = 0 maps to −0.984 and x = 63 to 0.984.
                    var p = new Vector2((x + 0.5f) / N * 2f - 1f, (y + 0.5f) / N * 2f - 1f);
                    Color accumulated = new(0, 0, 0, 0);
                    float covered = 0f;
                    foreach (var (shape, colour) in layers)
                    {
                        float d = shape(p);
                        // Fill is 1 half a pixel inside the edge, 0.5 on it and 0 half a pixel
                        // outside.
                        float fill = Mathf.Clamp01(0.5f - d / stroke);
                        // The halo ramps out 2.2 pixels beyond the union of all layers.
                        covered = Mathf.Max(covered, Mathf.Clamp01(0.5f - (d - 2.2f * stroke) / stroke));
                        // Composite as we go: each later layer sits over the last. Straight alpha, not premultiplied —
                        // UnityGUI draws it with the default alpha blend — so the accumulated colour is scaled
                        // back up by its own coverage below to keep the fills full-strength rather than faded out.
                        accumulated = Color.Lerp(accumulated, new Color(colour.r, colour.g, colour.b, 1f), fill);
                    }
                    // The halo is capped at 0.55 alpha, so it darkens the edge without hiding what
                    // is behind the icon.
                    float a = Mathf.Max(accumulated.a, covered * 0.55f);
                    // Where only the halo covers a pixel, the accumulated colour is zero and the
                    // pixel comes out black. Where a fill shows, dividing by alpha restores its
                    // full colour.
                    Color rgb = a > 0f ? new Color(accumulated.r / a, accumulated.g / a, accumulated.b / a) : Color.black;
                    px[x + y * N] = new Color(rgb.r, rgb.g, rgb.b, a);
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
