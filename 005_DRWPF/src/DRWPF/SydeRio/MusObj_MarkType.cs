using System;
using System.Collections.Generic;
using System.Linq;
using DRWPF;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Base for marks and text marks. Besides ordinary AOI parents and dependants, a mark can
    /// belong to a mutual group whose members all depend on each other's alignment. Updates that
    /// reach a mutual partner are downgraded so they do not bounce back and loop.
    /// </summary>
    [ProtoContractAttribute]
    [ProtoIncludeAttribute(2, typeof(TextMark))]
    [ProtoIncludeAttribute(100, typeof(Mark))]
    public abstract class MusObj_MarkType : MusObj, IDisposable, IMusObjPlaceholder_MarkType
    {
     
      

        /// <summary>
        /// Count of mutual auto-align partners. It is non-zero exactly when IsAutoAlignDep holds,
        /// and the deserialiser seeds it from the saved partner list.
        /// </summary>
        int _noAutoAlignDeps = 0;

        [ProtoMember(3)] public bool Ser_IsHideModeExempt { get => _isHideModeExempt; set => _isHideModeExempt = value; }
      
        /// <summary>
        /// Some marks will not show up in hidden mode by default, but can this can be overriden with this property.
        /// </summary>
        public bool IsHideModeExempt => GetIsHideModeExemptOverride();



        protected bool _isHideModeExempt = false;
        protected virtual bool GetIsHideModeExemptOverride() => _isHideModeExempt;


        internal virtual bool LegalToSerialise => true;


        /// <summary>
        /// For a Mark, hide-mode exemption is taken from its mark type before the common setup
        /// runs, so the value is in place during that setup.
        /// </summary>
        protected void MarkType_Common(float timing, float timing_to, MusObj[] parentNotes, bool makeThisAOIDependentOnParent)
        {
            if (this is Mark)
                _isHideModeExempt = SymbolAndEnumMethods.IsHideModeExempt(((Mark)this).Marktype);

            MusObj_common(timing, timing_to, parentNotes, makeThisAOIDependentOnParent);
        }



        #region Other Objects That Use Mutually Align in space

        /// <summary>
        /// Each mutual partner is saved as (bar number, UID) and not as an object reference.
        /// Partners whose LegalToSerialise is false are left out.
        /// </summary>
        [ProtoMember(4)]
        public Tuple<Int32,Int32>[] Ser_MutualDeps
        {
            get
            {
                _ser_MutualDeps = GetMutualAOIDependants_MarkType().Where(a => a.LegalToSerialise).Select(a => new Tuple<Int32, Int32>(a.ParentBar.BarNumber, a.UID)).ToArray();
                return _ser_MutualDeps;
            }
            // Setting the list also restores the partner count, because the links themselves are
            // rebuilt later from these pairs. A null value throws here.
            set
            {
                _ser_MutualDeps = value;
                _noAutoAlignDeps = _ser_MutualDeps.Length;
            }
        }

        /// <summary>
        /// Resolves the saved (bar number, UID) pairs against this voice's bars. First throws if no
        /// mark with that UID is found in the bar.
        /// </summary>
        internal IEnumerable<MusObj_MarkType> Ser_GetMutualAOIDependants_MarkType()
        {
            return _ser_MutualDeps.Select(a => ParentBar.parentVoice.Bars[a.Item1].MyMarks.First(m => m.UID == a.Item2));
        }

        public Tuple<Int32, Int32>[] _ser_MutualDeps = null;

        /// <summary>
        /// Partners that are not saved must not be counted as saved AOI parents either. For
        /// example, 3 parents with 1 unsaved mutual partner saves 2.
        /// </summary>
        protected override Int32 Ser_NoAOIParents_Override
        {
            get => noAOIParents - GetMutualAOIDependants_MarkType().Where(a => !a.LegalToSerialise).Count();
            set => base.Ser_NoAOIParents_Override = value;
        }


        /// <summary>
        /// returns all events that are dependent on the aoi & aut|terdependent on this object
        /// </summary>
        /// <returns></returns>
        public IEnumerable<MusObj_MarkType> GetMutualAOIDependents_MarkType_All_AndContinuousVoltasIfRelevant(bool onlyVoltasInSameSubRow)
        {
            var rtn = GetMutualAOIDependants_MarkType_All();

            if (this is Mark && ((Mark)this).Marktype.MarkTypesAreRelated(MarkType.DCAlFine))
                rtn = rtn.Concat(ParentBar.parentVoice.GetVoltas_Continous(ParentBar, onlyVoltasInSameSubRow, true).SelectMany(a => a.GetMutualAOIDependants_MarkType_All())).Distinct();

            return rtn;
        }

        /// <summary>
        /// A mutual dependant is an AOI dependant that also lists this object as its own dependant.
        /// This variant also includes this object itself.
        /// </summary>
        public IEnumerable<MusObj_MarkType> GetMutualAOIDependants_MarkType_All()
        {
            return AOIDeps_MarkType_IEnum.Where(a => a.AOIDeps_MarkType_IEnum.Contains(this)).Concat(new MusObj_MarkType[] { this });            
        }
        public IEnumerable<MusObj_MarkType> GetMutualAOIDependants_MarkType()
        {
            return AOIDeps_MarkType_IEnum.Where(a => a.AOIDeps_MarkType_IEnum.Contains(this));
        }
        /// <summary>
        /// Despite the local name, this returns the mark dependants that are not mutual.
        /// </summary>
        IEnumerable<MusObj_MarkType> GetNonmutualAOIDependants_MarkType()
        {
            var nonMutual = GetMutualAOIDependants_MarkType();
            var notes = AOIDeps_MarkType_IEnum.Except(nonMutual);
            return notes;
        }

        /// <summary>
        /// Should be called by objects that use MarkTypes and have the potential to get stuck in an infinite loop when marktypes
        /// are mutually dependent on the their objects alignment
        /// </summary>
        /// <param name="act_nonMutalDep"></param>
        /// <param name="act_MutalDep"></param>
        internal void SafeAOIDependantAction(UpdateType applyTo, Action<MusObj> act_nonMutalDep, Action<MusObj_MarkType> act_MutalDep)
        {
            switch (applyTo)
            {
                case UpdateType.NoDependants:
                    {
                        break;
                    }
                case UpdateType.All_MutuallyDependant_Only:
                    {
                        if (act_nonMutalDep != null)
                        {
                            AOIDeps_NoteType_IEnum.ForEach(a => act_nonMutalDep(a));

                            if (AOIDeps_MarkType_IEnum.Any())
                                GetNonmutualAOIDependants_MarkType().ToArray().ForEach(a => act_nonMutalDep(a));
                        }

                        break;
                    }
                case UpdateType.All:
                    {
                        GetMutualAOIDependants_MarkType().ToArray().ForEach(a => act_MutalDep(a));

                        // Falls through so that the non-mutual dependants are also updated under
                        // All.
                        goto case UpdateType.All_MutuallyDependant_Only;                       
                    }
                default:
                    {
                        throw new NotSupportedException("UpdateType type not supported");
                    }
            }
          
        }



        #endregion







        #region Beat, Beat_To

        internal override void OnBeatChanged(float old, UpdateType u)
        {
            // Partners are passed the downgraded update type so the change cannot come back to
            // this object. The base call uses NoDependants because the dependants have already
            // been handled here.
            if (u == UpdateType.All) 
                SafeAOIDependantAction(u, (a) => OnBeatChanged_SetDep(a, old, u), (a) => OnBeatChanged_SetDep(a, old, UpdateType.All_MutuallyDependant_Only));
            else if (u == UpdateType.All_MutuallyDependant_Only)
                SafeAOIDependantAction(u, (a) => OnBeatChanged_SetDep(a, old, UpdateType.All_MutuallyDependant_Only), null);                
             base.OnBeatChanged(old, UpdateType.NoDependants);
        }

        /// <summary>
        /// Only dependants in the same bar are followed. An object whose start sat on the old beat
        /// is moved to the new beat. Otherwise, an object whose end sat on the old beat has its end
        /// moved to the new beat.
        /// </summary>
        void OnBeatChanged_SetDep(MusObj a, float old, UpdateType u)
        {
            if (a.ParentBar == this.ParentBar)
            {
                var x = a.beat_to.BeatEquals(old);
                if (a.beat.BeatEquals(old))
                    a.SetBeat(beat, true, u);
                else if (x)
                    a.beat_to = beat;
            }
        }
        void OnBeatChanged_SetDepTo(MusObj a, float old, UpdateType u)
        {
        }

        internal override void OnBeatToChanged(float old, UpdateType u)
        {
            if (u == UpdateType.All)            
                SafeAOIDependantAction(u, (a) => OnBeat_ToChanged_SetDep(a, old, u), (a) => OnBeat_ToChanged_SetDep(a, old, UpdateType.All_MutuallyDependant_Only));
            else if (u == UpdateType.All_MutuallyDependant_Only)
                SafeAOIDependantAction(u, (a) => OnBeat_ToChanged_SetDep(a, old, UpdateType.All_MutuallyDependant_Only), null);              


            base.OnBeatToChanged(old, UpdateType.NoDependants);
        }

        void OnBeat_ToChanged_SetDep(MusObj a, float old, UpdateType u)
        {
            if (a.ParentBar == ParentBar)
            {
                if (a.beat.BeatEquals(old))
                    a.SetBeat(beat_to, true, u);
            }
        }



        #endregion








        /// <summary>
        /// Marks placed before beat 1 get the default tuplet type.
        /// </summary>
        public override TupletType GetTupType()
        {
            if (beat.BeatSmallerThan(1f))
                return default(TupletType);
            else
                return base.GetTupType();
        }



        #region Line, Stem Direction

        /// <summary>
        /// Sets AOI of any AOIDependents of this object. Doesn't call SetAOI(). CHecks for mutual depndants to avoid an infinite
        /// loop
        /// </summary>
        /// <param name="updateAOIsOf">the HoriAlignThres of this object must have already been updated before calling this member</param>
        internal override void SetAOIDependentsAOIs(UpdateType updateAOIsOf)
        {
            switch (updateAOIsOf)
            {
                case UpdateType.NoDependants:
                    {
                        break;
                    }
                case UpdateType.All_MutuallyDependant_Only:
                    {
                        AOIDeps_NoteType_IEnum.ForEach(a => a.SetAOI(UpdateType.All));
                        GetNonmutualAOIDependants_MarkType().ForEach(a => a.SetAOI(UpdateType.All));

   
                        break;
                    }
                case UpdateType.All:
                    {
                        GetMutualAOIDependants_MarkType().ForEach(a => a.SetAOI(UpdateType.All_MutuallyDependant_Only));

                        goto case UpdateType.All_MutuallyDependant_Only;
                    }
                default:
                    {
                        throw new NotSupportedException("UpdateType type not supported");
                    }
            }           
        }


        /// <param name="updateThisAOI">defines whether to call SetAOI on this object after the stem direction has been changed.
        /// If false then you will have to call SetAOI on this object afterwards. This call should always be set to false for
        /// a MusObj that is an event (note,rest,chord, double note) and true for a MusObj that is a certain type of mark</param>
        /// <param name="updateDependantsAOIs">defines whether to call seatAOIdependantsAOIs</param>
        internal override void SetStemDir(StemDirection newSD, bool setSDOfDependants, bool updateThisAOI, bool updateDependentsAOIs, UpdateType uForAOIAndSD)
        {
            // Marks with no mutual partners use the ordinary propagation.
            if (!IsAutoAlignDep)
            {
                base.SetStemDir(newSD, setSDOfDependants, updateThisAOI, updateDependentsAOIs, uForAOIAndSD);
                return;
            }

            _stemDirection = newSD;

            // Dependants, when asked for, are told not to update their own AOIs here. This object's
            // SetAOI further down handles the AOIs in a single pass.
            if (setSDOfDependants)
            SafeAOIDependantAction(uForAOIAndSD,
                                   (a) => a.SetStemDir(newSD, setSDOfDependants, false, false, uForAOIAndSD),
                                   (a) => a.SetStemDir(newSD, setSDOfDependants, false, false, UpdateType.All_MutuallyDependant_Only));
            

            if (updateThisAOI)
                SetAOI(updateDependentsAOIs ? UpdateType.All : UpdateType.NoDependants);
        }



        /// <summary>
        /// Sets the line of this event.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="updateDependentsAOIs">defines whether to call SetAudoAlign on other Objects, which are dependent on this obect, after the line has
        /// been changed. If false then you will have to call SetAudoAlign on these dependents afterwards. This call should only
        /// be set to false if another call will  action the aoi setting, like a call to SetXPos    </param>
        internal override void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            // A sum outside the sbyte range wraps around rather than throwing.
            sbyte newLine = (sbyte)(line + addThisManyLines);

            SetLine(newLine, updateAOI, updateDependentsAOIs, u);
        }


        /// <param name="newLine">The new line</param>
        /// <param name="updateThisAOI">defines whether to call SevSetAOIAOI on this object after the line has been changed.
        /// If false then you will have to call setAOI on this object afterwards. This call should always be set to false for
        /// a MusObj that is an event (note,rest,chord, double note) and true for a MusObj that is a certain type of mark</param>
        /// <param name="updateDependentsAOIs">defines whether to call seatAOIdependantsAOIs</param>
        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u)
        {
            if (!IsAutoAlignDep)
            {
                base.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u);
                return;
            }
                      

            // The line change is wrapped in the sorting notifications, so any collection ordered
            // by line can reposition this object.
            sbyte oldLine = _line;
            sbyte addThisManyLines = (sbyte)(newLine - line);
            OnSortingParameterToBeChanged();
            _line = newLine;
            OnSortingParameterChangeCompleted();

            if (oldLine != _line)
                OnLineChanged();


            // Non-mutual dependants are shifted by the same relative amount. Mutual partners are
            // given the absolute new line, so the whole group ends up on one line.
            SafeAOIDependantAction(u,
                                   (a) => a.SetLine(addThisManyLines, u, false, false),
                                   (a) => a.SetLine(newLine, false, false, UpdateType.All_MutuallyDependant_Only));


            if (updateThisAOI)
                SetAOI(updateDependentsAOIs ? UpdateType.All : UpdateType.NoDependants);
        }



           internal override void RowOrPageChanged(UpdateType u, bool updateAOI)
        {
            // NoDependants is passed here because the dependants' AOIs are refreshed below.
            base.RowOrPageChanged(UpdateType.NoDependants, false); //don't think  this needs updateAOI because SetAOI should be called for this & dependants

            if (updateAOI)
            {                 
                SafeAOIDependantAction(u, (a) => a.SetAOI(UpdateType.All), (b) => b.SetAOI(UpdateType.All_MutuallyDependant_Only));

                SetAOI(u);//this is important to call its own update so that isbeatwithinrow gets called ets
            }
        }
        #endregion


        #region Align Using Hori and Vert Align Thres

           //cannot do AOI dependency using the Hori/Verti methods below, will lead to an endless of SetAOIs

        internal override bool AutoArrangeMoveIfOverlapping_Horiz(MusObj m)
        {
            // Mutual partners never push each other apart. If they did, each move would retrigger
            // the other's SetAOI without end.
            return base.AutoArrangeMoveIfOverlapping_Horiz(m) && !IsMutuallyDependantOn4AutoAlignment(m);
        }
        internal override bool AutoArrangeMoveIfOverlapping_Vertical(MusObj m)
        {
            return base.AutoArrangeMoveIfOverlapping_Vertical(m) && !IsMutuallyDependantOn4AutoAlignment(m);
        }


        /// <summary>
        /// Method to test whether to allow a placement to occur if they the objects are mutually dependant because they 
        /// could cause an endless loop if they Set AOI of each other.
        /// For examole, you wouldn't wnat a tied note to demilitarised because it was AOI with another note in the chord.
        /// And for example, hairpins which are attached to, and give way to other music elements
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public bool IsMutuallyDependantOn4AutoAlignment(MusObj m)
        {
            // This requires a two-way AOI link, and also requires this object to belong to a
            // mutual group.
            return IsAutoAlignDep && m.ContainsAOIDependant(this) && ContainsAOIDependant(m);
        }

  
        #endregion



        /// <summary>
        /// Adds an auto align (mutual) dependant to this object without calling SetAOI
        /// </summary>
        /// <param name="m"></param>
        /// <param name="copyGNoteStatusToM"></param>
        /// <returns>true if the dependant was added</returns>
        public bool AddAOIDependent_AutoAlignDepsOnly(MusObj_MarkType m, bool copyGNoteStatusToM)
        {
            // Hide-mode exemption passes from this object to the new partner. The link is made in
            // one direction only; MakeMutuallyDependent adds the reverse link.
            if (copyGNoteStatusToM)
                m.SetGraceNoteOrder(GnOrder, true);

            if (IsHideModeExempt)
                m._isHideModeExempt = true;

            // Counters are incremented only when the link is really new, so a duplicate add leaves
            // the counts unchanged.
            if (!AOIDeps_MarkType_IEnum.Contains(m) && AOIDependents_Mark.Add(m))
            {
                m.noAOIParents++;
                _noAutoAlignDeps++;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Isn't called externally.adds the specified object to the list of AOI Dependant objects and calls SetAOI in that object
        /// note, is protected, not internal, because objects that descend from here don't have access to internal modifiers
        /// </summary>
        /// <param name="m"></param>
        /// <param name="copyStemDirectionToM"></param>
        internal override void AddAOIDependent(MusObj m, bool copyStemDirectionToM, bool copyGNoteStatusToM)
        {
            switch (m.Type)
            {
                case MusObjType.Note:
                case MusObjType.Rest:                
                case MusObjType.Stem:
                case MusObjType.Tail:
                case MusObjType.GraceNote:
                
                    AddAOIDependent(m as MusObj_NoteType, copyStemDirectionToM);
                    break;
                case MusObjType.Mark:
                case MusObjType.Text:
                    AddAOIDependent(m as MusObj_MarkType, copyStemDirectionToM, copyGNoteStatusToM);                   
                    break;
                default: throw new NotSupportedException("MusObj not supported in this version");                   
            }
        }



      
        /// <summary>
        /// Mutual partners also count as AOI parents. Subtracting them means an object counts as a
        /// child only when it has a real parent outside its group.
        /// </summary>
        public override Boolean IsAOIChild => noAOIParents > _noAutoAlignDeps;

        internal override void AddAOIDependent(MusObj_MarkType m, bool copyStemDirectionToM, bool copyGNoteStatusToM)
        {
            base.AddAOIDependent(m, copyStemDirectionToM, copyGNoteStatusToM);

            if (IsHideModeExempt)
                m._isHideModeExempt = true;
        }




        public override void SetAutoArrangeDir(AutoArrangeDirection value) => SetAutoArrangeDir(value, UpdateType.All);

        public virtual void SetAutoArrangeDir(AutoArrangeDirection value, UpdateType ut)
        {
            // Setting the same value again does nothing. This also stops the propagation to
            // partners from echoing back.
            if (value == AutoArrangeDir) return;
       
            base.SetAutoArrangeDir(value);   
            // Only mutual partners follow the change, and they get NoDependants so they do not
            // propagate it further.
            SafeAOIDependantAction(ut, null, (a) => a.SetAutoArrangeDir(value, UpdateType.NoDependants));
        }


       



        public Boolean IsAutoAlignDep => _noAutoAlignDeps > 0;



        public override void DeepDispose()
        {
            // The mutual links are taken apart on both sides before disposal, and the partners'
            // counts are decremented. A TextMark that asks for its mutuals to be deleted skips
            // this step.
            if (!(this is TextMark) || !(this as TextMark).GetShouldDeleteMutualsUponDeepDispose())
            {
                foreach (var a in GetMutualAOIDependants_MarkType().ToArray())
                {
                    a.RemoveAOIDependent(this, false);
                    a._noAutoAlignDeps--;
                    RemoveAOIDependent(a, false);
                }
                _noAutoAlignDeps = 0;
            }

            base.DeepDispose();
        }


        /// <summary>
        /// Doesn't remove existing AOI Dependants
        /// </summary>
        /// <param name="objz"></param>
        internal static void MakeMutuallyDependent(IEnumerable<MusObj_MarkType> objz, Boolean checkNotAlreadyDependentAndRemoveDoubleups, Boolean copyGNoteStatusOfFirst)
        {
            if (checkNotAlreadyDependentAndRemoveDoubleups)
                objz = objz.Distinct();

            // The input is reused if it is already an array, and copied otherwise.
            var x = objz as MusObj_MarkType[] is MusObj_MarkType[] ? objz as MusObj_MarkType[] : objz.ToArray();

            // Links every ordered pair except self-pairs. For n objects that is n*(n-1) one-way
            // links. For example, 3 marks give 6 links.
            for (int i = 0; i < x.Length; i++)
            {
                for (int j = 0; j < x.Length; j++)
                {
                    if (i == j) continue;
                    if (!checkNotAlreadyDependentAndRemoveDoubleups || !x[i].ContainsAOIDependant(x[j]))
                        x[i].AddAOIDependent_AutoAlignDepsOnly(x[j], copyGNoteStatusOfFirst);
                }
            }
        }
        public static void BreakMutuallyDependentGroup_Safe(MusObj_MarkType oneItemFromGroup)
        {
            // The group is every mutual partner of the given item, plus the item itself.
            var objz = oneItemFromGroup.GetMutualAOIDependants_MarkType().Concat(new MusObj_MarkType[] { oneItemFromGroup }).ToArray();

            // A placeholder safe action is registered globally, and every affected bar starts a
            // safe action. The unlinking then runs as one grouped operation, and everything is
            // closed in reverse order.
            var dud = new DRWPF.ControlLibrary.SafeActionObjectDud();
            oneItemFromGroup.GetSession().SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.GlobalList);
        
            var bars = objz.Select(a => a.ParentBar).Distinct().ToArray();
            bars.ForEach(a => a.VR.StartSafeAction(UndoLevel.GlobalList));

            // Each unordered pair is visited once (j > i), because each removal undoes both
            // directions.
            for (int i = 0; i < objz.Length; i++)
            {
                MusObj_MarkType a = objz[i];
                for (int j = i + 1; j < objz.Length; j++)
                {
                    RemoveAOIDependent_AutoAlignDepsOnly(objz[j], a);
                }
            }
            bars.ForEach(a => a.VR.EndSafeAction());

            oneItemFromGroup.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(dud);     
        }


        /// <summary>
        /// Removes both directions of the link and decrements both partner counters, keeping each
        /// _noAutoAlignDeps equal to the number of partners.
        /// </summary>
        static void RemoveAOIDependent_AutoAlignDepsOnly(MusObj_MarkType m, MusObj_MarkType item2)
        {
            item2.RemoveAOIDependent(m, false);
            m.RemoveAOIDependent(item2, false);
            m._noAutoAlignDeps--;
            item2._noAutoAlignDeps--;
        }

        /// <summary>
        /// These are the priority types allowed to come into the auto align (mutal dependent space)
        /// so they can manipulate positions in this region 
        /// IMPORTANT: currently hairpins cannot be subject to this service because
        /// they will lead to a system that cannot complete a task due to 
        /// a circuler reference (infinite loop)
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        internal static bool IsSharedType(MusObj_MarkType m) => m.AutoArrangePriority >= Int16.MaxValue;     



        public static Boolean IsAllowedMutuals(MusObj_MarkType m)
        {
            if (m is TextMark)
                return true;
            if (m is Mark_Ranging)
                return true;

            return false;
        }
    }
}
