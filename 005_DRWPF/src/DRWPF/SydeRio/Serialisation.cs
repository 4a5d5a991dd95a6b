/*
 * Reads and writes project files as a 32-bit format version followed by a protobuf body, and runs
 * the post-deserialisation passes that prepare a freshly read document. ReadProjectFile checks the
 * version and deserialises through SModel without post-processing. Then, inside a registered safe
 * action kept out of undo, it walks the document tree three times, reporting progress from 20 to
 * about 53. Each pass visits a node top-down, then its children, then bottom-up, skipping subtrees
 * whose locations are not in the deserialised set. Copy reuses the same serialiser for an
 * in-memory round trip, and reading needs the session given to the constructor.
 */
using DRWPF;
using DRWPF.ControlLibrary;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRWPF.SydeRio
{
    public class Serialisation
    {
        public bool Deserialising;

        private const int noPassesPostDeserialisation = 3;

        /// <summary>
        /// The project file format this program writes, and the newest it reads.
        /// </summary>
        public const int ProjectFileVersion = 4;

        /// <summary>
        /// Instance reads and copies go through this serialiser; the static writers take theirs as
        /// an argument.
        /// </summary>
        public readonly Deserialiser SModel = new Deserialiser();

        /// <summary>
        /// Starts unsuppressed; Copy sets Suppress for its round trip and rolls it back afterwards.
        /// </summary>
        public readonly SuppressionStateHolder AssignNewUIDs = new SuppressionStateHolder(false);

        public readonly SuppressionStateHolder RegisterUIDsWhenNewValueAssigned = new SuppressionStateHolder(true);

        public bool ChangesMadeSinceLastSave;

        /// <summary>
        /// Handed unchanged to every PostDeserialisation_TopDown and PostDeserialisation_BottomUp
        /// call; nothing in this class sets it.
        /// </summary>
        public  SerialisationContext Context;

        /// <summary>
        /// ReadProjectFile and ExecutePostSerialisationMethods need it; the parameterless
        /// constructor leaves it null.
        /// </summary>
        private Session sess;

        public Serialisation(Session sessionCurr)
        {
           sess = sessionCurr;
        }
        public Serialisation()
        {
            
        }

        /// <summary>
        /// Returns the document, or null with failedMessage set. A stream under 5 bytes, too short
        /// for the 4-byte version plus any body, returns null with failedMessage still null.
        /// Disposing the BinaryReader also closes source, so the caller cannot reuse the stream.
        /// </summary>
        public Document_Silverlight ReadProjectFile(Stream source, Action<int, string> stepChangedCallback, out string failedMessage)
        {
            // Substitutes a no-op so the progress calls below need no null checks.
            if (stepChangedCallback == null)
            {
                stepChangedCallback = delegate
                {
                };
            }
            failedMessage = null;
            stepChangedCallback(5, "Opening File...");
            if (source.Length < 5)
            {
                return null;
            }
            using (BinaryReader binaryReader = new BinaryReader(source))
            {
                stepChangedCallback(10, "Reading File...");
                    int num;
                    // A failed read becomes -1, which the <= 0 test reports as unreadable, so only
                    // versions 1 to ProjectFileVersion get past these checks.
                    try
                    {
                        num = binaryReader.ReadInt32();
                    }
                    catch
                    {
                        num = -1;
                    }
                    if (num > ProjectFileVersion)
                    {
                        failedMessage = "This file was created with a newer version of Pritezo and so cannot be opened.";
                        return null;
                    }
                    if (num <= 0)
                    {
                        failedMessage = "File could not be read";
                        return null;
                    }
                    try
                    {
                        // The reader has consumed the 4 version bytes, so the protobuf body is
                        // read from the stream's current position.
                        Document_Silverlight me = SModel.Deserialise_NoPostSerProcedure<Document_Silverlight>(source, this);
                        stepChangedCallback(20, "Preparing Project...");
                        Action<int, int> obj = delegate(int a, int b)
                        {
                            LoadProject_UpdateBusyMessage(stepChangedCallback, a, b);
                        };
                        // A one-element array holding a default location is passed as the set of
                        // deserialised items, and the level is TIEDACCIDENTALDURETC.
                        // Inside one safe action, as a new document is built, so each voice
                        // measures itself once its bars are ready.
                        var dud = new SafeActionObjectDud();
                        // Deregistered in finally so a failing pass cannot leave the safe action
                        // registered; the exception then reaches the outer catch.
                        sess.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.DoNotAddToUndo, SafeActionType.XML_PostDeserialisationCleaning);
                        try
                        {
                            ExecutePostSerialisationMethods(me, new LocationDoc_Doc[1], UndoLevel.TIEDACCIDENTALDURETC, obj);
                        }
                        finally
                        {
                            sess.SafeActionHelper_Global.DeRegisterSafeAction(dud);
                        }
                        return me;
                    }
                    catch
                    {
                        // Any exception from deserialising or from the passes ends here, so
                        // callers see only null and this generic message.
                        failedMessage = "File could not be read";
                        return null;
                    }
            }
        }

        /// <summary>
        /// Reads a project file like the 3-argument overload; isRedirected tells that the read ended
        /// in failedMessage instead of a document.
        /// </summary>
        public Document_Silverlight ReadProjectFile(Stream source, Action<int, string> stepChangedCallback, out string failedMessage, out bool isRedirected)
        {
            // A stream under 5 bytes yields null with isRedirected false, since no message is set
            // for it.
            Document_Silverlight doc = ReadProjectFile(source, stepChangedCallback, out failedMessage);
            isRedirected = failedMessage != null;
            return doc;
        }

        /// <summary>
        /// Writes a project file as ReadProjectFile reads it: the Int32 format version, then the
        /// protobuf body of the document.
        /// </summary>
        public static void WriteProjectFile(Deserialiser sModel, Document_Silverlight doc, Stream dest)
        {
            BinaryWriter binaryWriter = new BinaryWriter(dest);
            binaryWriter.Write(ProjectFileVersion);
            // Pushes the version bytes into dest before the serialiser writes to dest directly.
            // The writer is not disposed, so dest stays open.
            binaryWriter.Flush();
            sModel.Serialise(doc, dest);
        }

        /// <summary>
        /// The current session's document as a project file, positioned at its start.
        /// </summary>
        public static MemoryStream GetSaveFile(Deserialiser sModel)
        {
            MemoryStream ms = new MemoryStream();
            // Takes the document of the static current session, not the session given to a
            // constructor.
            WriteProjectFile(sModel, Session.SessionCurrent.Doc, ms);
            // Rewound so the caller reads from the version header.
            ms.Position = 0;
            return ms;
        }

        private void LoadProject_UpdateBusyMessage(Action<int, string> call, int stepStarting, int noSteps)
        {
            // Progress is round(20 + stepStarting / noSteps × 50); with 3 passes the calls give
            // 20, 37 and 53.
            float num = (float)stepStarting / (float)noSteps;
            int num2 = 50;
            int num3 = (int)Math.Round(20f + num * (float)num2);
            call(num3, "Preparing Project...");
        }

        public T Copy<T>(T item)
        {
            // The item is serialised and read back without any post-deserialisation pass, so the
            // result shares no objects with the original through this route.
            AssignNewUIDs.Suppress = true;
            T result;
            using (MemoryStream memoryStream = SModel.Serialise(item))
            {
                memoryStream.Position = 0L;
                result = Deserialise_NoPostSerProcedure<T>(memoryStream);
            }
            AssignNewUIDs.RollBack();
            return result;
        }

        public T Deserialise_NoPostSerProcedure<T>(Stream s)
        {
            return SModel.Deserialise_NoPostSerProcedure<T>(s, this);
        }

        /// <summary>
        /// Runs three full passes over the tree; each pass finishes across the whole document
        /// before the next starts. callBack receives (pass, 3) before each pass.
        /// </summary>
        public void ExecutePostSerialisationMethods(Document_Silverlight me, IEnumerable<LocationDoc_Doc> deserialisedItems, UndoLevel levelOfDeserialisation, Action<int, int> callBack = null)
        {
            me.SessionCurrent = sess;
            for (int i = 0; i < 3; i++)
            {
                if (callBack != null)
                {
                    callBack(i, 3);
                }
                ExecutePostSerialisationMethods(me, i, deserialisedItems, levelOfDeserialisation);
            }
        }

        private void ExecutePostSerialisationMethods(IProtoSerialisable_HeirachialPostMod me, int pass, IEnumerable<LocationDoc_Doc> deserialisedItems, UndoLevel levelOfDeserialisation)
        {
            // A node that fails this test is skipped together with its whole subtree.
            if (!ItemOrChildrenWereDeserialised(me, deserialisedItems, levelOfDeserialisation))
            {
                return;
            }
            if (Enumerable.Contains(me.ExecuteOnPassNo, pass))
            {
                me.PostDeserialisation_TopDown(pass, levelOfDeserialisation, Context);
            }
            // Children are copied to an array first, so a handler that changes the child
            // collection does not disturb this loop.
            IProtoSerialisable_HeirachialPostMod[] array = me.GetChildren().ToArray();
            foreach (IProtoSerialisable_HeirachialPostMod me2 in array)
            {
                ExecutePostSerialisationMethods(me2, pass, deserialisedItems, levelOfDeserialisation);
            }
            // Bottom-up handlers run only after every child has finished the same pass.
            if (me is IProtoSerialisable_HeirachialPostMod_BottomUp && Enumerable.Contains(me.ExecuteOnPassNo, pass))
            {
                (me as IProtoSerialisable_HeirachialPostMod_BottomUp).PostDeserialisation_BottomUp(pass, levelOfDeserialisation, Context);
            }
        }

        /// <summary>
        /// Components match by location at the higher of the two levels: if desLevel ≤ the item's
        /// own undo level the item's level is used, otherwise desLevel.
        /// </summary>
        private static bool ItemOrChildrenWereDeserialised(IProtoSerialisable_HeirachialPostMod item, IEnumerable<LocationDoc_Doc> deserialisedItems, UndoLevel desLevel)
        {
            LocationDoc_Doc locOfThis;
            if (item is IDocumentComponent)
            {
                locOfThis = (item as IDocumentComponent).GetLocationDoc_Doc();
            }
            else
            {
                // These types are reached only through a parent that already passed, or as the
                // root, so they are always processed; any other non-component type throws.
                if (!(item is IDocumentComponentSurrogate) && !(item is MusObj) && !(item is VR_MusObj))
                {
                    throw new NotSupportedException();
                }
                return true;
            }
            var ulOfThis = item.GetUndoLevel();
            if (desLevel <= ulOfThis)
            {
                return deserialisedItems.Any((LocationDoc_Doc a) => a.Equals(locOfThis, ulOfThis));
            }
            return deserialisedItems.Any((LocationDoc_Doc a) => a.Equals(locOfThis, desLevel));
        }

        /// <summary>
        /// True only when the representation is a MusObj that the other overload accepts.
        /// </summary>
        public static bool ShouldNeverBeGrey(VR_MusObj m)
        {
            if (m.MusicRepresentation is MusObj)
            {
                return ShouldNeverBeGrey(m.MusicRepresentation as MusObj);
            }
            return false;
        }

        /// <summary>
        /// Accepts noteheads, grace noteheads, text marks and marks whose type is standalone;
        /// everything else gives false.
        /// </summary>
        public static bool ShouldNeverBeGrey(MusObj m)
        {
            if (m is Notehead || m is Notehead_Grace)
            {
                return true;
            }
            if (m is TextMark)
            {
                return true;
            }
            if (m is Mark && (m as Mark).Marktype.IsStandalone())
            {
                return true;
            }
            return false;
        }
    }
}
