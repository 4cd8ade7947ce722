/*
 * Holds one growth stage's height, width, column and tunnel counts, main radius and grid scale.
 * These are set through the constructor and editable in the Unity Inspector, where Range bounds
 * only the sliders and not constructor values.
 */
using System;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug;

/// One growth stage of the nest.
[Serializable]
public sealed class NestStageSettings {
	[Tooltip("The stage's height (m)")]
	[Range(0.5f, 8)] public float height;
	[Tooltip("The widest its footprint may be (m)")]
	[Range(0.5f, 8)] public float width;
	[Tooltip("How many columns of the shared layout it shows (each stage keeps the previous ones and adds)")]
	[Range(1, 9)] public int columns;
	[Tooltip("Entrance tunnels")]
	[Range(0, 8)] public int holes;
	[Tooltip("The main column's radius at this stage (m; never smaller than the stage before)")]
	[Range(0.1f, 1.5f)] public float mainRadius;
	[Tooltip("The surface grid's step × this (smaller: finer, more triangles)")]
	[Range(0.5f, 2)] public float stepScale;

	public NestStageSettings(float height, float width, int columns, int holes, float mainRadius, float stepScale) {
		this.height = height;
		this.width = width;
		this.columns = columns;
		this.holes = holes;
		this.mainRadius = mainRadius;
		this.stepScale = stepScale;
	}

	/// <summary>
	/// Every field is a value type, so this memberwise clone is a full, independent copy, which
	/// NestSettings.Copy relies on for its stages.
	/// </summary>
	public NestStageSettings Copy() => (NestStageSettings)MemberwiseClone();
}
