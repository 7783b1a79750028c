/*
 * Skill state that, once per use, summons a twin dragon strike at the aimed ground point if a
 * charge can be spent on the server.
 */
using ObbeZo.Survivors.DALVEVIK.Components;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
namespace ObbeZo.Survivors.DALVEVIK.SkillStates;
public sealed class TwinDragonfall:BlazeCombatState
{
    internal const float Release=.54f;
    public override void OnEnter(){base.OnEnter();Begin(1.16f,false);}
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if(motion)motion.SampleBlazeMove(this,5,Phase);
        // The strikes counter makes the summon happen once, when Phase first reaches Release.
        if(strikes==0&&Phase>=Release)
        {
            strikes++;
            // The aim is flattened to horizontal, falling back to the body's facing when it is
            // nearly vertical. The target defaults to 35 m ahead unless the aim ray hits world
            // within 120 m.
            if(NetworkServer.active&&characterBody.TryGetComponent<DALVEVIKTwinDragonCharge>(out var charge)&&charge.Spend())
            {var ray=GetAimRay();var heading=Vector3.ProjectOnPlane(ray.direction,Vector3.up);heading=heading.sqrMagnitude<.01f?transform.forward:heading.normalized;var destination=characterBody.footPosition+heading*35f;if(Physics.Raycast(ray,out var hit,120f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))destination=hit.point;destination=DALVEVIKTwinDragonStrike.FindTerrain(destination,9f,180f);DALVEVIKTwinDragonStrike.Summon(characterBody,destination,heading,RollCrit());}
        }
        ReturnWhenDone();
    }
    /// <summary>
    /// Before 83% of the state, only a death-level interrupt can end it.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority()=>Phase<.83f?InterruptPriority.Death:InterruptPriority.Skill;
}
