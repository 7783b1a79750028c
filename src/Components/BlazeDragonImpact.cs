/*
 * Summons delayed dragon strikes that each show a sky effect, wait out a descent, then detonate
 * one area blast and remove themselves. SummonConvergence places three impacts around a center,
 * and Summon builds one GameObject carrying this component per impact. Each instance counts its
 * own age in FixedUpdate. A negative starting age holds back the reveal effect, and the blast
 * follows DescentTime seconds after the reveal. The element flags choose the impact effect and the
 * blast's damage types, with radiant overriding lightning.
 */
using ObbeZo.Survivors.DALVEVIK.SkillStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ObbeZo.Survivors.DALVEVIK.Components;
internal sealed class BlazeDragonImpact:MonoBehaviour
{
    internal const float DescentTime=1.75f;
    private const float DragonStagger=.34f;
    private RoR2.CharacterBody owner;
    private float radius,damage,age;
    private bool critical,lightning,radiant;
    private bool revealed;
    private string Element=>radiant?"Radiant":lightning?"Storm":"Heavenly";
    /// <summary>
    /// The left and right points sit 17 m to either side and the far point 12 m ahead. Each side
    /// heading leans outward by .28. The three strikes land at 0, .34 and .68 s.
    /// </summary>
    internal static void SummonConvergence(RoR2.CharacterBody owner,Vector3 center,Vector3 forward,int rank,bool critical)
    {
        // Three independent, offset-but-nearby points.
        Vector3 side=Vector3.Cross(Vector3.up,forward)*17f;
        Vector3 left=GroundNear(center,-side);
        Vector3 right=GroundNear(center,side);
        Vector3 far=GroundNear(center,forward*12f);
        Summon(owner,left,(forward-side.normalized*.28f).normalized,rank,critical,false,false,0f);
        Summon(owner,right,(forward+side.normalized*.28f).normalized,rank,critical,true,false,DragonStagger);
        Summon(owner,far,forward,rank,critical,false,true,.68f);
        Log.Info($"DALVEVIK Dragon Convergence at Ignition rank {rank}: fire, lightning, and radiant dragons summoned.");
    }
    private static Vector3 GroundNear(Vector3 center,Vector3 offset)
    {
        // The ray starts 28 m above the offset point and searches 110 m down, so it reaches 82 m
        // below center. A miss falls back to the bare center rather than the offset point.
        Vector3 probe=center+offset+Vector3.up*28f;
        return Physics.Raycast(probe,Vector3.down,out var hit,110f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?hit.point:center;
    }
    internal static void Summon(RoR2.CharacterBody owner,Vector3 ground,Vector3 heading,int rank,bool critical,bool lightning,bool radiant=false,float delay=0f)
    {
        var go=new GameObject("DALVEVIK Heavenly Dragon Impact");go.transform.SetPositionAndRotation(ground,Util.QuaternionSafeLookRotation(heading));
        // Rank 1 gives a 34 m radius and rank 3 gives 42 m. Damage uses the owner's damage at
        // summon time, not at detonation.
        var impact=go.AddComponent<BlazeDragonImpact>();impact.owner=owner;impact.radius=34f+4f*(rank-1);impact.damage=owner.damage*22f;
        // With a delay of .68, the reveal comes about .68 s after spawn and the blast comes at
        // about 2.43 s.
        impact.age=-delay;
        impact.critical=critical;impact.lightning=lightning;impact.radiant=radiant;
        if(delay<=0f)impact.Reveal();
    }
    private void Reveal()
    {
        revealed=true;
        EffectManager.SpawnEffect(DALVEVIKAssets.blazeDragonVisual,new EffectData{origin=transform.position,scale=radius,genericBool=lightning,genericUInt=radiant?1u:0u,rotation=transform.rotation},true);
        Log.Debug($"DALVEVIK {Element} Dragon: opened the sky for a {radius:F0}m impact.");
    }
    private void FixedUpdate()
    {
        age+=Time.fixedDeltaTime;
        // If the owner or the run is gone, the impact is dropped without firing.
        if(!owner||!Run.instance){Destroy(gameObject);return;}
        if(!revealed&&age>=0f)Reveal();
        if(age<DescentTime)return;
        Vector3 p=transform.position;
        if(radiant)DALVEVIKRadiance.Spawn(DALVEVIKRadiance.Shape.Impact,p,Vector3.forward,radius,.75f);
        else if(lightning)DALVEVIKLightning.Impact(p,radius*.68f);
        else if(DALVEVIKAssets.fireDomeEruption)EffectManager.SpawnEffect(DALVEVIKAssets.fireDomeEruption,new EffectData{origin=p,scale=radius*.62f},true);
        // Every variant adds AOE. Radiant stuns, lightning shocks for 5 s, and fire ignites and
        // stuns. Falloff None gives full damage across the whole radius.
        var blast=new BlastAttack{attacker=owner.gameObject,inflictor=gameObject,attackerFiltering=AttackerFiltering.NeverHitSelf,teamIndex=owner.teamComponent.teamIndex,baseDamage=damage,baseForce=1400f,bonusForce=Vector3.up*800f,position=p+Vector3.up*.8f,radius=radius,falloffModel=BlastAttack.FalloffModel.None,crit=critical,damageType=new DamageTypeCombo{damageType=(radiant?DamageType.Stun1s:lightning?DamageType.Shock5s:DamageType.IgniteOnHit|DamageType.Stun1s)|DamageType.AOE,damageSource=DamageSource.Special},procCoefficient=1f};
        var result=blast.Fire();Log.Info($"DALVEVIK {Element} Dragon hit {result.hitCount} targets.");Destroy(gameObject);
    }
}
