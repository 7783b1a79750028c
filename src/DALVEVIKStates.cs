/*
 * Passes each DALVEVIK skill state type to Content.AddEntityState from one static Init method. A
 * new state class is handed over only if a line for it is added here.
 */
using ObbeZo.Modules;
using ObbeZo.Survivors.DALVEVIK.SkillStates;

namespace ObbeZo.Survivors.DALVEVIK
{
    public static class DALVEVIKStates
    {
        public static void Init()
        {
            // These sixteen calls cover the spear, hammer, longsword, dome, roll and Ignition
            // states. Nothing here checks for duplicates, so a type listed twice is passed twice.
            Content.AddEntityState(typeof(SpearCombo));
            Content.AddEntityState(typeof(LightHammerCombo));
            Content.AddEntityState(typeof(RadiantBeam));
            Content.AddEntityState(typeof(HammerLightArc));
            Content.AddEntityState(typeof(LongswordCombo));
            Content.AddEntityState(typeof(LongswordArc));
            Content.AddEntityState(typeof(LongswordArcRelease));
            Content.AddEntityState(typeof(ThrowSpear));
            Content.AddEntityState(typeof(Roll));
            Content.AddEntityState(typeof(FireDome));
            Content.AddEntityState(typeof(IgnitionAwakening));
            Content.AddEntityState(typeof(BlazeFireball));
            Content.AddEntityState(typeof(BlazeGroundSlam));
            Content.AddEntityState(typeof(BlazeDash));
            Content.AddEntityState(typeof(HeavenlyDragon));
            Content.AddEntityState(typeof(TwinDragonfall));
        }

    }
}
