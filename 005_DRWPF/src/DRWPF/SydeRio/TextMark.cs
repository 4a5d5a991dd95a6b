using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ProtoBuf;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Text mark placed in a bar and serialized with protobuf-net. A text change is reported
    /// through TextChanged inside one undo action of the parent bar.
    /// </summary>
    [ProtoContract]
    public class TextMark : MusObj_MarkType, IDisposable, ISyncable<string>
    {
        /// <summary>
        /// Raised only from the Text setter, and only while a handler is attached. DeepClone clears
        /// it, so a clone never raises into the original's subscribers.
        /// </summary>
        public event EventHandler<EventArgs_ChangedGeneric<string>> TextChanged;

        private string _text = "";
        [ProtoMember(1)]
        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                // The comparison is ordinal and case-sensitive. Setting the same text again raises
                // no event and opens no undo action.
                if (_text.Equals(value, StringComparison.Ordinal) == false)
                {
                    string oldS = _text;

                    this._text = value;

                    // The undo action opens only when a handler is attached, so a change with no
                    // handler creates no undo step. ParentBar must be set by then.
                    if (this.TextChanged != null)
                    {
                        this.ParentBar.VR.StartSafeAction(UndoLevel.High, sat: SafeActionType.ChangeData_Text);

                        // Checked again after StartSafeAction, so the event is raised only if a
                        // handler is still attached at that point.
                        if (this.TextChanged != null)
                        {
                            TextChanged(this, new EventArgs_ChangedGeneric<string>(oldS, _text));
                        }

                        // Pairs with StartSafeAction above. If a handler throws, this line is not
                        // reached.
                        this.ParentBar.VR.EndSafeAction();
                    }
                }
            }
        }

        [ProtoMember(2)]
        public  TextMarkType TMType;

        private int[] _ser_SynchedTextMarks;
        [ProtoMember(3, OverwriteList = true, IsPacked=true)]
        public int[] Ser_SynchedTextMarks
        {
            // The UIDs of this text's synced copies; Ser_HookupSync links them again on load.
            get { return syncBuddy == null ? new int[] { } : syncBuddy.Items.Where(a => a != this).Select(a => a.UID).ToArray(); }
            set { _ser_SynchedTextMarks = value; }
        }

        private TMAttribute _additionalAttribute;
        [ProtoMember(4)]
        public TMAttribute AdditionalAttribute
        {
            get { return _additionalAttribute; }
            set { _additionalAttribute = value; }
        }

        /// <summary>
        /// Is this instance a cres or decres text? Note that there are multiple variations of these in the system
        /// </summary>
        internal bool IsCresText
        {
            get
            {
                // True when any dependant ranging mark is of a type related to Cres_aLine, so
                // every crescendo or diminuendo variant counts.
                return GetMutualAOIDependants_MarkType().OfType<Mark_Ranging>().Any(a => SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.Cres_aLine));
            }
        }

        #region Constructors
        /// <summary>
        /// Do NOT use! Public for use by serialization only!
        /// </summary>
        public TextMark() : base() { }
        /// <summary>
        /// The order matters. Text and type are set before SetLine because GetLegalLine and
        /// IsMMRText read TMType.
        /// </summary>
        public TextMark(string txt, TextMarkType tmType, sbyte lineTextIsOn, float timing, MusObj parent, Session sess)
            : base()
        {
            MusObj_Initial(sess);

            _text = txt;
            this.TMType = tmType;

            this.SetLine(lineTextIsOn, false, false, UpdateType.ToHost_ForceMoveChildren);

            // A trill line always uses timing 0.05, whatever timing was passed in.
            if (tmType == TextMarkType.TrillLine)
            {
                timing = 0.05f;
            }
            // The parent is attached here. IsMMRText depends on Parent, so it can only be true
            // after this call.
            MarkType_Common(timing, timing, new MusObj[] {parent}, true);

            if (this.IsMMRText)
            {
                // The line is set a second time because an MMR text now gets its own legal line (1
                // instead of -1 when moving down).
                this.SetLine(lineTextIsOn, false, false, UpdateType.ToHost_ForceMoveChildren);
            }

            // Each of the five types gets a fixed arrange priority.
            switch (TMType)
	        {
                case TextMarkType.blank:
                    this.AutoArrangePriority = 112;
                    break;
                case TextMarkType.general:
                    this.AutoArrangePriority = 110;
                    break;
                case TextMarkType.smartTempo:
                    this.AutoArrangePriority = 122;
                    break;
                case TextMarkType.TrillLine:
                    this.AutoArrangePriority = 32767;
                    break;
                case TextMarkType.multiMeasureRest:
                    this.AutoArrangePriority = 111;
                    break;
                default:
                    throw new NotSupportedException("Text Mark type type not supported in this version");
	        }
        }
        #endregion

        #region Common Properties
        /// <summary>
        /// Is this TextMark a command telling Menzur that this Bar should not be treated as a repeat bar (generally done by using "no%")? 
        /// Used for displaying correctly in OI.
        /// If you want to know if a bar IS a repeat bar then DO NOT USE THIS as this does not account for the automatic setting. You should consider using Bar.MustBeARepeatBar.
        /// </summary>
        public bool IsTextCommand_NoRepeatBarMark
        {
            get
            {
                // Matches "no %" and "no%" regardless of case and surrounding whitespace.
                string s = this.Text.ToLowerInvariant().Trim();
                
                return (s.Equals("no %") || s.Equals("no%"));
            }
        }

        /// <summary>
        /// Is this TextMark a command telling Menzur that this Bar MUST be treated as a repeat bar (generally done by using "%").
        /// Used for displaying correctly in OI.
        /// If you want to know if a bar IS a repeat bar then DO NOT USE THIS as this does not account for the automatic setting. You should consider using Bar.MustBeARepeatBar.
        /// </summary>
        public bool IsTextCommand_ForceRepeatBarMark
        {
            get
            {
                return Text.ToLowerInvariant().Trim().Equals("%");
            }
        }

        /// <summary>
        /// Is this TextMark the text which Menzur will Always use as the Bar number reference in this bar (Menzur often automatically gets bar numbers aligned with printed numbers, but only while you're using a similar numbering system to Menzur).
        /// </summary>
        public bool IsBarNumberText
        {
            get
            {
                return AdditionalAttribute == TMAttribute.forceThisTextAsBarNumber;
            }
        }

        /// <summary>
        /// Is this Text mark a Multi-measure rest text?
        /// </summary>
        public bool IsMMRText
        {
            get
            {
                // Both conditions are needed: the text type alone is not enough, the parent must
                // also be a multi-measure-rest mark.
                return TMType == TextMarkType.multiMeasureRest && this.Parent is Mark && (this.Parent as Mark).Marktype == MarkType.MultimeasureRest_aBar;
            }
        }
        #endregion

        public override void SetParentBar(Bar newParent)
        {
            base.SetParentBar(newParent);

            // A free text stretches to the last timing break of the bar. In 4/4 the breaks are
            // {1,2,3,4,5}, so beat_to becomes 5. ParentBar must not be null here.
            if (SymbolAndEnumMethods.IsFreeTextType(TMType))
            {
                beat_to = ParentBar.TimeSig.TimingBreaks[ParentBar.TimeSig.TimingBreaks.Length - 1];
            }
        }

        protected override void PostDeserialisation_TopDown_Override(int pass)
        {
            base.PostDeserialisation_TopDown_Override(pass);

            // Sync hookup runs only in deserialisation pass 1, after the base pass has run.
            if (pass == 1)
            {
                Ser_HookupSync();
            }
        }

        /// <summary>
        /// Joins the copies saved in Ser_SynchedTextMarks, found by UID in the bars of this bar's
        /// number in the section. A copy given new UIDs (a copied voice or section) is not linked
        /// to the texts it was copied from, save a voice copied into its own stave (Add Voice) and a
        /// volta number copied for a new stave (Add Stave): in pass 1 each such copy still carries
        /// the UID of the text it was copied from, and joins it.
        /// </summary>
        private void Ser_HookupSync()
        {
            var ser = GetSession().Serialiser;
            var uids = !ser.AssignNewUIDs.Suppress ? _ser_SynchedTextMarks : ser.Context == SerialisationContext.Voice_CopyIntoSameMuso || ser.Context == SerialisationContext.Voice_CopyIntoNewMuso && TMType == TextMarkType.Volta ? new[] { UID } : null;
            if (syncBuddy == null && uids != null)
            {
                var copies = ParentBar.GetParentSection().GetAllBarsOfNumber(ParentBar.BarNumber).SelectMany(b => b.MyMarks.TextMarks).Where(a => a != this && uids.Contains(a.UID)).ToList();
                var helper = copies.Select(a => a.syncBuddy).FirstOrDefault(a => a != null);
                if (helper != null)
                {
                    helper.Add(this);
                    syncBuddy = helper;
                }
                else if (copies.Any())
                {
                    Sync(copies.Concat(new[] { this }));
                }
            }
            _ser_SynchedTextMarks = null;
        }

        #region Sync
        /// <summary>
        /// Links this text with its copies in the other voices of the musician, so an edit of one
        /// reaches them all; null when the text stands alone.
        /// </summary>
        public ControlLibrary.SyncHelper<TextMark, string> syncBuddy;

        /// <summary>
        /// Links the given texts so that they keep one text.
        /// </summary>
        public static void Sync(IEnumerable<TextMark> tms)
        {
            var helper = new ControlLibrary.SyncHelper<TextMark, string>(true);
            foreach (TextMark tm in tms)
            {
                helper.Add(tm);
                tm.syncBuddy = helper;
            }
        }

        event EventHandler<EventArgs_ChangedGeneric<string>> ISyncable<string>.SyncDataChanged
        {
            add { TextChanged += value; }
            remove { TextChanged -= value; }
        }

        string ISyncable<string>.GetSyncData()
        {
            return Text;
        }

        void ISyncable<string>.ChangeSyncData(string newVal)
        {
            Text = newVal;
        }

        void ISyncable<string>.NotifySyncBuddyDisposed()
        {
            syncBuddy = null;
        }

        public override void Dispose()
        {
            // A disposed text leaves its sync group, which lets go of the last copy left.
            syncBuddy?.Remove(this);
            base.Dispose();
        }
        #endregion

        protected override bool GetIsHideModeExemptOverride()
        {
            // Trill lines, MMR texts and bar-number texts stay visible in hide mode.
            return (TMType == TextMarkType.TrillLine || IsMMRText || IsBarNumberText);
        }

        public override string ToString()
        {
            return base.ToString() + "Text:" + Text;
        }

        public override IDeepCloneable DeepClone()
        {
            TextMark t = base.DeepClone() as TextMark;
            // The text is assigned before TextChanged is cleared. The base clone holds the same
            // text, so the setter sees no change and raises nothing.
            t.Text = String.Copy(Text);
            t.TextChanged = null;

            return t;
        }

        public TextMark DeepClone_AndSync()
        {
            return DeepClone() as TextMark;
        }

        protected override CopyRule GetCopyRule_Override()
        {
            return CopyRule.Permitted;
        }

        internal bool GetShouldDeleteMutualsUponDeepDispose()
        {
            // A blank text, and a free text (its spacers), always deletes its mutuals. A smart
            // tempo deletes them only when no dependant TextMark remains.
            if (TMType == TextMarkType.blank || TMType == TextMarkType.Free)
            {
                return true;
            }

            return TMType == TextMarkType.smartTempo && GetMutualAOIDependants_MarkType().OfType<TextMark>().Any() == false;
        }

        public override void SetLine(sbyte newLine)
        {
            base.SetLine(GetLegalLine(newLine));
        }

        internal override void SetLine(sbyte addThisManyLines, UpdateType u, bool updateAOI, bool updateDependentsAOIs)
        {
            // The offset is added to the current line first, then the result is legalised.
            base.SetLine(GetLegalLine(line + addThisManyLines), u, updateAOI, updateDependentsAOIs);
        }

        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u)
        {
            base.SetLine(GetLegalLine(newLine), updateThisAOI, updateDependentsAOIs, u);
        }

        /// <summary>
        /// A move down goes to -1 (1 for an MMR text) and any move up goes to 11; an unchanged line
        /// is kept. For example, line 3 asked for 4 becomes 11, and line 3 asked for 2 becomes -1.
        /// </summary>
        private sbyte GetLegalLine(int proposedLine)
        {
            if (proposedLine < line)
            {
                if (IsMMRText)
                {
                    return 1;
                }
                return -1;
            }

            if (proposedLine > line)
            {
                return 11;
            }

            return line;
        }

        protected override void OnLineChanged()
        {
            // The direction is updated before the base notification, so listeners see the new
            // arrange and stem direction.
            OnLineChanged_TextMark(this);
            base.OnLineChanged();
        }

        /// <summary>
        /// This method is static so other mark types can share the same rule.
        /// </summary>
        internal static void OnLineChanged_TextMark(MusObj_MarkType m)
        {
            // Lines up to 5 arrange and stem upwards. Line 6 and above go downwards.
            if (m.line <= 5)
            {
                m.SetAutoArrangeDir(AutoArrangeDirection.Up, UpdateType.ToHost);
                m.SetStemDir(StemDirection.Up);
                return;
            }

            m.SetAutoArrangeDir(AutoArrangeDirection.Down, UpdateType.ToHost);
            m.SetStemDir(StemDirection.Down);
        }
    }
}
