/*
 * Runs two reworked enemy attacks on a pattern where the host decides in Update and calls Send,
 * and Receive applies each message kind to build or clear effects. The Poltergeist picks up to
 * three loose physics objects near a visible player, or three phantom spots when none qualify.
 * Each becomes a PossessedRam that hovers, then flies past the player and hurts anyone it sweeps
 * through. Trickster gnomes in the same block of four director slots stack into a tower under
 * their lowest-id member, and that leader fires a wind-up line strike. The Harmony prefixes switch
 * off the native gnome, floater and hurt-collider behaviour that would fight these reworks.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using Photon.Pun; using UnityEngine; using UnityEngine.AI; using Object = UnityEngine.Object;
namespace Lorrato.MergedEnemyMod
{
    public sealed class PoltergeistFusion:ReworkedMutation
    {
        internal static readonly Color AuraColor=new Color(0.65f,0.15f,1f);
        /// <summary>
        /// _next is the ReworkAccess.Now time of the next allowed attack; _possessing mirrors
        /// whether the last received message was kind 1, so death or stun sends one kind-2 cancel.
        /// </summary>
        double _next; bool _possessing;
        /// <summary>
        /// Used only offline, where PhotonView.Find cannot resolve ids: Update maps each chosen id
        /// to its object and Receive looks it up again.
        /// </summary>
        readonly Dictionary<int,PhysGrabObject> _localObjects=new Dictionary<int,PhysGrabObject>();
        internal readonly ReworkHitGate HitGate=new ReworkHitGate();
        void Awake(){Setup(AuraColor);}
        protected override void Update()
        {
            base.Update(); if(!Host)return;
            if(!Living||Stunned){if(_possessing){Send(2);_next=ReworkAccess.Now+3;}return;}
            if(ReworkAccess.Now<_next)return;
            // Needs a player within 18 units and an unblocked line from one unit above the
            // Poltergeist to that player's chest.
            PlayerAvatar target=FusionShared.NearestPlayer(transform.position,18); if(target==null||!ReworkAccess.Clear(transform.position+Vector3.up,ReworkAccess.Chest(target),Root))return;
            List<PhysGrabObject> found=FusionShared.PhysObjectsInRadius(transform.position,12);
            _localObjects.Clear();
            // Sorting nearest first means the loop below keeps the three closest objects that pass
            // the filters.
            found.Sort((left,right)=>(left.transform.position-transform.position).sqrMagnitude.CompareTo(
                (right.transform.position-transform.position).sqrMagnitude));
            List<int> ids=new List<int>();List<Vector3> points=new List<Vector3>();
            // Rejects player parts, death heads, enemies, guns, melee weapons, anything named like
            // a cart or vehicle, kinematic bodies and objects hidden from the Poltergeist.
            foreach(PhysGrabObject item in found)if(item.GetComponentInParent<PlayerDeathHead>()==null&&item.GetComponentInParent<PlayerAvatar>()==null&&item.GetComponentInParent<PlayerTumble>()==null&&item.GetComponentInParent<EnemyParent>()==null&&!ReworkAccess.Read(item,"isGun",false)&&!ReworkAccess.Read(item,"isMelee",false)&&!item.name.ToLowerInvariant().Contains("cart")&&!item.name.ToLowerInvariant().Contains("vehicle")&&!item.rb.isKinematic&&ReworkAccess.Clear(transform.position+Vector3.up,item.transform.position,Root))
            {
                PhotonView photonView=item.GetComponent<PhotonView>();
                int id=ReworkRules.ObjectId(SemiFunc.IsMultiplayer(),
                    photonView!=null?photonView.ViewID:0,item.GetInstanceID());
                // An id of 0 is reserved for phantom rams, so an object that maps to 0 is skipped.
                if(id==0)continue;
                if(!SemiFunc.IsMultiplayer())_localObjects[id]=item;
                ids.Add(id);points.Add(item.rb.position);if(ids.Count==3)break;
            }
            // The fallback places three phantom spots half a unit above the floor at -0.9, 0 and
            // +0.9 along transform.right, each with id 0.
            if(ids.Count==0)for(int index=0;index<3;index++){ids.Add(0);points.Add(ReworkAccess.Floor(transform.position+transform.right*(index-1)*.9f)+Vector3.up*.5f);}
            // The target chest is always the last point, which Receive checks with points.Length
            // == ids.Length + 1.
            points.Add(ReworkAccess.Chest(target));
            Send(1,points.ToArray(),ids.ToArray());_next=ReworkAccess.Now+6.5;
        }
        protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
        {
            // Every message first clears old rams and the per-player hit record, so a kind-2
            // message only cancels.
            ClearEffects();_possessing=kind==1;HitGate.Clear();
            if(kind!=1||ids.Length>3||points.Length!=ids.Length+1)return;
            for(int index=0;index<ids.Length;index++)
            {
                PhysGrabObject item=null;
                if(ids[index]!=0)
                {
                    if(SemiFunc.IsMultiplayer())item=PhotonView.Find(ids[index])?.GetComponent<PhysGrabObject>();
                    else _localObjects.TryGetValue(ids[index],out item);
                }
                // A nonzero id whose object can no longer be found spawns nothing, while id 0
                // spawns a phantom ram.
                if(ids[index]==0||item!=null)Effect<PossessedRam>("Poltergeist possessed ram").Initialize(this,item,points[index],points[points.Length-1],time);
            }
        }
        protected override void OnDisable(){base.OnDisable();_possessing=false;_localObjects.Clear();}
        }

public sealed class PossessedRam:MonoBehaviour
{
    PoltergeistFusion _source;PhysGrabObject _item;bool _physical;Vector3 _origin,_destination,_previous;double _time;LineRenderer _tether;GameObject _ghost;
    /// <summary>
    /// Flight runs level from start toward the target for min(16, distance + 2), clipped by cover;
    /// a target 5 units away gives 7, one 20 away gives 16.
    /// </summary>
    internal void Initialize(PoltergeistFusion source,PhysGrabObject item,Vector3 start,Vector3 target,double time){_source=source;_item=item;_physical=item!=null;_origin=_previous=start;_time=time;Vector3 outward=target-start;outward.y=0;_destination=FusionShared.ClipToDefaultCover(start,outward.normalized,Mathf.Min(16,outward.magnitude+2),source.Root,.15f,.18f);_tether=ReworkVisual.Line(transform,PoltergeistFusion.AuraColor,.07f,source.transform.position,start);ReworkVisual.Line(transform,PoltergeistFusion.AuraColor,.08f,start,_destination);if(item==null)_ghost=ReworkVisual.Shape(transform,PrimitiveType.Cube,start,Vector3.one*.65f,PoltergeistFusion.AuraColor);}
    void Update()
    {
        // A real ram ends once its object is destroyed or grabbed by a player.
        if(_source==null||!_source.Living||_source.Stunned||_physical&&(_item==null||_item.grabbed)){Destroy(gameObject);return;}
        // A phantom holds at its origin for 1.1 seconds, then lerps to the destination over 1.5
        // seconds; at age 1.85 it is halfway.
        float age=(float)(ReworkAccess.Now-_time);Vector3 current=_item!=null?_item.rb.position:Vector3.Lerp(_origin,_destination,Mathf.Clamp01((age-1.1f)/1.5f));if(_ghost!=null)_ghost.transform.position=current;
        _tether.SetPosition(0,_source.transform.position+Vector3.up);_tether.SetPosition(1,current);
        // Only the host steers the real object: the desired velocity is seven times the remaining
        // offset, capped at 2 while hovering 0.3 above the origin and 12 afterwards. For example,
        // 3 units away gives 21, capped to 12, and the velocity error is applied at twelve times
        // its size.
        if(_source.Host&&_item!=null){_item.OverrideZeroGravity(.15f);FusionShared.BoostThrownImpact(_item,0,.15f);Vector3 desired=Vector3.ClampMagnitude(((age<1.1f?_origin+Vector3.up*.3f:_destination)-current)*7,age<1.1f?2:12);_item.rb.AddForce((desired-_item.rb.velocity)*12,ForceMode.Acceleration);}
        // The hit test uses the segment from last frame's position to this one, so a fast ram
        // cannot jump over a player. Each player is hit at most once per 0.8 seconds through the
        // Poltergeist's shared gate.
        if(age>=1.1f)foreach(PlayerAvatar player in FusionShared.AllPlayers())if(ReworkAccess.Alive(player)&&FusionShared.IsLocalPlayer(player)&&FusionShared.DistanceToSegment(ReworkAccess.Chest(player),_previous,current)<=1.05f&&ReworkAccess.Clear(current,ReworkAccess.Chest(player),_source.Root)&&_source.HitGate.Take(ReworkAccess.PlayerId(player),ReworkAccess.Now,.8))
        {FusionShared.HurtOwnedPlayer(player,50,current,_source.Enemy);ReworkAccess.Impulse(player,(current-_origin).normalized*4+Vector3.up*2);}
        _previous=current;if(age>3.2f)Destroy(gameObject);
    }
}
public sealed class TricksterFusion:ReworkedMutation
    {
        internal static readonly Color AuraColor=new Color(.6f,.3f,.9f);
        EnemyGnome _gnome;
        TricksterFusion _leader;readonly List<TricksterFusion> _members=new List<TricksterFusion>();
        /// <summary>
        /// _hpAtAssembly is the health at assembly time; a base gnome that drops below it collapses
        /// the tower.
        /// </summary>
        int _level;double _next=1;int _hpAtAssembly;Vector3 _strikeOrigin,_strikeEnd;readonly ReworkWindup _strike=new ReworkWindup();LineRenderer _strikeTell;
        /// <summary>
        /// Raises every native hurt collider to at least 50 player damage and delays the first
        /// tower check by two seconds.
        /// </summary>
        internal bool InTower=>_leader!=null;void Awake(){_gnome=GetComponent<EnemyGnome>();Setup(AuraColor);foreach(HurtCollider collider in Root.GetComponentsInChildren<HurtCollider>(true))collider.playerDamage=Mathf.Max(collider.playerDamage,50);_next=ReworkAccess.Now+2;}
        /// <summary>
        /// Ordering by this id lets every peer agree on the same leader, and offline lookups match
        /// against it.
        /// </summary>
        int StableId=>View!=null&&View.ViewID!=0?View.ViewID:GetInstanceID();
        List<TricksterFusion> Group(bool eligible=true)
        {
            // Groups are blocks of four director slots; for example, index 6 gives first 4 and
            // covers slots 4 to 7.
            List<TricksterFusion> members=new List<TricksterFusion>();EnemyGnomeDirector director=EnemyGnomeDirector.instance;if(director?.gnomes==null)return members;int index=director.gnomes.IndexOf(_gnome);if(index<0)return members;int first=index-index%4;
            for(int slot=first;slot<Mathf.Min(first+4,director.gnomes.Count);slot++){TricksterFusion member=director.gnomes[slot]?.GetComponent<TricksterFusion>();if(member!=null&&(!eligible||(member.Living&&!member.Stunned&&member.Body?.rb!=null)))members.Add(member);}
            members.Sort((left,right)=>left.StableId.CompareTo(right.StableId));return members;
        }
        protected override void Update()
        {
            // Pending strikes are cancelled on every peer, but only the host goes on to make
            // decisions.
            base.Update();if(_strike.Pending&&(!Living||Stunned||!InTower))CancelStrike();if(!Host)return;
            if(_leader!=null)
            {
                // The leader is also its own _leader, so this check covers the base too: death,
                // stun, a grab, or the base losing health since assembly collapses the tower.
                if(!Living||Stunned||Body!=null&&Body.grabbed||_level==0&&Health!=null&&FusionShared.GetHealthCurrent(Health)<_hpAtAssembly){_leader.Collapse();return;}
                if(_leader!=this)return;foreach(TricksterFusion member in _members)if(member==null||!member.Living||member.Stunned||member.Body!=null&&member.Body.grabbed){Collapse();return;}
                // When the wind-up begun by kind 3 reports ready, kind 4 resolves the hit.
                if(_strike.Ready(ReworkAccess.Now))Send(4);PlayerAvatar target=FusionShared.NearestPlayer(transform.position,12);if(target==null||ReworkAccess.Now<_next||_strike.Pending)return;
                // The strike origin rises 0.7 per member up to 2.4; three members give 2.1. The
                // chest must lie within 6 units (36 squared) and in clear view.
                Vector3 origin=transform.position+Vector3.up*Mathf.Min(2.4f,_members.Count*.7f),head=ReworkAccess.Chest(target);if((head-origin).sqrMagnitude>36||!ReworkAccess.Clear(origin,head,Root))return;
                Send(3,new[]{origin,head});_next=ReworkAccess.Now+2.6f;return;
            }
            if(ReworkAccess.Now<_next||!Living||Stunned)return;
            // Outside a tower this runs once per second, and only the lowest-id eligible group
            // member with a player within 10 units may assemble.
            _next=ReworkAccess.Now+1;List<TricksterFusion> group=Group();if(group.Count<2||group[0]!=this)return;if(FusionShared.NearestPlayer(transform.position,10)==null)return;
            group.RemoveAll(member=>(member.transform.position-transform.position).sqrMagnitude>25||member.InTower||!ReworkAccess.Clear(transform.position+Vector3.up*.4f,member.transform.position+Vector3.up*.4f,Root));
            // Headroom comes from an upward ray of up to 4 units, and fewer than two levels means
            // no tower.
            int levels=ReworkRules.TowerLevels(Physics.Raycast(transform.position+Vector3.up*.1f,Vector3.up,out RaycastHit hit,4,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)?hit.distance:4,group.Count);
            // The ids follow group order, so this gnome comes first and becomes level 0, the base.
            if(levels<2)return;int[] ids=new int[levels];for(int index=0;index<levels;index++)ids[index]=group[index].StableId;Send(1,null,ids);
        }
        void FixedUpdate()
        {
            if(!Host||_leader==null||Body?.rb==null||Enemy==null||!Living||Stunned)return;
            if(_level==0)return;
            // Riders are held kinematic 0.7 per level above the base (level 2 sits 1.4 up). A
            // blocked slot or ceiling collapses the tower.
            FusionShared.FreezeAgent(Enemy);Body.OverrideKinematic(.15f);Vector3 target=_leader.Body.rb.position+Vector3.up*(_level*.7f);if(Physics.CheckSphere(target,.32f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)||Physics.SphereCast(_leader.Body.rb.position,.32f,Vector3.up,out RaycastHit roof,_level*.7f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)){_leader.Collapse();return;}
            Body.rb.MovePosition(target);transform.position=target;
        }
        /// <summary>
        /// Collapse requests are forwarded to the leader, and only the host sends the kind-2
        /// message.
        /// </summary>
        internal void Collapse(){if(_leader!=null&&_leader!=this){_leader.Collapse();return;}if(Host&&_members.Count>0)Send(2);}
        protected override void Receive(int kind,Vector3[] points,int[] ids,double time,float value)
        {
            // Levels are assigned in the order ids resolve, so an id that cannot be found is
            // skipped and the rest close the gap.
            if(kind==1){_members.Clear();foreach(int id in ids){TricksterFusion member=null;if(SemiFunc.IsMultiplayer())member=PhotonView.Find(id)?.GetComponent<TricksterFusion>();else foreach(TricksterFusion candidate in Group(false))if(candidate.StableId==id){member=candidate;break;}if(member==null)continue;member._leader=this;member._level=_members.Count;member._next=time+1;member._hpAtAssembly=member.Health!=null?FusionShared.GetHealthCurrent(member.Health):0;_members.Add(member);}_next=time+1;}
            // The leader's spot is snapped to a NavMesh point within 1 unit. Freed gnomes wait 6
            // seconds, and on the host the living ones are sent to MoveBack toward that spot.
            if(kind==2){Vector3 safe=transform.position;if(NavMesh.SamplePosition(safe,out NavMeshHit hit,1,-1))safe=hit.position;foreach(TricksterFusion member in _members)if(member!=null){member._leader=null;member._next=time+6;member.CancelStrike();member.ClearEffects();if(Host&&member.Living&&!member.Stunned){ReworkAccess.Write(member._gnome,"moveBackPosition",safe);member._gnome.UpdateState(EnemyGnome.State.MoveBack);}}_members.Clear();}
            // A new strike replaces any pending one and shows a 0.75-second tell line inside its
            // own effect object.
            if(kind==3&&points.Length==2){CancelStrike();_strikeOrigin=points[0];_strikeEnd=points[1];_strike.Begin(time,.75);_strikeTell=ReworkVisual.Line(Effect<ReworkMaterial>("Trickster tower strike").transform,AuraColor,.16f,_strikeOrigin,_strikeEnd);ReworkVisual.Sound(_gnome,"soundImpactHeavy",_strikeOrigin);}
            if(kind==4&&_strike.Resolve())
            {
                // Hurts the local player whose chest is within 1.2 of the strike line and visible
                // from its origin.
                foreach(PlayerAvatar player in FusionShared.AllPlayers())if(ReworkAccess.Alive(player)&&FusionShared.IsLocalPlayer(player)&&FusionShared.DistanceToSegment(ReworkAccess.Chest(player),_strikeOrigin,_strikeEnd)<=1.2f&&ReworkAccess.Clear(_strikeOrigin,ReworkAccess.Chest(player),Root))FusionShared.HurtOwnedPlayer(player,ReworkRules.TowerDamage,_strikeOrigin,Enemy);
                ReworkVisual.Burst(_strikeEnd,AuraColor,1.5f);CancelStrike();
            }
        }
        /// <summary>
        /// The tell line's parent is the effect object made for kind 3, so destroying it removes
        /// the whole tell.
        /// </summary>
        void CancelStrike(){_strike.Resolve();if(_strikeTell!=null)Destroy(_strikeTell.transform.parent.gameObject);_strikeTell=null;}
        internal bool Rider=>InTower&&_level>0;
        /// <summary>
        /// The host collapses first so that peers receive kind 2 before this gnome's state is
        /// cleared.
        /// </summary>
        protected override void OnDisable(){if(Host)Collapse();base.OnDisable();_leader=null;CancelStrike();}
    }
    /// <summary>
    /// Riders skip native gnome Update and FixedUpdate so that native movement does not fight the
    /// kinematic stacking.
    /// </summary>
    [HarmonyPatch(typeof(EnemyGnome),"Update")]static class TricksterRiderPatch{static bool Prefix(EnemyGnome __instance)=>__instance.GetComponent<TricksterFusion>()?.Rider!=true;}
    [HarmonyPatch(typeof(EnemyGnome),"FixedUpdate")]static class TricksterRiderForcePatch{static bool Prefix(EnemyGnome __instance)=>__instance.GetComponent<TricksterFusion>()?.Rider!=true;}
    /// <summary>
    /// Poltergeists skip the native floater attack, since PossessedRam replaces it.
    /// </summary>
    [HarmonyPatch(typeof(FloaterAttackLogic),"StateMachine")]static class PoltergeistNativeAttackPatch{static bool Prefix(FloaterAttackLogic __instance)=>__instance.controller==null||__instance.controller.GetComponent<PoltergeistFusion>()==null;}
    [HarmonyPatch(typeof(FloaterAttackLogic),"FixedUpdate")]static class PoltergeistNativeForcePatch{static bool Prefix(FloaterAttackLogic __instance)=>__instance.controller==null||__instance.controller.GetComponent<PoltergeistFusion>()==null;}
    /// <summary>
    /// Gnomes in a tower deal no native contact damage; only the tower strike hurts players.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider),"PlayerHurt")]static class TowerNativeHitPatch{static bool Prefix(HurtCollider __instance)=>ReworkAccess.Find<TricksterFusion>(__instance.enemyHost!=null?(Component)__instance.enemyHost:__instance)?.InTower!=true;}
}
