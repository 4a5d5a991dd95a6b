using System;
using System.Collections.Generic;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.Sound;

namespace DRWPF.SydeRio
{
    /// <summary>
    /// The per-document context: the loaded document and section, the safe-action helpers, the
    /// serialiser, the internal clipboard, the UID registry, the drawing parameters, MIDI and IO.
    /// The start makes one and sets it as SessionCurrent.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// The session the program is working in.
        /// </summary>
        public static Session SessionCurrent;

        SafeActionHelper _safeActionHelper_Global;
        /// <summary>
        /// Made on first use: it keeps WPF elements to re-measure, which a session that only
        /// reads or writes files never needs.
        /// </summary>
        public SafeActionHelper SafeActionHelper_Global
        {
            get
            {
                if (_safeActionHelper_Global == null)
                    _safeActionHelper_Global = new SafeActionHelper(this);
                return _safeActionHelper_Global;
            }
        }

        public readonly SafeActionHelperSafetyNet SafeActionHelper_SafetyNet;
        public readonly Serialisation Serialiser;
        public readonly CopyHelper CopyHelper_Global;
        public readonly IOManager IO;

        /// <summary>
        /// True in the score editor, false in the template editor.
        /// </summary>
        public readonly bool DRWPFTrueTemplateEditorFalse;

        public Document_Silverlight Doc;
        public Section LoadedSection;

        /// <summary>
        /// While true, music objects keep the positions they have (a bar sets it around a change
        /// that must not move them).
        /// </summary>
        public bool VR_Musobj_FreezePositions;

        public bool SafeActionInProgress { get { return SafeActionHelper_Global.SafeActionInProgress; } }

        public Session(bool drwpfTrueTemplateEditorFalse)
        {
            DRWPFTrueTemplateEditorFalse = drwpfTrueTemplateEditorFalse;
            SafeActionHelper_SafetyNet = new SafeActionHelperSafetyNet(this);
            Serialiser = new Serialisation(this);
            CopyHelper_Global = new CopyHelper(this);
            IO = new IOManager();
        }

        #region Drawing parameters
        DrawingParamsHolder_Control _p;
        /// <summary>
        /// Made on first use from the default template values (size 1, a quarter notehead between
        /// quarters, 96 DPI, the default text-mark font); the publisher sets its own from the template.
        /// </summary>
        public DrawingParamsHolder_Control P
        {
            get
            {
                if (_p == null)
                {
                    _p = new DrawingParamsHolder_Control(1, 0.25f, 96, this,
                        new Font_SL(DrawingParamsHolder_Control.fontFamilyDef,
                            Font_SL.FontStyleFromBool(DrawingParamsHolder_Control.fontStyleDef),
                            Font_SL.FontWeightFromByte(DrawingParamsHolder_Control.fontWeightDef),
                            DrawingParamsHolder_Control.fontSizeDef));
                }
                return _p;
            }
            set { _p = value; }
        }

        /// <summary>
        /// The y position of a stave line: line zero sits at lineZeroPos, each line is half a gap
        /// (P.distBetweenLines) further down, then allowMovement is added; the zoom scales all but
        /// lineZeroPos, which callers give already zoomed.
        /// </summary>
        public float Line2YPos(float lineZeroPos, sbyte line, float allowMovement = 0, float zoom = 1)
        {
            return lineZeroPos + (line * P.distBetweenLines + allowMovement) * zoom;
        }

        /// <summary>
        /// Line2YPos with the parameter names the panels give them.
        /// </summary>
        public float Line2YPos(int linezero, sbyte line, float offset, float scale)
        {
            return Line2YPos((float)linezero, line, offset, scale);
        }
        #endregion

        #region MIDI
        MidiOutManager _midiManager;
        /// <summary>
        /// Made and connected to the MIDI devices on first use.
        /// </summary>
        public MidiOutManager MidiManager
        {
            get
            {
                if (_midiManager == null)
                {
                    _midiManager = new MidiOutManager();
                    _midiManager.Setup();
                }
                return _midiManager;
            }
        }
        #endregion

        #region UIDs
        /// <summary>
        /// Every UID in use in this session (music objects and voice numbers share one range).
        /// </summary>
        private readonly HashSet<int> registeredUIDs = new HashSet<int>();
        private int nextUID = 1;

        /// <summary>
        /// A UID not in use; registered at once unless the caller registers it later.
        /// </summary>
        public int GetNextUID(bool register)
        {
            while (registeredUIDs.Contains(nextUID))
                nextUID++;
            int uid = nextUID++;
            if (register)
                RegisterUID(uid);
            return uid;
        }

        public void RegisterUID(int uid)
        {
            registeredUIDs.Add(uid);
        }

        public void DeregisterUID(int uid)
        {
            registeredUIDs.Remove(uid);
        }
        #endregion
    }
}
