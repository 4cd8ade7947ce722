using System;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

/// The nest's surface textures, eyeballed the way the model is.
[Serializable]
public sealed class NestTextureSettings {
	/// <summary>
	/// A shallow copy is enough because every field is a value type, Color included.
	/// </summary>
	public NestTextureSettings Copy() => (NestTextureSettings)MemberwiseClone();

	/// The textures' own making: the seed of their pores, pits, streaks and accent grid.
	[Tooltip("The surface textures' own seed")]
	public int seed = 812026;
	/// The clay's sandy colour
	[Tooltip("The clay's sandy colour")]
	public Color sand = new(0.74f, 0.65f, 0.53f);
	/// The clay's grey-brown colour
	[Tooltip("The clay's grey-brown colour (the two mix slowly over the surface)")]
	public Color grey = new(0.63f, 0.59f, 0.53f);

	/// Pores and pits per square metre of the surface, their sizes in texture pixels
	[Tooltip("Small pores per metre²")]
	[Range(0, 6000)] public int pores = 1700;
	/// <summary>
	/// The minimum should stay at or below the maximum, which the Range attribute does not enforce.
	/// </summary>
	[Tooltip("Pore size (texture pixels, min / max)")]
	[Range(0.5f, 20)] public float poreMin = 1.5f,
		poreMax = 4.5f;
	[Tooltip("Bigger pits per metre²")]
	[Range(0, 1000)] public int pits = 160;
	/// <summary>
	/// Pits are sized in texture pixels, so changing the texture's resolution changes their size in
	/// metres.
	/// </summary>
	[Tooltip("Pit size (texture pixels, min / max)")]
	[Range(1, 40)] public float pitMin = 6,
		pitMax = 13;
	/// The bumps' strength in the normal map (how strongly the light shows them)
	[Tooltip("How strongly the light shows the bumps (the normal map)")]
	[Range(0, 8)] public float normalStrength = 2.2f;
	/// <summary>
	/// At 0.16 a streak takes up to 16% off the brightness.
	/// </summary>
	[Tooltip("How dark the vertical streaks are")]
	[Range(0, 0.5f)] public float streakDarkness = 0.16f;

	/// The honeycomb accents round the entrances
	[Tooltip("Honeycomb cells across the accent texture")]
	[Range(4, 40)] public int honeycombColumns = 16;
	/// <summary>
	/// With 16 × 18 cells the accent texture holds 288 honeycomb cells.
	/// </summary>
	[Tooltip("Honeycomb cells down the accent texture")]
	[Range(4, 40)] public int honeycombRows = 18;
}
