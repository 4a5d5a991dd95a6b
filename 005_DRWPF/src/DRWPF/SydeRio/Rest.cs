using DRWPF.HighLevel;
using DRWPF.SydeRio;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// Marked as a protobuf-net contract; the parameterless constructor is available for
    /// deserialization.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class Rest : MusObj_NoteType
    {
        public Rest() : base()
        { }
        public Rest(Symbol restSym, sbyte lineRestIsOn, float timing, bool restsMustFallOnStave, Session sess)
        {
            MusObj_Initial(sess);
            SetSymbolType(restSym);
            SetLine(lineRestIsOn, false, false, UpdateType.UserMeasured, restsMustFallOnStave);

            MusObj_common(timing);
        }
        public Rest(float restDuration_tup, sbyte lineRestIsOn, float timing, bool restsMustFallOnStave, Session sess)
        {
            MusObj_Initial(sess);
            // The symbol is derived from the duration through the Duration2RestSymbol extension.
            Symbol sym = restDuration_tup.Duration2RestSymbol();
            SetSymbolType(sym);
            SetLine(lineRestIsOn, false, false, UpdateType.UserMeasured, restsMustFallOnStave);

            MusObj_common(timing);
        }

        internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u)
        {
            // Clamping is requested only when the line is outside 0 to 10 and the document's
            // forceRestsToFallOnTheStave setting is on.
            this.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u, (newLine < 0 || newLine > 10) && this.GetParentDoc().S.forceRestsToFallOnTheStave);
        }

        internal void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u, bool restsMustFallOnStave)
        {
            // Out-of-range lines are clamped when required, so -3 becomes 0 and 12 becomes 10.
            // In-range lines, or any line when clamping is off, pass to the base unchanged.
            if((newLine < 0 || newLine > 10) & restsMustFallOnStave)
            {
                if(newLine < 0)
                {
                    newLine = 0;
                }
                else if(newLine > 10)
                {
                    newLine = 10;
                }
            }
            base.SetLine(newLine, updateThisAOI, updateDependentsAOIs, u);
            return;
        }

        protected override CopyRule GetCopyRule_Override()
        {
            // Copies of a rest are made by cloning.
            return CopyRule.clone;
        }
    }
}
