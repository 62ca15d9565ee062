using UnityEngine;

namespace Prinodex.World
{
/// <summary>
/// One set of colours for the whole world, so the isles read as a cohesive low-poly place rather than a
/// pile of unrelated props. Every tree, plant, root and rock samples from here.
/// </summary>
public static class Palette
{
// Grass.
public static readonly Color GrassLight = new(0.56f, 0.76f, 0.32f);
/// <summary>
/// Color is a struct, so these can't be const; static readonly is as close as it gets.
/// </summary>
public static readonly Color GrassDark = new(0.38f, 0.60f, 0.27f);
public static readonly Color GrassSun = new(0.68f, 0.80f, 0.36f);

// Earth.
public static readonly Color Dirt = new(0.55f, 0.40f, 0.27f);

// Stone.
public static readonly Color RockLight = new(0.66f, 0.62f, 0.58f);
/// <summary>
/// Three-component colours get alpha 1, so every entry here is opaque.
/// </summary>
public static readonly Color RockMid = new(0.50f, 0.47f, 0.46f);
public static readonly Color RockDark = new(0.35f, 0.33f, 0.35f);

/// <summary>
/// Trunk and leaf colours are shared by every tree, so changing one recolours them all.
/// </summary>
public static readonly Color Trunk = new(0.43f, 0.30f, 0.20f);
public static readonly Color Leaves = new(0.33f, 0.58f, 0.30f);
public static readonly Color LeavesLight = new(0.50f, 0.72f, 0.33f);
public static readonly Color Berry = new(0.82f, 0.16f, 0.24f);

// Plants.
public static readonly Color BladeDark = new(0.34f, 0.56f, 0.25f);
public static readonly Color BladeLight = new(0.58f, 0.78f, 0.33f);
public static readonly Color FlowerWhite = new(0.96f, 0.95f, 0.88f);
public static readonly Color FlowerYellow = new(0.98f, 0.82f, 0.30f);
public static readonly Color FlowerPink = new(0.92f, 0.52f, 0.66f);

/// <summary>
/// Water and Foam are separate entries so the foam can read lighter than the water under it.
/// </summary>
public static readonly Color Water = new(0.50f, 0.76f, 0.90f);
public static readonly Color Foam = new(0.95f, 0.98f, 1.00f);

// Houses, huts and bridges.
public static readonly Color Wood = new(0.62f, 0.44f, 0.28f);
public static readonly Color WoodDark = new(0.42f, 0.29f, 0.19f);
public static readonly Color Metal = new(0.30f, 0.32f, 0.36f);
public static readonly Color Accent = new(0.93f, 0.62f, 0.25f);

// Sky and environment.
public static readonly Color SkyTop = new(0.28f, 0.52f, 0.88f);
public static readonly Color Horizon = new(0.80f, 0.88f, 0.95f);
public static readonly Color Below = new(0.55f, 0.67f, 0.84f);
public static readonly Color Sunlight = new(1.00f, 0.95f, 0.86f);
// Clouds.
public static readonly Color Cloud = new(0.97f, 0.97f, 1.00f);
public static readonly Color CloudFill = new(0.30f, 0.33f, 0.40f); // lifted shadow
/// <summary>
/// Three ambient tones, for above, level with and below the scene.
/// </summary>
public static readonly Color AmbientSky = new(0.58f, 0.68f, 0.84f);
public static readonly Color AmbientEquator = new(0.60f, 0.64f, 0.66f);
public static readonly Color AmbientGround = new(0.36f, 0.34f, 0.33f);
}
}
