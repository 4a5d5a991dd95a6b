using System;
using System.Collections.Generic;
using System.Reflection;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.WCF;

// The tests share the process's session, settings, registry and database folder: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenvaRo.Tests
{
    /// <summary>
    /// Makes documents as the program does, for the tests in the "Session" collection: installed
    /// (the install helper writes the AppID), the start's managers and session (App.StartSession),
    /// then File > New's steps: the old document is unloaded (SetDocument_Safe_Step1), and as
    /// MainControl.NewDocFromNDW: the document is built by MainControl.GenerateNewDocument
    /// inside a safe action kept out of undo, then set as the loaded document with its first section.
    /// MainControl itself is a WPF control that the stand-ins can't build, so the document is set
    /// on the session as SetDocument_Safe_Step2 sets it.
    /// </summary>
    static class Score
    {
        static bool started;

        /// <summary>
        /// Mono's WindowsBase doesn't implement Freezable.Freeze, which PAC_Base calls on each brush
        /// and pen it caches for a thread: this thread's caches are filled with unfrozen ones first.
        /// </summary>
        static void Unfrozen()
        {
            foreach (Type t in new[] { typeof(PAC_Base), typeof(PAC) })
                foreach (FieldInfo f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                    if ((typeof(System.Windows.Media.Brush).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(System.Windows.Media.Pen))
                        && !f.FieldType.IsAbstract && f.GetValue(null) == null && !f.IsInitOnly && !f.IsLiteral)
                        f.SetValue(null, Activator.CreateInstance(f.FieldType));
        }

        public static Document_Silverlight New(int bars, TimeSignature.TSType ts, params Instruction_MakeStave[] staves)
        {
            return Load(() => (Document_Silverlight)typeof(MainControl).GetMethod("GenerateNewDocument", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(TimeSignature.TSType), typeof(int), typeof(Instruction_MakeStave[]) }, null).Invoke(null, new object[] { ts, bars, staves }));
        }

        /// <summary>
        /// The document build makes, loaded as File > New loads its document (build may also be
        /// Document_Silverlight.FromDefaults, as SetDocument_Safe_Step2 builds the defaults).
        /// </summary>
        public static Document_Silverlight Load(Func<Document_Silverlight> build)
        {
            Unfrozen();
            if (!started)
            {
                Assembly.Load("InstallHelper1").EntryPoint.Invoke(null, new object[] { new[] { "install" } });
                RegisteredManagers.Initialise();
                // Other tests make their own master/slave allocators, and set control settings.
                RegisteredManagers.instance.GetManager<ST.HighLevel.MasterSlaveInstanceAllocator>().Dispose();
                typeof(ControlSettings).GetField("_S", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                App.StartSession(new ControlSettingsFile(null));
                started = true;
            }
            else
                MainControl.SetDocument_Safe_Step1();
            var dud = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.DoNotAddToUndo, SafeActionType.NewDocumentDoNotAddToUndo);
            var doc = build();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
            Session.SessionCurrent.Doc = doc;
            Session.SessionCurrent.LoadedSection = doc.Sections[0];
            typeof(UndoHelper).GetMethod("NotifyDocLoaded", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return doc;
        }

        /// <summary>File > Save, then File > Open of that file: the document opened.</summary>
        public static Document_Silverlight SaveThenOpen()
        {
            var file = new System.IO.MemoryStream();
            Serialisation.WriteProjectFile(Session.SessionCurrent.Serialiser.SModel, Session.SessionCurrent.Doc, file);
            return Load(() => IOManager.OpenProject_FromFile(Session.SessionCurrent, file.ToArray(), "x", null, out string failed) ?? throw new Exception(failed));
        }

        public static IList<Bar> Bars(Document_Silverlight doc, int stave = 0)
        {
            return doc.Sections[0].Music[stave].Music[0].Bars;
        }

        /// <summary>
        /// As the bar and beat pickers run a pick: inside one safe action.
        /// </summary>
        public static void Picked(Action pick)
        {
            var dud = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.Zero, SafeActionType.BarlineStuffAndSpacing);
            pick();
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
        }

        /// <summary>
        /// A static method of the program's that the tests can't see (Mono reads no friend assemblies).
        /// </summary>
        public static object Internal(Type t, string name, params object[] args)
        {
            try { return t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }
}
