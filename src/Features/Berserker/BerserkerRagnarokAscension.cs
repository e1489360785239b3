/*
 * Runs a timed particle effect tied to a player. Callers register emitters and spark systems,
 * which start stopped at zero rate. After the delay, Update starts them and ramps the emitter
 * rate. In the last fifth of the run, SetConvergence draws the emitters toward the host's
 * position. Finish runs on timeout or when the owner is missing or dead. Initialize must precede
 * the first Update, since a null owner ends the effect at once.
 */
using UnityEngine;
using System.Collections.Generic;
namespace HaldorExpansion.Features.Berserker{
 internal sealed class BerserkerRagnarokAscension:MonoBehaviour{
  float begunAt,startDelay,duration;Player owner;bool finished,started;
  /// <summary>
  /// Parallel lists: Register appends to all four in step, so one index addresses one emitter.
  /// </summary>
  readonly List<ParticleSystem> emitters=new List<ParticleSystem>();readonly List<float> rates=new List<float>();readonly List<Vector3> origins=new List<Vector3>();readonly List<float> radii=new List<float>();
  readonly List<ParticleSystem> sparks=new List<ParticleSystem>();
  readonly List<float> sparksRates=new List<float>();
  /// <summary>
  /// The 0.2 s floor keeps elapsed/duration in Update from dividing by zero.
  /// </summary>
  internal void Initialize(Player player,float delaySeconds,float emissionDuration){owner=player;begunAt=Time.time;startDelay=Mathf.Max(0,delaySeconds);duration=Mathf.Max(.2f,emissionDuration);}
  /// <summary>
  /// The original position and radius are stored so SetConvergence scales from them instead of
  /// compounding.
  /// </summary>
  internal void Register(ParticleSystem ps,float rate){if(!ps)return;emitters.Add(ps);rates.Add(rate);origins.Add(ps.transform.localPosition);radii.Add(ps.shape.radius);ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var e=ps.emission;e.rateOverTime=0;var s=ps.sizeOverLifetime;s.enabled=true;s.size=new ParticleSystem.MinMaxCurve(1,new AnimationCurve(new Keyframe(0,.68f),new Keyframe(.2f,1),new Keyframe(.58f,.72f),new Keyframe(1,.06f)));}
  internal void RegisterSparks(ParticleSystem ps,float rate){if(!ps)return;sparks.Add(ps);sparksRates.Add(rate);ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var e=ps.emission;e.rateOverTime=0;}
  /// <summary>
  /// SetConvergence(1) runs before the lists are cleared. Unparenting keeps live particles visible
  /// after the host is destroyed.
  /// </summary>
  internal void Finish(){if(finished)return;finished=true;SetConvergence(1);foreach(var ps in emitters){if(!ps)continue;ps.transform.SetParent(null,true);ps.Stop(true,ParticleSystemStopBehavior.StopEmitting);Destroy(ps.gameObject,3.5f);}foreach(var ps in sparks){if(!ps)continue;ps.transform.SetParent(null,true);ps.Stop(true,ParticleSystemStopBehavior.StopEmitting);Destroy(ps.gameObject,2.5f);}sparks.Clear();sparksRates.Clear();emitters.Clear();rates.Clear();origins.Clear();radii.Clear();enabled=false;Destroy(gameObject);}
  void Update(){
   if(finished)return;if(!owner||owner.IsDead()){Finish();return;}
   float elapsed=Time.time-begunAt-startDelay;if(elapsed<0)return;
   // Runs once, on the first frame past the delay; the first spark system bursts 10 particles, the
   // others 2.
   if(!started){started=true;for(int i=0;i<emitters.Count;i++){var ps=emitters[i];if(!ps)continue;var e=ps.emission;e.rateOverTime=rates[i]*1.25f;ps.Play();ps.Emit(5);}for(int i=0;i<sparks.Count;i++){var ps=sparks[i];if(!ps)continue;var e=ps.emission;e.rateOverTime=sparksRates[i];ps.Play();ps.Emit(i==0?10:2);}}
   float amount=Mathf.Clamp01(elapsed/duration);if(amount>=1){Finish();return;}
   // Stays 0 until amount reaches 0.8, then eases up; for example, amount 0.9 gives t=0.5 and a
   // convergence of 0.5.
   float convergence=Mathf.SmoothStep(0,1,Mathf.Clamp01((amount-.8f)/.19999999f));SetConvergence(convergence);
   float multiplier=Mathf.Lerp(.95f,2.25f,amount);
   for(int i=0;i<emitters.Count;i++){var ps=emitters[i];if(!ps)continue;var e=ps.emission;e.rateOverTime=rates[i]*multiplier;}
  }
  void SetConvergence(float amount){
   // At amount 1 the offset shrinks to 22%, rises 0.13, and particles drift inward at 0.32 of the
   // offset.
   for(int i=0;i<emitters.Count;i++){var ps=emitters[i];if(!ps)continue;var origin=origins[i];float radial=Mathf.Lerp(1,.22f,amount);ps.transform.localPosition=new Vector3(origin.x*radial,origin.y+amount*.13f,origin.z*radial);var shape=ps.shape;shape.radius=radii[i]*Mathf.Lerp(1,.38f,amount);var center=base.transform.position;var offset=ps.transform.position-center;var v=ps.velocityOverLifetime;v.enabled=true;v.space=ParticleSystemSimulationSpace.World;float x=-offset.x*amount*.32f,z=-offset.z*amount*.32f;v.x=new ParticleSystem.MinMaxCurve(x,x);v.z=new ParticleSystem.MinMaxCurve(z,z);}
  }
 }
}
