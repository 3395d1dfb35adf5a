using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MW2.Formats;

namespace MW2.Shell
{
    /// <summary>
    /// Career is a fixed 11875-byte record, followed in saves by the market, hire, dealer and unit
    /// record lists.
    /// </summary>
    public sealed class Career:ShellRecord
    {
        public Career():base(11875)
        {
        }

        public byte[] SalvageFile;
        public readonly List<MechRecord> MarketMechs=new List<MechRecord>();
        public readonly List<MechRecord> MarketCopies=new List<MechRecord>();
        public readonly List<PilotRecord> HirePilots=new List<PilotRecord>();
        public readonly List<TechRecord> HireTechs=new List<TechRecord>();
        public readonly List<ItemRecord> DealerWeapons=new List<ItemRecord>();
        public readonly List<ItemRecord> DealerAmmo=new List<ItemRecord>();
        public readonly List<MechRecord> UnitMechs=new List<MechRecord>();
        public readonly List<MechRecord> UnitCopies=new List<MechRecord>();
        public readonly List<PilotRecord> UnitPilots=new List<PilotRecord>();
        public readonly List<TechRecord> UnitTechs=new List<TechRecord>();
        public readonly List<ItemRecord> UnitWeapons=new List<ItemRecord>();
        public readonly List<ItemRecord> UnitAmmo=new List<ItemRecord>();
        public readonly List<ItemRecord> StepItems=new List<ItemRecord>();
        public readonly List<MechRecord> StepMechs=new List<MechRecord>();

        public void LoadMissionReport(ShellMissionReport report)
        {
            if(report==null)throw new ArgumentNullException("report");
            // Fills 9275..11790 of the 11875-byte block (9275+2516=11791), ending where the combat
            // career block starts. report.Data must hold at least 2516 bytes.
            Buffer.BlockCopy(report.Data,0,Data,9275,2516);
        }
        public uint ReturnFromMission(Func<string,MechRecord> writtenMek,ShellTables tables)
        {
            foreach(MechRecord m in UnitMechs)
            {
                if(!m.Custom)continue;
                // Only mechs flagged Custom by BuildLaunchRoster are merged. A null callback or
                // lookup clears the flag without merging.
                MechRecord written=writtenMek!=null?writtenMek(m.MekName):null;
                if(written!=null)m.MergeMissionDamage(written,tables);
                m.Custom=false;
            }
            Started=true;
            Data[9114]=0;Data[9115]=0;
            // Mode 2 uses its own message code. The same code goes into all four message slots and
            // is returned.
            uint msg=Mode==2?49193u:49162u;
            Msg23C7=Msg23CB=msg;Msg23C3=msg;Msg23BF=msg;
            return msg;
        }
        public void LoadCombatCareer(byte[] combatCareer)
        {
            if(combatCareer==null||combatCareer.Length<80)
                throw new ArgumentException("MW2CAR.CFG is shorter than the shell's 0x50-byte block","combatCareer");
            // The 80 bytes land at 11791..11870, directly before the DropShipSlots DWORD at 11871,
            // which ends the block at 11875.
            Buffer.BlockCopy(combatCareer,0,Data,11791,80);
        }

        public bool Started{get{return Data[0]!=0;} set{Data[0]=(byte)(value?1:0);}}
        public const int Size=0x2E63;
        public bool Registered{get{return Data[1]!=0;} set{Data[1]=(byte)(value?1:0);}}
        public string SaveName{get{return Str(2,29);} set{SetStr(2,value);}}

    // Typed view of the Frida-mapped late-career block.
    public string UnitName{get{return Str(258,32);} set{SetStr(258,value);}}
    public int Year{get{return I32(290);} set{SetI32(290,value);}}
    public int Month{get{return I32(294);} set{SetI32(294,value);}}
    public int Funds{get{return I32(298);} set{SetI32(298,value);}}
    public int NextIdCounter{get{return I32(350);} set{SetI32(350,value);}}
    public int DropShipSlots{get{return I32(11871);} set{SetI32(11871,value);}}
    public int RandomSeed{get{return I32(354);} set{SetI32(354,value);}}
    public string Mission{get{return Str(358,16);} set{SetStr(358,value);}}
    public string NewsFlic{get{return Str(374,16);}}
    public string NewsBmp{get{return Str(390,16);}}
    public string Starmap{get{return Str(406,16);}}
    public string Employer{get{return Str(454,16);}}
    public string AbortCampaign{get{return Str(470,16);}}
    public int SuccessPay{get{return I32(486);}}
    public int FailPay{get{return I32(490);}}
    public int TargetPay{get{return I32(494);}}
    public int BonusPay{get{return I32(498);}}
    public int BountyPay{get{return I32(502);}}
    public int ExpenseMultiplier{get{return I32(506);}}
    public int StepType{get{return I32(510);} set{SetI32(510,value);}}
    public int SuccessCount{get{return I32(9106);}}
    public int FailCount{get{return I32(9110);}}
    public string SuccessStep(int i){return Str(514+i*16,16);}
    public string FailStep(int i){return Str(674+i*16,16);}
    public string News{get{return Str(834,4096);}}
    public string Contract{get{return Str(4930,4096);}}
    public bool Outcome239C{get{return Data[9116]!=0;} set{Data[9116]=(byte)(value?1:0);}}
    public bool Finished239D{get{return Data[9117]!=0;} set{Data[9117]=(byte)(value?1:0);}}
    public int NextChoice{get{return I32(9118);} set{SetI32(9118,value);}}
    // FUN_00406d70 + FUN_0040b560 + FUN_004077b0: commit the selected offer. RAND contracts have their
    // location code applied to MISN's RAN number; only FL contracts carry a recorded FLRMG seed.
    public bool AcceptContract(int selected,List<ContractOffers.Offer> offers)
    {
        // Needs Finished239D set and clears it, so a second accept fails until the flag is set
        // again.
        if(!Finished239D||selected<0||selected>=offers.Count)return false;
        Finished239D=false;
        NextChoice=selected;
        SetI32(9267,offers[selected].Generated?1:0);
        // A negative seed means the offer carries none, and then RandomSeed and RanNumber are left
        // unchanged.
        if(offers[selected].Seed>=0)
        {
            SetI32(354,offers[selected].Seed);
            string option=(Outcome239C?SuccessStep(selected):FailStep(selected)).ToUpperInvariant();
            // RanNumber takes the fourth character of the chosen step name as a digit. No digit
            // gives 0.
            if(option.Contains("RAN"))RanNumber=Atoi(option.Length>3?option.Substring(3,1):"");
        }
        Started=true;
        return true;
    }
    public int RanNumber{get{return I32(9167);} set{SetI32(9167,value);}}
    public int OfferSeed(int i){return I32(9026+i*4);}
    public void SetOfferSeed(int i,int v){SetI32(9026+i*4,v);}
    // FUN_0045d390: RUN RMG at commit time. tickSeed is the DAT_004d2ec0==1 ms branch that WRITES the seed
    // DWORD and feeds it to srand (421.9 FUN_00586350); newSeed is the FUN_0045c530==2 path's plain rand()
    // fed back to srand. Both variants reach the RMG with the same consumed-seed result.
    public bool Endless{get{return I32(9263)!=0;}}
    public int RunRmg(ShellData data,int number,int success,int fail,bool tickSeed,bool newSeed,
                      int tick,out int result)
    {
        RandomMissionParams p=new RandomMissionParams();
        if(number<0)number=Atoi(Mission.Length>3?Mission.Substring(3,1):"");
        p.Number=number; p.SuccessPay=success; p.FailPay=fail; p.Date=Year;
        // With neither flag set, the seed stays 0 and the generator continues from the current
        // random state.
        uint seed=0;
        // The tick is reduced modulo 256,000,000 and stored at RandomSeed before it seeds the
        // generator.
        if(tickSeed){SetI32(354,tick%256_000_000);seed=(uint)I32(354);data.Random.Srand(seed);}
        else if(newSeed){seed=(uint)data.Random.Rand();data.Random.Srand(seed);}
        p.Seed=seed;
        RandomMissionGenerator rmg=new RandomMissionGenerator(data.Tables,data.Random.Rand,data.ReadRmg);
        result=rmg.Generate(p);
        // Generated files replace any same-named entries in data.Files.
        foreach(var f in rmg.Files)data.Files[f.Key]=f.Value;
        data.RmgLog=rmg.Log.ToString(); // FUN_0042b210 writes randmisn.log in the same render tree
        // The generated RNA chunks stay buffered in RAM (the .rnd file is NOT created during the run — only
        // at the later 86→85 FUN_0042b470/FUN_0048bba0 genuine-win path when DAT_004d2f44==1).
        return (int)seed;
    }
    // FUN_00407750: CPGN/CTNT chunks of an .RND override the mission / contract buffers at shell offsets
    // 0x166/0x1342 (4096 bytes). CPGN = 0x14-byte header with the name at +0x14, zero-padded to 0xA0.
    public void LoadRnd(string name,ShellData data)
    {
        // Keeps the name from its fourth character on, so a step named "RAN2X" reads "RND2X".
        byte[] rnd=data.ReadLoose("RND"+(name.Length>3?name.Substring(3):""));
        if(rnd==null)return;
        int p=12,size=BitConverter.ToInt32(rnd,4);
        // Chunks start after a 12-byte file header. Each needs its 8-byte header inside both the
        // declared size and the array.
        while(p+8<=size&&p+8<=rnd.Length)
        {
            string ck=Encoding.ASCII.GetString(rnd,p,4);
            int len=BitConverter.ToInt32(rnd,p+4);
            if(ck=="CPGN")
            {
                int e=p+20;while(e<rnd.Length&&rnd[e]!=0)e++;
                // The CPGN name starts 0x14 bytes into the chunk and goes to offset 0x166 (358),
                // which is Mission. CTNT text goes to 0x1342 (4930), which is Contract.
                SetStr(0x166,Encoding.ASCII.GetString(rnd,p+0x14,e-(p+0x14)));
                // CPGN always advances a fixed 0xA0 bytes, whatever its length field says.
                p+=0xA0;
                continue;
            }
            if(ck=="CTNT")
            {
                int e=p+8;while(e<p+len&&e<rnd.Length&&rnd[e]!=0)e++;
                SetStr(0x1342,Encoding.ASCII.GetString(rnd,p+8,e-(p+8)));
            }
            // A length below 8 stops the walk, so p never stalls or moves backwards.
            if(len<8)break;
            p+=len;
        }
    }
    // FUN_00406330/406370: map-intro media switch only: RAN campaigns play randwld1/randmisn1/randwld2/randmisn2.
    // This does NOT move the MEK shell's ranN.mul / MECH PLOIG ran_N OFFS path.
    public static void RenameWorld(string name,ShellData data)
    {
        if(!name.ToUpperInvariant().Contains("RAN"))return;
        // The old world file is removed first, so when no ranN world exists, no earlier
        // randwld1.bwd stays behind.
        data.Files.Remove("randwld1.bwd");
        // Only the fourth character is parsed: "ran2..." picks "ran2wld1.bwd". A missing or
        // non-digit character gives 0.
        string n="ran"+Atoi(name.Length>3?name.Substring(3,1):"")+"wld1.bwd";
        byte[] src; if(data.Files.TryGetValue(n,out src)){data.Files.Remove(n);data.Files["randwld1.bwd"]=src;}
    }
    // FUN_00407c80: marker 0 -> arrived via the WIN branch (this step's "SNL"), marker 1 -> via FAIL (this
    // step's "FNL").  This marker is only a flag: the SUCCESS/FAIL lists themselves are unconditional at
    // mission commit in RUN mode, independent of it.
    public bool Byte23A2{get{return Data[9122]!=0;} set{Data[9122]=(byte)(value?1:0);}}

    // FUN_0044c410's +0x23B7..BA slots are initial-only UI source markers. Their label tables are
    // zero-length here, so FUN_006ff650 does not set controls and FUN_0044d990 never reads them.
    public bool Byte23B7{get{return Data[9143]!=0;}set{Data[9143]=(byte)(value?1:0);}}
    public bool Byte23B8{get{return Data[9144]!=0;}set{Data[9144]=(byte)(value?1:0);}}
    public bool Byte23B9{get{return Data[9145]!=0;}set{Data[9145]=(byte)(value?1:0);}}
    public bool Byte23BA{get{return Data[9146]!=0;}set{Data[9146]=(byte)(value?1:0);}}

    // Campaign origin state: 0=Frida NOVICE, 1=Frida CAMP, 2=Frida RUN.
    public int Mode {get{return I32(9147);}set{SetI32(9147,value);}}
    public uint Msg23BF {get{return (uint)I32(9151);} set{SetI32(9151,(int)value);}}
    public uint Msg23C3 {get{return (uint)I32(9155);} set{SetI32(9155,(int)value);}}
    public uint Msg23C7 {get{return (uint)I32(9159);} set{SetI32(9159,(int)value);}}
    public uint Msg23CB {get{return (uint)I32(9163);} set{SetI32(9163,(int)value);}}
    public int NextId(){return NextIdCounter++;}
    public static Career Initial()
    {
        var c=new Career{Outcome239C=true};
        c.Msg23C7=c.Msg23C3=c.Msg23CB=49195;
        return c;
    }
    public static Career New(int mode,ShellData data)
    {
        var c=new Career();
        // Offset 11871 is DropShipSlots, so new careers start with 3.
        c.Outcome239C=true; c.Mode=mode; c.SetI32(11871,3);
        // These are twenty seeds at 9026..9105. The next DWORD, 9106, is SuccessCount.
        for(int i=0;i<20;i++)c.SetI32(9026+i*4,-1); // CAMPAIGN.EXE FUN_00404200 default CHOICE seeds
        if(mode==0)
        {
            c.LoadStep("NOVICE",data);
            c.Funds=0;
            return c;
        }
        if(mode==1)
        {
            c.LoadStep("CAMP",data);
            c.Funds=c.SuccessPay;
            // These five DWORDs are the fixed cost terms that UnitExpenses reads.
            c.SetI32(9123,10000);c.SetI32(9127,2000);c.SetI32(9131,1000);c.SetI32(9135,500);c.SetI32(9139,720);
            foreach(ItemRecord item in c.StepItems)
                (item.Kind==1?c.UnitAmmo:c.UnitWeapons).Add(item);
            c.StepItems.Clear(); c.MoveStepMechsToUnit(); c.Finished239D=true; c.Byte23A2=false;
            return c;
        }
        if(mode==2)
        {
            c.LoadStep("CAMP",data); c.Mission="ran0scn1";
            c.MoveStepMechsToUnit(); return c;
        }
        return c;
    }
    public uint Register(string pilotName,string unitName)
    {
        Registered=true; Started=true;
        var p=new PilotRecord();
        p.SetStr(0,(pilotName??"").ToUpperInvariant()); p.MechId=-1; p.Id=NextId();
        // The eight 16-bit slots at 40..55 start at -1.
        for(int i=0;i<8;i++)p.SetI16(40+i*2,-1);
        // ReadPilot writes 0 to this byte for hired pilots; the registered pilot gets 1.
        p.Data[8292]=1; UnitPilots.Add(p);
        UnitName=(unitName??"").ToUpperInvariant();
        uint msg=49190;
        if(Mode==0) TransferNoviceInventory();
        else if(Mode==1&&UnitMechs.Count>0)
        {
            // In CAMP mode the new player is paired with the first unit mech.
            var m=UnitMechs[0]; m.PilotId=p.Id; p.MechId=m.MechId;
        }
        else if(Mode==2) msg=49193;
        foreach(ItemRecord wi in UnitWeapons)wi.Field16=0;
        foreach(ItemRecord ai in UnitAmmo)ai.Field16=0;
        return msg;
    }
    // FUN_0044c410, called by FUN_00411490: never after 49197/49206/49198; otherwise advance only for
    // NOVICE, or for CAMP while the marker is clear.
    public bool AdvanceAtMissionCommand(ShellData data,uint previous)
    {
        if(previous==49197||previous==49206||previous==49198)return false;
        // Passes only for Mode 0, or for Mode 1 with Byte23A2 clear. Mode 2 never advances here.
        if((Mode!=1||Byte23A2)&&Mode!=0)return false;
        int selected=NextChoice;
        // Each list has ten 16-byte step slots. Success names span 514..673, fail names span
        // 674..833, and News starts at 834.
        if(selected<0||selected>=10)return false;
        string next=Outcome239C?SuccessStep(selected):FailStep(selected);
        if(string.IsNullOrEmpty(next))return false;
        // This runs before LoadStep, and the world file is still swapped even if the load then
        // fails.
        RenameWorld(next,data);
        if(!LoadStep(next,data))return false;
        if(Mode==0)TransferNoviceInventory();
        return true;
    }
    // FUN_006036d0/00603700/004424b0 (10186/10187): same managers, own pilot/mech order and run++.
    private void TransferNoviceInventory()
    {
        foreach(PilotRecord p in HirePilots){p.Id=NextId();UnitPilots.Add(p);}
        HirePilots.Clear();
        var kemets=new List<MechRecord>();var kemetCopies=new List<MechRecord>();
        // Only unit mechs with a positive DWORD at 2452 survive, and each keeps the first copy
        // with the same MechId.
        foreach(MechRecord m in UnitMechs)if(m.I32(2452)>0)
        {
            kemets.Add(m);
            for(int i=0;i<UnitCopies.Count;i++)if(UnitCopies[i].MechId==m.MechId){kemetCopies.Add(UnitCopies[i]);break;}
        }
        UnitMechs.Clear();UnitCopies.Clear();UnitMechs.AddRange(kemets);UnitCopies.AddRange(kemetCopies);
        // Market mechs join with fresh clones. MarketCopies are discarded, not moved.
        foreach(MechRecord m in MarketMechs){UnitMechs.Add(m);UnitCopies.Add(m.Clone());}
        MarketMechs.Clear();MarketCopies.Clear();
        foreach(ItemRecord wi in DealerWeapons){wi.Field16=0;UnitWeapons.Add(wi);}
        foreach(ItemRecord ai in DealerAmmo){ai.Field16=0;UnitAmmo.Add(ai);}
        DealerWeapons.Clear();DealerAmmo.Clear();
    }
    // FUN_0044d390 (10182): CAMPAIGN SNL/FNL one-shot only while CONT or CONS is underway. FUN_0043bed0
    // returns 4/"Mission Failed" without loading a new campaign if this step is already DEATH.
    public bool CanAbortCampaign()
    {
        return !string.Equals(AbortCampaign,"DEATH",StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(FailStep(0),"DEATH",StringComparison.OrdinalIgnoreCase);
    }
    public uint Abort(ShellData data,bool moviesOn)
    {
        // LoadStep fails before changing anything, so a refused abort leaves the career as it was.
        if(!CanAbortCampaign()||!LoadStep(AbortCampaign,data))return Mw2Ev.Tick;
        // The step aborted to brings no step mechs or items.
        StepMechs.Clear();StepItems.Clear();
        Finished239D=true;Outcome239C=false;Byte23A2=false;Byte23B8=false;
        return moviesOn?49204u:49180u;
    }
    // FUN_0043bf50: a non-victory mission return with no recovered mech and no DropShip retreat uses the
    // campaign's independent FNL branch, not the current step's FAIL button. Returns follow-on message.
    public uint ResolveDestroyedUnit(int missionOutcome,ShellData data)
    {
        // Returns 0, meaning nothing to do, unless the career is in CAMP mode, the outcome and
        // step type are not 4, and no unit mechs remain.
        if(Mode!=1||missionOutcome==4||StepType==4||UnitMechs.Count>0)return 0;
        if(string.Equals(AbortCampaign,"DEATH",StringComparison.OrdinalIgnoreCase))return 49195;
        if(!LoadStep(AbortCampaign,data))return 0;
        Finished239D=true;Outcome239C=false;Byte23A2=false;
        return 49180;
    }
    // FUN_00406b00/00406b60/0040b560: post-continue flic selection. An exhausted CAMP contract switches
    // to mrich/mpoorw and calls FUN_0040b710 to move STEPMEK into UNITMEK before the Motherbase opens.
    public string EndingFlic(ShellTables tables)
    {
        // Setting StepType to 4 also makes ResolveDestroyedUnit return 0 afterwards.
        StepType=4;
        if(Mode==0) return Outcome239C?"mend":null;
        if(Mode==1)
            return Funds+ShellEconomy.UnitAssets(this,tables)>=15000000?"mrich":"mpoorw";
        return null;
    }
    // FUN_0042ebb0 is famously O(N^2): free if any assigned slot exists, otherwise the first
    // unassigned slot; only the choice changes. CP183 advances this spiral inward by one.
    public bool CycleMech(PilotRecord pilot,int step,out MechRecord chosen)
    {
        chosen=null; int free=0;
        foreach(MechRecord item in UnitMechs) if(item.PilotId==-1) free++;
        // A pilot without a mech cannot cycle when every mech is taken.
        if(pilot.MechId==-1&&free==0) return false;
        Started=true;
        MechRecord current=UnitMechs.Find(m=>m.PilotId==pilot.Id);
        // The extra position at index UnitMechs.Count stands for "no mech". Reaching it unassigns
        // the pilot.
        int slots=UnitMechs.Count+1; // FUN_0042ebb0 belongs to the original DropShip's 8-slot manager.
        // FUN_0042ebb0's well-defined equivalent follows the returned neighbour. An assigned selected
        // MEK comes back and can be stepped again; an unassigned selection remains the answer.
        int i=current==null?UnitMechs.Count:UnitMechs.IndexOf(current);
        while(true)
        {
            // The double modulo keeps negative steps in range. With 3 mechs (slots=4), i=0 and
            // step=-1 gives ((-1%4)+4)%4=3, the "no mech" position.
            i=((i+step)%slots+slots)%slots;
            if(i==UnitMechs.Count){pilot.MechId=-1;if(current!=null)current.PilotId=-1;return true;}
            MechRecord candidate=UnitMechs[i];
            if(candidate.PilotId==-1)break;
        }
        MechRecord selected=UnitMechs[i];
        selected.PilotId=pilot.Id;pilot.MechId=selected.MechId;if(current!=null)current.PilotId=-1;
        chosen=selected;return true;
    }
    public bool HirePilot(int index)
    {
        if(UnitPilots.Count>=8)return false; // FUN_00417c60: UNITSLD type 2, current max 8
        PilotRecord p=HirePilots[index];p.Id=NextId();p.MechId=-1;HirePilots.Remove(p);UnitPilots.Add(p);
        return true;
    }
    public void FirePilot(int index)
    {
        PilotRecord p=UnitPilots[index];
        // Frees the pilot's mech first. The pilot keeps its id when it moves back to the hire
        // list.
        if(p.MechId!=-1){MechRecord m=UnitMechs.Find(x=>x.PilotId==p.Id);if(m!=null)m.PilotId=-1;p.MechId=-1;}
        UnitPilots.Remove(p);HirePilots.Add(p);
    }
    public bool HireTech(int index)
    {
        if(UnitTechs.Count>=1)return false; // FUN_00417c60: TECHIE max 1
        TechRecord t=HireTechs[index];t.SetI32(32,NextId());HireTechs.Remove(t);UnitTechs.Add(t);
        return true;
    }
    public void FireTech(int index)
    {
        TechRecord t=UnitTechs[index];UnitTechs.Remove(t);HireTechs.Add(t);
    }
    // FUN_0040b060 + FUN_0040ab50: DropShip expenses, scaled by CAMP.STP +10A. Pilot/tech salary is
    // recomputed with the same reputation-dependent payment strategy used at mission success.
    public int UnitExpenses(bool deduct)
    {
        int sal=0;foreach(PilotRecord p in UnitPilots)if(!p.Player)sal+=p.I32(60);
        int tech=0;foreach(TechRecord t in UnitTechs)tech+=t.I32(36);
        // Worked example with the CAMP defaults, 2 mechs, multiplier 1 and no salaries:
        // (10000*2+1+2000*2+1000+500+720)*1=26221. The player pilot's salary is never included.
        int gross=(I32(9123)*UnitMechs.Count+1+I32(9127)*UnitMechs.Count+I32(9131)+I32(9135)+I32(9139)+sal+tech)*ExpenseMultiplier;
        if(deduct)Funds-=gross;
        return gross;
    }
    // FUN_0043bc40/0043bc90/0040b260: SUCCESS/18691 requires the player in UNITPIL; no player-found
    // message goes to the failure campaign; and every dropping tech keeps flag +0x2C from 239F.
    public bool PlayerHasMech()
    {
        foreach(PilotRecord p in UnitPilots)if(p.Player&&p.MechId!=-1)return true;
        return false;
    }
    public int CrewCountForLaunch()
    {
        int count=0;foreach(PilotRecord p in UnitPilots)if(!p.Player&&p.MechId!=-1)count++;
        // Three or more seated non-player pilots always report one more than DropShipSlots, which
        // forces TrimDropShipCrew to trim.
        if(count>=3)return DropShipSlots+1;
        // Only techs whose byte 0x2C is 1 count toward the launch crew.
        foreach(TechRecord t in UnitTechs)if(t.Data[0x2C]==1)count++;
        return count;
    }
    public void LoadBriefingCapacity(ShellData data)
    {
        string prefix=Mission.Length>4?Mission.Substring(0,4):Mission;
        byte[] brf=data.ReadBwd(prefix+"brf2"); if(brf==null)return;
        foreach(var c in Formats.BwdChunks.Enumerate(brf))
        {
            // A missing brf2 file keeps the current value. A file without a large enough SDSC
            // chunk sets 4.
            if(c.Item1=="SDSC"&&c.Item3>=16){DropShipSlots=BitConverter.ToInt32(brf,c.Item2+12);return;}
        }
        DropShipSlots=4;
    }
    // FUN_0042e950 label removal: the first TECH is dropped, then 42F546 prunes non-player MECH pilots
    // (0x40F1A0/0x40F910).
    public void TrimDropShipCrew()
    {
        if(CrewCountForLaunch()<=DropShipSlots)return;
        if(UnitTechs.Count>0)UnitTechs[0].Data[0x2C]=0;
        while(CrewCountForLaunch()>DropShipSlots)
        {
            bool any=false;
            // One pass unseats every seated non-player pilot, not just one.
            foreach(PilotRecord p in UnitPilots)
            {
                if(p.Player||p.MechId==-1)continue;
                foreach(MechRecord m in UnitMechs)if(m.MechId==p.MechId){m.PilotId=-1;break;}
                p.MechId=-1;any=true;
            }
            // Stops when nobody is left to unseat. That happens when the flagged techs alone still
            // exceed the slots.
            if(!any)break;
        }
    }

    // FUN_004939f0..4941de: HQ SAVE/LOAD allocates 3+UNITMEK[0x2E9]+STEPMEK[0x2ED] bytes. The header
    // eight DWORDs are not touched, so callers must seed them with the caller's name and launch frame.
    public byte[] SaveGame(byte[] salvage)
    {
        uint saved=Msg23C7;
        Msg23C7=Msg23C3; // FUN_0048e7d0 saves the state immediately before the launch/mission came in
        // Started is not restored, so it stays false on this object after saving. Save also clears
        // byte 0 in the written copy.
        Started=false; // FUN_00492f80 repeats the header value 3 only for the immediate DWORD consumers
        byte[] sf=SalvageFile;
        // Salvage goes into the file only when the swapped-in message is 49162 or 49209. Both
        // SalvageFile and Msg23C7 are put back after Save.
        SalvageFile=Msg23C7==49162||Msg23C7==49209?salvage:null;
        byte[] save=Save(); SalvageFile=sf; Msg23C7=saved; return save;
    }
    public byte[] Save()
    {
        var ms=new MemoryStream();
        void W(IEnumerable<ShellRecord> list){foreach(var r in list)ms.Write(r.Data,0,r.Data.Length);}
        void Copies(List<MechRecord> list,int count){for(int i=0;i<count;i++)ms.Write(list[i].Data,0,list[i].Data.Length);}
        // Save writes the current list counts into the header, so it changes Data. Load reads the
        // lists back in exactly the order written below.
        SetI32(302,UnitMechs.Count);SetI32(306,UnitPilots.Count);SetI32(310,UnitTechs.Count);
        SetI32(314,UnitWeapons.Count);SetI32(318,UnitAmmo.Count);SetI32(322,MarketMechs.Count);
        SetI32(326,HirePilots.Count);SetI32(330,HireTechs.Count);SetI32(334,DealerWeapons.Count);
        SetI32(338,DealerAmmo.Count);SetI32(346,0); // FUN_00492f80: CASH=0 while saving; latched at 717374
        SetI32(342,SalvageFile!=null&&SalvageFile.Length>=4&&BitConverter.ToInt32(SalvageFile,0)>0?1:0);
        byte[] header=(byte[])Data.Clone();header[0]=0;ms.Write(header,0,Size);
        if(I32(342)!=0){ms.Write(BitConverter.GetBytes(SalvageFile.Length),0,4);ms.Write(SalvageFile,0,SalvageFile.Length);}
        // FUN_0048e7d0 saves STEPMEK before UNITMEK; its copy-list count is the launch count, not UNITMEK.
        W(MarketMechs);Copies(MarketCopies,MarketMechs.Count);W(HirePilots);W(HireTechs);W(DealerWeapons);W(DealerAmmo);
        // Copy lists are written up to the main list's count, so UnitCopies and MarketCopies must
        // hold at least that many entries.
        W(UnitMechs);Copies(UnitCopies,UnitMechs.Count);W(UnitPilots);W(UnitTechs);W(UnitWeapons);W(UnitAmmo);
        // A trailing DWORD 0xFF closes the file. Load does not read it.
        ms.Write(BitConverter.GetBytes(0xFF),0,4);return ms.ToArray();
    }
    public static Career Load(byte[] d)
    {
        var c=new Career();Buffer.BlockCopy(d,0,c.Data,0,Size);
        // Byte 0 and the flag at 342 are cleared on load. The flag only decides whether a
        // length-prefixed salvage block follows the header.
        c.Data[0]=0;bool mission=c.I32(342)==1;c.SetI32(342,0);int p=Size;
        byte[] Take(int size)
        {
            // Guards every record read against running past the file. A negative count makes its
            // loop run zero times.
            if(size<0||size>d.Length-p)throw new ArgumentException("career file is shorter than its record counts","d");
            var r=new byte[size];Buffer.BlockCopy(d,p,r,0,size);p+=size;return r;
        }
        if(mission)
        {
            // A zero length leaves SalvageFile null.
            int n=BitConverter.ToInt32(d,p);p+=4;
            if(n<0||n>d.Length-p)throw new ArgumentException("career file salvage length exceeds the file","d");
            if(n!=0){c.SalvageFile=new byte[n];Buffer.BlockCopy(d,p,c.SalvageFile,0,n);p+=n;}
        }
        c.SetI32(346,0); // FUN_00492320 zeroes this while repopulating; FUN_00493220/0049a1c0 debit it
        // Record sizes are fixed: mechs 2515 bytes, pilots 8294, techs 8286 and items 26. They are
        // read in the same order Save wrote them.
        for(int i=0;i<c.I32(322);i++)c.MarketMechs.Add(new MechRecord(Take(2515)));
        for(int i=0;i<c.I32(322);i++)c.MarketCopies.Add(new MechRecord(Take(2515)));
        for(int i=0;i<c.I32(326);i++)c.HirePilots.Add(new PilotRecord(Take(8294)));
        for(int i=0;i<c.I32(330);i++)c.HireTechs.Add(new TechRecord(Take(8286)));
        for(int i=0;i<c.I32(334);i++)c.DealerWeapons.Add(new ItemRecord(Take(26)));
        for(int i=0;i<c.I32(338);i++)c.DealerAmmo.Add(new ItemRecord(Take(26)));
        for(int i=0;i<c.I32(302);i++)c.UnitMechs.Add(new MechRecord(Take(2515)));
        for(int i=0;i<c.I32(302);i++)c.UnitCopies.Add(new MechRecord(Take(2515)));
        for(int i=0;i<c.I32(306);i++)c.UnitPilots.Add(new PilotRecord(Take(8294)));
        for(int i=0;i<c.I32(310);i++)c.UnitTechs.Add(new TechRecord(Take(8286)));
        for(int i=0;i<c.I32(314);i++)c.UnitWeapons.Add(new ItemRecord(Take(26)));
        for(int i=0;i<c.I32(318);i++)c.UnitAmmo.Add(new ItemRecord(Take(26)));
        return c;
    }
    public sealed class LaunchEntry{public int Slot;public string MekName,PilotName,Model;public byte[] MekData;public bool Technician;}
    public List<LaunchEntry> BuildLaunchRoster(ShellData data)
    {
        var list=new List<LaunchEntry>();int slot=1;
        foreach(PilotRecord p in UnitPilots)
        {
            if(p.MechId==-1)continue;
            MechRecord m=null;foreach(MechRecord x in UnitMechs)if(x.MechId==p.MechId){m=x;break;}
            if(m==null)continue;
            // The mech is flagged Custom before the slot check below. A mech whose pilot gets no
            // slot is still flagged, and ReturnFromMission later merges it.
            byte[] mek=m.ToMek();m.Custom=true; // FUN_0043ca00 recycles FUN_0043b3c0's NOWMEK export
            // The player always takes slot 0. Other pilots take 1 and 2 in list order, and any
            // further pilot is left out of the roster.
            int s=p.Player?0:(slot>2?0:slot++); if(!p.Player&&s==0)continue;
            string name=m.MekName;
            int code=data.Tables.FindMech(name.Length>=3?name.Substring(0,3):name,71);
            // Pilot names are cut to 21 characters. An unknown model gives an empty string.
            list.Add(new LaunchEntry{Slot=s,MekName=name,
                PilotName=p.Name.Length>21?p.Name.Substring(0,21):p.Name,Model=code>=0?data.Tables.MechModel(code):"",MekData=mek});
        }
        foreach(TechRecord t in UnitTechs)
        {
            // A tech needs byte 0x2C set to 1 and a free slot below 4.
            if(t.Data[0x2C]!=1||slot>=4)continue;
            string role=t.Str(77,16);MechRecord m=data.BuildMech(role,this);if(m==null)continue;
            // Mech names of 8 or more characters are cut to their first 5 plus "mer".
            string name=m.MekName;if(name.Length>=8)name=name.Substring(0,5)+"mer";
            byte[] mek=m.ToMek();
            int code=data.Tables.FindMech(name.Length>=3?name.Substring(0,3):name,71);
            list.Add(new LaunchEntry{Slot=slot++,MekName=name,
                PilotName=t.Name.Length>21?t.Name.Substring(0,21):t.Name,Model=code>=0?data.Tables.MechModel(code):"",MekData=mek,Technician=true});
        }
        return list;
    }

    void MoveStepMechsToUnit()
    {
        while(StepMechs.Count>0)
        {
            // The mech is renumbered against UnitMechs before it is added, so it never clashes
            // with itself.
            MechRecord m=StepMechs[0];StepMechs.RemoveAt(0);Renumber(m,UnitMechs);
            UnitMechs.Add(m);UnitCopies.Add(m.Clone());
        }
    }
    // FUN_0040adf0/0043a810/6036d0: a MEK file name is not a stable identity. Equal two-digit suffixes
    // get the next number, while the prefix and explicit four-character tail are retained byte-for-byte.
    public static void Renumber(MechRecord m,List<MechRecord> list)
    {
        int n=0;bool clash;
        // Picks the lowest two-digit suffix not used in the list: with 00 and 01 taken, n becomes
        // 02. A non-numeric suffix counts as 00.
        do{clash=false;foreach(MechRecord other in list)if(Atoi(other.Str(2470,2))==n){clash=true;n++;break;}}while(clash);
        string prefix=m.Str(2467,3),tail=m.Str(2472,27);
        m.MekName=string.Format("{0}{1:00}{2}",prefix,n,tail);
    }
    /// <summary>
    /// This is a C-style parse: it skips leading whitespace, takes one sign and stops at the first
    /// non-digit. An empty string or one with no digits gives 0.
    /// </summary>
    static int Atoi(string s)
    {
        int i=0,r=0,sign=1;while(i<s.Length&&char.IsWhiteSpace(s[i]))i++;
        if(i<s.Length&&(s[i]=='-'||s[i]=='+')){sign=s[i]=='-'?-1:1;i++;}
        while(i<s.Length&&char.IsDigit(s[i])){r=r*10+(s[i]-'0');i++;}
        return r*sign;
    }
    public bool LoadStep(string name,ShellData data)
    {
        // Returns false before any state changes if the step cannot be read or decoded.
        byte[] raw=data.ReadBwd(name); if(raw==null)return false;
        Campaign c=Campaign.Decode(name,raw); if(c==null)return false;
        // StepMechs and StepItems are not cleared here, so SMHL and SWNL entries add to whatever
        // is already there.
        MarketMechs.Clear();MarketCopies.Clear();DealerWeapons.Clear();DealerAmmo.Clear();
        HirePilots.Clear();HireTechs.Clear();Finished239D=false;
        Year=c.Year;Month=c.Month;
        SetI32(486,c.SuccessPay);SetI32(490,c.FailPay);SetI32(494,c.TargetPay);SetI32(498,c.BonusPay);SetI32(502,c.BountyPay);SetI32(506,c.ExpenseMultiplier);
        StepType=c.Type;
        if(name.ToUpperInvariant().Contains("RAN"))
            Mission="ran"+Atoi(name.Length>3?name.Substring(3,1):"")+"scn1";
        else Mission=c.Mission;
        SetStr(374,c.NewsFlic);SetStr(390,c.NewsBmp);SetStr(406,c.Starmap);SetStr(454,c.Employer);SetStr(470,c.AbortCampaign);
        SetStr(438,""); // FUN_00414120 clears the shell's unused 16-byte MPXM ownership/name buffer
        // Chunks are applied in the file's own order.
        foreach(string k in c.ChunkOrder) switch(k)
        {
            case "EQUP":foreach(int[] e in c.Equipment)DealerWeapons.Add(new ItemRecord{Kind=2,Price=e[1],Index=e[0],FieldA=e[2],FieldE=e[3],Field12=e[4]});break;
            case "SMHL":foreach(var m in c.UnitMechs){MechRecord r=data.BuildMech(m.Mek,this);if(r!=null){r.Data[2472]=77;r.Data[2473]=69;r.Data[2474]=82;r.MekName=r.Str(2467,32)+".MEK";r.Field998=m.Value;r.TechYear=m.TechYear;r.Custom=false;r.SalvageChance=m.SalvageChance;StepMechs.Add(r);}}break;
            case "SWNL":foreach(int[] u in c.UnitItems)StepItems.Add(StepItem(u,data.Tables));break;
            // One dealer item is created for each unit of the count in a[1].
            case "AMMO":foreach(int[] a in c.Ammo)for(int i=0;i<a[1];i++){var item=new ItemRecord{Index=a[0],FieldE=1,Price=a[2]};InitAmmo(item,data.Tables);item.Field12=a[3];item.Field16=100;item.Kind=1;DealerAmmo.Add(item);}break;
            case "WNLT":foreach(int[] w in c.Weapons){var item=new ItemRecord{Kind=0,Index=w[0],Price=w[1]};InitWeapon(item,data.Tables);item.FieldE=w[2];item.FieldA=-1;DealerWeapons.Add(item);}break;
            case "NEWS":if(c.News!=null)SetStr(834,c.News);break;
            case "MHLT":foreach(var me in c.Mechs){MechRecord r=data.BuildMech(me.Mek,this);if(r!=null){r.Data[2472]=77;r.Data[2473]=69;r.Data[2474]=82;r.MekName=r.Str(2467,32)+".MEK";r.Field998=me.Value;r.TechYear=me.TechYear;r.Custom=false;MarketMechs.Add(r);MarketCopies.Add(r.Clone());}}break;
            case "PTLT":foreach(string bwd in c.Pilots){byte[] bwdData=data.ReadBwd(bwd);if(bwdData!=null){PilotRecord p=ReadPilot(bwdData);if(p!=null)HirePilots.Add(p);}}break;
            case "THLT":foreach(string bwd in c.Techs){byte[] bwdData=data.ReadBwd(bwd);if(bwdData!=null){TechRecord t=ReadTech(bwdData);if(t!=null)HireTechs.Add(t);}}break;
            case "CTNT":if(c.Contract!=null)SetStr(4930,c.Contract);break;
        }
        SetI32(9110,c.FailList.Count);for(int i=0;i<c.FailList.Count;i++)SetStr(674+i*16,c.FailList[i]);
        SetI32(9106,c.SuccessList.Count);for(int i=0;i<c.SuccessList.Count;i++)SetStr(514+i*16,c.SuccessList[i]);
        // The .RND overrides run last, after the step's own mission and contract text has been
        // written.
        if(name.StartsWith("RAN",StringComparison.OrdinalIgnoreCase))LoadRnd(name.ToUpperInvariant(),data);
        return true;
    }
    static ItemRecord StepItem(int[] e,ShellTables t){int k=Campaign.ItemKind(e[0]),i=ItemIndex(k,e[0],t);var item=new ItemRecord();if(k==1){item.Index=i;item.Kind=1;InitAmmo(item,t);item.Price=e[2];item.Field16=e[1];item.Field12=e[3];item.FieldE=1;item.FieldA=-1;}else{item.Index=k==2?i:e[0];item.Kind=k;InitWeapon(item,t);item.Price=e[2];item.FieldE=e[3];item.Field12=e[1];item.FieldA=-1;}return item;}
    public static void RemoveItem(List<ItemRecord> list,ItemRecord item)
    {
        // Matches by Index only and removes the first such entry, whatever its Kind.
        int k=list.FindIndex(x=>x.Index==item.Index);if(k>=0)list.RemoveAt(k);
    }
    public static int ItemIndex(int kind,int code,ShellTables t)
    {
        // Weapon codes group by hundreds: 1234 maps to 12.
        if(kind==0)return code/100;
        // Ammo codes group by ten thousands: 30000 maps to 2.
        if(kind==1)return (code-10000)/10000;
        if(kind==2)
        {
            // Searches from index 23 down, so the highest entry in the same 50-code band wins. No
            // match returns -1.
            for(int i=23;i>=0;i--)if(code/50==t.Item(i).Code/50)return i;
        }
        return -1;
    }
    public static void InitWeapon(ItemRecord it,ShellTables t)
    {
        // A table price below 1 falls back to 10000.
        it.Field12=100;it.Price=t.Weapon(it.Index).Price;if(it.Price<1)it.Price=10000;it.FieldA=-1;it.FieldE=0;
    }
    public static void InitAmmo(ItemRecord it,ShellTables t)
    {
        it.Field16=100;it.Price=t.Weapon(it.Index).AmmoPrice;if(it.Price<1)it.Price=10000;it.Field12=0;
    }
    // FUN_004466c0: PILT at +0x3C..+0xD7, DSSR appended at offset 0x64 (FUN_004467b0), zero terminator
    public static PilotRecord ReadPilot(byte[] bwd)
    {
        PilotRecord r=null;int size=BitConverter.ToInt32(bwd,4),p=12;
        while(p<size&&p+8<=bwd.Length)
        {
            string ck=Encoding.ASCII.GetString(bwd,p,4);int len=BitConverter.ToInt32(bwd,p+4);
            if(ck=="DSSR"&&r!=null)
            {
                // DSSR is used only after a PILT chunk. Its text goes to offset 100, at most 8193
                // bytes, and the terminator index is clamped to 8293, the record's last byte.
                int n=Math.Min(len-1,8193);Buffer.BlockCopy(bwd,p+8,r.Data,100,Math.Min(n,bwd.Length-p-8));
                r.Data[Math.Min(len+100,8293)]=0;p+=len;continue;
            }
            if(ck=="PILT")
            {
                r=new PilotRecord();Buffer.BlockCopy(bwd,p+8,r.Data,0,31); // DWORD+28 bytes: parent/trade/gender
                r.Data[32]=0;r.Data[100]=0;r.SetI32(32,-1);r.SetI32(36,-1);
                r.SetStr(68,ReadZ(bwd,p+60));r.SetStr(84,ReadZ(bwd,p+76));
                // The salary DWORD from chunk offset 56 lands at 60, the field UnitExpenses sums.
                r.SetI32(56,0);r.SetI32(60,BitConverter.ToInt32(bwd,p+56));r.SetI32(64,0);
                r.Data[8292]=0; // FUN_004466c0 sets the pilot's not-the-player byte
                for(int i=0;i<8;i++)r.SetI16(40+i*2,BitConverter.ToInt16(bwd,p+40+i*2));
                // PILT always advances a fixed 0x5C bytes.
                p+=0x5C;continue;
            }
            if(len<8)break;p+=len;
        }
        return r;
    }
    public static TechRecord ReadTech(byte[] bwd)
    {
        TechRecord r=null;int size=BitConverter.ToInt32(bwd,4),p=12;
        while(p<size&&p+8<=bwd.Length)
        {
            string ck=Encoding.ASCII.GetString(bwd,p,4);int len=BitConverter.ToInt32(bwd,p+4);
            if(ck=="TECH"||ck=="PILT")
            {
                r=new TechRecord();Buffer.BlockCopy(bwd,p+8,r.Data,0,31);r.Data[32]=0;r.Data[44]=0;
                r.SetI32(32,-1); // technician pilot id; cloned pilot ids already occupy UINT 0
                for(int i=0;i<8;i++)r.SetI16(45+i*2,BitConverter.ToInt16(bwd,p+40+i*2));
                // The string at 77 is what BuildLaunchRoster builds the tech's mech from.
                r.SetStr(61,ReadZ(bwd,p+60));r.SetStr(77,ReadZ(bwd,p+76));
                // The salary DWORD from chunk offset 56 lands at 36, the field UnitExpenses sums.
                r.SetI32(36,BitConverter.ToInt32(bwd,p+56));r.SetI32(40,0);
                r.Data[93]=0;r.Data[94]=0;p+=0x5C;continue;
            }
            // DSSR text goes to offset 94, at most 8191 bytes. Its terminator is clamped to 8285,
            // the record's last byte.
            if(ck=="DSSR"&&r!=null){int n=Math.Min(len-1,8191);Buffer.BlockCopy(bwd,p+8,r.Data,94,Math.Min(n,bwd.Length-p-8));r.Data[Math.Min(len+94,8285)]=0;p+=len;continue;}
            if(len<8)break;p+=len;
        }
        return r;
    }
    static string ReadZ(byte[] d,int o){int e=o;while(e<d.Length&&d[e]!=0)e++;return Encoding.ASCII.GetString(d,o,e-o);}
    }
}
