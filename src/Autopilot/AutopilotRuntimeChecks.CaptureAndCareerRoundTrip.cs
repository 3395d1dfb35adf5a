/*
 * Runs two runtime checks as Unity coroutines, each a hand-written state machine whose MoveNext
 * advances one step per call and stores the next step in a state field. The capture check opens
 * the SYSTEMS STATUS window by queuing a menu command and forcing a cockpit menu pass. It then
 * saves three screenshots under different display options and restores them. The career check
 * builds a shell over MW2.PRJ and flies two launches through the shell's non-public LaunchMission.
 * It returns each launch through Mw2Cockpit.MissionLeft, round-trips the career through Save and
 * Load, and hands over to the debrief and scripted-player checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace MW2.Autopilot
{
    public sealed partial class AutopilotRuntimeChecks : MonoBehaviour
    {
        /// <summary>
        /// Captures the SYSTEMS STATUS window of the running mission as it stands, with the HUD
        /// off and with image enhancement on, into the output folder.
        /// </summary>
        private IEnumerator CaptureSystemsStatus()
        {
            // Starting at state 0 makes the first MoveNext run the setup step; owner gives the
            // steps access to Plan.
            CaptureSystemsStatusIterator a=new CaptureSystemsStatusIterator(0);a.owner=this;return a;
        }

        /// <summary>
        /// Flies two real career launches of a new CAMP career, returns from each through the
        /// shell's own callback and round-trips the career, then runs the debrief and scripted
        /// player checks.
        /// </summary>
        private IEnumerator CheckCareerRoundTrip()
        {
            // Starting at state 0 makes the first MoveNext build the shell and career before any
            // launch.
            CareerRoundTripIterator a=new CareerRoundTripIterator(0);a.owner=this;return a;
        }

        private sealed partial class CaptureSystemsStatusIterator
        {
            private int state;
            private object current;
            public AutopilotRuntimeChecks owner;
            /// <summary>
            /// Filled in step 0 and passed by ref to PressUserMenu, so both presses reuse the same
            /// cockpit and command list.
            /// </summary>
            private CaptureContext context;

            /// <summary>
            /// The state passed in is the step the first MoveNext runs.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            public CaptureSystemsStatusIterator(int initialState)
            {
                state=initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Presses USER_MENU once: queues command 75 and runs one menu pass of the player's
            /// cockpit, which opens the SYSTEMS STATUS window or folds it when it is open.
            /// </summary>
            private static void PressUserMenu(ref CaptureContext a)
            {
                a.commands.Add(75);
                // The command is queued before the pass so UpdateMainMenu sees it in the same
                // call; if the method were not found, Invoke on the null MethodInfo would throw.
                typeof(Mw2Cockpit).GetMethod("UpdateMainMenu",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(a.cockpit,null);
            }
        }

        /// <summary>
        /// Holds the player so the lambda in the armour check can read it after the field is set.
        /// </summary>
        private sealed class LaunchClosure
        {
            public Mw2MechCombat player;
        }

        private sealed partial class CaptureSystemsStatusIterator : IEnumerator<object>,IEnumerator,IDisposable
        {
            /// <summary>
            /// Step order: wait 3 real seconds, press the menu, let one frame draw, capture, then
            /// capture twice more under changed options, and finally close the window.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // Each yield stores the next step in state. A MoveNext after the final step falls to
                // default and returns false.
                int a=state;AutopilotRuntimeChecks b=owner;switch(a){default:return false;case 0:state=-1;
            System.IO.Directory.CreateDirectory(b.Plan.output);
            context.cockpit=Mw2Cockpit.Player;
            RequireCapture(context.cockpit!=null,"Capture has no player cockpit");
            // Appending to this private static list is how a press is queued; the cast fails if
            // the field is not a List<int>.
            context.commands=(List<int>)typeof(Mw2Input).GetField("_commands",BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);
            // Realtime waiting keeps the delay at 3 seconds even if the game's time scale is
            // paused or changed.
            current=new WaitForSecondsRealtime(3f);state=1;return true;
        case 1:state=-1;
            PressUserMenu(ref context);
            // Yielding null then waiting for end of frame gives the opened window a full frame to
            // draw before the capture.
            current=null;state=2;return true;
        case 2:state=-1;
            current=new WaitForEndOfFrame();state=3;return true;
        case 3:state=-1;
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(b.Plan.output,"systems-status.png"));
            // Each capture is followed by an end-of-frame wait so the screenshot of that frame is
            // taken before the next option change.
            current=new WaitForEndOfFrame();state=4;return true;
        case 4:state=-1;
            // Option 0x2a is set to 0 only for the capture named hud-off and is set back to 1 in
            // the next step.
            context.cockpit.SystemOptionSet(0x2a,0);
            current=new WaitForEndOfFrame();state=5;return true;
        case 5:state=-1;
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(b.Plan.output,"systems-status-hud-off.png"));
            current=new WaitForEndOfFrame();state=6;return true;
        case 6:state=-1;
            // Option 0xc0 is switched on only for the capture named enhanced.
            context.cockpit.SystemOptionSet(0x2a,1);context.cockpit.SystemOptionSet(0xc0,1);
            current=new WaitForEndOfFrame();state=7;return true;
        case 7:state=-1;
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(b.Plan.output,"systems-status-enhanced.png"));
            current=new WaitForEndOfFrame();state=8;return true;
        case 8:state=-1;
            PressUserMenu(ref context);
            // The second press folds the window, and clearing 0xc0 leaves the options as they
            // were, 0x2a having been restored earlier.
            context.cockpit.SystemOptionSet(0xc0,0);
            return false;
        }
    }

            /// <summary>
            /// Returns the value stored by the last step, such as a wait object or null.
            /// </summary>
            object IEnumerator<object>.Current{[System.Diagnostics.DebuggerHiddenAttribute]get{return current;}}
            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset(){throw new NotSupportedException();}
            object IEnumerator.Current{[System.Diagnostics.DebuggerHiddenAttribute]get{return current;}}
        }

        /// <summary>
        /// Pairs a type with the binding flags used to look up one of its members.
        /// </summary>
        private struct ReflectedMember
        {
            public Type type;
            public BindingFlags flags;
        }

        private sealed class CareerRoundTripIterator : IEnumerator<object>,IEnumerator,IDisposable
        {
            private int state;
            private object current;
            public AutopilotRuntimeChecks owner;

            /// <summary>
            /// Recreated for each launch and cleared after the launch's units are gone.
            /// </summary>
            private AutopilotRuntimeChecks.LaunchClosure closure;
            private MW2.Shell.Mw2Shell shell;
            private Formats.PrjArchive archive;
            /// <summary>
            /// Baseline funds, pilot id and mech id from before any launch, compared after every
            /// round trip.
            /// </summary>
            private int funds;
            private int pilotId;
            private int mechId;
            /// <summary>
            /// Null until the first launch writes its damage; the second launch compares its roster
            /// MEK against it.
            /// </summary>
            private byte[] writtenMek;
            private MethodInfo launchMethod;
            private IEnumerator scriptedPlayer;
            /// <summary>
            /// Counts completed launches; the loop runs for 0 and 1.
            /// </summary>
            private int launchIndex;
            private List<MW2.Shell.Career.LaunchEntry> roster;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public CareerRoundTripIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose()
            {
                int a = state;
                // The first test matches states -4 and -3, the second states 1 to 5; only these
                // hold resources.
                if ((uint)(a - -4)<=1u||(uint)(a - 1)<=4u)
                {
                    try
                    {
                        // At -3 only the archive is held, so only ReleaseArchive runs; at -4 or 1
                        // to 5 the shell is released first, then the archive.
                        if(a!=-4&&(uint)(a - 1)>4u){return;}try{return;}finally{ReleaseShell();}
                    }finally{ReleaseArchive();}
                }
            }

            bool IEnumerator.MoveNext()
            {
                // Stays false only when a step throws, so the finally disposes and releases the
                // shell and archive.
                bool returnedNormally=false;
                try
                {
                    AutopilotRuntimeChecks b=owner;
                    switch (state)
                    {
                        default:
                            returnedNormally=true;
                            return false;
                        case 0:
                            state=-1;
                            // Including inactive objects lets the check find the shell even when
                            // its object is inactive.
                            shell=UnityEngine.Object.FindAnyObjectByType<MW2.Shell.Mw2Shell>(FindObjectsInactive.Include);
                            b.Check(shell!=null,"Career integration uses the bootstrapped shell component");
                            // The shell is kept disabled so Unity does not run its per-frame code
                            // while the check drives it directly.
                            shell.enabled=false;
                            shell.GameFolder=b.Plan.gameFolder;
                            archive=new Formats.PrjArchive(System.IO.Path.Combine(b.Plan.gameFolder,"MW2.PRJ"));
                            // State -3 marks the archive as held, so an exception in the following
                            // setup still disposes it.
                            state=-3;
                            MW2.Shell.ShellTables tables=MW2.Shell.ShellTables.FromStore(b.Plan.gameFolder,null);
                            shell.Prj=archive;
                            shell.Data=new MW2.Shell.ShellData(archive,tables,b.Plan.gameFolder);
                            shell.Career=MW2.Shell.Career.New(1,shell.Data);
                            shell.Career.Register("ROUNDTRIP","CAREER CHECK");
                            b.Check(shell.Career.AdvanceAtMissionCommand(shell.Data,0xc033u)&&shell.Career.Mission.Equals("tra1scn1",StringComparison.OrdinalIgnoreCase),"Registered CAMP career advances to the original TRA1 contract");
                            // The reflected LaunchMission is looked up once and reused for both
                            // launches.
                            funds=shell.Career.Funds;pilotId=shell.Career.UnitPilots[0].Id;mechId=shell.Career.UnitMechs[0].MechId;writtenMek=null;launchMethod=typeof(MW2.Shell.Mw2Shell).GetMethod("LaunchMission",BindingFlags.Instance|BindingFlags.NonPublic);
                            // State -4 marks both shell and archive as held for the rest of the
                            // launches.
                            state=-4;launchIndex=0;
                            break;
                        case 1:
                            // A second null yield gives the launched mission another frame before
                            // it is inspected.
                            state=-4;current=null;state=2;returnedNormally=true;
                            return true;
                        case 2:
                            state=-4;
                            Mw2MissionDirector director=UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>();
                            b.Check(director!=null&&director.MissionId=="TRA1"&&director.Player!=null&&director.MissionResult==Mw2MissionDirector.Result.Running,$"Real career launch builds TRA1 and its player {launchIndex}");
                            closure.player=director.Player.GetComponent<Mw2MechCombat>();
                            Formats.MekLoadout rosterMek=Formats.MekLoadout.Decode(roster[0].MekData);
                            // For example, a roster front value of 12 with ArmorFactor 2 must
                            // appear as 24 on the player.
                            b.Check(closure.player.CareerUnit&&closure.player.MekName.Equals(roster[0].MekName,StringComparison.OrdinalIgnoreCase)&&closure.player.Front.SequenceEqual(((IEnumerable<int>)rosterMek.FrontArmor).Select((int armor)=>armor*closure.player.ArmorFactor)),$"Career player uses the roster MEK and source armour multiplier {launchIndex}");
                            // Removes 4 armour units from front slot 3, clamped at 0; with
                            // ArmorFactor 2 and a value of 10 it becomes 2.
                            closure.player.Front[3]=Math.Max(0,closure.player.Front[3]-4*closure.player.ArmorFactor);
                            writtenMek=closure.player.WriteMek();byte[] report=director.BuildReport();
                            // Cloned so the comparison uses the statistics as they stood before
                            // the return callback ran.
                            byte[] stats=(byte[])Mw2MissionDirector.Stats.Data.Clone();
                            b.Check(writtenMek!=null&&Mw2Cockpit.MissionLeft!=null,$"Career unit writes damage and installs the real return callback {launchIndex}");
                            // Calls the same return callback the cockpit would use, with false as
                            // its argument.
                            Mw2Cockpit.MissionLeft(false);
                            // Disabled again so the shell stays inert whatever the callback
                            // changed.
                            shell.enabled=false;
                            // Requires Msg23C7 to be 0xc00a, the mech not marked Custom and both
                            // shell files equal byte for byte to the runtime report and
                            // statistics.
                            b.Check(shell.Career.Msg23C7==0xc00au&&!shell.Career.UnitMechs[0].Custom&&shell.MissionReportFile.SequenceEqual(report)&&shell.CombatCareerFile.SequenceEqual(stats),$"Real return callback posts debriefing with the runtime report and statistics {launchIndex}");
                            Formats.MekLoadout returnedMek=Formats.MekLoadout.Decode(shell.Career.UnitMechs[0].ToMek());
                            b.Check(returnedMek.FrontArmor.SequenceEqual(Formats.MekLoadout.Decode(writtenMek).FrontArmor),$"Real return callback merges the written player damage {launchIndex}");
                            shell.Career.LoadMissionReport(new MW2.Shell.ShellMissionReport(shell.MissionReportFile));
                            shell.Career.LoadCombatCareer(shell.CombatCareerFile);
                            byte[] saved=shell.Career.Save();
                            shell.Career=MW2.Shell.Career.Load(saved);
                            // The second Save must match the first byte for byte, and funds and
                            // pilot and mech assignments must equal the baseline.
                            b.Check(shell.Career.Save().SequenceEqual(saved)&&shell.Career.Funds==funds&&shell.Career.UnitPilots[0].Id==pilotId&&shell.Career.UnitMechs[0].MechId==mechId&&shell.Career.UnitPilots[0].MechId==mechId,$"Returned career round-trips without changing funds or assignments {launchIndex}");
                            current=null;state=3;returnedNormally=true;
                            return true;
                        case 3:
                            // Another frame passes so the returned mission's objects are destroyed
                            // before the check below.
                            state=-4;current=null;state=4;returnedNormally=true;
                            return true;
                        case 4:
                            state=-4;
                            b.Check(UnityEngine.Object.FindAnyObjectByType<Mw2MissionDirector>()==null&&Mw2MechCombat.All.Count==0,$"Returning removes all prior mission units before another career launch {launchIndex}");
                            // writtenMek is kept so the next launch can compare its roster MEK
                            // against the damage returned here.
                            closure=null;roster=null;launchIndex++;
                            break;
                        case 5:
                            state=-4;
                            bool resumed=StepScriptedPlayer();
                            returnedNormally=true;
                            return resumed;
                    }

                    if(launchIndex<2)
                    {
                        // Each launch seeds Unity's random generator with the plan seed plus its
                        // index, so launch 0 uses seed and launch 1 uses seed + 1.
                        closure=new LaunchClosure();UnityEngine.Random.InitState(b.Plan.seed+launchIndex);
                        roster=shell.Career.BuildLaunchRoster(shell.Data);
                        b.Check(roster.Count==1&&roster[0].MekData!=null,$"Career launch {launchIndex} carries the assigned player's serialized MEK");
                        // Applies only to the second launch, whose serialized MEK must keep the
                        // front and internal values written after the first.
                        if(writtenMek!=null){Formats.MekLoadout previous=Formats.MekLoadout.Decode(writtenMek);Formats.MekLoadout launched=Formats.MekLoadout.Decode(roster[0].MekData);b.Check(launched.FrontArmor.SequenceEqual(previous.FrontArmor)&&launched.Internal.SequenceEqual(previous.Internal),"Second launch preserves returned damage across career serialization");}
                        IEnumerator launch=(IEnumerator)launchMethod.Invoke(shell,new object[]{roster,roster[0],0xc012u});
                        // The launch coroutine must yield exactly once: the first MoveNext returns
                        // true and the second false.
                        b.Check(launch.MoveNext()&&!launch.MoveNext(),$"Real shell launch coroutine completes {launchIndex}");
                        current=null;state=1;returnedNormally=true;
                        return true;
                    }
                    // After both launches, the debrief check runs, then the scripted player is
                    // driven from state 5.
                    b.CheckCareerDebrief(shell);
                    scriptedPlayer=b.CheckScriptedCareerPlayer(shell);
                    bool more=StepScriptedPlayer();
                    returnedNormally=true;
                    return more;
                }
                finally{if(!returnedNormally){((IDisposable)this).Dispose();}}
            }

            /// <summary>
            /// Forwards each value yielded by the scripted player as this coroutine's Current, so
            /// the runner waits on it; when it ends, both resources are released and state ends at
            /// -1.
            /// </summary>
            private bool StepScriptedPlayer()
            {
                if(scriptedPlayer.MoveNext())
                {
                    current=scriptedPlayer.Current;
                    state=5;
                    return true;
                }
                scriptedPlayer=null;
                ReleaseShell();
                ReleaseArchive();
                return false;
            }

            private void ReleaseArchive()
            {
                state=-1;
            // Disposing the PrjArchive releases the opened MW2.PRJ.
            if(archive!=null)archive.Dispose();
            }

            private void ReleaseShell()
            {
                // State -3 records that only the archive is still held; the shell's PRJ and the
                // loose mission data are cleared.
                state=-3;shell.enabled=false;shell.Prj=null;Formats.Mission.LooseBwd=null;
            }

            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHiddenAttribute]get { return current; } }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            object IEnumerator.Current { [System.Diagnostics.DebuggerHiddenAttribute]get { return current; } }
        }

        private struct MenuPressContext
        {
        public List<int> commands;
        public List<int> keys;
        public MethodInfo update;
        public Mw2Cockpit cockpit;
        }

    /// <summary>
    /// Carries the cockpit and the live input command list between capture steps.
    /// </summary>
    private struct CaptureContext
    {

        public List<int> commands;
        public Mw2Cockpit cockpit;
    }
    }
}
