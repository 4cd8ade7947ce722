/*
 * Temporarily hides everything under a GameObject and later undoes exactly that hiding. Hide
 * disables the renderers and colliders that are enabled and mutes the audio sources that are not
 * muted, on inactive children too, and remembers each one it changed. Restore switches back only
 * those and then empties its record, so a second Restore does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug
{
    // Hides a body's renderers, colliders and sounds, and puts back exactly those it hid.
    public sealed class NestBugParts
    {
        /// <summary>
        /// What this instance itself switched off; Restore uses these lists and nothing else.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Collider> colliders = new List<Collider>();
        private readonly List<AudioSource> sounds = new List<AudioSource>();

        /// <summary>
        /// Zero means Hide found nothing that was on.
        /// </summary>
        public int Count => renderers.Count + colliders.Count + sounds.Count;

        // Takes only what is on, so restoring brings back exactly what was on at the time, and an
        // empty hide is a valid hide.
        public static NestBugParts Hide(GameObject root)
        {
            var hidden = new NestBugParts();

            // The true argument includes components on inactive children.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    hidden.renderers.Add(renderer);
                }
            }

            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider.enabled)
                {
                    collider.enabled = false;
                    hidden.colliders.Add(collider);
                }
            }

            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source.mute)
                {
                    source.mute = true;
                    hidden.sounds.Add(source);
                }
            }

            return hidden;
        }

        public void Restore()
        {
            foreach (var renderer in renderers)
            {
                // A component destroyed between Hide and Restore compares equal to null and is
                // skipped.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }

            foreach (var collider in colliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }

            foreach (var source in sounds)
            {
                if (source != null)
                {
                    source.mute = false;
                }
            }

            // After clearing, a later Restore cannot re-enable parts that other code has since
            // turned off.
            renderers.Clear();
            colliders.Clear();
            sounds.Clear();
        }
    }
}
