/*
 * Placeholder for a text mark: it copies the mark's timing, tuplet type, stem direction, location
 * and grace size into the base, and keeps the mark's type and text.
 */
using System;
using DRWPF.SydeRio;
using ProtoBuf;

namespace DRWPF.ControlLibrary
{
	public class MusObjPlaceHolder_TextMark : MusObjPlaceHolder
	{
        internal TextMarkType TMType;
        internal String Text;

		public override short AutoArrangePriority { get { throw new NotImplementedException("unexpected this would be required"); } }

		public MusObjPlaceHolder_TextMark(TextMark nh, float timing)
            :
            base(timing, nh.GetTupType(), nh.StemDirection, nh.GetLocationY(), nh.GetOffsetX(), nh.IsGraceNoteSize)
        {///so that height is same as its Notehead
            TMType = nh.TMType;
            // String.Copy stores a separate string instance rather than sharing the mark's
            // reference.
            Text = String.Copy(nh.Text);
        }

        protected override string ToString_GetSubType()
        {
            return "TextMark";
        }
    }
}
