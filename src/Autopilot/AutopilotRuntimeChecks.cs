/*
 * Builds one mission from the configured game folder, runs a long series of self-checks against
 * it, then writes a JSON report and quits with exit code 0 or 2. Start drives everything: it hooks
 * the Unity log, builds the mission, waits two frames, and optionally steps a systems capture. It
 * then runs the synchronous checks in a single try block, where the first failing Check throws and
 * skips the rest of that block. The title-child and career coroutines run only if nothing has
 * failed yet. Checks that change shared game or pilot state restore it in finally blocks so later
 * checks see the original values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2.Formats;
using UnityEngine;

namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Supplies gameFolder, used for the mission build and the child process, and output, where
        /// the report goes. It must be assigned before Start runs, because Start reads it
        /// immediately.
        /// </summary>
        public MissionTestPlan Plan;
        /// <summary>
        /// A failure throws an exception whose message is the check name, so the enclosing catch
        /// records it in _errors and the remaining checks in that try block are skipped. A pass
        /// only appends the name to _checks.
        /// </summary>
        private void Check(bool condition, string name){ if(!condition) throw new Exception(name); _checks.Add(name); }
        /// <summary>
        /// Only Exception, Error and Assert entries count as failures; warnings and plain logs are
        /// ignored, and the stack text is dropped.
        /// </summary>
        private void Log(string message,string stack,LogType type){ if(type==LogType.Exception||type==LogType.Error||type==LogType.Assert)_errors.Add(message); }

        private IEnumerator Start()
        {
            // Subscribed before the mission build, so errors logged during loading are also
            // counted. It is removed again just before the report is written.
            Application.logMessageReceived += Log;
            Application.runInBackground = true;
            // Fixed capture rate: every frame advances exactly 1/60 s.
            Time.captureFramerate = 60;
            // A value of -1 leaves the platform default frame rate in place. The fixed capture
            // step above still decides how much game time each frame adds.
            Application.targetFrameRate = -1;
            // A setup exception is held here rather than thrown. C# does not allow yield return
            // inside a try that has a catch, and the frames below must be yielded first. The
            // exception is rethrown at the start of the check block so it is reported through the
            // same catch.
            Mw2MissionDirector director=null;Exception error=null;
            try
            {
                Mw2Input.GameFolder=Plan.gameFolder;
                // Creates a MainCamera-tagged camera only when the scene has none, so Camera.main
                // resolves during the build and the checks.
                if(Camera.main==null){ var camera=new GameObject("Self-test camera"){tag="MainCamera"}; camera.AddComponent<Camera>(); }
                // The archive is disposed as soon as Build returns; only the built root and its
                // director are kept.
                using(var prj=new PrjArchive(Path.Combine(Plan.gameFolder,"MW2.PRJ")))
                {
                    // The mission arguments are fixed. The public-NAV check below depends on this
                    // BET3 mission.
                    var root=Mw2MissionBuilder.Build(prj,Plan.gameFolder,"BET3","COMMANDO",1,"CMD00STD");
                    director=root.GetComponent<Mw2MissionDirector>();
                }
            }
            catch(Exception e){ error=e; }
            // Two frames let the newly created mission components run their Start and first
            // updates before anything is inspected.
            yield return null; yield return null;
            if(error==null&&Environment.GetCommandLineArgs().Contains("--systems-capture"))
            {
                // The capture runs only with the --systems-capture flag and only after a
                // successful setup. It is stepped by hand with MoveNext so that an exception
                // inside it is recorded and ends the loop, which a yield inside try/catch cannot
                // do.
                var capture=CaptureSystemsStatus();
                while(true)
                {
                    bool more;
                    try{more=capture.MoveNext();}
                    catch(Exception e){_errors.Add(e.ToString());break;}
                    if(!more)break;
                    yield return capture.Current;
                }
            }
            try
            {
                // On setup failure the director is null. Rethrowing here reports the original
                // exception and skips every check.
                if(error!=null)throw error;
                // Runs only when the mute flag was passed. It expects a volume of exactly 0 with
                // the listener not paused.
                if(Environment.GetCommandLineArgs().Contains("--mw2-mute"))Check(AudioListener.volume==0&&!AudioListener.pause,"Muted launch silences the mixer without pausing voice playback clocks");
                var pilot=director.Player.GetComponent<MechAutopilot>();
                Mw2Input.Poll();
                var input=Mw2Input.System;
                // Request 100 is a sentinel. While the pilot is inactive ApplyInput must keep it,
                // float 8 and block 37 as set. Once the pilot is active, the check after Begin
                // expects the sentinel to be gone.
                var requests=new List<int>{100};
                input.SetFloat(8,0.01f); input.Block[37]=1;
                MechAutopilot.ApplyInput(input,requests);
                Check(input.Float(8)==0.01f&&input.Block[37]==1&&requests.Count==1,"Disabled pilot leaves human input unchanged");
                var objectives=new AutopilotObjectives(); objectives.Update(director,pilot.Combat,0,PilotTactic.Balanced);
                // Within 1 m means sqrMagnitude < 1 against at least one of the player's NAV
                // positions.
                Check(objectives.HasDestination&&director.PlayerNavs.Any(n=>(n.Position-objectives.Destination).sqrMagnitude<1f),"BET3 uses a public NAV instead of 40 km dummy objectives");
                // The CloseNav variant must keep the identical destination, with an arrival radius
                // of at most 60 and no larger than the default objectives' radius.
                var closeObjectives=new AutopilotObjectives{CloseNav=true}; closeObjectives.Update(director,pilot.Combat,0,PilotTactic.Balanced);
                Check(closeObjectives.HasDestination&&closeObjectives.Destination==objectives.Destination&&closeObjectives.ArrivalRadius<=60f&&closeObjectives.ArrivalRadius<=objectives.ArrivalRadius,"Close-NAV tester retains the public destination and only narrows its steering arrival radius");
                // First throws if no unit has Side 1. That exception lands in the catch and ends
                // the check block.
                var hostile=Mw2MechCombat.All.First(u=>u.Side==1);
                CheckWaitingPublicNavSearch(pilot.Combat);
                CheckMapRoute(pilot.Controller);
                var navigation=new AutopilotNavigation();
                // The obstruction sensor points 300 m ahead of the player. The third argument to
                // RepositionWaypoint goes 1, 4, 5 across the three calls.
                var avoid=new AutopilotSensors{Unit=hostile,Point=pilot.transform.position+Vector3.forward*300};
                var base0=pilot.transform.position;
                try
                {
                    var waypoint=navigation.RepositionWaypoint(pilot.Combat,avoid,1);
                    // Moving the player 30 m sideways between calls 1 and 4 must not change the
                    // retained waypoint.
                    pilot.transform.position+=Vector3.right*30;
                    Check(navigation.RepositionWaypoint(pilot.Combat,avoid,4)==waypoint,"Mobile obstruction flank stays fixed across the former three-second moving-goal interval");
                    pilot.transform.position=waypoint;
                    // After the player is placed on the waypoint, call 5 must yield a point more
                    // than 10 m away (sqrMagnitude > 100).
                    Check((navigation.RepositionWaypoint(pilot.Combat,avoid,5)-waypoint).sqrMagnitude>100,"Mobile obstruction flank advances only after reaching its retained waypoint");
                }
                finally
                {
                    // Restored even when a check throws. SyncTransforms pushes the restored
                    // transform into physics so later queries do not see the temporary positions.
                    pilot.transform.position=base0;
                    Physics.SyncTransforms();
                }
                var inspectSensor=new AutopilotSensors{Unit=hostile};
                Check(inspectSensor.InspectionPoint==hostile.Origin,"Inspection steering uses the same GP origin as native target validation");
                // Bit 2048 is set only for this scan; the finally block puts the original flags
                // back even if the check throws.
                int oldUnitFlags=hostile.UnitFlags;
                try
                {
                    hostile.UnitFlags|=2048;
                    var hidden=new AutopilotSensors(); hidden.Scan(pilot.Combat,director,objectives,1,true);
                    Check(hidden.Unit!=hostile,"Hidden target is unavailable to pilot sensors");
                }
                finally{hostile.UnitFlags=oldUnitFlags;}
                CheckPilotHostileStructures(director);
                CheckManualStructures(director);
                CheckHollowStructureAim(director.Player.GetComponent<Mw2MechCombat>());
                CheckChildGtCascade(director.Player.GetComponent<Mw2MechCombat>());
                CheckStructureEyeVisibility(pilot.Combat);
                CheckExposedUnitAim(director,pilot.Combat);
                // The target sits 120 m ahead and 15 m up from the combat origin and moves upward
                // at 10. The expected result is a chosen weapon, a pitch strictly between 0 and
                // 60, and a pan that is not NaN.
                var aim=new AutopilotSensors{Unit=hostile,
                    Point=pilot.Combat.Origin+Vector3.forward*120+Vector3.up*15,
                    ObservedVelocity=Vector3.up*10,Clear=true,Attackable=true,Distance=121};
                var combat=new AutopilotCombat(); var vertical=new PilotControls();
                combat.Aim(pilot.Combat,pilot.GetComponent<Mw2TorsoTwist>(),aim,PilotTactic.Balanced,ref vertical);
                Check(vertical.weapon>=0&&vertical.pitch>0&&vertical.pitch<60&&!float.IsNaN(vertical.pan),
                    "Airborne moving target produces finite upward weapon aim without changing chassis controls");
                // Saved so the check after StopPilot can confirm that fire mode and weapon
                // selection return to these values.
                bool chain=Mw2MechCombat.ChainFire; int oldSelection=pilot.Combat.SelectedWeapon;
                pilot.Begin();
                Check(MechAutopilot.HasControl&&pilot.Controller.KeyboardControl,"Bot owns input through original keyboard controller");
                CheckHoldNav(pilot,director);
                // While active, the pilot must overwrite float 8 and remove the sentinel request
                // 100.
                input.SetFloat(8,0.01f); MechAutopilot.ApplyInput(input,requests);
                Check(input.Float(8)!=0.01f&&!requests.Contains(100),"Active pilot replaces only player control requests");
                var basePosition=pilot.transform.position;
                // Reads the private _toneState field by reflection. If the field does not exist,
                // turret is null and the next line throws, which fails the block.
                var turret=typeof(Mw2MechCombat).GetField("_toneState",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
                var originalTone=turret.GetValue(pilot.Combat);
                try
                {
                    // Held at 2 through the spacing, focus, engagement and bearing checks, then
                    // restored in the outer finally.
                    turret.SetValue(pilot.Combat,2);
                    // The check expects 0.2 against a threshold of 0.35 to pass and 0.4 to fail.
                    Check(AutopilotCombat.SteadyAim(.2f,.35f)&&!AutopilotCombat.SteadyAim(.4f,.35f),"Precise tester fire waits for reticle alignment without changing the native fire gate");
                    var otherTarget=pilot.Sensors.Point; var otherUnit=pilot.Sensors.Unit; bool otherClear=pilot.Sensors.Clear;
                    var positionBeforeSpacing=pilot.transform.position;
                    try
                    {
                        pilot.Sensors.Unit=hostile;
                        pilot.Sensors.Point=pilot.Combat.Origin+Vector3.forward*100; pilot.Sensors.Clear=true;
                        var spacingControls=new PilotControls();
                        // With MinimumCombatDistance still 0, spacing must do nothing. At 200 with
                        // the target 100 m ahead, it must request reverse with positive throttle
                        // and leave the transform untouched.
                        Check(!pilot.ApplyCombatSpacing(ref spacingControls),"Combat spacing is opt-in");
                        pilot.MinimumCombatDistance=200;
                        Check(pilot.ApplyCombatSpacing(ref spacingControls)&&spacingControls.reverse
                            &&spacingControls.throttle>0&&pilot.transform.position==positionBeforeSpacing,
                            "Close-threat spacing requests ordinary reverse/turn controls without moving the mech directly");
                    }
                    finally { pilot.MinimumCombatDistance=0; pilot.Sensors.Point=otherTarget; pilot.Sensors.Unit=otherUnit; pilot.Sensors.Clear=otherClear; }
                    // Sensor fields and the combat target are captured so the finally block can
                    // restore them exactly after the focus sequence.
                    var focusSensor=pilot.Sensors.Unit; bool focusClear=pilot.Sensors.Clear; bool focusAttackable=pilot.Sensors.Attackable; var oldCombatTarget=pilot.Combat.Target;
                    try
                    {
                        pilot.Sensors.Unit=hostile; pilot.Sensors.Clear=pilot.Sensors.Attackable=true; pilot.Combat.Target=hostile;
                        // With focus off, no request 28 may appear. Standoff must return false
                        // both when disabled and when enabled with no qualifying ally target.
                        requests.Clear(); pilot.ApplyLanceFocus(input,requests);
                        Check(!requests.Contains(28),"Lance focus is opt-in and leaves normal commands unchanged");
                        Check(!pilot.ApplyLanceStandOff(requests),"Standoff is opt-in and does not issue unsolicited ally commands");
                        pilot.LanceStandOff=true;
                        Check(!pilot.ApplyLanceStandOff(requests),"Standoff without a close hostile ally target issues no reform command");
                        pilot.LanceStandOff=false;
                        // Block 55 is zeroed first so the check can see focus set it to 1 while
                        // the combat target stays null.
                        pilot.LanceFocusTarget=true; pilot.Combat.Target=null; input.Block[55]=0;
                        pilot.ApplyLanceFocus(input,requests);
                        Check(input.Block[55]==1&&!requests.Contains(28)&&pilot.Combat.Target==null,
                            "Focus requests ordinary reticle selection without forcing a combat target");
                        // Once a target exists, focus must add requests 25 and 28.
                        pilot.Combat.Target=hostile;
                        pilot.ApplyLanceFocus(input,requests);
                        Check(requests.Contains(25)&&requests.Contains(28),"Focus uses normal select-all and attack-selected commands");
                        // A second pass against the same target must not repeat 28.
                        requests.Clear(); pilot.ApplyLanceFocus(input,requests);
                        Check(!requests.Contains(28),"Focus sends once per actual selected target, preserving subsequent AI execution");
                    }
                    finally { pilot.LanceFocusTarget=false; pilot.Combat.Target=oldCombatTarget; pilot.Sensors.Unit=focusSensor; pilot.Sensors.Clear=focusClear; pilot.Sensors.Attackable=focusAttackable; requests.Clear(); }
                    // The request list is not cleared between these two calls. The second check
                    // therefore also depends on the active pilot rebuilding the list, not
                    // appending to it.
                    pilot.LanceEngageAtWill=true;
                    MechAutopilot.ApplyInput(input,requests);
                    Check(requests.Contains(25)&&requests.Contains(31),"Tester requests select-all and free engagement through ordinary command input");
                    MechAutopilot.ApplyInput(input,requests);
                    Check(!requests.Contains(25)&&!requests.Contains(31),"Free engagement toggle is sent once rather than toggled off every frame");
                    // Drive straight to an explicitly supplied compass bearing.
                    pilot.LanceEngageAtWill=false;
                    // Using the current heading as the bearing should produce forward throttle
                    // with block 37 at 0 and the Navigation state.
                    pilot.TravelBearing=pilot.Controller.HeadingDeg;
                    MechAutopilot.ApplyInput(input,requests);
                    Check(input.Float(8)>0&&input.Block[37]==0&&pilot.State==PilotState.Navigation,"Explicit bearing travel requests ordinary throttle without discretionary fire");
                    Check(pilot.transform.position==basePosition&&director.MissionResult==Mw2MissionDirector.Result.Running,"Travel input does not teleport the player or write a mission result");
                }
                finally { pilot.TravelBearing=float.NaN; turret.SetValue(pilot.Combat,originalTone); }
                // After stopping, the pilot must give back input ownership and the saved
                // chain-fire and weapon-selection values. Human values of 0.012 and request 100
                // must then pass through unchanged.
                pilot.StopPilot();
                Check(!MechAutopilot.HasControl&&Mw2MechCombat.ChainFire==chain&&pilot.Combat.SelectedWeapon==oldSelection,"Disabling restores fire mode, selection and input ownership");
                input.SetFloat(8,0.012f); requests.Add(100); MechAutopilot.ApplyInput(input,requests);
                Check(input.Float(8)==0.012f&&requests.Contains(100),"Human control resumes without reloading mission");
                Check(director.MissionResult==Mw2MissionDirector.Result.Running,"Checks do not force mission success");
                // CheckPilotGroups starts and stops the pilot on its own. The helper checks after
                // it run in this order, and the first one that throws ends the block.
                CheckPilotGroups(pilot,input);
                CheckConditionReevaluation();
                CheckStructuralCriticals();
                CheckPointCollisionMeshes();
                CheckNetworkRadarPolicy();
                CheckNetworkAreaDamage();
                CheckSystemsStatus();
                CheckRadioExit();
                CheckUnitSpheres();
                CheckDetectionAssignment(director);
                CheckPilotRulePhase();
                CheckPilotPopContinuation();
                CheckNativeLead(director);
                CheckNativeWeaponCycle();
                CheckNativeAiLock();
                CheckAiShotConvergence();
                CheckPlayerShotConvergence(director);
                CheckProjectileSegments();
                CheckPartSpheres();
                CheckPartTieOrder();
                CheckMixedTieOrder();
                CheckNativeBoxSegments();
                CheckPathWorldBoxes();
                CheckGroundCandidateCapacity();
                CheckPartRepresentations(director);
                CheckNetworkRegeneration(director);
                CheckNetworkEquipmentRegeneration(director);
                var playerController=director.Player.GetComponent<Mw2MechController>();
                // The jump fields are overwritten only inside the try and restored in the finally.
                int oldMp=playerController.JumpMp,oldFuel=playerController.JumpFuel; bool oldDisabled=playerController.JumpDisabled;
                try
                {
                    playerController.JumpMp=4;
                    playerController.JumpDisabled=false; playerController.JumpFuel=0;
                    // Expected HUD values: with 4 jump MP, not disabled and 0 fuel, HudJetFuel is
                    // 0. Disabling the system, or setting jump MP to 0, makes it negative.
                    Check(playerController.HudJetFuel==0,"Empty jump fuel keeps the JET indicator present");
                    playerController.JumpDisabled=true; Check(playerController.HudJetFuel<0,"Destroyed jump system suppresses the JET label and bar");
                    playerController.JumpDisabled=false; playerController.JumpMp=0; Check(playerController.HudJetFuel<0,"A mech without jump jets suppresses the JET label and bar");
                }
                finally { playerController.JumpMp=oldMp; playerController.JumpFuel=oldFuel; playerController.JumpDisabled=oldDisabled; }
            }
            catch(Exception e){_errors.Add(e.ToString());}
            // The title check starts a child process, so it is skipped once any failure has been
            // recorded. It uses the same manual MoveNext stepping as the capture.
            if(_errors.Count==0)
            {
                var title=CheckTitleChildWait();
                while(true)
                {
                    bool more;
                    try{more=title.MoveNext();}
                    catch(Exception e){_errors.Add(e.ToString());break;}
                    if(!more)break;
                    yield return title.Current;
                }
            }
            // The career coroutine is likewise skipped if the title check or anything earlier
            // recorded an error.
            if(_errors.Count==0)
            {
                var career=CheckCareerRoundTrip();
                while(true)
                {
                    bool more;
                    try{more=career.MoveNext();}
                    catch(Exception e){_errors.Add(e.ToString());break;}
                    if(!more)break;
                    yield return career.Current;
                }
            }
            Application.logMessageReceived-=Log;
            // The report goes to selftest.json in the output folder and is also logged. The quit
            // code is 0 when _errors is empty and 2 otherwise.
            Directory.CreateDirectory(Plan.output);
            var report=new SelfTestReport{passed=_errors.Count==0,checks=_checks.ToArray(),errors=_errors.ToArray()};
            File.WriteAllText(Path.Combine(Plan.output,"selftest.json"),ReportJson.Write(report));
            Debug.Log("MW2 AUTOPILOT SELFTEST: "+ReportJson.Write(report));
            Application.Quit(report.passed?0:2);
        }

        // Launch a real child instance of the current binary: the parent retains
        // its handler and posts its quit only after the child exits.
        private IEnumerator CheckTitleChildWait()
        {
            // The shell is found even if inactive. It is disabled for the check, and the finally
            // block restores its enabled state, handler and posted queue.
            var shell=FindAnyObjectByType<MW2.Shell.Mw2Shell>(FindObjectsInactive.Include);
            bool enabled=shell.enabled; shell.enabled=false;
            var savedHandler=shell.Handler;
            // The private _posted queue is read by reflection. Its current entries are saved and
            // the queue emptied, so the counts checked below start from zero.
            var posted=(Queue<(uint,uint)>)typeof(MW2.Shell.Mw2Shell).GetField("_posted",
                System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(shell);
            var savedPosts=posted.ToArray(); posted.Clear();
            // An absolute path is used, so the child receives the same folder whatever working
            // directory it uses.
            string output=Path.GetFullPath(Path.Combine(Plan.output,"title-child"));
            Directory.CreateDirectory(output);
            System.Diagnostics.Process child=null; bool disposed=false;
            try
            {
                // Relaunches the running executable headless with the mission-check flags. The
                // --mw2-mute flag is passed through only if this process received it.
                var start=new System.Diagnostics.ProcessStartInfo
                {
                    FileName=System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    Arguments="-batchmode -nographics --mw2-mission-checks --game-folder "+QuoteArgument(Plan.gameFolder)+" --output "+
                        QuoteArgument(output)+" -logFile "+QuoteArgument(Path.Combine(output,"Player.log"))+
                        (Environment.GetCommandLineArgs().Contains("--mw2-mute")?" --mw2-mute":""),
                    UseShellExecute=false,CreateNoWindow=true
                };
                child=System.Diagnostics.Process.Start(start);
                // Entering TitleScreen's production WaitForMercNet path directly
                // exercises the retained real MercNet and child process.
                MW2.Shell.TitleScreen.WaitForMercNet(shell,child);
                // The pending-quit handler stays in place while the child runs.
                shell.Handler(MW2.Shell.Mw2Ev.Tick);
                Check(shell.Handler!=null&&posted.Count==0,"Title retains the parent handler and posts no quit while its real child runs");
                // The 45-second limit uses real time. Time.time advances by the fixed capture step
                // per frame and would not track wall-clock time.
                float deadline=Time.realtimeSinceStartup+45;
                while(!child.HasExited)
                {
                    if(Time.realtimeSinceStartup>deadline)throw new Exception("Title child check exceeded45 seconds");
                    yield return null;
                }
                int code=child.ExitCode;
                // After the exit is observed, one tick lets the handler react. Setting disposed
                // keeps the finally block from killing or disposing the child.
                shell.Handler(MW2.Shell.Mw2Ev.Tick); disposed=true;
                Check(code==0&&File.Exists(Path.Combine(output,"mission-behavior.json")),
                    "Title lifecycle child actually executes its mission checks and exits normally");
                // The check expects exactly one posted entry, and that entry must be this exact
                // pair of values, with the handler cleared.
                Check(shell.Handler==null&&posted.Count==1&&posted.Peek().Item1==49154u&&
                    posted.Peek().Item2==49195u,
                    "Title posts exactly the original quit message after child termination and releases its handler");
            }
            finally
            {
                // Reached on a timeout or a failed check before the exit tick: a still-running
                // child is killed and the process object disposed.
                if(child!=null&&!disposed)
                {
                    if(!child.HasExited)child.Kill();
                    child.Dispose();
                }
                // The saved posts are re-enqueued in their original order after anything added by
                // the check is discarded.
                posted.Clear();
                foreach(var value in savedPosts)posted.Enqueue(value);
                shell.Handler=savedHandler; shell.enabled=enabled;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for the child's command line. Null becomes an empty
        /// string, embedded quotes get a backslash, and trailing backslashes are doubled so they do
        /// not escape the closing quote. Example: C:\g\ has one trailing backslash, giving
        /// "C:\g\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var text=(value??"").Replace("\"","\\\"");
            int slashes=0;
            for(int i=text.Length-1;i>=0&&text[i]=='\\';i--)slashes++;
            return "\""+text+new string('\\',slashes)+"\"";
        }

        /// <summary>
        /// Needs at least two weapons, because Weapons[1] is indexed. Each weapon's group and
        /// state, the heat, the chain and group modes, and weapon 0's definition and ammo are saved
        /// and restored in finally.
        /// </summary>
        private void CheckPilotGroups(MechAutopilot pilot,InputSystem input)
        {
            var c=pilot.Combat;
            int[] messageGroups=c.Weapons.Select(w=>w.Group).ToArray();
            int[] messageStates=c.Weapons.Select(w=>w.State).ToArray();
            float oldHeat=c.Heat; bool oldChain=Mw2MechCombat.ChainFire; bool oldGroup=pilot.GroupFire;
            var oldDef=c.Weapons[0].Def; int oldAmmo=c.Weapons[0].Ammo;
            try
            {
                // With every weapon in group 1, ready and cool, a 100 m salvo must pass. One
                // member reloading (state 2), heat at 64, or a 5000 m range must each make it
                // fail.
                for(int i=0;i<c.Weapons.Count;i++){c.Weapons[i].Group=1;c.Weapons[i].State=1;}
                c.Heat=0;
                Check(AutopilotCombat.GroupReady(c,0,100,false),"Grouped pilot accepts a cool ready short-range salvo");
                c.Weapons[1].State=2;
                Check(!AutopilotCombat.GroupReady(c,0,100,false),"Grouped pilot waits for a reloading companion weapon");
                c.Weapons[1].State=1; c.Heat=64;
                Check(!AutopilotCombat.GroupReady(c,0,100,false),"Grouped pilot budgets heat of all working members");
                c.Heat=0;
                Check(!AutopilotCombat.GroupReady(c,0,5000,false),"Grouped pilot rejects a salvo outside its members' range");
                // The sensor targets the player's own unit at 100 m, so weapon scoring can be
                // checked without relying on a hostile.
                var sense=new AutopilotSensors{Unit=c,Clear=true,Attackable=true,Distance=100};
                var combat=new AutopilotCombat(); var weaponPlan=new PilotControls();
                // Weapon 0 temporarily becomes a powerful zero-heat autocannon with 500 m range
                // and Ammo -1, so default scoring should pick index 0.
                c.Weapons[0].Def=new WeaponDef{Name="cAC20",Type=oldDef.Type,Damage=1000,Heat=0,Burst=1,RecycleTicks=1,RangeMeters=500};
                c.Weapons[0].Ammo=-1;
                combat.Aim(c,null,sense,PilotTactic.Balanced,ref weaponPlan);
                Check(weaponPlan.weapon==0,"Default tester weapon scoring retains a ready powerful weapon");
                combat.AvoidAutocannons=true;
                combat.Aim(c,null,sense,PilotTactic.Balanced,ref weaponPlan);
                Check(weaponPlan.weapon>0,"Explicit no-autocannon tester selects an allowed installed weapon");
                // With the extra true argument, the check expects no weapon while the autocannon
                // shares group 1 with the others. Moving it to group 2 must allow a different
                // weapon again.
                combat.Aim(c,null,sense,PilotTactic.Balanced,ref weaponPlan,true);
                Check(weaponPlan.weapon==-1,"No-autocannon tester rejects a mixed synchronous group containing an AC");
                c.Weapons[0].Group=2;
                combat.Aim(c,null,sense,PilotTactic.Balanced,ref weaponPlan,true);
                Check(weaponPlan.weapon>0,"No-autocannon tester permits a separate safe synchronous group");
                c.Weapons[0].Def=oldDef; c.Weapons[0].Ammo=oldAmmo;
                c.Weapons[0].Group=1;
                // With ChainFire on, the active grouped pilot must set block 44. With ChainFire
                // already off, it must leave block 44 at 0.
                pilot.GroupFire=true; pilot.Begin(); Mw2MechCombat.ChainFire=true;
                MechAutopilot.ApplyInput(input,new List<int>());
                Check(input.Block[44]==1,"Grouped pilot requests the original group-fire toggle");
                Mw2MechCombat.ChainFire=false; MechAutopilot.ApplyInput(input,new List<int>());
                Check(input.Block[44]==0,"Grouped pilot retains an already active group-fire mode");
                // Blocks 55 and 59 are set just before stopping, so the check sees StopPilot clear
                // them.
                input.Block[55]=1; input.Block[59]=1;
                pilot.StopPilot();
                Check(input.Block[55]==0&&input.Block[59]==0,"Stopping the pilot clears its pending reticle-pick and inspect requests");
            }
            finally
            {
                // Stops the pilot only if a failure left it running, then restores the mode flags,
                // heat and weapon values.
                if(pilot.Active)pilot.StopPilot(); pilot.GroupFire=oldGroup; Mw2MechCombat.ChainFire=oldChain; c.Heat=oldHeat;
                c.Weapons[0].Def=oldDef; c.Weapons[0].Ammo=oldAmmo;
                for(int i=0;i<c.Weapons.Count;i++){c.Weapons[i].Group=messageGroups[i];c.Weapons[i].State=messageStates[i];}
            }
        }
        /// <summary>
        /// Throws with the message on failure like Check, but a pass records nothing in _checks.
        /// </summary>
        private static void RequireCapture(bool condition,string message){ if(!condition)throw new Exception(message); }
    }
}
