// TEMPORARY (branch items only): the three nest members Hoarding Bug item use reads, until the nest
// (src/Enemies/HoarderBug/Nest, issue of the nest) is in the build. No nest exists here: nothing is
// stored, no bug hides, nothing is a nest hitbox. Delete with its Compile line once Nest/ builds.
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest
{
    internal sealed class BugNest
    {
        internal static BugNest Current;
        internal bool IsStored(GrabbableObject item) => false;
    }

    internal sealed class NestHiddenBug : MonoBehaviour
    {
        internal static bool IsHidden(HoarderBugAI bug) => false;
    }

    internal sealed class NestHitbox : MonoBehaviour { }
}
