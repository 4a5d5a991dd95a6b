/*
 * Extension methods that walk the tree of document components, from document through section,
 * musician and voice to bar, using GetParent and GetChildrenDocComponents. GetLocationDoc_Doc
 * recurses up to the root and fills in one index per level as the calls return. GetSession,
 * GetDocument and GetSection climb the parent chain. GetDocumentOutline recurses downward to build
 * an indented text outline of the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRWPF.SydeRio
{
    public static class IDocumentComponent_ExtensionMethods
    {
        /// <summary>
        /// A null child list from GetChildrenDocComponents becomes an empty sequence, so callers
        /// can enumerate it without a null check.
        /// </summary>
        public static IEnumerable<IDocumentComponent> GetChildrenDocComponents_NeverNull(this IDocumentComponent me)
        {
            IEnumerable<IDocumentComponent> val = me.GetChildrenDocComponents();
            return val ?? Enumerable.Empty<IDocumentComponent>();
        }

        /// <summary>
        /// Builds the location recursively: the root yields a fresh LocationDoc_Doc, and each lower
        /// level takes its parent's result and sets the one field for its own undo level to its
        /// index among the parent's children. For example, a bar returns its voice's location with
        /// BarNumber set to the bar's position in that voice.
        /// </summary>
        public static LocationDoc_Doc GetLocationDoc_Doc(this IDocumentComponent me)
        {
            if (me == null)
            {
                throw new ArgumentException("me is null");
            }

            LocationDoc_Doc retVal;
            IDocumentComponent parentItem = me.GetParent();
            if (parentItem == null)
            {
                // I don't think this can happen unless the document or staff have not been added to the parent document/section
                //   visually, which should never happen.
                try
                {
                    // Only a document is expected at the root; anything else is logged, inside a
                    // try/catch so a logging failure cannot escape, and still gets an empty
                    // location.
                    if (!(me is Document_Silverlight))
                    {
                        HighLevel.ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false,
                            "me in GetLocationDoc_Doc has no parent but it is not a document", me.ToString());
                    }
                }
                catch { }

                retVal = new LocationDoc_Doc();
            }
            else
            {
                retVal = parentItem.GetLocationDoc_Doc();
                int indexInParent = GenMethods.IndexOf(GetChildrenDocComponents_NeverNull(parentItem), a => a == me);

                // A disposed component may already be missing from its parent's list; then no
                // exception is thrown and the negative index is written into the location as it
                // is.
                if (indexInParent < 0 && !me.IsDisposed)
                {
                    throw new Exception("Not listed in parent. This type: " + me.GetType().FullName);
                }

                // None of the below are done using composition on LocationDoc_Doc because we want the parameter to remain passed by value.
                switch (me.GetUndoLevel())
                {
                    case UndoLevel.Bar:
                        retVal.BarNumber = indexInParent; break;
                    case UndoLevel.Voice:
                        retVal.VoiceIndex = indexInParent; break;
                    case UndoLevel.Musician:
                        retVal.MusicianNumber = indexInParent; break;
                    case UndoLevel.Section:
                        retVal.SectionIndex = indexInParent; break;
                    // Any other undo level is logged and leaves the parent's location unchanged.
                    default:
                        var msg = "Not supported undo level" + me.GetUndoLevel().ToString();
                        HighLevel.ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, msg, null);
                        break;
                }
            }

            return retVal;
        }
        /// <summary>
        /// Delegates to the component itself, or else to the surrogate's MusicRepresentation; an
        /// object of neither type makes the surrogate cast null and the call throws.
        /// </summary>
        public static UndoLevel GetUndoLevel(this IProtoSerialisable_HeirachialPostMod cur)
        {
            UndoLevel retVal;
            if (cur is IDocumentComponent)
            {
                retVal = (cur as IDocumentComponent).GetUndoLevel();
            }
            else
            {
                retVal = (cur as IDocumentComponentSurrogate).MusicRepresentation.GetUndoLevel();
            }
            return retVal;
        }
        public static Session GetSession(this IDocumentComponentSurrogate me)
        {
            return me.MusicRepresentation.GetSession();
        }

        /// <summary>
        /// The session of the component's document where it has one (the publisher reads a
        /// project in a session of its own), else the current one (a new voice has no parent yet).
        /// </summary>
        public static Session GetSession(this IDocumentComponent me)
        {
            // Stops at the first document on the chain whose SessionCurrent is set; a document
            // with a null session is passed over and the climb continues.
            for (IDocumentComponent cur = me; cur != null; cur = cur.GetParent())
                if (cur is Document_Silverlight doc && doc.SessionCurrent != null)
                    return doc.SessionCurrent;
            return Session.SessionCurrent;
        }
        /// <summary>
        /// Recurses through parents until a Document_Silverlight is met; if the chain ends without
        /// one, the null parent makes the next call throw.
        /// </summary>
        public static Document_Silverlight GetDocument(this IDocumentComponent me)
        {
            if (me is Document_Silverlight)
            {
                return me as Document_Silverlight;
            }
            return me.GetParent().GetDocument();
        }

        /// <summary>
        /// Same climb as GetDocument, stopping at the first Section; a chain without one ends in an
        /// exception.
        /// </summary>
        public static Section GetSection(this IDocumentComponent me)
        {
            if (me is Section)
            {
                return me as Section;
            }
            return me.GetParent().GetSection();
        }
        /// <summary>
        /// Writes a header line for the component's kind, then each child's outline, with its line
        /// breaks replaced so that every nested level gains one more tab. Each stage sits in its
        /// own try/catch, so a failure adds a marker line instead of throwing.
        /// </summary>
        public static string GetDocumentOutline(this IDocumentComponent me)
        {
            var str = new StringBuilder();

            try
            {
                if (me == null)
                {
                    str.AppendLine("***NULL!***");
                }
                else if (me is Document_Silverlight)
                {
                    str.AppendLine("Sections: ");
                }
                else if (me is Section)
                {
                    // Marked as loaded when this section is the very object held in
                    // Session.SessionCurrent.
                    if (me == Session.SessionCurrent)
                        str.AppendLine("(Loaded Section)");
                    str.AppendLine("Staves: ");
                }
                else if (me is Musician_Silverlight)
                {
                    str.AppendLine("Voices: ");
                }
                else if (me is Voice)
                {
                    str.AppendLine("Bars: ");
                }
                else if (me is Bar)
                {
                    var bar = me as Bar;
                    str.AppendLine("Time Sig: " + bar.TimeSig.MyType.ToString());
                    str.AppendLine("MusObjs (max 20): ");

                    try
                    {
                        int noMusObjsWritten = -1;
                        // Tails, stems and up-bow marks are left out of the listing.
                        foreach (MusObj mo in bar.GetAOIDependents_IEnum().Where(a => !(a is Tail) && !(a is Stem) && !(a is Mark && (a as Mark).Marktype == MarkType.upSBow)))
                        {
                            noMusObjsWritten++;

                            if (noMusObjsWritten > 20)
                            {
                                break;
                            }

                            // A per-object try means one failing ToString does not end the rest of
                            // the list.
                            try
                            {
                                if (mo == null)
                                {
                                    str.AppendLine("\tNull");
                                }
                                else
                                {
                                    str.AppendLine("\t" + mo.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                str.AppendLine("\tCrash Trying To Write MusObj: " + ex.GetType().ToString());
                            }
                        }
                    }
                    catch
                    {
                        str.AppendLine("\tCrash Trying To Get/Write MusObjs");
                    }
                }

                try
                {
                    // Uses the raw child list rather than the never-null wrapper, so a null result
                    // appears in the outline as its own line.
                    var children = me.GetChildrenDocComponents();

                    if (children == null)
                    {
                        str.AppendLine("Child components returned null");
                    }
                    else
                    {
                        foreach (IDocumentComponent cur in children)
                        {
                            if (cur == null)
                            {
                                str.AppendLine("\tnull");
                            }
                            else
                            {
                                str.AppendLine(GetDocumentOutline(cur).Replace("\r\n", "\r\n\t"));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    str.AppendLine("\tCrash writing child component: " + ex.Message);
                }
            }
            catch
            {
                str.AppendLine("CRASH. Writing document aborted");
            }

            return str.ToString();
        }


    }
}
