/*
 * Lists the artifact items the mod recognises; None is value 0, so an unset Artifact reads as
 * None.
 */
namespace HaldorExpansion.Features.Awakened;

internal enum Artifact
{
    None,
    DelayedDoomChest,
    BerserkerHelmet,
    BerserkerCloak,
    ScorchedEnduranceCloak,
    WoundedBeastCloak,
    HelheimPelt,
    PitKingChest,
    BerserkerAxe,
    BoneCrushers,
    HelOath,
    ShadowCrossbow,
    Brisingamen
}
