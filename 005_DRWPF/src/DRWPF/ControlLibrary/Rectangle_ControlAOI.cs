using DRWPF.SydeRio;
using System.Windows;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Pairs a control's drawn footprint with the larger area it claims, so layout can move both
    /// together.
    /// </summary>
    public struct Rectangle_ControlAOI
    {
        /// <summary>
        /// The visual bounds of the control - its footprint
        /// </summary>
        public Rect Bounds;

        /// <summary>
        /// The rectangle defining the area of influence of the bound item. Numbers are relative to top and left corners counting right and down.
        /// For score, things in the AOI rectangle will be displaced as needed to make room for the bound item.
        /// </summary>
        public Rect AOI;

        /// <summary>
        /// If the bound object expands to the left a bit from its footprint, this will store the difference between the AOI left and the footprint left.
        /// </summary>
        public double WhiteSpaceLeft { get { return AOI.Left - Bounds.Left; } }

        /// <summary>
        /// If the bound object expands up a bit from its footprint, this will store the difference between the AOI top and the footprint top.
        /// </summary>
        public double WhiteSpaceTop { get { return AOI.Top - Bounds.Top; } }

        /// <summary>
        /// Initalizes a new instance of a Rectangle_ControlAOI.
        /// </summary>
        /// <param name="outerBounds">The visual bounds of the control - its footprint.</param>
        /// <param name="AreaOfInfluence">The segment around the box that it takes up. 
        /// For some objects, a need to take up more room than their bounds, like a selection box about a note.</param>
        public Rectangle_ControlAOI(Rect outerBounds, Rect AreaOfInfluence)
        {
            // No check is made that AOI contains Bounds; the white-space properties go negative if
            // it does not.
            Bounds = outerBounds;
            AOI = AreaOfInfluence;
        }

        /// <summary>
        /// Both rectangles shift by the same offset, so WhiteSpaceLeft and WhiteSpaceTop do not
        /// change, e.g. a 2-unit left margin stays 2 after moving 10 right.
        /// </summary>
        public static Rectangle_ControlAOI MoveRectangle_ControlAOI(Rectangle_ControlAOI r, double moveRight, double moveDown)
        {
            Rect NewBounds = GenMethods.MoveRectangle(r.Bounds, moveRight, moveDown);
            Rect NewAOI = GenMethods.MoveRectangle(r.AOI, moveRight, moveDown);
            return new Rectangle_ControlAOI(NewBounds, NewAOI);
        }
    }
}
