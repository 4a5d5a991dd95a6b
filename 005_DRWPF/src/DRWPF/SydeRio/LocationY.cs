/*
 * Mutable struct pairing a document position (page, row and sub-row held in a Location_Doc) with a
 * line number and a vertical offset. PageNo, RowNo and SubRow read and write through to that
 * embedded position.
 */
using System;

namespace DRWPF.SydeRio
{
    public struct LocationY
    {
        internal Location_Doc loc_Doc;

        public int PageNo { get{ return loc_Doc.PageNo; } set { loc_Doc.PageNo=value; } }
        public int RowNo { get { return loc_Doc.RowNo; } set { loc_Doc.RowNo = value; } }
        public int SubRow { get { return loc_Doc.SubRow; } set { loc_Doc.SubRow = value; } }

        public sbyte Line;
        public float yOffset;

        public LocationY(int pageNum, int rowNum, int subRowNo, sbyte lineNo, float yOffsett)
        {
            loc_Doc = new Location_Doc(pageNum, rowNum, subRowNo);
            Line = lineNo;
            yOffset = yOffsett;
        }

        internal LocationY(Location_Doc Location, sbyte p, float yOffset_2)
        {
            this.loc_Doc = Location;
            this.Line = p;
            this.yOffset = yOffset_2;
        }

        /// <summary>
        /// A null bar resets the position to default(Location_Doc); Line and yOffset are kept in
        /// either case.
        /// </summary>
        internal void SyncWithBar(Bar b)
        {
            if(b == null)
            { loc_Doc= default(Location_Doc); }
            else
            {loc_Doc=b.Location;}
        }

        /// <summary>
        /// With the flag set, only the document position is compared; otherwise Line and yOffset
        /// must also match, and the float is compared exactly.
        /// </summary>
        public bool Equals(LocationY obj, bool onlyCheckLocationDocument)
        {
            bool ret = loc_Doc.Equals(obj.loc_Doc);
            if (onlyCheckLocationDocument) { return ret; }
            return ret && Line == obj.Line && yOffset == obj.yOffset;

        }
    }
}
