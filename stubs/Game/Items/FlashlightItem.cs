// Stand-in for the game's FlashlightItem: using it switches it on or off, and its bulb with it.
using UnityEngine;

public partial class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public AudioSource flashlightAudio;
    public AudioClip flashlightClick;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (flashlightAudio != null && flashlightClick != null) flashlightAudio.PlayOneShot(flashlightClick);
        SwitchFlashlight(used);
    }

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
    }
}
