/*
 * Extension methods that walk the parent and child links of document components:
 * Document_Silverlight, then Section, Musician_Silverlight, Voice and Bar. GetLocationDoc_Doc
 * recurses up to the root and then, coming back down, records each component's index among its
 * parent's children in the field named by its undo level. GetDocument, GetSection and GetSession
 * follow parents until a component of the wanted type is found. GetDocumentOutline recurses down
 * instead, building an indented text dump that catches exceptions at each level so a partial
 * outline is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DRWPF.HighLevel;

namespace DRWPF.SydeRio
{
    public static class IDocumentComponent_ExtensionMethods
    {
        public static IEnumerable<IDocumentComponent> GetChildrenDocComponents_NeverNull(this IDocumentComponent me)
        {
            var ret = me.GetChildrenDocComponents();
            // Callers can enumerate the result without a null check.
            return ret == null ? Enumerable.Empty<IDocumentComponent>() : ret;
        }

        /// <summary>
        /// For example, a bar that is child 3 of voice 1, inside musician 0 of section 2, gets
        /// SectionIndex 2, MusicianNumber 0, VoiceIndex 1 and BarNumber 3, because each level adds
        /// its own field to the location built for its parent.
        /// </summary>
        public static LocationDoc_Doc GetLocationDoc_Doc(this IDocumentComponent me)
        {
            if (me == null) { throw new ArgumentException("me is null"); }

            LocationDoc_Doc ret;
            IDocumentComponent parent = me.GetParent();
            if (parent == null)
            {
                // Logging sits in its own try so that a logging failure cannot stop the method; a
                // parentless component still gets an empty location.
                try
                {
                    if (!(me is Document_Silverlight))
                    {
                        ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, "me in GetLocationDoc_Doc has no parent but it is not a document", me.ToString());
                    }
                }
                catch { }

                ret = new LocationDoc_Doc();
            }
            else
            {
                ret = GetLocationDoc_Doc(parent);
                // The parent's children are searched by reference.
                int loc = parent.GetChildrenDocComponents_NeverNull().IndexOf(a => a == me);
                // A disposed component that is no longer listed is let through, and its negative
                // index is then written into its field.
                if (loc < 0 && !me.IsDisposed)
                {
                    throw new Exception("Not listed in parent. This type: " + me.GetType().FullName);
                }

                var undo = me.GetUndoLevel();
                switch (undo)
                {
                    // The level names the component itself, so a bar gets a bar number and a
                    // section a section index.
                    case UndoLevel.Bar:
                        ret.BarNumber = loc;
                        break;
                    case UndoLevel.Voice:
                        ret.VoiceIndex = loc;
                        break;
                    case UndoLevel.Musician:
                        ret.MusicianNumber = loc;
                        break;
                    case UndoLevel.Section:
                        ret.SectionIndex = loc;
                        break;
                    // Any other level is logged, and the location is returned with only the
                    // parent's fields set.
                    default:
                        string woah = "Not supported undo level" + me.GetUndoLevel().ToString();
                        ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, woah, null);
                        break;
                }

            }
            return ret;
        }

        public static UndoLevel GetUndoLevel(this IProtoSerialisable_HeirachialPostMod cur)
        {
            UndoLevel Undolevel;
            // Anything that is not an IDocumentComponent is handled as an
            // IDocumentComponentSurrogate, and the level of its MusicRepresentation is used.
            if (cur is IDocumentComponent)
            {
                Undolevel = (cur as IDocumentComponent).GetUndoLevel();
            }
            else
            {
                Undolevel = (cur as IDocumentComponentSurrogate).MusicRepresentation.GetUndoLevel();
            }
            return Undolevel;
        }

        public static Session GetSession(this IDocumentComponentSurrogate me)
        {
            return me.MusicRepresentation.GetSession();
        }

        public static Session GetSession(this IDocumentComponent me)
        {
            return me.GetDocument().SessionCurrent;
        }

        public static Document_Silverlight GetDocument(this IDocumentComponent me)
        {
            // The component must sit under a Document_Silverlight, since the recursion calls
            // GetDocument on each parent in turn.
            return me is Document_Silverlight ? (me as Document_Silverlight) : me.GetParent().GetDocument();
        }

        public static Section GetSection(this IDocumentComponent me)
        {
            // This needs a Section ancestor, so it does not apply to the document itself.
            return me is Section ? (me as Section) : me.GetParent().GetSection();
        }

        /// <summary>
        /// Each level writes a header naming what its children are, then each child's outline with
        /// every later line indented by one more tab.
        /// </summary>
        public static string GetDocumentOutline(this IDocumentComponent me)
        {
            StringBuilder builder = new StringBuilder();
            try
            {
                if (me == null)
                {
                    builder.AppendLine("***NULL!***");
                }
                else if (me is Document_Silverlight)
                {
                    builder.AppendLine("Sections: ");
                }
                else if (me is Section)
                {
                    builder.AppendLine("Staves: ");
                }
                else if (me is Musician_Silverlight)
                {
                    builder.AppendLine("Voices: ");
                }
                else if (me is Voice)
                {
                    builder.AppendLine("Bars: ");
                }
                else if (me is Bar)
                {
                    Bar bar = me as Bar;
                    builder.AppendLine("Time Sig: " + bar.TimeSig.MyType.ToString());
                    builder.AppendLine("MusObjs (max 20): ");
                    try
                    {
                        // The counter starts at -1 and breaks once it passes 20, so up to 21
                        // objects are written.
                        int max = -1;
                        // Tails, stems and vertical-line marks are left out of the listing.
                        foreach (var obj in bar.GetAOIDependents_IEnum().Where(a => !(a is Tail) && !(a is Stem) && !(a is Mark && (a as Mark).Marktype == MarkType.VerticalLine)))
                        {
                            max++;
                            if (max > 20) { break; }

                            // A ToString that throws adds a crash line for that object and the
                            // loop goes on.
                            try { builder.AppendLine("\t" + (obj == null ? "Null" : obj.ToString())); }
                            catch (Exception exp)
                            {
                                builder.AppendLine("\t" + "Crash Trying To Write MusObj: " + exp.GetType().ToString());
                            }
                        }
                    }
                    catch { builder.AppendLine("\tCrash Trying To Get/Write MusObjs"); }
                }

                try
                {
                    var children = me.GetChildrenDocComponents();
                    if (children == null)
                    {
                        builder.AppendLine("Child components returned null");
                    }
                    else
                    {
                        foreach (var child in children)
                        {
                            if (child == null)
                            {
                                builder.AppendLine("\t" + "null");
                            }
                            else
                            {
                                // Replacing each line break with a break plus a tab indents the
                                // child's text, and the nesting gives deeper levels more tabs.
                                builder.AppendLine(child.GetDocumentOutline().Replace("\r\n", "\r\n\t"));
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    builder.AppendLine("\t" + "Crash writing child component: " + exp.Message);
                }
            }
            catch
            {
                // Whatever was appended before the failure is kept, followed by this line.
                builder.AppendLine("CRASH. Writing document aborted");
            }
            return builder.ToString();
        }
    }
}
