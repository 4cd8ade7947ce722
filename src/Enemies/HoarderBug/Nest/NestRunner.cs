using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest
{
    /// <summary>
    /// Ticks the module every frame and reports anything it throws.
    /// </summary>
    internal sealed class NestRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; Update throws until then, and Report is then called on a null module.
        /// </summary>
        private NestModule module;

        internal void Init(NestModule owner) => module = owner;

        private void Update()
        {
            try
            {
                module.Tick();
            }
            catch (System.Exception e)
            {
                module.Report(e);
            }
        }
    }
}
