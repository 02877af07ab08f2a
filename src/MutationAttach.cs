/*
 * Decides whether each spawned enemy body becomes a mutant, and if so adds the matching fusion
 * component, renames the body and records it. TryAttach is the entry point. Bodies that arrive
 * before the host's mutation settings are known go into a scene-scoped queue, and FlushPending
 * replays them later. Each mutation type keeps a RollState with its salt and the ids already
 * mutated in the current level and scene. GetMutationChance resets that state when the level or
 * scene changes. ShouldMutate rolls against the chance and then reserves slots in a per-level
 * budget shared by all types, so the level's mutant cap applies across every type together.
 * Wesley-catalogue bodies are checked first and, once recognised, never reach the vanilla type
 * checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Lorrato.MergedEnemyMod
{
    internal static class MutationAttach
    {
        /// <summary>
        /// One RollState per vanilla enemy type, each built with its own fixed salt. The salt is
        /// passed to MutationRules.Roll with the body's id, so different types roll differently for
        /// the same id. The Hunter state is shared by Deadeye and Ricochet, and the Tick state by
        /// Blood Bank and Power Leech.
        /// </summary>
        private static readonly RollState _boomday     = new RollState(2952908801u);
        private static readonly RollState _poltergeist = new RollState(1343741953u);
        private static readonly RollState _cleanup     = new RollState(3253338113u);
        private static readonly RollState _snatcher    = new RollState(1518075905u);
        private static readonly RollState _deathgaze   = new RollState(3735486465u);
        private static readonly RollState _deadeye     = new RollState(3735879681u);
        private static readonly RollState _trickster   = new RollState(2048655361u);
        private static readonly RollState _elsa        = new RollState(4271964161u);
        private static readonly RollState _bang        = new RollState(3131441153u);
        private static readonly RollState _animal      = new RollState(1627848705u);
        private static readonly RollState _duck        = new RollState(2717515777u);
        private static readonly RollState _tricycle    = new RollState(3188785153u);
        private static readonly RollState _tumbler     = new RollState(4054515713u);
        private static readonly RollState _runner      = new RollState(2932932609u);
        private static readonly RollState _bowtie      = new RollState(2963738625u);
        private static readonly RollState _slowWalker  = new RollState(4194398209u);
        private static readonly RollState _beamer      = new RollState(3390967809u);
        private static readonly RollState _spinny      = new RollState(3983409153u);
        private static readonly RollState _upscream    = new RollState(2924478465u);
        private static readonly RollState _tick        = new RollState(2969620481u);
        private static readonly RollState _valuableThrower = new RollState(2853240833u);
        private static readonly RollState _robe        = new RollState(2980839425u);
        private static readonly RollState _slowMouth   = new RollState(3222775297u);
        private static readonly RollState _headGrabber = new RollState(1324089345u);
        private static readonly RollState _headman     = new RollState(1319960577u);
        private static readonly RollState _heartHugger = new RollState(1319567361u);
        private static readonly RollState _oogly       = new RollState(12705793u);
        private static readonly RollState _shadow      = new RollState(1521287169u);
        private static readonly RollState _thinMan     = new RollState(2048524289u);
        /// <summary>
        /// Wesley roll states are created on first use in TryAttachWesley, one per
        /// WesleyMutationKind, using the salt from that kind's definition. They are never removed;
        /// GetMutationChance only clears their mutated-id sets when the level or scene changes.
        /// </summary>
        private static readonly Dictionary<WesleyMutationKind, RollState> _wesleyStates =
            new Dictionary<WesleyMutationKind, RollState>();
        /// <summary>
        /// Shared by all mutation types, so MaxMutantsPerLevel limits the total number of mutant
        /// bodies in a level, not the count per type. GetMutationChance and RemainingMutationSlots
        /// call BeginLevel with the current level and scene before it is used.
        /// </summary>
        private static readonly MutationBudget _budget = new MutationBudget();
        /// <summary>
        /// Scene handle for which the cap-reached message was last logged, so that message appears
        /// at most once per scene.
        /// </summary>
        private static int _capLoggedScene = int.MinValue;
        // Bodies seen before the host's mutation settings are known wait here and are
        // attached once the settings arrive, as long as the scene hasn't changed.
        private static readonly List<EnemyParent> _pending = new List<EnemyParent>();
        /// <summary>
        /// Instance ids of the queued bodies, used to keep a body from being queued twice while it
        /// waits.
        /// </summary>
        private static readonly HashSet<int> _pendingInstanceIds = new HashSet<int>();
        /// <summary>
        /// Scene the queue belongs to. int.MinValue marks an empty queue that is tied to no scene.
        /// </summary>
        private static int _pendingSceneHandle = int.MinValue;

        /// <summary>
        /// Called by TryAttach when the host settings are not yet available. The queue only holds
        /// bodies from the scene that is active right now.
        /// </summary>
        private static void QueuePending(EnemyParent parent)
        {
            int scene = SceneManager.GetActiveScene().handle;
            // A queue left over from another scene is dropped before the new body is added. For
            // example, if bodies were queued in one level and the host settings never came,
            // loading the next level discards them here.
            if (_pendingSceneHandle != scene)
            {
                ClearPending();
            }
            _pendingSceneHandle = scene;
            // HashSet.Add returns false for an id already present, so a body reported twice while
            // waiting is only attached once at flush time.
            if (_pendingInstanceIds.Add(parent.GetInstanceID()))
            {
                _pending.Add(parent);
            }
        }

        /// <summary>
        /// Empties both collections together so the list and the id set stay in step, and unties
        /// the queue from any scene.
        /// </summary>
        internal static void ClearPending()
        {
            _pending.Clear();
            _pendingInstanceIds.Clear();
            _pendingSceneHandle = int.MinValue;
        }

        /// <summary>
        /// Replays every queued body through TryAttach. It is meant to run once the host settings
        /// are available.
        /// </summary>
        internal static void FlushPending()
        {
            if (_pending.Count == 0) return;
            // If the scene changed since the bodies were queued, they belong to a level that is
            // gone, so they are discarded, not attached.
            if (_pendingSceneHandle != SceneManager.GetActiveScene().handle)
            {
                ClearPending();
                return;
            }
            // The list is copied and cleared before the loop because TryAttach can call
            // QueuePending again if the settings are still missing. Iterating the live list while
            // it is being changed would throw, and re-queued bodies then wait in a fresh queue.
            EnemyParent[] bodies = _pending.ToArray();
            ClearPending();
            foreach (EnemyParent body in bodies)
            {
                // Unity's overloaded null check also catches bodies destroyed while they were
                // queued.
                if (body != null) TryAttach(body);
            }
        }

        /// <summary>
        /// Tries the enemy types in a fixed order and acts on the first one found in the body's
        /// children, then returns. A body carrying components of two types is only judged as the
        /// earlier one. Most branches follow the same steps: get the chance, look up a prior
        /// mutation, check the type's enable flag and any existing fusion, roll, then add the
        /// fusion, rename the body and record its id.
        /// </summary>
        public static void TryAttach(EnemyParent parent)
        {
            try
            {
                if (parent == null) return;
                // Without host settings there is nothing to roll against, so the body is queued
                // and FlushPending retries it later.
                if (!MutationHostSync.TryGet(out MutationGenerationSettings mutationSettings))
                {
                    QueuePending(parent);
                    return;
                }
                // The id is computed once and used both for the prior-mutation lookup and, inside
                // ShouldMutate, for the roll and the budget entry.
                int id = EnemyId(parent);
                // A true result means the body is a Wesley enemy, handled or not, and must not
                // also be judged as a vanilla type.
                if (TryAttachWesley(parent, id)) return;
                EnemyBirthdayBoy bday = parent.GetComponentInChildren<EnemyBirthdayBoy>();
                if (bday != null)
                {
                    // GetMutationChance must run before the MutatedIds lookup on the next line. It
                    // is what clears ids left over from a previous level or scene, so the lookup
                    // only sees mutations from the current one.
                    float boomChance = GetMutationChance(_boomday);
                    // A body already recorded as mutated in this level and scene gets its fusion
                    // again without a new roll and without spending another budget slot, because
                    // the || below skips ShouldMutate.
                    bool previouslyBoomMutant = _boomday.MutatedIds.TryGetValue(id, out bool priorBoom) && priorBoom;
                    bool boomEnabled = Plugin.IsMutationEnabled("Boomday Boy");
                    // The fusion check stops a second fusion component from being added when
                    // TryAttach sees the same body again. A disabled mutation type leaves the body
                    // normal, even if it was recorded as mutated.
                    if (bday.GetComponent<BoomdayBoyFusion>() == null && boomEnabled)
                    {
                        // ShouldMutate is only reached on a new body. For it to return true, the
                        // roll must succeed and a budget slot must be free.
                        if (previouslyBoomMutant || ShouldMutate(parent, boomChance, _boomday.Salt))
                        {
                            bday.gameObject.AddComponent<BoomdayBoyFusion>();
                            SetMutationName(parent, "Boomday Boy");
                            _boomday.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[BoomdayBoy] A Birthday Boy became a Boomday Boy.");
                        }
                    }
                    // Returning here, even when no mutation happened, stops a Birthday Boy body
                    // from falling through to the later type checks.
                    return;
                }

                EnemyFloater mentalist = parent.GetComponentInChildren<EnemyFloater>();
                if (mentalist != null)
                {
                    float poltergeistChance = GetMutationChance(_poltergeist);
                    bool previouslyPoltergeist = _poltergeist.MutatedIds.TryGetValue(id, out bool priorPoltergeist) && priorPoltergeist;
                    bool poltergeistEnabled = Plugin.IsMutationEnabled("Poltergeist");
                    if (mentalist.GetComponent<PoltergeistFusion>() == null && poltergeistEnabled)
                    {
                        if (previouslyPoltergeist || ShouldMutate(parent, poltergeistChance, _poltergeist.Salt))
                        {
                            mentalist.gameObject.AddComponent<PoltergeistFusion>();
                            SetMutationName(parent, "Poltergeist");
                            _poltergeist.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Poltergeist] A Mentalist mutated into a Poltergeist.");
                        }
                    }
                    return;
                }

                EnemyBombThrower bomber = parent.GetComponentInChildren<EnemyBombThrower>();
                if (bomber != null)
                {
                    // The Cleanup Crew branch uses the same steps as the Birthday Boy one, with
                    // its own salt and enable flag.
                    float chance = GetMutationChance(_cleanup);
                    bool previouslyMutant = _cleanup.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool cleanupEnabled = Plugin.IsMutationEnabled("Meltdown Crew");
                    if (bomber.GetComponent<CleanupCrewFusion>() == null && cleanupEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _cleanup.Salt))
                        {
                            bomber.gameObject.AddComponent<CleanupCrewFusion>();
                            SetMutationName(parent, "Meltdown Crew");
                            _cleanup.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[MeltdownCrew] A Cleanup Crew mutated into a Meltdown Crew.");
                        }
                    }
                    return;
                }

                EnemyHidden hidden = parent.GetComponentInChildren<EnemyHidden>();
                if (hidden != null)
                {
                    float chance = GetMutationChance(_snatcher);
                    bool previouslyMutant = _snatcher.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool snatcherEnabled = Plugin.IsMutationEnabled("Snatcher");
                    if (hidden.GetComponent<SnatcherFusion>() == null && snatcherEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _snatcher.Salt))
                        {
                            hidden.gameObject.AddComponent<SnatcherFusion>();
                            SetMutationName(parent, "Snatcher");
                            _snatcher.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Snatcher] A Hidden mutated into a Snatcher.");
                        }
                    }
                    return;
                }

                EnemyCeilingEye peeper = parent.GetComponentInChildren<EnemyCeilingEye>();
                if (peeper != null)
                {
                    float chance = GetMutationChance(_deathgaze);
                    bool previouslyMutant = _deathgaze.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool deathgazeEnabled = Plugin.IsMutationEnabled("Deathgaze");
                    if (peeper.GetComponent<PeeperFusion>() == null && deathgazeEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _deathgaze.Salt))
                        {
                            peeper.gameObject.AddComponent<PeeperFusion>();
                            SetMutationName(parent, "Deathgaze");
                            _deathgaze.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Deathgaze] A Peeper mutated into a Deathgaze.");
                        }
                    }
                    return;
                }

                EnemyHunter hunter = parent.GetComponentInChildren<EnemyHunter>();
                if (hunter != null)
                {
                    float chance = GetMutationChance(_deadeye);
                    bool previouslyMutant = _deadeye.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool deadeyeEnabled = Plugin.IsMutationEnabled("Deadeye");
                    bool ricochetEnabled = Plugin.IsMutationEnabled("Ricochet");
                    // Huntsman bodies have two possible mutants but share one roll and one
                    // recorded id set. If either variant is enabled, the body can roll.
                    bool anyHunter = deadeyeEnabled || ricochetEnabled;
                    // Either fusion already present counts as mutated, so a Huntsman never gets
                    // both variants.
                    if (hunter.GetComponent<DeadeyeFusion>() == null &&
                        hunter.GetComponent<RicochetFusion>() == null && anyHunter)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _deadeye.Salt))
                        {
                            // The variant is picked only after the roll succeeds. A return value
                            // of 2 from HunterVariant means Ricochet; any other value gives
                            // Deadeye. The enable flags are passed in so the choice can respect
                            // which variants are allowed.
                            bool ricochet = MutationRules.HunterVariant(id, deadeyeEnabled, ricochetEnabled) == 2;
                            if (ricochet)
                            {
                                hunter.gameObject.AddComponent<RicochetFusion>();
                            }
                            else
                            {
                                hunter.gameObject.AddComponent<DeadeyeFusion>();
                            }
                            string name = ricochet ? "Ricochet" : "Deadeye";
                            SetMutationName(parent, name);
                            _deadeye.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[" + name + "] A Huntsman mutated into " + name + ".");
                        }
                    }
                    return;
                }

                // A group of four gnomes shares one roll, keyed on the group's first gnome,
                // and takes four slots of the level's mutant budget.
                EnemyGnome gnome = parent.GetComponentInChildren<EnemyGnome>();
                if (gnome != null)
                {
                    // Every gnome in a group resolves to the same anchor, so the group's roll,
                    // recorded id and budget entry are all keyed on one body.
                    EnemyParent anchor = GnomeGroupAnchor(gnome) ?? parent;
                    int anchorId = EnemyId(anchor);
                    float chance = GetMutationChance(_trickster);
                    // The prior-mutation lookup uses the anchor's id. Once the first gnome of a
                    // group has mutated, the other three find the anchor id recorded and take the
                    // fusion without rolling or spending budget again.
                    bool previouslyMutant = _trickster.MutatedIds.TryGetValue(anchorId, out bool prior) && prior;
                    bool tricksterEnabled = Plugin.IsMutationEnabled("Trickster");
                    if (gnome.GetComponent<TricksterFusion>() == null && tricksterEnabled)
                    {
                        // A budget cost of 4 reserves room for the whole group when its first
                        // gnome mutates. With a cap of 10 and 7 already used, for example, the
                        // group is refused and stays normal.
                        if (previouslyMutant || ShouldMutate(anchor, chance, _trickster.Salt, 4))
                        {
                            gnome.gameObject.AddComponent<TricksterFusion>();
                            // Each gnome's own body is renamed, while only the anchor's id goes
                            // into MutatedIds.
                            SetMutationName(parent, "Trickster");
                            _trickster.MutatedIds[anchorId] = true;
                            Plugin.Log.LogInfo("[Trickster] A four-Gnome group mutated into Tricksters.");
                        }
                    }
                    return;
                }

                EnemyBang banger = parent.GetComponentInChildren<EnemyBang>();
                if (banger != null)
                {
                    // A Banger spawned by a Big Bang's pack always mutates and is marked as a squad member.
                    bool squad = BangFusion.ConsumePackSpawn(parent.transform.position);
                    // A chance of 1 makes ShouldMutate skip the random roll. The body still needs
                    // a free budget slot, so a pack spawn at the cap stays a plain Banger.
                    float chance = squad ? 1f : GetMutationChance(_bang);
                    bool previouslyMutant = _bang.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    // Pack spawns ignore the Big Bang enable flag, so a mutated Big Bang's pack
                    // still mutates when Big Bang is disabled for natural spawns.
                    bool bangEnabled = squad || Plugin.IsMutationEnabled("Big Bang");
                    if (banger.GetComponent<BangFusion>() == null && bangEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _bang.Salt))
                        {
                            banger.gameObject.AddComponent<BangFusion>();
                            if (squad)
                            {
                                // The marker is added only to pack spawns, so the rest of the mod
                                // can tell them apart from a Big Bang that mutated on its own.
                                banger.gameObject.AddComponent<BangSquadMemberMarker>();
                            }
                            SetMutationName(parent, "Big Bang");
                            _bang.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[BigBang] A Banger mutated into a Big Bang" +
                                (squad ? " (squad member)" : "") + ".");
                        }
                    }
                    return;
                }

                EnemyAnimal pig = parent.GetComponentInChildren<EnemyAnimal>();
                if (pig != null)
                {
                    float chance = GetMutationChance(_animal);
                    bool previouslyMutant = _animal.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool gluttonEnabled = Plugin.IsMutationEnabled("Glutton");
                    if (pig.GetComponent<AnimalFusion>() == null && gluttonEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _animal.Salt))
                        {
                            pig.gameObject.AddComponent<AnimalFusion>();
                            SetMutationName(parent, "Glutton");
                            _animal.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Glutton] An Animal mutated into a Glutton.");
                        }
                    }
                    return;
                }

                EnemyDuck apex = parent.GetComponentInChildren<EnemyDuck>();
                if (apex != null)
                {
                    float chance = GetMutationChance(_duck);
                    bool previouslyMutant = _duck.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool alphaEnabled = Plugin.IsMutationEnabled("Alpha");
                    if (apex.GetComponent<DuckFusion>() == null && alphaEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _duck.Salt))
                        {
                            apex.gameObject.AddComponent<DuckFusion>();
                            SetMutationName(parent, "Alpha");
                            _duck.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Alpha] An Apex Predator mutated into an Alpha.");
                        }
                    }
                    return;
                }

                EnemyTricycle bella = parent.GetComponentInChildren<EnemyTricycle>();
                if (bella != null)
                {
                    float chance = GetMutationChance(_tricycle);
                    bool previouslyMutant = _tricycle.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool belladonnaEnabled = Plugin.IsMutationEnabled("Belladonna");
                    if (bella.GetComponent<TricycleFusion>() == null && belladonnaEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _tricycle.Salt))
                        {
                            bella.gameObject.AddComponent<TricycleFusion>();
                            SetMutationName(parent, "Belladonna");
                            _tricycle.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Belladonna] A Bella mutated into a Belladonna.");
                        }
                    }
                    return;
                }

                EnemyTumbler flambe = parent.GetComponentInChildren<EnemyTumbler>();
                if (flambe != null)
                {
                    float chance = GetMutationChance(_tumbler);
                    bool previouslyMutant = _tumbler.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool flambeEnabled = Plugin.IsMutationEnabled("Flambe");
                    if (flambe.GetComponent<TumblerFusion>() == null && flambeEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _tumbler.Salt))
                        {
                            flambe.gameObject.AddComponent<TumblerFusion>();
                            SetMutationName(parent, "Flambe");
                            _tumbler.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Flambe] A Chef mutated into a Flambe.");
                        }
                    }
                    return;
                }

                EnemyRunner redline = parent.GetComponentInChildren<EnemyRunner>();
                if (redline != null)
                {
                    float chance = GetMutationChance(_runner);
                    bool previouslyMutant = _runner.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool redlineEnabled = Plugin.IsMutationEnabled("Redline");
                    if (redline.GetComponent<RedlineFusion>() == null && redlineEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _runner.Salt))
                        {
                            redline.gameObject.AddComponent<RedlineFusion>();
                            SetMutationName(parent, "Redline");
                            _runner.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Redline] A Reaper mutated into a Redline.");
                        }
                    }
                    return;
                }

                EnemyBowtie singularity = parent.GetComponentInChildren<EnemyBowtie>();
                if (singularity != null)
                {
                    float chance = GetMutationChance(_bowtie);
                    bool previouslyMutant = _bowtie.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool singularityEnabled = Plugin.IsMutationEnabled("Singularity");
                    if (singularity.GetComponent<SingularityFusion>() == null && singularityEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _bowtie.Salt))
                        {
                            singularity.gameObject.AddComponent<SingularityFusion>();
                            SetMutationName(parent, "Singularity");
                            _bowtie.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Singularity] A Bowtie mutated into a Singularity.");
                        }
                    }
                    return;
                }

                EnemySlowWalker faultline = parent.GetComponentInChildren<EnemySlowWalker>();
                if (faultline != null)
                {
                    float chance = GetMutationChance(_slowWalker);
                    bool previouslyMutant = _slowWalker.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool faultlineEnabled = Plugin.IsMutationEnabled("Faultline");
                    if (faultline.GetComponent<FaultlineFusion>() == null && faultlineEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _slowWalker.Salt))
                        {
                            faultline.gameObject.AddComponent<FaultlineFusion>();
                            SetMutationName(parent, "Faultline");
                            _slowWalker.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Faultline] A Trudge mutated into a Faultline.");
                        }
                    }
                    return;
                }

                EnemyBeamer kaleidoscope = parent.GetComponentInChildren<EnemyBeamer>();
                if (kaleidoscope != null)
                {
                    float chance = GetMutationChance(_beamer);
                    bool previouslyMutant = _beamer.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool kaleidoscopeEnabled = Plugin.IsMutationEnabled("Kaleidoscope");
                    if (kaleidoscope.GetComponent<KaleidoscopeFusion>() == null && kaleidoscopeEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _beamer.Salt))
                        {
                            kaleidoscope.gameObject.AddComponent<KaleidoscopeFusion>();
                            SetMutationName(parent, "Kaleidoscope");
                            _beamer.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Kaleidoscope] A Clown mutated into a Kaleidoscope.");
                        }
                    }
                    return;
                }

                EnemySpinny houseEdge = parent.GetComponentInChildren<EnemySpinny>();
                if (houseEdge != null)
                {
                    float chance = GetMutationChance(_spinny);
                    bool previouslyMutant = _spinny.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool houseEdgeEnabled = Plugin.IsMutationEnabled("House Edge");
                    if (houseEdge.GetComponent<HouseEdgeFusion>() == null && houseEdgeEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _spinny.Salt))
                        {
                            houseEdge.gameObject.AddComponent<HouseEdgeFusion>();
                            SetMutationName(parent, "House Edge");
                            _spinny.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[HouseEdge] A Gambit mutated into the House Edge.");
                        }
                    }
                    return;
                }

                EnemyUpscream resonance = parent.GetComponentInChildren<EnemyUpscream>();
                if (resonance != null)
                {
                    float chance = GetMutationChance(_upscream);
                    bool previouslyMutant = _upscream.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool resonanceEnabled = Plugin.IsMutationEnabled("Resonance");
                    if (resonance.GetComponent<ResonanceFusion>() == null && resonanceEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _upscream.Salt))
                        {
                            resonance.gameObject.AddComponent<ResonanceFusion>();
                            SetMutationName(parent, "Resonance");
                            _upscream.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Resonance] An Upscream mutated into Resonance.");
                        }
                    }
                    return;
                }

                EnemyTick drainMutant = parent.GetComponentInChildren<EnemyTick>();
                if (drainMutant != null)
                {
                    float chance = GetMutationChance(_tick);
                    bool previouslyMutant = _tick.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool bankEnabled = Plugin.IsMutationEnabled("Blood Bank");
                    bool leechEnabled = Plugin.IsMutationEnabled("Power Leech");
                    bool anyTick = bankEnabled || leechEnabled;
                    // As with the Huntsman, both Tick variants share one roll state, and either
                    // existing fusion blocks a second one.
                    if (drainMutant.GetComponent<BloodBankFusion>() == null &&
                        drainMutant.GetComponent<PowerLeechFusion>() == null && anyTick)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _tick.Salt))
                        {
                            // A return value of 2 from TickVariant selects Power Leech; any other
                            // value gives Blood Bank.
                            bool powerLeech = MutationRules.TickVariant(id, bankEnabled, leechEnabled) == 2;
                            if (powerLeech)
                            {
                                drainMutant.gameObject.AddComponent<PowerLeechFusion>();
                            }
                            else
                            {
                                drainMutant.gameObject.AddComponent<BloodBankFusion>();
                            }
                            string name = powerLeech ? "Power Leech" : "Blood Bank";
                            SetMutationName(parent, name);
                            _tick.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[" + name + "] A Tick mutated into " + name + ".");
                        }
                    }
                    return;
                }

                EnemyValuableThrower railgun = parent.GetComponentInChildren<EnemyValuableThrower>();
                if (railgun != null)
                {
                    float chance = GetMutationChance(_valuableThrower);
                    bool previouslyMutant = _valuableThrower.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool railgunEnabled = Plugin.IsMutationEnabled("Railgun");
                    if (railgun.GetComponent<RailgunFusion>() == null && railgunEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _valuableThrower.Salt))
                        {
                            railgun.gameObject.AddComponent<RailgunFusion>();
                            SetMutationName(parent, "Railgun");
                            _valuableThrower.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Railgun] A Rugrat mutated into a Railgun.");
                        }
                    }
                    return;
                }

                EnemyRobe blackout = parent.GetComponentInChildren<EnemyRobe>();
                if (blackout != null)
                {
                    float chance = GetMutationChance(_robe);
                    bool previouslyMutant = _robe.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool blackoutEnabled = Plugin.IsMutationEnabled("Blackout");
                    if (blackout.GetComponent<BlackoutFusion>() == null && blackoutEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _robe.Salt))
                        {
                            blackout.gameObject.AddComponent<BlackoutFusion>();
                            SetMutationName(parent, "Blackout");
                            _robe.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Blackout] A Robe mutated into a Blackout.");
                        }
                    }
                    return;
                }

                EnemySlowMouth contagion = parent.GetComponentInChildren<EnemySlowMouth>();
                if (contagion != null)
                {
                    float chance = GetMutationChance(_slowMouth);
                    bool previouslyMutant = _slowMouth.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool contagionEnabled = Plugin.IsMutationEnabled("Contagion");
                    if (contagion.GetComponent<ContagionFusion>() == null && contagionEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _slowMouth.Salt))
                        {
                            contagion.gameObject.AddComponent<ContagionFusion>();
                            SetMutationName(parent, "Contagion");
                            _slowMouth.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Contagion] A Spewer mutated into Contagion.");
                        }
                    }
                    return;
                }

                EnemyHeadGrabber necroHead = parent.GetComponentInChildren<EnemyHeadGrabber>();
                if (necroHead != null)
                {
                    float chance = GetMutationChance(_headGrabber);
                    bool previouslyMutant = _headGrabber.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool necromancerEnabled = Plugin.IsMutationEnabled("Necromancer");
                    if (necroHead.GetComponent<NecromancerFusion>() == null && necromancerEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _headGrabber.Salt))
                        {
                            necroHead.gameObject.AddComponent<NecromancerFusion>();
                            SetMutationName(parent, "Necromancer");
                            _headGrabber.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Necromancer] A Head Grabber mutated into a Necromancer.");
                        }
                    }
                    return;
                }

                EnemyHeadController chatterjaw = parent.GetComponentInChildren<EnemyHeadController>();
                if (chatterjaw != null)
                {
                    float chance = GetMutationChance(_headman);
                    bool previouslyMutant = _headman.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool chatterjawEnabled = Plugin.IsMutationEnabled("Chatterjaw");
                    if (chatterjaw.GetComponent<ChatterjawFusion>() == null && chatterjawEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _headman.Salt))
                        {
                            chatterjaw.gameObject.AddComponent<ChatterjawFusion>();
                            SetMutationName(parent, "Chatterjaw");
                            _headman.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Chatterjaw] A Headman mutated into Chatterjaw.");
                        }
                    }
                    return;
                }

                EnemyHeartHugger heartbreak = parent.GetComponentInChildren<EnemyHeartHugger>();
                if (heartbreak != null)
                {
                    float chance = GetMutationChance(_heartHugger);
                    bool previouslyMutant = _heartHugger.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool heartbreakEnabled = Plugin.IsMutationEnabled("Heartbreak");
                    if (heartbreak.GetComponent<HeartbreakFusion>() == null && heartbreakEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _heartHugger.Salt))
                        {
                            heartbreak.gameObject.AddComponent<HeartbreakFusion>();
                            SetMutationName(parent, "Heartbreak");
                            _heartHugger.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Heartbreak] A Heart Hugger mutated into Heartbreak.");
                        }
                    }
                    return;
                }

                EnemyOogly deathlight = parent.GetComponentInChildren<EnemyOogly>();
                if (deathlight != null)
                {
                    float chance = GetMutationChance(_oogly);
                    bool previouslyMutant = _oogly.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool deathlightEnabled = Plugin.IsMutationEnabled("Deathlight");
                    if (deathlight.GetComponent<DeathlightFusion>() == null && deathlightEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _oogly.Salt))
                        {
                            deathlight.gameObject.AddComponent<DeathlightFusion>();
                            SetMutationName(parent, "Deathlight");
                            _oogly.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Deathlight] An Oogly mutated into a Deathlight.");
                        }
                    }
                    return;
                }

                EnemyShadow aftershock = parent.GetComponentInChildren<EnemyShadow>();
                if (aftershock != null)
                {
                    float chance = GetMutationChance(_shadow);
                    bool previouslyMutant = _shadow.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool aftershockEnabled = Plugin.IsMutationEnabled("Aftershock");
                    if (aftershock.GetComponent<AftershockFusion>() == null && aftershockEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _shadow.Salt))
                        {
                            aftershock.gameObject.AddComponent<AftershockFusion>();
                            SetMutationName(parent, "Aftershock");
                            _shadow.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Aftershock] A Loom mutated into an Aftershock.");
                        }
                    }
                    return;
                }

                EnemyThinMan parallax = parent.GetComponentInChildren<EnemyThinMan>();
                if (parallax != null)
                {
                    float chance = GetMutationChance(_thinMan);
                    bool previouslyMutant = _thinMan.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool parallaxEnabled = Plugin.IsMutationEnabled("Parallax");
                    if (parallax.GetComponent<ParallaxFusion>() == null && parallaxEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _thinMan.Salt))
                        {
                            parallax.gameObject.AddComponent<ParallaxFusion>();
                            SetMutationName(parent, "Parallax");
                            _thinMan.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Parallax] A Shadow Child mutated into a Parallax.");
                        }
                    }
                    return;
                }

                // The Elsa branch is the last type check, so it has no return. A body matching
                // none of the types reaches the end of the try block unchanged.
                EnemyElsa elsa = parent.GetComponentInChildren<EnemyElsa>();
                if (elsa != null)
                {
                    float chance = GetMutationChance(_elsa);
                    bool previouslyMutant = _elsa.MutatedIds.TryGetValue(id, out bool prior) && prior;
                    bool fenrirEnabled = Plugin.IsMutationEnabled("Fenrir");
                    if (elsa.GetComponent<ElsaFusion>() == null && fenrirEnabled)
                    {
                        if (previouslyMutant || ShouldMutate(parent, chance, _elsa.Salt))
                        {
                            elsa.gameObject.AddComponent<ElsaFusion>();
                            SetMutationName(parent, "Fenrir");
                            _elsa.MutatedIds[id] = true;
                            Plugin.Log.LogInfo("[Fenrir] An Elsa mutated into Fenrir.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with its full text and the body keeps whatever state it
                // had reached. Pending bodies and other enemies are not affected.
                Plugin.Log.LogError($"[Mutation] attach error: {e}");
            }
        }

        /// <summary>
        /// Returns false when the Wesley mod is absent, or the body has no Wesley definition, or it
        /// lacks the definition's required component. In those cases the vanilla checks run.
        /// Otherwise it returns true whether or not the body mutated.
        /// </summary>
        private static bool TryAttachWesley(EnemyParent parent, int id)
        {
            if (!OptionalModCompatibility.WesleyInstalled) return false;

            // The fusion is looked for on the root first and then in the children, inactive ones
            // included. A body that already has one is treated as handled, and nothing is rolled
            // again.
            WesleyMutationFusion existing = parent.GetComponent<WesleyMutationFusion>() ??
                parent.GetComponentInChildren<WesleyMutationFusion>(includeInactive: true);
            if (existing != null) return true;

            // A body only counts as a Wesley enemy if its name matches a catalogue definition and
            // a component of the required type is actually present. A renamed or partly built body
            // falls back to the vanilla path.
            if (!OptionalEnemyCatalog.TryGetWesleyDefinition(parent.enemyName, out WesleyMutationDefinition definition) ||
                !HasRuntimeComponent(parent, definition.RequiredComponentType))
            {
                return false;
            }

            // The roll state for a kind is created lazily the first time a body of that kind is
            // seen.
            if (!_wesleyStates.TryGetValue(definition.Kind, out RollState state))
            {
                state = new RollState(definition.Salt);
                _wesleyStates.Add(definition.Kind, state);
            }

            // Called before the prior-mutation lookup for the same reason as in the vanilla
            // branches: it clears ids from an earlier level or scene.
            float chance = GetMutationChance(state);
            bool previouslyMutant = state.MutatedIds.TryGetValue(id, out bool prior) && prior;
            bool enabled = Plugin.IsMutationEnabled(definition.MutantName);
            // The enable flag is checked first, so a disabled kind never rolls and never spends
            // budget. A previously mutated body re-attaches without a new roll.
            if (enabled && (previouslyMutant || ShouldMutate(parent, chance, state.Salt)))
            {
                // Unlike the vanilla fusions, this component goes on the parent's own GameObject,
                // and Initialize tells it which kind it is.
                WesleyMutationFusion fusion = parent.gameObject.AddComponent<WesleyMutationFusion>();
                fusion.Initialize(definition.Kind);
                SetMutationName(parent, definition.MutantName);
                state.MutatedIds[id] = true;
                Plugin.Log.LogInfo("[Wesley Mutations] A " + definition.BaseName + " mutated into " +
                    definition.MutantName + ".");
            }

            // Once identified as a Wesley body, no vanilla mutation is evaluated for it.
            return true;
        }

        /// <summary>
        /// Finds the component by comparing full type-name strings, with an ordinal comparison, so
        /// the type itself is never referenced here. Inactive children are included.
        /// </summary>
        private static bool HasRuntimeComponent(EnemyParent parent, string fullTypeName)
        {
            try
            {
                // Destroyed entries can appear in the returned array, hence the null check before
                // GetType.
                foreach (MonoBehaviour behaviour in parent.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour != null && string.Equals(behaviour.GetType().FullName, fullTypeName, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Returns false when no type name matches, and also when any exception occurs during
            // the search.
            return false;
        }

        // Renames the spawned instance and clears its cached localized name.
        private static void SetMutationName(EnemyParent parent, string name)
        {
            // Exceptions are swallowed so that a failed rename cannot stop TryAttach from
            // recording the body in MutatedIds on the next line.
            try
            {
                if (parent == null) return;
                parent.enemyName = name;
                parent.enemyNameLocalized = null;
            }
            catch { }
        }

        /// <summary>
        /// The director's list is read in consecutive blocks of four, and the first entry of a
        /// block is taken as the group's anchor.
        /// </summary>
        private static EnemyParent GnomeGroupAnchor(EnemyGnome gnome)
        {
            // Resolves to the first gnome of this gnome's group of four in the director's
            // list, falling back to the gnome's own parent.
            try
            {
                EnemyGnomeDirector director = EnemyGnomeDirector.instance;
                if (director?.gnomes == null)
                {
                    // Without a director or its list, the gnome acts as its own anchor. TryAttach
                    // then also falls back to the calling parent if this returns null.
                    return gnome.enemy?.GetComponentInParent<EnemyParent>();
                }
                // A gnome that is not in the director's list is its own anchor.
                int index = director.gnomes.IndexOf(gnome);
                if (index < 0)
                {
                    return gnome.enemy?.GetComponentInParent<EnemyParent>();
                }
                // Rounds the index down to a multiple of four. For example, index 6 gives 6 - 6 %
                // 4 = 4, and indexes 4 to 7 all share anchor 4. Index 3 gives 0.
                int groupStart = index - index % 4;
                // A missing anchor entry falls back to the gnome itself, so that gnome rolls on
                // its own id.
                if (groupStart >= director.gnomes.Count || director.gnomes[groupStart] == null)
                {
                    return gnome.enemy?.GetComponentInParent<EnemyParent>();
                }
                return director.gnomes[groupStart].enemy?.GetComponentInParent<EnemyParent>();
            }
            catch
            {
                return gnome.enemy?.GetComponentInParent<EnemyParent>();
            }
        }

        /// <summary>
        /// Returns this type's mutation chance for the current level, between 0 and 1. It also
        /// makes sure the shared budget and the given RollState belong to the current level and
        /// scene. Callers rely on that side effect before reading MutatedIds.
        /// </summary>
        private static float GetMutationChance(RollState state)
        {
            RunManager rm = RunManager.instance;
            // Outside a run the chance is 0, so ShouldMutate refuses. Only a body already recorded
            // as mutated could still take a fusion.
            if (rm == null) return 0f;
            // Current is read without a TryGet check. On the TryAttach path, the settings were
            // already confirmed there before any chance is asked for.
            MutationGenerationSettings settings = MutationHostSync.Current;
            // The level number counts from one. With 0 levels completed this is level 1, with 3
            // completed it is level 4.
            int level = rm.levelsCompleted + 1;
            int scene = SceneManager.GetActiveScene().handle;
            // BeginLevel runs on every chance request, so the budget follows the current level and
            // scene before ShouldMutate reserves anything.
            _budget.BeginLevel(level, scene);
            // A Level of -1 marks a state that has never been used. It just takes the current
            // level and scene, because its id set is still empty.
            if (state.Level == -1)
            {
                state.Level = level;
                state.SceneHandle = scene;
            }
            else if (level != state.Level || scene != state.SceneHandle)
            {
                // A new level, or the same level number in a reloaded scene, clears the recorded
                // ids. Ids from the old scene can be reused by new bodies and must not count as
                // prior mutants.
                state.Level = level;
                state.SceneHandle = scene;
                state.MutatedIds.Clear();
            }
            // SurgeInterval is handed to MutationRules both to decide surge levels and to compute
            // the normal chance.
            int interval = settings.SurgeInterval;
            if (MutationRules.IsSurge(level, interval))
            {
                // The surge message is logged once per level number.
                if (_surgeLoggedLevel != level)
                {
                    _surgeLoggedLevel = level;
                    Plugin.Log.LogInfo("[Mutation Surge] Level " + level + ": 100% mutation roll, subject to " +
                        "MaxMutantsPerLevel=" + settings.MaxMutantsPerLevel + " and DisabledMutants.");
                }
                // On surge levels every roll passes. The per-level cap and the per-type enable
                // flags are still checked elsewhere, as the log text says.
                return 1f;
            }
            // Non-surge levels get their chance from MutationRules, using the host's per-level
            // increase and maximum chance.
            return MutationRules.Chance(level, interval, settings.ChancePerLevel, settings.MaxChance);
        }

        /// <summary>
        /// Returns how many budget slots are left in the current level. It returns 0 outside a run
        /// or before the host settings are known, so callers see no room until then.
        /// </summary>
        internal static int RemainingMutationSlots()
        {
            RunManager rm = RunManager.instance;
            if (rm == null || !MutationHostSync.TryGet(out MutationGenerationSettings settings)) return 0;
            // Rolls the budget over to the current level and scene first, so a count from a
            // finished level is never reported.
            _budget.BeginLevel(rm.levelsCompleted + 1, SceneManager.GetActiveScene().handle);
            return _budget.Remaining(settings.MaxMutantsPerLevel);
        }

        /// <summary>
        /// Prefers the Photon view id, which identifies the body the same way on every client. A
        /// ViewID of 0 means no network id, so the local instance id is used. For example, a view
        /// id of 1001 gives 1001.
        /// </summary>
        private static int EnemyId(EnemyParent instance)
        {
            PhotonView pv = instance.photonView;
            if (pv != null && pv.ViewID != 0) return pv.ViewID;
            return instance.GetInstanceID();
        }

        /// <summary>
        /// Returns true only if the roll succeeds and the budget can take budgetCost more bodies
        /// under the host's cap. The id is computed the same way as in EnemyId, so the roll and the
        /// budget entry match the ids kept in MutatedIds.
        /// </summary>
        private static bool ShouldMutate(EnemyParent instance, float chance, uint typeSalt, int budgetCost = 1)
        {
            // A chance of 0 or below returns before any roll or budget use.
            if (chance <= 0f) return false;
            PhotonView pv = instance.photonView;
            int id = pv != null && pv.ViewID != 0 ? pv.ViewID : instance.GetInstanceID();
            // At a chance of 1 or more the roll is fixed at 0, and 0 < chance always fires.
            // Otherwise MutationRules.Roll takes the body's id and the type's salt.
            float roll = chance >= 1f ? 0f : MutationRules.Roll(id, typeSalt);
            bool fires = roll < chance;
            // Diagnostic lines are logged only for the first 12 real rolls in the process. Certain
            // rolls, where the chance is 1 or more, are not counted.
            if (_mutDiag < 12 && chance < 1f)
            {
                _mutDiag++;
                Plugin.Log.LogInfo("[MutChance] " + instance.enemyName + " viewID=" +
                    (pv != null ? pv.ViewID : -1) + " instId=" + instance.GetInstanceID() +
                    " chance=" + chance.ToString("F3") + " roll=" + roll.ToString("F3") + " -> " + fires);
            }
            if (!fires) return false;
            // The cap comes from the host's settings, so every player applies the same limit.
            int maxMutants = MutationHostSync.Current.MaxMutantsPerLevel;
            // The reservation is keyed on the id and costs budgetCost slots. Gnome groups pass 4
            // here and every other type passes 1.
            if (_budget.TryReserve(id, budgetCost, maxMutants)) return true;
            int scene = SceneManager.GetActiveScene().handle;
            // A body refused by the cap stays normal. The cap message is logged only once per
            // scene, even though many bodies can hit it.
            if (_capLoggedScene != scene)
            {
                _capLoggedScene = scene;
                Plugin.Log.LogInfo("[Mutation] Level mutant cap reached (" + _budget.Used + "/" +
                    maxMutants + " bodies); later eligible enemies stay normal.");
            }
            return false;
        }

        // Per mutation type: its salt and the ids already mutated in the current level and scene.
        private sealed class RollState
        {
            /// <summary>
            /// Fixed at construction and passed to every roll for this type.
            /// </summary>
            internal readonly uint Salt;
            /// <summary>
            /// Maps body ids to true once mutated in the current level and scene. TryAttach and
            /// TryAttachWesley only ever store true, and GetMutationChance clears it when the level
            /// or scene changes.
            /// </summary>
            internal readonly Dictionary<int, bool> MutatedIds = new Dictionary<int, bool>();
            /// <summary>
            /// -1 means the state has not been used yet. GetMutationChance then adopts the current
            /// level without clearing anything.
            /// </summary>
            internal int Level = -1;
            /// <summary>
            /// Scene handle paired with Level, so reloading a scene at the same level number still
            /// counts as a change.
            /// </summary>
            internal int SceneHandle = int.MinValue;

            internal RollState(uint salt) { Salt = salt; }
        }

        /// <summary>
        /// Number of diagnostic roll lines logged so far. ShouldMutate stops logging at 12, and
        /// this counter is never reset here.
        /// </summary>
        private static int _mutDiag;
        /// <summary>
        /// Last level number for which the surge message was logged, and -1 before any surge.
        /// </summary>
        private static int _surgeLoggedLevel = -1;
    }
}
