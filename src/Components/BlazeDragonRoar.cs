/*
 * Plays a dragon roar as a camera shake plus procedurally synthesized audio, with volume scaled by
 * how close the nearest local camera is. PlayAt starts the shake and computes the volume. If the
 * roar is audible, it attaches a child object holding a voice output. Update keeps that output
 * paused in step with the game and destroys the object when playback ends, and OnDestroy releases
 * the output. Three sample buffers (fire, storm, golden) are synthesized once each, on first use,
 * and then reused.
 */
using System;
using RoR2;
using UnityEngine;
namespace ObbeZo.Survivors.DALVEVIK.Components;
// Generated at runtime; no bundled source, vocal, or asset rip required.
internal sealed class BlazeDragonRoar:MonoBehaviour
{
    internal const float LeadTime=.92f;private const float Radius=220f;
    /// <summary>
    /// Lazily filled per variant by the ??= assignments in PlayAt. They stay null until a roar of
    /// that kind is first played.
    /// </summary>
    private static short[] roar,stormRoar,goldenRoar;
    private DALVEVIKVoiceOutput output;private bool paused;
    internal static void PlayAt(Transform dragonEffect,float lead,bool pursuit,bool storm,bool radiant=false)
    {
        Vector3 anchor=dragonEffect.position;
        float radius=pursuit?280f:Radius,amplitude=pursuit?(radiant?5.8f:storm?4.3f:4.9f):3.1f;
        ShakeEmitter.CreateSimpleShakeEmitter(anchor,new Wave{amplitude=amplitude,frequency=pursuit&&storm?24f:20f,cycleOffset=0f},lead,radius,true);
        if(pursuit)Log.Debug("DALVEVIK Triune Dragonfall "+(radiant?"golden":storm?"lightning":"fire")+" roar shake started.");
        // The nearest local camera's distance drives a soft volume fade.
        float nearest=radius;
        foreach(var user in LocalUserManager.readOnlyLocalUsersList)
            if(user.cameraRigController)nearest=Mathf.Min(nearest,Vector3.Distance(user.cameraRigController.transform.position,anchor));
        // The fade is full inside the inner distance and reaches zero at the radius. For example,
        // a non-pursuit roar heard at 147.5 m gives InverseLerp(75,220)=.5, smoothstep .5, and a
        // volume of .5 times the SFX setting.
        float volume=Mathf.Clamp01((1f-Mathf.SmoothStep(0,1,Mathf.InverseLerp(pursuit?140f:75f,radius,nearest)))*DALVEVIKVoice.SfxVolume()*(pursuit?1.24f:1f));
        // When no local camera is within the radius, nearest stays at the radius, the volume is 0,
        // and no audio object is created.
        if(volume<=0f)return;
        var source=new GameObject("Heavenly Dragon pre-impact roar").AddComponent<BlazeDragonRoar>();
        // Parenting to the dragon effect ties the audio object's lifetime to that effect.
        source.transform.SetParent(dragonEffect,false);
        try
        {
            bool stormy=pursuit&&storm;
            // Radiant wins even outside pursuit, while the storm buffer is used only for a pursuit
            // roar.
            short[] buffer=radiant?(goldenRoar??=Synthesize(false,true)):stormy?(stormRoar??=Synthesize(true,false)):(roar??=Synthesize(false,false));
            source.output=new DALVEVIKVoiceOutput();source.output.Play(buffer,volume);
            Log.Debug("DALVEVIK "+(pursuit?(radiant?"golden dragon":storm?"lightning dragon":"fire dragon"):"Heavenly Dragon")+" roar audio started.");
        }catch(Exception e) when(e is InvalidOperationException||e is DllNotFoundException||e is EntryPointNotFoundException){Log.Warning("DALVEVIK Heavenly Dragon roar playback unavailable: "+e.Message);Destroy(source.gameObject);}
    }
    void Update()
    {if(output==null||!output.Playing)Destroy(gameObject);else{bool p=Time.timeScale<.001f;if(paused!=p){paused=p;output.SetPaused(paused);}}}
    void OnDestroy()=>output?.Dispose();
    // Deep, reverberant creature blow followed by a long low bass bloom.
    private static short[] Synthesize(bool storm,bool radiant=false)
    {
        // Fixed seeds make each variant's noise, and so its sound, identical every time.
        System.Random random=new(radiant?5131:storm?3499:8017);
        // The synthesis runs on a 32000-samples-per-second time base, so 49600 samples last 1.55
        // s.
        var raw=new double[49600];var signal=new short[raw.Length];
        double body=0,bloom=0,breath=0,aspiration=0,previous=0;
        for(int i=0;i<raw.Length;i++)
        {
            double time=i/32000.0,attack=Math.Min(1,time/.24);
            double pitch=46+37*Math.Sin(Math.PI*attack*.61)-40*Math.Max(0,time-.26);
            if(storm)pitch+=20+12*Math.Sin(time*19);
            double noise=random.NextDouble()*2-1;
            // Three one-pole low-passes of rising smoothness. Their differences below form two
            // noise bands for the breathy shear.
            previous+=(noise-previous)*.24;aspiration+=(noise-aspiration)*.031;breath+=(noise-breath)*.0045;
            // The phase is accumulated rather than computed as frequency times time, so the
            // wobbling pitch stays continuous. The frequency never drops below 31 Hz.
            body+=2*Math.PI*Math.Max(31,pitch+3.4*Math.Sin(time*76)+aspiration*35)/32000;
            bloom+=2*Math.PI*(36+11*Math.Exp(-time*3.3))/32000;
            double tone=Math.Sin(body+Math.Sin(body*2.02)*1.24),low=Math.Sin(bloom*1.02)*.27+Math.Sin(bloom*2.01)*.12;
            double throat=Math.Sin(body*6.03)*.16+Math.Sin(body*9.09)*.072+Math.Sin(body*13.11)*.032;
            double shear=(previous-aspiration)*(storm?1.55:1.13)+(aspiration-breath)*1.1;
            double growl=.74+.26*Math.Sin(body*.46+1.1*Math.Sin(time*37));
            // The attack reaches about 99% by 0.08 s, and the decay begins at 0.48 s.
            double attackEnv=1-Math.Exp(-time*56),release=Math.Exp(-Math.Max(0,time-.48)*5.7);
            // Keep a short swell and a sustained output tail.
            double gesture=.67+.33*Math.Sin(Math.PI*Math.Min(1,time/1.02));
            raw[i]=attackEnv*release*gesture*(low+(tone*.51+throat+shear*.48)*growl);
        }
        // Long modest reflections. No playback loop.
        int[] delays={1696,3488,6048};double[] amounts={.33,.22,.14};int length=raw.Length;
        // The taps fall at about 53, 109 and 189 ms and read from raw, so echoes never re-echo.
        // The last 5120 samples (0.16 s) fade to silence. Tanh soft-clips the sum to within 97% of
        // the short range.
        for(int i=0;i<length;i++){double s=raw[i];for(int d=0;d<delays.Length;d++)if(i>=delays[d])s+=raw[i-delays[d]]*amounts[d];double endFade=Math.Min(1,(length-1-i)/5120.0);signal[i]=(short)(Math.Tanh(s*2.65)*32767*.97*endFade);}
        return signal;
    }
}
