using System;
using System.Reflection;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.WCF;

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
            Unfrozen();
            if (!started)
            {
                Assembly.Load("InstallHelper1").EntryPoint.Invoke(null, new object[] { new[] { "install" } });
                RegisteredManagers.Initialise();
                App.StartSession(new ControlSettingsFile(null));
                started = true;
            }
            else
                MainControl.SetDocument_Safe_Step1();
            var dud = new SafeActionObjectDud();
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(dud, UndoLevel.DoNotAddToUndo, SafeActionType.NewDocumentDoNotAddToUndo);
            var doc = (Document_Silverlight)typeof(MainControl).GetMethod("GenerateNewDocument", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(TimeSignature.TSType), typeof(int), typeof(Instruction_MakeStave[]) }, null).Invoke(null, new object[] { ts, bars, staves });
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(dud);
            Session.SessionCurrent.Doc = doc;
            Session.SessionCurrent.LoadedSection = doc.Sections[0];
            typeof(UndoHelper).GetMethod("NotifyDocLoaded", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return doc;
        }
    }
}
