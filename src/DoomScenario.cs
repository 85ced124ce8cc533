/*
 * Keeps per-save mod state for the flight, tracking-station and space-center scenes: wave
 * progress, the defended vessel, tuning values, an imported map node and per-kerbal marine stats.
 * OnLoad parses each value, clamping numbers through SaveRules and falling back to defaults when a
 * key is missing. OnSave first asks the running addon to push the current marine and map into this
 * object, then writes everything back. The static Instance points at the live scenario from
 * OnAwake or OnLoad until OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace KerbalDoom {
[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER)]
public sealed class DoomScenario : ScenarioModule {
    /// <summary>
    /// OnDestroy clears this only if it still refers to the object being destroyed, so a newer
    /// scenario's reference survives.
    /// </summary>
    public static DoomScenario Instance;
    public readonly Dictionary<string, MarineState> Marines = new Dictionary<string, MarineState>();
    public int BestWave; public int Wave; public bool Defending;
    public bool WavePending = true;        // a wave is due; survives save/load
    public string DefendedVessel = ""; // id of the vessel being defended
    public bool HasSettings; // True only when this save recorded explicit tuning.
    public long GlobalRevision;
    public float Sensitivity=2f, Movement=1f, WeaponSize=1f, ShipDamage=1f, SpawnInterval=35f, LandingGrace=30f; public int EncounterLimit=12;
    public bool Ambient = true;
    public ConfigNode ImportedMap;
    public override void OnAwake(){ base.OnAwake(); Instance=this; }
    /// <summary>
    /// Unknown names get a default MarineState that is stored at once, so callers never get null
    /// and the new entry is saved.
    /// </summary>
    public MarineState Marine(string name){ MarineState s; if(!Marines.TryGetValue(name,out s)){s=new MarineState(); Marines[name]=s;} return s; }
    public override void OnLoad(ConfigNode node){ base.OnLoad(node); Instance=this;
        // Each save remembers only its own tuning and encounter state; never one global profile.
        HasSettings=node.HasValue("sensitivity");
        long.TryParse(node.GetValue("globalRevision"),out GlobalRevision);
        ImportedMap=node.GetNode("DOOM_MAP")==null?null:node.GetNode("DOOM_MAP").CreateCopy();
        int.TryParse(node.GetValue("bestWave"),out BestWave); int.TryParse(node.GetValue("wave"),out Wave);
        // A failed parse leaves 0, then both values are clamped to 0..100000, so a saved wave of
        // -5 loads as 0.
        BestWave=Math.Max(0,Math.Min(100000,BestWave)); Wave=Math.Max(0,Math.Min(100000,Wave));
        bool.TryParse(node.GetValue("defending"),out Defending); DefendedVessel=node.GetValue("defendedVessel") ?? "";
        // WavePending keeps its default of true when the key is missing or unreadable, while
        // Defending falls to false.
        bool pending; if(bool.TryParse(node.GetValue("wavePending"),out pending)) WavePending=pending;
        Sensitivity=Read(node,"sensitivity",2f,.2f,6f); Movement=Read(node,"movement",1f,.5f,3f);
        WeaponSize=Read(node,"weaponSize",1f,.5f,1.5f); ShipDamage=Read(node,"shipDamage",1f,0f,3f);
        SpawnInterval=Read(node,"spawnInterval",35f,10f,120f);
        LandingGrace=Read(node,"landingGrace",30f,5f,120f);
        // The cast truncates, so a saved 12.9 loads as 12, after clamping to 1..40.
        EncounterLimit=(int)Read(node,"encounterLimit",12f,1f,40f);
        bool ambient; if(bool.TryParse(node.GetValue("ambient"),out ambient)) Ambient=ambient;
        // Cleared before rebuilding so marines from an earlier load don't carry into this save.
        Marines.Clear();
        foreach(ConfigNode m in node.GetNodes("MARINE")){ string name=m.GetValue("name"); if(string.IsNullOrEmpty(name)) continue;
            MarineState st=new MarineState{Health=(int)Read(m,"health",100f,1f,100f),Armor=(int)Read(m,"armor",0f,0f,200f),Weapon=(int)Read(m,"weapon",0f,0f,7f)};
            // Each of the four ammo slots is clamped to its own cap in DoomInventory.AmmoCaps.
            for(int i=0;i<4;i++) st.Ammo[i]=(int)Read(m,"ammo"+i,0f,0f,DoomInventory.AmmoCaps[i]);
            Marines[name]=st; } }
    static float Read(ConfigNode node,string key,float fallback,float min,float max){ return SaveRules.Read(node.GetValue(key),fallback,min,max); }
    public override void OnSave(ConfigNode node){
        // Must run first so the marine values of the scene being left are already in Marines when
        // they are written below.
        if(KerbalDoomAddon.Instance!=null) KerbalDoomAddon.Instance.SaveMarine(); // capture the scene being left
        base.OnSave(node);
        // Runs before ImportedMap is checked so the addon's current map is the one saved.
        if(KerbalDoomAddon.Instance!=null) KerbalDoomAddon.Instance.SaveImportedMap();
        if(ImportedMap!=null) node.AddNode(ImportedMap.CreateCopy());
        node.AddValue("globalRevision",GlobalRevision);
        node.AddValue("bestWave",BestWave); node.AddValue("wave",Wave); node.AddValue("defending",Defending); node.AddValue("defendedVessel",DefendedVessel); node.AddValue("wavePending",WavePending);
        node.AddValue("sensitivity",SaveRules.Format(Sensitivity)); node.AddValue("movement",SaveRules.Format(Movement));
        node.AddValue("weaponSize",SaveRules.Format(WeaponSize)); node.AddValue("shipDamage",SaveRules.Format(ShipDamage));
        node.AddValue("spawnInterval",SaveRules.Format(SpawnInterval)); node.AddValue("landingGrace",SaveRules.Format(LandingGrace));
        node.AddValue("encounterLimit",EncounterLimit); node.AddValue("ambient",Ambient);
        foreach(var kv in Marines){ ConfigNode m=node.AddNode("MARINE"); m.AddValue("name",kv.Key);
            m.AddValue("health",kv.Value.Health); m.AddValue("armor",kv.Value.Armor); m.AddValue("weapon",kv.Value.Weapon);
            for(int i=0;i<4;i++) m.AddValue("ammo"+i,kv.Value.Ammo[i]); }
    }
    void OnDestroy(){ if(Instance==this) Instance=null; }
}}
