/*
 * Chooses one target per scan from every live combat unit and destructible structure. Each
 * candidate is scored with AutopilotPolicy.TargetScore plus the bonuses and penalties set by the
 * public preference fields, and the winner's aim point, line-of-fire flag, distance, objective
 * role and a smoothed velocity are recorded. Scan is the entry point: it clears the previous
 * choice, walks units and then structures, and lets the best structure replace the best unit only
 * when it outscores it or an objective structure is in range. The static Try helpers cast rays
 * from the weapon aim ray toward renderer bounds and accept a point only when the first hit
 * belongs to the intended target. Successive Scan calls share _last, _previous and _stamp, so
 * velocity builds up only while the same target stays chosen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2.Autopilot
{
    /// <summary>
    /// Picks the autopilot's current unit or structure target and tests
    /// whether the mech has a clear line of fire to it.
    /// </summary>
    public sealed class AutopilotSensors
    {
        /// <summary>
        /// Scan result; after Scan, Unit and Structure are never both set, because choosing either
        /// one clears the other.
        /// </summary>
        public Mw2MechCombat Unit;
        public Mw2Destructible Structure;
        /// <summary>
        /// Whether the recorded Point has a line of fire, taken from the winning candidate and
        /// possibly revised by the structure aim step at the end of Scan.
        /// </summary>
        public bool Clear;
        /// <summary>
        /// For a unit, the point kept from the unit loop (model centre, head, visual or section
        /// point); for a structure, its centre unless a ray test produced a hit point.
        /// </summary>
        public Vector3 Point;
        /// <summary>
        /// Units per second, blended halfway toward each new sample; zero whenever the target
        /// changes, the line is blocked or there is no target.
        /// </summary>
        public Vector3 ObservedVelocity;
        public float Distance;
        /// <summary>
        /// Both set at the end of Scan from the objectives; a visually chosen target is forced to
        /// not-inspect and attackable.
        /// </summary>
        public bool InspectTarget;
        public bool Attackable;

        /// <summary>
        /// Also accept units the pilot cannot select, provided one of their
        /// rendered parts gives a clear ray from the weapons.
        /// </summary>
        public bool AllowVisualUnits;

        /// <summary>The selected unit came through the visual path.</summary>
        public bool ManualVisual;
        /// <summary>
        /// Switches structure aiming to the weapon-ray nearest-point mode, uses structure weapon
        /// ranges and, with PreferFiringAngles, penalises units far from the defended points.
        /// </summary>
        public bool PrioritizeDefense;
        /// <summary>
        /// Valid sections are 0 to 7; when set, a unit's clear flag is replaced by the section ray
        /// result.
        /// </summary>
        public int AimSection = -1;
        public bool PreferVisibleHead;
        public bool PreferMandatoryStructures;
        /// <summary>
        /// Case-insensitive substring; it only skips units that are not inspect or destroy
        /// objectives.
        /// </summary>
        public string AvoidUnitName;
        public string PreferredTargetName;
        /// <summary>
        /// A unit with this gamepiece index gets +2000, more than any other single bonus.
        /// </summary>
        public int PreferredGamepiece = -1;
        public int[] AvoidGamepieces = Array.Empty<int>();
        public bool PreferFiringAngles;
        /// <summary>
        /// Case-insensitive substrings that let structures be picked through TryManualStructure
        /// even when not otherwise eligible.
        /// </summary>
        public string[] ManualStructureNames = Array.Empty<string>();

        /// <summary>
        /// Target seen on the previous Scan, its movement point and the time, used to sample
        /// velocity.
        /// </summary>
        private Component _last;
        private Vector3 _previous;
        private float _stamp;

        /// <summary>
        /// True when any non-empty caption occurs in the name, ignoring case; a null name is
        /// treated as empty and an empty list matches nothing.
        /// </summary>
        private bool ManualCaption(string name)
        {
            return Array.Exists(ManualStructureNames, caption =>
                !string.IsNullOrEmpty(caption) &&
                (name ?? "").IndexOf(caption, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Ray-test a structure through each renderer's centre and nearest
        /// bounds point, and report the surface point that was hit.
        /// </summary>
        internal static bool TryManualStructure(Mw2MechCombat self,
            Mw2Destructible target, out Vector3 point)
        {
            // Rejects null, destroyed or 0x800-flagged structures before casting any ray.
            point = Vector3.zero;
            if (target == null || target.Destroyed || (target.Flags & 0x800) != 0)
                return false;
            self.WeaponAimRay(self.GetComponent<Mw2TorsoTwist>(),
                out Vector3 from, out Vector3 forward);
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Bounds bounds = renderer.bounds;
                // Per renderer the centre is tried first, then the bounds point closest to the
                // weapon origin.
                Vector3[] candidates =
                {
                    bounds.center,
                    bounds.ClosestPoint(from),
                };
                foreach (Vector3 candidate in candidates)
                {
                    Vector3 offset = candidate - from;
                    float distance = offset.magnitude;
                    // Points closer than 0.01 or farther than 1750 units are not tested.
                    if (distance < 0.01f || distance > 1750f) continue;
                    // The candidate must lie inside a cone around the weapon forward direction;
                    // points behind or too far off-axis are skipped.
                    if (Vector3.Dot(forward, offset / distance) < 0.34202015f) continue;
                    // The ray runs 0.5 past the candidate so a surface at the candidate is
                    // reached; only a first hit whose parent destructible is the target counts.
                    if (!self.FirstHit(from, offset / distance, distance + 0.5f,
                        out Mw2ShotHit hit) || hit.collider == null ||
                        hit.collider.GetComponentInParent<Mw2Destructible>() != target)
                        continue;
                    // Reports the surface hit point, not the candidate, so Scan aims at real
                    // geometry.
                    point = hit.point;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same substring rule as ManualCaption, applied to the single PreferredTargetName.
        /// </summary>
        private bool Prefers(string name)
        {
            return !string.IsNullOrEmpty(PreferredTargetName) &&
                (name ?? "").IndexOf(PreferredTargetName,
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool HasTarget => Unit != null || Structure != null;

        public string TargetName
        {
            get
            {
                if (Unit != null) return Unit.DisplayName;
                if (Structure != null) return Structure.DisplayName;
                return "none";
            }
        }

        /// <summary>
        /// Unit origin, structure position, or else the last recorded Point when nothing is chosen.
        /// </summary>
        public Vector3 InspectionPoint
        {
            get
            {
                if (Unit != null) return Unit.Origin;
                return Structure != null
                    ? Structure.transform.position : Point;
            }
        }

        /// <summary>
        /// True when nothing blocks the ray to the point, or when the first
        /// thing hit belongs to the intended unit or structure.
        /// </summary>
        public bool Line(Mw2MechCombat self, Vector3 point,
            Mw2MechCombat unit = null, Mw2Destructible structure = null)
        {
            // Casts from self.Origin with no aim cone, unlike the Try helpers; a point within 0.1
            // units counts as clear.
            Vector3 from = self.Origin, to = point - from;
            if (to.sqrMagnitude < 0.01f) return true;
            // A ray that hits nothing up to 0.5 past the point is treated as clear.
            if (!self.FirstHit(from, to.normalized, to.magnitude + 0.5f, out Mw2ShotHit hit))
                return true;
            if (unit != null && hit.collider.GetComponentInParent<Mw2MechCombat>() == unit)
                return true;
            return structure != null &&
                hit.collider.GetComponentInParent<Mw2Destructible>() == structure;
        }

        /// <summary>
        /// discretionaryStructures false limits structures to preferred, manual or strictly
        /// required objectives; preferCombatUnits keeps a clear unit within weapon range from being
        /// displaced by a structure.
        /// </summary>
        public void Scan(Mw2MechCombat self, Mw2MissionDirector director,
            AutopilotObjectives objectives, float now,
            bool discretionaryStructures = true, bool preferCombatUnits = false)
        {
            // The previous choices are kept so TargetScore can favour staying on the same target.
            Mw2MechCombat oldUnit = Unit;
            Mw2Destructible oldStructure = Structure;
            Unit = null; Structure = null;
            ManualVisual = false;
            Vector3 manual = Vector3.zero;
            // Starts at negative infinity so the first eligible unit always wins; afterwards it is
            // the score a structure must beat.
            float best = float.NegativeInfinity;
            // Structures are sorted into buckets: primary for objectives, preferred by name,
            // blocking for those unidentified by this team, and structure for the rest.
            StructureChoice primary = default, structure = default;
            StructureChoice blocking = default;
            StructureChoice preferred = default;
            // Hit points from TryManualStructure, reused when a manual structure wins so the ray
            // is not cast again.
            Dictionary<Mw2Destructible, Vector3> manualPoints = new Dictionary<Mw2Destructible, Vector3>();

            foreach (Mw2MechCombat candidate in Mw2MechCombat.All)
            {
                if (candidate == null || candidate == self ||
                    candidate.Destroyed ||
                    Array.IndexOf(AvoidGamepieces, candidate.GamepieceIndex) >= 0)
                    continue;
                bool pilotSelectable = self.PilotCanSelect(candidate);
                bool manualUnit = false;
                Vector3 point = candidate.ModelCentre;
                // A unit the pilot cannot select is kept only through the visual path, which
                // supplies a renderer centre and counts as clear.
                if (!pilotSelectable)
                {
                    if (!AllowVisualUnits || !TryVisualUnit(self, candidate, out point))
                        continue;
                    manualUnit = true;
                }
                bool inspect = objectives.IsInspectTarget(
                    director,  candidate.SourceFile, candidate.ObjectiveMask);
                bool own = objectives.IsDestroyTarget(
                    director, candidate.SourceFile, candidate.ObjectiveMask);
                if (!inspect && !own && !string.IsNullOrEmpty(AvoidUnitName) &&
                    (candidate.DisplayName ?? "").IndexOf(AvoidUnitName,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // Inspect-only targets this team has already identified are skipped; for Team 2
                // the tested bit is 1 << 2 = 4.
                if (inspect && !own && (candidate.IdentifiedTeams & 1 << self.Team) != 0)
                    continue;
                // Units outside side 1 need an objective to be considered.
                if (candidate.Side != 1 && !inspect && !own) continue;
                bool clear = manualUnit || Line(self, point, candidate);
                // A visible head overrides the point and marks it clear even when Line failed.
                if (PreferVisibleHead && TryHeadAim(self, candidate, out Vector3 head))
                {
                    point = head;
                    clear = true;
                }
                if (!clear && PreferFiringAngles &&
                    TryVisualUnit(self, candidate, out Vector3 firing))
                {
                    point = firing;
                    clear = true;
                }
                float distance = Vector3.Distance(self.Origin, point);
                float score = AutopilotPolicy.TargetScore(
                    distance, clear, own || inspect, candidate == oldUnit);
                if (Prefers(candidate.DisplayName)) score += 1000f;
                // With PreferFiringAngles, a unit whose elevation from self exceeds 55 degrees
                // loses 1000; for example a height of 10 over a horizontal 5 gives about 63
                // degrees.
                if (PreferFiringAngles)
                {
                    Vector3 delta = candidate.ModelCentre - self.Origin;
                    float elevation = Mathf.Atan2(delta.y,
                        new Vector2(delta.x, delta.z).magnitude) * Mathf.Rad2Deg;
                    if (Mathf.Abs(elevation) > 55f) score -= 1000f;
                    // Offsets part of the stickiness TargetScore gives the previous unit.
                    if (candidate == oldUnit) score -= 70f;
                    // When no weapon can fire the range is zero, so every unit takes this penalty.
                    if (distance > OwnWeaponRange(self))
                        score -= 150f;
                    if (PrioritizeDefense && objectives.Defending)
                    {
                        float defense = Vector3.Distance(
                            candidate.ModelCentre, objectives.DefensePoint);
                        foreach (Vector3 asset in objectives.DefenseAssets)
                            defense = Mathf.Min(defense,
                                Vector3.Distance(candidate.ModelCentre, asset));
                        // Each unit of distance from the nearest defended point or asset costs
                        // 0.6, so a unit 100 away loses 60.
                        score -= defense * 0.6f;
                    }
                }
                if (candidate.GamepieceIndex == PreferredGamepiece)
                    score += 2000f;
                // Runs after scoring, so the score still reflects the earlier clear flag; the
                // point changes only when the section ray succeeds.
                if (AimSection >= 0)
                {
                    clear = TrySectionAim(self, candidate, AimSection,
                        out Vector3 sectionPoint);
                    if (clear) point = sectionPoint;
                }
                // Ties keep the earlier candidate.
                if (score <= best) continue;
                best = score; Unit = candidate; Structure = null;
                Clear = clear; ManualVisual = manualUnit;
                manual = point;
            }
            foreach (Mw2Destructible candidate in Mw2Destructible.All)
            {
                if (candidate == null || candidate.Destroyed ||
                    (candidate.Flags & 0x800) != 0) continue;
                bool own = objectives.IsDestroyTarget(
                    director, candidate.File, candidate.ObjectiveMask);
                bool inspect = objectives.IsInspectTarget(
                    director, candidate.File, candidate.ObjectiveMask);
                if (inspect && !own && (candidate.IdentifiedTeams & 1 << self.Team) != 0)
                    continue;
                bool identified = own || inspect;
                Vector3 manualPoint = Vector3.zero;
                // Manual targets are ray-tested before the filters, and their hit points saved.
                bool manualTarget = ManualCaption(candidate.DisplayName) &&
                    TryManualStructure(self, candidate, out manualPoint);
                if (manualTarget) manualPoints[candidate] = manualPoint;
                // The extra true argument selects a stricter objective test used when
                // discretionary structures are off.
                if (!discretionaryStructures && !Prefers(candidate.DisplayName) &&
                    !manualTarget &&
                    !objectives.IsDestroyTarget(director, candidate.File,
                        candidate.ObjectiveMask, true) &&
                    !objectives.IsInspectTarget(director, candidate.File,
                        candidate.ObjectiveMask, true))
                    continue;
                bool pilotSelectable = self.PilotCanSelect(candidate);
                // Structures with no objective and no manual caption need side 1 and pilot
                // selection.
                if (!identified && !manualTarget &&
                    (candidate.Side != 1 || !pilotSelectable))
                    continue;
                Vector3 point = Mw2MechCombat.StructureCentre(candidate);
                Vector3 exact = Vector3.zero;
                bool aimed = PrioritizeDefense && identified &&
                    TryStructureAim(self, candidate, out exact, true);
                if (aimed) point = exact;
                if (manualTarget) point = manualPoint;
                float distance = Vector3.Distance(self.Origin, point);
                // Structures beyond 1750 units are dropped entirely.
                if (distance > 1750f) continue;
                bool clear = manualTarget || aimed ||
                    Line(self, point, null, candidate);
                // A blocked structure survives only when the pilot can select it.
                if (!clear && !pilotSelectable) continue;
                float score = AutopilotPolicy.TargetScore(
                    distance, clear, identified, candidate == oldStructure);
                if (identified) score += 30f;
                if (manualTarget) score += 250f;
                // A preferred structure also enters one of the other buckets below with the same
                // score.
                if (Prefers(candidate.DisplayName)) {
                    score += 1000f;
                    preferred.Consider(candidate, score, clear);
                }
                if (identified) primary.Consider(candidate, score, clear);
                else if ((candidate.IdentifiedTeams & 1 << self.Team) == 0)
                    blocking.Consider(candidate, score, clear);
                else structure.Consider(candidate, score, clear);
            }
            // Preferred beats blocking, which beats the remaining structures, regardless of score.
            StructureChoice selected = preferred.Target != null ? preferred :
                blocking.Target != null ? blocking : structure;
            // An objective structure wins over the other choices whenever
            // it scores higher.
            if (primary.Target != null && (selected.Target == null ||
                primary.Score > selected.Score))
                selected = primary;

            // A clear unit within weapon range blocks a structure from replacing it unless
            // preferredStructure holds.
            bool mandatoryContact = preferCombatUnits && Unit != null && Clear &&
                Vector3.Distance(self.Origin, Unit.ModelCentre)
                    <= OwnWeaponRange(self);
            // A clear, strictly required objective structure wins outright when its aim point is
            // within weapon range.
            bool preferredStructure = PreferMandatoryStructures &&
                primary.Target != null && primary.Clear &&
                objectives.IsDestroyTarget(director, primary.Target.File,
                    primary.Target.ObjectiveMask, true);
            if (preferredStructure)
            {
                Vector3 candidate = Mw2MechCombat.StructureCentre(primary.Target);
                if (PrioritizeDefense && TryStructureAim(self, primary.Target, out Vector3 exact, true))
                    candidate = exact;
                preferredStructure = Vector3.Distance(
                    self.Origin, candidate) <= OwnWeaponRange(self, PrioritizeDefense);
                if (preferredStructure) selected = primary;
            }
            // Otherwise the selected structure must outscore the best unit.
            if (selected.Target != null &&
                (preferredStructure || (selected.Score > best && !mandatoryContact)))
            {
                Structure = selected.Target; Unit = null;
                Clear = selected.Clear;
            }

            // With no target the velocity history is dropped, so the next target starts fresh.
            if (!HasTarget) { _last = null; ObservedVelocity = Vector3.zero; return; }
            if (Unit == null)
                ManualVisual = Structure != null && manualPoints.ContainsKey(Structure);
            Point = Unit != null ? manual
                : Mw2MechCombat.StructureCentre(Structure);
            // A structure's centre is refined to a ray-tested point; failure turns Clear off and
            // keeps the centre.
            if (Structure != null && Clear)
            {
                Vector3 aim;
                if (ManualVisual)
                    Clear = manualPoints.TryGetValue(Structure, out aim);
                else
                    Clear = TryStructureAim(self, Structure, out aim,
                        PrioritizeDefense);
                if (Clear) Point = aim;
            }
            // Velocity tracks the structure's position or the unit's origin rather than the aim
            // point in these modes, so aim changes between renderers do not look like motion.
            Vector3 movementPoint = PrioritizeDefense && Structure != null
                ? Structure.transform.position : Point;
            if (PreferFiringAngles && Unit != null) movementPoint = Unit.Origin;
            Component current = Unit != null ? (Component)Unit : Structure;
            // Samples need the same target, a clear line and more than 0.02 s elapsed; moving 3
            // units in 0.1 s gives 30, blended with a previous 10 to 20.
            if (current == _last && Clear &&
                now - _stamp is var elapsed && elapsed > 0.02f)
            {
                Vector3 sampled = (movementPoint - _previous) / (now - _stamp);
                // Samples of 120 or more reset the estimate to zero.
                ObservedVelocity = sampled.magnitude < 120f
                    ? Vector3.Lerp(ObservedVelocity, sampled, 0.5f)
                    : Vector3.zero;
            }
            else ObservedVelocity = Vector3.zero;
            _last = current; _previous = movementPoint; _stamp = now;
            Distance = Vector3.Distance(self.Origin, Point);
            bool structureInspect = Structure != null &&
                objectives.IsInspectTarget(director, Structure.File,
                    Structure.ObjectiveMask);
            bool structureDestroy = Structure != null &&
                objectives.IsDestroyTarget(director, Structure.File,
                    Structure.ObjectiveMask);
            // A side-1 structure that is not a destroy objective and not yet identified by this
            // team is treated as something to inspect.
            bool populatedEnemy = Structure != null &&
                Structure.Side == 1 && !structureDestroy &&
                (Structure.IdentifiedTeams & 1 << self.Team) == 0;
            InspectTarget = Unit != null
                ? objectives.IsInspectTarget(director, Unit.SourceFile,
                    Unit.ObjectiveMask)
                : structureInspect || populatedEnemy;
            // Structure is non-null here, since a target exists and Unit is null.
            Attackable = Unit != null
                ? Unit.Side == 1 || objectives.IsDestroyTarget(
                    director, Unit.SourceFile, Unit.ObjectiveMask)
                : (Structure.Side == 1 && !InspectTarget) || structureDestroy;
            // Visually chosen targets clear the pilot selection instead of selecting them.
            if (ManualVisual)
            {
                InspectTarget = false;
                Attackable = true;
                self.ClearTarget();
            }
            else self.PilotSelect(Unit, Structure);
        }

        internal static bool TryHeadAim(Mw2MechCombat self,
            Mw2MechCombat target, out Vector3 point)
        {
            return TrySectionAim(self, target, 0, out point);
        }

        /// <summary>
        /// Needs a Mw2HitMap; accepts a renderer only when both its own section and the first
        /// collider hit map to the requested section, and returns the renderer centre.
        /// </summary>
        internal static bool TrySectionAim(Mw2MechCombat self,
            Mw2MechCombat target, int section, out Vector3 point)
        {
            point = Vector3.zero;
            if (target == null || section < 0 || section > 7 ||
                !target.TryGetComponent(out Mw2HitMap map))
                return false;
            self.WeaponAimRay(self.GetComponent<Mw2TorsoTwist>(),
                out Vector3 from, out Vector3 forward);
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (map.SectionOf(renderer.transform) != section) continue;
                Vector3 candidate = renderer.bounds.center;
                Vector3 offset = candidate - from;
                if (offset.sqrMagnitude < 0.01f || offset.magnitude > 1750f) continue;
                if (Vector3.Dot(forward, offset.normalized) < 0.34202015f) continue;
                if (!self.FirstHit(from, offset.normalized, offset.magnitude + 0.5f, out Mw2ShotHit hit) ||
                    hit.collider.GetComponentInParent<Mw2MechCombat>() != target ||
                    map.SectionOf(hit.collider.transform) != section)
                    continue;
                point = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the centre of the first renderer, in GetComponentsInChildren order, whose ray
        /// first hits the target; there is no section check.
        /// </summary>
        internal static bool TryVisualUnit(Mw2MechCombat self,
            Mw2MechCombat target, out Vector3 point)
        {
            point = Vector3.zero;
            self.WeaponAimRay(self.GetComponent<Mw2TorsoTwist>(),
                out Vector3 from, out Vector3 forward);
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Vector3 candidate = renderer.bounds.center;
                Vector3 offset = candidate - from;
                if (offset.sqrMagnitude < 0.01f || offset.magnitude > 1750f) continue;
                if (Vector3.Dot(forward, offset.normalized) < 0.34202015f) continue;
                if (!self.FirstHit(from, offset.normalized, offset.magnitude + 0.5f,
                    out Mw2ShotHit hit) ||
                    hit.collider.GetComponentInParent<Mw2MechCombat>() != target)
                    continue;
                point = candidate;
                return true;
            }
            return false;
        }

        /// <summary>Ray-test a structure through its rendered bounds.</summary>
        internal static bool TryStructureAim(Mw2MechCombat self,
            Mw2Destructible target, out Vector3 point, bool nearest = false)
        {
            // Callers get the centre when no ray succeeds.
            point = target != null ? Mw2MechCombat.StructureCentre(target) : Vector3.zero;
            if (target == null || target.Destroyed || (target.Flags & 0x800) != 0)
                return false;
            // In nearest mode rays start at the weapon aim origin instead of self.Origin.
            Vector3 from = self.Origin, direction;
            if (nearest) self.WeaponAimRay(self.GetComponent<Mw2TorsoTwist>(),
                out from, out direction);
            Vector3 physical = Vector3.zero;
            // Records the collider hit point in physical for nearest mode.
            bool Hits(Vector3 value)
            {
                Vector3 offset = value - from;
                if (offset.sqrMagnitude <= 0.01f || !self.FirstHit(from, offset.normalized,
                    offset.magnitude + 0.5f, out Mw2ShotHit shot) ||
                    shot.collider == null ||
                    shot.collider.GetComponentInParent<Mw2Destructible>() != target)
                    return false;
                physical = shot.point;
                return true;
            }
            // Without nearest mode, a clear ray to the centre ends the search immediately.
            bool hit = Hits(point);
            if (hit && !nearest) return true;
            if (hit && nearest) point = physical;
            // Nearest mode keeps searching for a hit closer to the origin than the centre hit.
            float best = hit ? (point - from).sqrMagnitude : float.PositiveInfinity;
            bool rendered = false;
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                rendered = true;
                Bounds bounds = renderer.bounds;
                // Eight samples per renderer: the closest bounds point, the centre, and six points
                // at 95 percent of each half-extent.
                Vector3[] surfaces =
                {
                    bounds.ClosestPoint(from),
                    bounds.center,
                    bounds.center + Vector3.right * bounds.extents.x * .95f,
                    bounds.center - Vector3.right * bounds.extents.x * .95f,
                    bounds.center + Vector3.up * bounds.extents.y * .95f,
                    bounds.center - Vector3.up * bounds.extents.y * .95f,
                    bounds.center + Vector3.forward * bounds.extents.z * .95f,
                    bounds.center - Vector3.forward * bounds.extents.z * .95f,
                };
                foreach (Vector3 sample in surfaces)
                {
                    float distance = (sample - from).sqrMagnitude;
                    // Outside nearest mode, samples no closer than the best so far are skipped
                    // before casting, and the first hit returns.
                    if (!nearest && distance >= best) continue;
                    if (!Hits(sample)) continue;
                    Vector3 candidate = nearest ? physical : sample;
                    distance = (candidate - from).sqrMagnitude;
                    if (distance >= best) continue;
                    point = candidate;
                    best = distance;
                    hit = true;
                    if (!nearest) return true;
                }
            }
            // A structure with no enabled, active renderer counts as aimable at its centre.
            return hit || !rendered;
        }

        /// <summary>
        /// The longest shot range among this mech's working non-AMS weapons
        /// that still have ammunition; zero when none can fire.
        /// </summary>
        private static float OwnWeaponRange(Mw2MechCombat self, bool structure = false)
        {
            float range = 0f;
            for (int i = 0; i < self.Weapons.Count; i++)
            {
                Mw2MechCombat.MountedWeapon w = self.Weapons[i];
                // The structure flag is passed to ShotRange, so structure ranges can differ from
                // unit ranges.
                if (w.Def != null && !w.Def.IsAms && w.Ammo != 0 &&
                    self.PilotWeaponWorks(i))
                    range = Mathf.Max(range,
                        AutopilotCombat.ShotRange(w.Def, structure));
            }
            return range;
        }

        /// <summary>
        /// Keeps the highest-scoring structure seen; ties keep the first, and the default has a
        /// null Target.
        /// </summary>
        private struct StructureChoice
        {
            public Mw2Destructible Target;
            public float Score;
            public bool Clear;

            public void Consider(Mw2Destructible target, float score, bool clear)
            {
                if (Target != null && score <= Score) return;
                Target = target;
                Score = score;
                Clear = clear;
            }
        }
    }
}
