using ProtoBuf;
using DRWPF.ControlLibrary;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class Notehead_Grace : MusObj_NoteType, INoteheadOrGracenote, IMusObjPlaceHolder
    {
        private Notehead _assocNh;
        private int _ser_AssocNoteUID;

        public Notehead AssocNh => _assocNh;//cf notehead - we don't have _assocStem, so no nullchecking required here

        [ProtoMember(1)]
        public int Ser_AssocNoteUID { get => _assocNh.UID; set => _ser_AssocNoteUID = value; }


        public override bool IsLegalToHide_User => false;
        public Notehead_Grace() { }
        public Notehead_Grace(Notehead parent) 
        {
            // The parent must already be in a bar.
            MusObj_Initial(parent.ParentBar.GetSession());

            Symbol mySymbol = parent.SymbolType.ToShortEquiv();

            SetSymbolType(mySymbol);

            //notehead grace stem rules:

            //1. if there are existing grace notes for this notehead, use their stem direction
            //2. otherwise, use the parent voice's NextGraceNoteSD

            StemDirection sd = parent.AssocGraceNotes.Any() ? parent.AssocGraceNotes.First().StemDirection : parent.ParentBar.parentVoice.GetStemDirection_Grace();
            SetStemDir(sd, false, false, false, UpdateType.UserAlterViewableData_NoFlowChange);

            // Lower than a notehead's -500 ordering. TieGraceNotes picks the grace note with the
            // highest priority.
            this.AutoArrangePriority = -300;

            MusObj_common(parent.beat);

            // Adds with deserialising false, so the grace note's order becomes the current count.
            parent.AddGraceNote(this, false);

            SetLine(parent.line, false, false);

            this.SetAutoArrangeDir(AutoArrangeDirection.Undefined_UserSpecified);
        }

        internal override void AddAOIDependent(MusObj m, bool copyParentsStemDir, bool unused)
        {
            // Passes true in place of the caller's value, so dependents of a grace note may change
            // their own stem direction.
            base.AddAOIDependent(m, copyParentsStemDir, true); //override dependent_s_don't_alter_their_own_stem_direction rule in base method
        }

        internal override void AddAOIDependent(MusObj_NoteType m, bool copyStemDirectionToM)
        {
            base.AddAOIDependent(m, copyStemDirectionToM); //overriding to ensure access (internal on MusObj_NoteType => must be overridden in every derived class.
        }
        internal override void AddAOIDependent(MusObj_MarkType m, bool copyStemDirectionToM, bool unused ) //this one actually has parameter wrangling - just 3 params.
        {
            base.AddAOIDependent(m, copyStemDirectionToM, true); //this is just to make explicit that we are intentionally overriding the NoteType dependents don't alter own stem direction rule
        }


        internal override void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            sbyte newLine = (sbyte)(line + addThisManyLines);
            SetLine(newLine, updateAOI, updateDependentsAOIs, u);

        }
        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u = UpdateType.Full)
        {
            sbyte origVal = this.line;
            base.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u);

            SetLedgerLinesObj();

            if (this.ParentBar != null)
            {
                ParentBar.NotifyNoteheadOrGNMoved(this, origVal);
            }
        }
        internal override void OnAddToParentBarCompleted()
        {
            base.OnAddToParentBarCompleted();

            SetLedgerLinesObj();
        }
        internal override void OnRemoveFromParentBarCompleted(Bar oldParent)
        {
            base.OnRemoveFromParentBarCompleted(oldParent);
        }

        public void SetAssocNotehead(Notehead nh)//bcause assocnh is null when removing the whole assoc-note structure.
        {
            _assocNh = nh;

        }

        public IEnumerable<MusObj> GetTiedTo(Strictness mustBeATechnicalTie)
        {
            // Grace note ties are never technical ties, so the strict query always returns an
            // empty result.
            return mustBeATechnicalTie == Strictness.IsTechnicalTie ? new MusObj[0] : AOIDeps_Marks.Where(a => a.Marktype == MarkType.Tie).SelectMany(a => a.parents).Where(par => par != this);
        }
        public IEnumerable<MusObj> GetSlurredTo() 
        {
            return AOIDeps_Marks.Where(a => a.Marktype == MarkType.Phrase).SelectMany(a => a.parents).Where(par => par != this); 
        }

        public bool IsLegalToSlurTo(MusObj_NoteType testAgainst)
        {
            if (testAgainst == this)
            {
                return false;
            }

            if (testAgainst.ParentBar == ParentBar && beat.BeatEquals(testAgainst.beat))//same halign position is not allowed - you can't slur notes that are on the same beat
            {
                return false;
            }

            return true;
        }
        protected override CopyRule GetCopyRule_Override()
        {
            return CopyRule.Parent;//because will get created when the other notehead is created, through construction of the associated grace note
        }

        public override void Dispose()
        {
            if (_assocNh != null)
            {
                AssocNh.RemoveGraceNote(this, false);
            }

            base.Dispose();

        }

        protected override void PostDeserialisation_TopDown_Override(int pass)
        {
            // In pass 1 the grace note is reattached to its owner by the UID saved at
            // serialisation. First throws if that notehead is not in the same bar.
            if (pass == 1)
            {
                //3. attach grace notes
                ParentBar.MyNotes.Notes.First(a => a.UID == this._ser_AssocNoteUID).AddGraceNote(this, true);
            }

            base.PostDeserialisation_TopDown_Override(pass);
        }

    }
}
