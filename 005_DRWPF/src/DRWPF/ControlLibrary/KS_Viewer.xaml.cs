/*
 * Shows a key signature by switching fixed glyph paths on and off and placing them. Seven paths
 * each exist for sharps, flats and naturals. The chosen set shows one path per accidental, and all
 * other paths collapse. Each shown path is offset by its margin to its line and along the row.
 * Every public entry point ends in the private GenerateAccidentals2Draw. Refresh passes the stored
 * key signature's own visible lines. The SetKSType overloads and static helpers first derive the
 * lines and accidental kind from the previous key signature and clef. The returned bounds are kept
 * in AreaOfInfluence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRWPF.SydeRio;


namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for KS_Viewer.xaml
    /// </summary>
    public partial class KS_Viewer : UserControl
    {
        /// <summary>
        /// Filled in the constructors from the named template paths; index a holds the glyph for
        /// the a-th accidental drawn.
        /// </summary>
        public readonly System.Windows.Shapes.Path[] UsablePaths_Sharp;

        public readonly System.Windows.Shapes.Path[] UsablePaths_Flat;

        public readonly System.Windows.Shapes.Path[] UsablePaths_Natural;

        ///<summary>Null if don't want to be kept aware, as in case it's out of doc</summary>
        KeySignature ks;
        
        public RectangleF AreaOfInfluence { get; private set; }

        public Brush Fill
        {
            // Reads only the first sharp path; the setter writes all three arrays, so after any
            // set the getter matches every path.
            get { return UsablePaths_Sharp[0].Fill; }
            set
            {
                foreach (var p in UsablePaths_Flat.Concat(UsablePaths_Natural).Concat(UsablePaths_Sharp))
                {
                    p.Fill = value;
                }
            }
        }


        public KS_Viewer()
        {
            InitializeComponent();

            UsablePaths_Sharp = new Path[] { s1, s2, s3, s4, s5, s6, s7 };
            UsablePaths_Flat = new Path[] { f1, f2, f3, f4, f5, f6, f7 };
            UsablePaths_Natural = new Path[] { n1, n2, n3, n4, n5, n6, n7 };
        }


        public KS_Viewer(KeySignature k)
        {
            
            InitializeComponent();

            UsablePaths_Sharp = new Path[] { s1, s2, s3, s4, s5, s6, s7 };
            UsablePaths_Flat = new Path[] { f1, f2, f3, f4, f5, f6, f7 };
            UsablePaths_Natural = new Path[] { n1, n2, n3, n4, n5, n6, n7 };
            this.ks = k;
        }


        /// <summary>
        /// Uses the ks field, which is set only by the constructor taking a KeySignature.
        /// </summary>
        public void Refresh(DrawingParamsHolder_Control dph)
        {
            AreaOfInfluence = GenerateAccidentals2Draw(UsablePaths_Sharp, UsablePaths_Flat, UsablePaths_Natural,
                ks.AccidentalLines_Visible, ks.Accidental, dph, ks.RequiresRHSPadding());
        }


        public void SetKSType(KeySignature ks)
        {
            this.AreaOfInfluence = GenerateAccidentals2Draw(ks, UsablePaths_Sharp, UsablePaths_Flat, UsablePaths_Natural);
        }
        public void SetKSType(KeySignature ks, KeySignature prevKSOrNull, MarkType prevClef, 
            sbyte prevClefLine)
        {
            this.AreaOfInfluence = GenerateAccidentals2Draw(
                ks, prevKSOrNull, prevClef, prevClefLine,
                UsablePaths_Sharp, UsablePaths_Flat, UsablePaths_Natural, ks.ParentBar.GetSession().P);
        }

        public static RectangleF GenerateAccidentals2Draw(KeySignature ks, 
            Path[] usablePaths_Sharp, Path[] usablePaths_Flat, Path[] usablePaths_Natural)
        {
            // Looks up the previous key signature and clef at this signature's beat in its parent
            // bar, then hands them to the overload below.
            KeySignature prevKS = ks.ParentBar.GetPrevKS(ks.beat, ks);
            var prevClef = ks.ParentBar.GetPrevClef(ks.beat, null, false);
            return GenerateAccidentals2Draw(ks, prevKS, prevClef.Marktype, prevClef.line, 
                usablePaths_Sharp, usablePaths_Flat, usablePaths_Natural, ks.ParentBar.GetSession().P);
        }

        public static RectangleF GenerateAccidentals2Draw(
            KeySignature ksType, KeySignature prevKs, MarkType prevClef, sbyte prevClefLine,
            Path[] usablePaths_Sharp, Path[] usablePaths_Flat, Path[] usablePaths_Natural, DrawingParamsHolder_Control dph)
        {
            sbyte[] lines4VisibleAccid; MarkType accidentalType;
            KeySignature.GenerateAccidentals2Draw(ksType, prevKs, prevClef, prevClefLine, out lines4VisibleAccid, out accidentalType);
            return GenerateAccidentals2Draw(usablePaths_Sharp, usablePaths_Flat, usablePaths_Natural,
                lines4VisibleAccid, accidentalType, dph, ksType.RequiresRHSPadding());
        }

        private static RectangleF GenerateAccidentals2Draw(
            Path[] usablePaths_Sharp, Path[] usablePaths_Flat, Path[] usablePaths_Natural,
            sbyte[] lines4VisibleAccid, MarkType accidentalType, DrawingParamsHolder_Control dph,
            bool addPaddingAfter)
        {
            Path[] usable;
            IEnumerable<Path> otherUsable;
            float rhsRatio = 0;
            // Only one set is visible at a time; the two other sets are collapsed below. Naturals
            // also get rhsRatio 0.2, an extra gap of a fifth of the glyph width after each
            // natural.
            if (accidentalType == MarkType.Sharps)
            {
                usable = usablePaths_Sharp;
                otherUsable = usablePaths_Flat == null ? null : usablePaths_Flat.Concat(usablePaths_Natural);
            }
            else if (accidentalType == MarkType.Flats)
            {
                usable = usablePaths_Flat;
                otherUsable = usablePaths_Sharp == null ? null : usablePaths_Sharp.Concat(usablePaths_Natural);
            }
            else
            {
                usable = usablePaths_Natural;
                otherUsable = usablePaths_Flat == null ? null : usablePaths_Flat.Concat(usablePaths_Sharp);
                rhsRatio = .2f;
            }


            if (usable != null)
            {
                for (int a = 0; a < usable.Length; a++)
                {
                    // Paths beyond the number of visible accidentals collapse, so a shorter
                    // signature hides leftovers from an earlier, longer one.
                    if (a < lines4VisibleAccid.Length)
                    {
                        usable[a].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        usable[a].Visibility = Visibility.Collapsed;     
                    }
                }
            }
            if (otherUsable != null)
            {
                foreach (var u in otherUsable)
                {
                    u.Visibility = Visibility.Collapsed;
                }
            }
            
          
            // With no visible accidentals, every path is hidden and a 1x1 placeholder rectangle is
            // returned.
            if (lines4VisibleAccid.Any())
            {
                var ii = dph.GetImageInfo_NoModifiers(accidentalType.ToString(), false);
                float imageWidth = dph.ToDesignUnits(ii.AOIWidth.Value);
                float imageHeight = dph.ToDesignUnits(ii.AOIHeight.Value);
                float imageShiftUp = ii.ShiftUp_RelativeToAOITop(imageHeight, StemDirection.Down);

                // Line positions are scaled by 500 into the same units as imageShiftUp and the
                // image sizes.
                float topLine = lines4VisibleAccid.Min() * 500;
                float originY = -(topLine - imageShiftUp);
                
                double curWidth = 0;
                double designUnitsWidth = imageWidth * rhsRatio;
                float minY = Int32.MaxValue;
                float maxY = -Int32.MaxValue;
                for (int a = 0; a < lines4VisibleAccid.Length; a++)
                {
                    var cur = curWidth;
                    float thisY = originY + lines4VisibleAccid[a] * 500 - imageShiftUp;
                    // Only the last accidental receives right-hand padding, one glyph width, and
                    // only when the key signature asks for it. The padding is also added to the
                    // total width.
                    double addGivenN = a == lines4VisibleAccid.Length - 1 && addPaddingAfter ? imageWidth : 0;
                    if (usable != null)
                    {
                        usable[a].SetValue(MarginProperty, new Thickness(cur, thisY, addGivenN, 0));
                    }

                    if (thisY < minY)
                        minY = thisY;
                    if (thisY + imageHeight > maxY)
                        maxY = thisY + imageHeight;

                    // Example: three naturals with imageWidth 300 advance by 300 + 60 each, so
                    // curWidth is 1080 without padding.
                    curWidth += imageWidth + designUnitsWidth + addGivenN;
                }
                // The rectangle's Y is -originY, which is topLine minus imageShiftUp, converted
                // back from design units. The height spans from the highest glyph top to the
                // lowest glyph bottom.
                float y = dph.FromDesignUnits(-originY);
                float h = dph.FromDesignUnits(maxY - minY);
                float w = dph.FromDesignUnits((float)curWidth);
                return new RectangleF(0, y, w, h);
            }
            else
                return new RectangleF(0, 0, 1, 1);
            
        }
    }
}
