// Stand-in for the game's AnimatedObjectTrigger: a moving part of the level a player works.
using UnityEngine;

public partial class AnimatedObjectTrigger : MonoBehaviour { }
