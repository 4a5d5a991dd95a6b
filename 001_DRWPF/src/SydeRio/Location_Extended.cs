/*
 * Pairs a document-level location with a bar-and-beat location; two pairs are equal when both
 * parts are equal.
 */
using System;

namespace DRWPF.SydeRio
{
    public class Location_Extended
    {
        public LocationDoc_Doc Loc_Doc;
        public Location_Doc_Short Loc_Short;

        public Location_Extended(LocationDoc_Doc doc, Location_Doc_Short lds)
        {
            Loc_Doc = doc;
            Loc_Short = lds;
        }

        public override bool Equals(object obj)
        {
            if (obj is Location_Extended)
            {
                return Equals(obj as Location_Extended);
            }
            // Any other object falls back to object's reference equality.
            return base.Equals(obj);
        }

        public bool Equals(Location_Extended obj)
        {
            return Loc_Doc.Equals(obj.Loc_Doc) && Loc_Short.Equals(obj.Loc_Short);
        }
    }
}
