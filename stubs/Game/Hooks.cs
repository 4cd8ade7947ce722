// Stand-in for the hook events (the On.* namespace) that the plug-in adds to the game's methods.
// A hooked game method runs through the hooks added, the last added outermost and the method's
// own plain body innermost, so orig(self) reaches it.
using System;

namespace On
{
    internal static class HookChain
    {
        /// <summary>Wraps body in each hook of the event, first added innermost.</summary>
        internal static TOrig Build<TOrig>(Delegate hooks, TOrig body, Func<Delegate, TOrig, TOrig> wrap) where TOrig : Delegate
        {
            var chain = body;
            if (hooks != null)
                foreach (var h in hooks.GetInvocationList()) chain = wrap(h, chain);
            return chain;
        }
    }
}
