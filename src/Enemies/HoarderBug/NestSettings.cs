/*
 * Holds the nest model's tunable numbers as one serializable object with Inspector tooltips. It
 * contains a model seed, five stage entries, per-column layout arrays, column shape, mound, lump,
 * entrance, break, triangle-budget and grid values, and a nested texture settings object. Copy
 * returns an independent deep copy, so one instance can be edited without changing another. The
 * per-column arrays hold nine entries, which covers stage 5's nine columns, and triangleBudget
 * holds one entry per stage.
 */
using System;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

/// The settings of the nest's model.
[Serializable]
public sealed class NestSettings {
	/// <summary>
	/// MemberwiseClone alone would leave the copy sharing the arrays and the texture object, so
	/// each of them is replaced with its own copy. The stage and texture copies are memberwise too,
	/// and that is enough because their fields are all value types, Color included. A null array
	/// makes Array.ConvertAll or Clone throw, and a null texture makes Copy throw.
	/// </summary>
	public NestSettings Copy() {
		var c = (NestSettings)MemberwiseClone();
		c.stages = Array.ConvertAll(stages, s => s.Copy());
		c.heightShares = (float[])heightShares.Clone();
		c.radiusShares = (float[])radiusShares.Clone();
		c.triangleBudget = (int[])triangleBudget.Clone();
		c.texture = texture.Copy();
		return c;
	}

	// ================================================= what comes out of one seed
	/// Every random choice of the model: same seed, same nest.
	[Tooltip("The model's seed: every random choice (the layout, each column's grooves and bulges, the entrances, the rubble)")]
	public int seed = 812026;

	// ================================================== stages 1 to 5, eyeballed
	[Header("Stages (1 to 5)")]
	public NestStageSettings[] stages = {
		new NestStageSettings(height: 1.2f, width: 1.2f, columns: 1, holes: 1, mainRadius: 0.36f, stepScale: 0.93f),
		new NestStageSettings(height: 1.8f, width: 1.5f, columns: 3, holes: 2, mainRadius: 0.38f, stepScale: 1.1f),
		new NestStageSettings(height: 2.5f, width: 2.2f, columns: 4, holes: 3, mainRadius: 0.42f, stepScale: 1),
		new NestStageSettings(height: 3.3f, width: 3, columns: 6, holes: 4, mainRadius: 0.48f, stepScale: 0.96f),
		new NestStageSettings(height: 4.5f, width: 3.8f, columns: 9, holes: 5, mainRadius: 0.57f, stepScale: 1.01f),
	};

	// ============================================ the columns, shared by every stage
	[Header("Column layout (shared by every stage)")]
	[Tooltip("Each column's height as a share of the main one's (columns 1-9)")]
	public float[] heightShares = { 1.0f, 0.9f, 0.82f, 0.62f, 0.72f, 0.55f, 0.66f, 0.48f, 0.42f };
	/// <summary>
	/// For example, stage 5's main radius of 0.57 m times column 9's share of 0.58 gives about 0.33
	/// m before jitter.
	/// </summary>
	[Tooltip("Each column's thickness as a share of the main one's (columns 1-9)")]
	public float[] radiusShares = { 1.0f, 0.9f, 0.85f, 0.82f, 0.86f, 0.72f, 0.78f, 0.64f, 0.58f };
	/// <summary>
	/// The jitter factor multiplies the share, so column 2's 0.9 lands between 0.864 and 0.936 of
	/// the main column's height.
	/// </summary>
	[Tooltip("Random spread of each column's height share (min / max factor)")]
	public float heightJitterMin = 0.96f,
		heightJitterMax = 1.04f;
	[Tooltip("Random spread of each column's thickness share")]
	public float radiusJitterMin = 0.94f,
		radiusJitterMax = 1.06f;
	[Tooltip("How far a peak column (2-3) is from its neighbour, × their two radii (min / max)")]
	public float peakSpacingMin = 0.50f,
		peakSpacingMax = 0.80f;
	[Tooltip("The same for the outer columns (4-9)")]
	public float outerSpacingMin = 0.65f,
		outerSpacingMax = 0.88f;
	/// <summary>
	/// For stage 1's main column this is 0.36 × 1.6 = 0.576 m, measured against the stage's 1.2 m
	/// width.
	/// </summary>
	[Tooltip("A column's footprint, × its radius (the stage must fit its width)")]
	public float footprintFactor = 1.6f;
	[Tooltip("The main column's lean (most)")]
	public float mainLeanMax = 0.03f;
	[Tooltip("The side columns' outward lean (min / max) and a random part of it")]
	public float sideLeanMin = 0.02f,
		sideLeanMax = 0.08f,
		leanWobble = 0.02f;

	// ================================================== the shape of one column
	[Header("Columns")]
	[Tooltip("A column narrows to this share at its top (min / max)")]
	[Range(0.2f, 1)] public float taperMin = 0.55f,
		taperMax = 0.7f;
	[Tooltip("Its two slow bulges along the height: size and how many per height")]
	public float bulgeWave1 = 0.17f,
		bulgeFreq1 = 7,
		bulgeWave2 = 0.09f,
		bulgeFreq2 = 13;
	/// <summary>
	/// For example, 0.3 scales the two bulge sizes from 0.17 and 0.09 down to 0.051 and 0.027.
	/// </summary>
	[Tooltip("Stage 1's single column bulges this much of that (so it has no head)")]
	[Range(0, 1)] public float singleColumnBulge = 0.3f;
	[Tooltip("How much wider its foot is, and over which part of the height")]
	public float footWiden = 0.3f,
		footShare = 0.25f;
	/// <summary>
	/// The defaults 0.86 + 0.14 add up to exactly 1. The Range sliders bound each value on its own
	/// but not their sum.
	/// </summary>
	[Tooltip("Where its blunt dome starts (share of the height), and over how much of the height it closes")]
	[Range(0.01f, 0.99f)] public float domeStart = 0.86f,
		domeLength = 0.14f;
	[Tooltip("Groove depth (min / max share of the radius)")]
	[Range(0, 0.6f)] public float grooveMin = 0.20f,
		grooveMax = 0.30f;
	/// <summary>
	/// For example, radius 0.36 m × 14 ≈ 5 grooves. Radius 0.57 m gives 7.98, which the maximum
	/// below holds at 7.
	/// </summary>
	[Tooltip("Grooves per metre of radius, at least / at most")]
	public float groovesPerMetre = 14;
	[Tooltip("Grooves on a column: at least / at most")]
	[Range(1, 12)] public int groovesMin = 4,
		groovesMax = 7;
	[Tooltip("The grooves' twist (most, either way)")]
	public float twistMax = 0.40f;
	/// <summary>
	/// With the defaults, the fade runs from 0.62 to 0.88, so it overlaps the dome's start at 0.86.
	/// </summary>
	[Tooltip("The grooves fade out between these shares of the height")]
	public float grooveFadeStart = 0.62f,
		grooveFadeEnd = 0.88f;
	[Tooltip("The top's height share and its one slow wave round the column")]
	public float topHeight = 0.92f,
		topWave = 0.035f;
	[Tooltip("How round the top is (× the radius)")]
	public float topRound = 0.5f;
	/// <summary>
	/// For example, stage 3's 2.5 m × 1.055 ≈ 2.64 m of column.
	/// </summary>
	[Tooltip("Columns are this much taller than the stage (their rounded tops end a bit lower)")]
	public float heightOver = 1.055f;

	// ============================= the mound of soil, and how far the columns melt
	[Header("Ground mound and blending")]
	[Tooltip("How far the columns melt into each other: stage 1, the others (base + per size)")]
	public float blendSingle = 0.30f,
		blendBase = 0.15f,
		blendPerScale = 0.20f;
	/// <summary>
	/// For example, stage 2 takes 0.25 × 1.8 = 0.45 m, under its cap of 1.3 × 0.38 = 0.494 m. Stage
	/// 5 takes 0.25 × 4.5 = 1.125 m, which the cap cuts to 1.3 × 0.57 = 0.741 m.
	/// </summary>
	[Tooltip("The mound's rise: stage 1 (share of the height), the others (share, capped at × the radius)")]
	public float singleMoundRise = 0.42f,
		moundRise = 0.25f,
		moundRiseCap = 1.30f;
	[Tooltip("The mound's width × the radius (stage 1 min / max, the others min / max)")]
	public float singleMoundWideMin = 1.60f,
		singleMoundWideMax = 1.75f,
		moundWideMin = 1.5f,
		moundWideMax = 1.8f;
	[Tooltip("How much the mound's outline wobbles")]
	[Range(0, 0.6f)] public float moundWobble = 0.22f;
	/// <summary>
	/// For example, stage 1's blend of 0.30 × 1.5 gives 0.45.
	/// </summary>
	[Tooltip("The mound's blend × the columns' blend")]
	public float footBlend = 1.5f;

	// ============================== lumps on the surface (and their bumps they show)
	[Header("Lumps")]
	[Tooltip("How big the lumps and bulges are (m), at least at this size")]
	public float lumps = 0.035f,
		lumpsMinScale = 0.85f;
	[Tooltip("The lumps' size on the surface (higher: smaller lumps), the fine lumps' share and size")]
	public float lumpFreq = 2.4f,
		fineLumpShare = 0.35f,
		fineLumpFreq = 9;

	// ============================ the entrances (and the tunnel behind each)
	[Header("Entrances")]
	[Tooltip("An entrance's radius × its column's (clamped to min / max, m)")]
	public float holeRadiusShare = 0.5f,
		holeRadiusMin = 0.11f,
		holeRadiusMax = 0.2f;
	/// <summary>
	/// For reference, the hole radius for stage 1's main column is 0.5 × 0.36 = 0.18 m, inside the
	/// clamp. Stage 5's 0.285 m is clamped to 0.2 m.
	/// </summary>
	[Tooltip("How much its radius varies along the tunnel")]
	public float holeRadiusNoise = 0.1f;
	[Tooltip("The raised lip round the mouth (× the hole's radius), its blend, the tunnel's rim blend")]
	public float lipRadius = 1.25f,
		lipBlend = 0.06f,
		tunnelBlend = 0.08f;
	/// <summary>
	/// For example, a 0.18 m hole gets a blotch of 1.9 × 0.18 = 0.342 m.
	/// </summary>
	[Tooltip("The honeycomb blotch round each mouth (× the hole's radius) and how much its edge wobbles")]
	public float accentRadius = 1.9f,
		accentWobble = 0.6f;

	// ==================================== what a broken nest starts from (built where it broke)
	[Header("Broken nest (made from the stage it broke at: its shape, grid and triangle budget)")]
	[Tooltip("Where a column breaks: a share of its height (min / max), at most (min / max, m)")]
	public float cutMin = 0.12f,
		cutMax = 0.30f,
		cutCapMin = 0.35f,
		cutCapMax = 1.05f;
	/// <summary>
	/// From the cut values above: stage 1 at most 0.30 × 1.2 = 0.36 m, so its cap of 0.35 to 1.05 m
	/// can bind only at the low end. Stage 5's 0.12 to 0.30 × 4.5 = 0.54 to 1.35 m runs into the
	/// cap.
	/// </summary>
	[Tooltip("How uneven the break is (m)")]
	public float breakNoise = 0.12f;
	[Tooltip("Clods of rubble round it")]
	[Range(0, 80)] public int rubble = 30;

	// ============================ the triangle budget (collision mesh and level of detail)
	[Header("Triangle budget (LOD, collision)")]
	[Tooltip("The most triangles each stage's model may have (stages 1-5): the grid gets coarser until it fits (0: no budget, the grid as set)")]
	public int[] triangleBudget = { 1200, 1500, 1900, 2500, 3000 };
	/// <summary>
	/// For example, stage 5's 3000 triangles × 0.35 = 1050 for the lower level.
	/// </summary>
	[Tooltip("The lower level of detail's triangles, as a share of the model's (the mod shows it from 15 m, nothing past 40 m)")]
	[Range(0.1f, 0.9f)] public float lodShare = 0.35f;

	// ============================================== the floor and the surface grid
	[Header("Below the floor and the grid")]
	[Tooltip("How far the model goes on straight down below its pivot (m)")]
	public float skirtDepth = 0.25f;
	/// <summary>
	/// For example, stage 1's 1.2 / 38 ≈ 0.032 m rises to the 0.06 m minimum, and stage 5's 4.5 /
	/// 38 ≈ 0.118 m falls to the 0.115 m maximum.
	/// </summary>
	[Tooltip("The grid step: the height ÷ this, between min and max (m)")]
	public float gridDivisor = 38,
		gridMin = 0.06f,
		gridMax = 0.115f;

	// ============================================================ the surface's textures
	[Header("Surface textures")]
	public NestTextureSettings texture = new();
}
