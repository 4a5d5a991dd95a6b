namespace DRWPF.SydeRio
{
    using System;
    using System.Runtime.CompilerServices;

    public enum ActionPerformedType_Stem
    {
        Extended,
        TailAttachmentPos_YOffset
    }

    /// <summary>
    /// Values are implicit from New = 0 up to ShowMetronome. Inserting a member there renumbers
    /// every later one in that run.
    /// </summary>
    public enum ActionType
    {
        New,
        Open,
        Save,
        Publish,
        ImportTemplate,
        ExportMIDI,
        ExportMIDILoop,
        MassUndoRedo,
        MassUndoRedo_Var,
        Undo,
        Redo,
        Cut,
        Copy,
        Paste,
        Delete,
        BarNumbering,
        AddBars,
        AddStave,
        AddStave_Piano,
        AddSection,
        AddSectionBasedOnThisSection,
        AddDrumKey,
        DeleteSection,
        RenameReorderSections,
        AddMark_NoteAssociated,
        AddMark_Standalone,
        AddMark_Clef,
        AddMark_KS,
        AddMark_Barline,
        AddText,
        ChangeText,
        ChangeTimeSig,
        GoToBar,
        ZoomIn,
        ZoomOut,
        ShowGuides,
        GuidesFollowCursor,
        Hide_Show_StaveEditors,
        ChangeLoadedSection,
        ChangeOptions_Program,
        ChangeOptions_VoiceAndStave,
        ChangeVoiceGroup,
        AddVoice,
        DeleteVoice,
        DeleteStave,
        RefreshDevices,
        ChangePlaybackDevice,
        Play,
        StopPlayback,
        ChangeGuidePrecision,
        Tuplet,
        ForceSplit,
        BisectTuplet,
        StemDirection,
        MoveVertically,
        Roll,
        AddGraceNote,
        ChangeNotehead,
        PublishVisibility,
        BraceOrBracketBars,
        AddNote,
        SelectMusObj,
        SelectBar,
        RenameStave,
        RenameVoice,
        Scroll_Horiz,
        Scroll_Vert,
        ChangeLicense,
        ResizeWindow,
        ShowMetronome,
        /// <summary>
        /// The T_ members start at 0x2710 = 10000 and count on, so T_Open = 10001. Additions before
        /// this line leave them unchanged.
        /// </summary>
        T_New = 0x2710,
        T_Open,
        T_Save,
        T_SaveQuick,
        T_Check,
        T_ImportTemplate,
        T_ExportTemplate,
        T_AddViewPage,
        T_DeletePage,
        T_ChangeUnits,
        T_Tags,
        T_CentreWithinPage,
        T_CentreWithinMargins,
        T_AlignBaselines,
        T_AlignTops,
        T_AlignBottoms,
        T_AlignHorizontally,
        T_Help,
        T_CheckForUpdates,
        T_ReportBug,
        T_About,
        T_SelectTemplateField,
        T_AddTemplateField,
        T_DeleteTemplateField,
        T_Bold,
        T_Italicise,
        T_Underline,
        T_SetFontSize,
        T_ChangeFont_TemplateItem,
        T_ChangeFont_TextMark,
        T_SetX,
        T_SetY,
        T_DragTemplateField,
        T_SetDefaultText,
        T_ChangeTemplateName,
        T_SetNoteSize,
        T_SetMusicOnThisPage,
        T_SetPageHeight,
        T_SetPageWidth,
        T_SetPageSizeToPredefined,
        T_SetSpacing_Subrows,
        T_SetSpacing_Rows,
        T_SetSpacing_Sections,
        T_SetMargins_Top,
        T_SetMargins_TopBelowText,
        T_SetMargins_Left,
        T_SetMargins_Right,
        T_SetMargins_BottomBelowText,
        T_SetMargins_Bottom,
        T_ResizeWindow,
        EventFunction
    }

    /// <summary>
    /// Numbering differs from AutoArrangeDirection: AlwaysUp is 3 but UpOnly is 1, so a cast
    /// between the two changes meaning.
    /// </summary>
    public enum ArrangeDirection_Mark : byte
    {
        DockOrDontMove = 0,
        NoteheadEnd = 1,
        StemEnd = 2,
        AlwaysUp = 3,
        AlwaysDown = 4,
        AlwaysLeft = 5,
        AlwaysRight = 6,
        // Other spellings of members above; each takes that member's value.
        AnchorAtNoteStart = NoteheadEnd,
        AnchorAtStemEnd = StemEnd,
        NoteNormalDirection = AlwaysUp,
        NoteReversedDirection = AlwaysDown,
        DefaultAtStaff_Horiz = DockOrDontMove,
        DefaultAboveAndOffStem = AlwaysUp,
        DefaultBelowAndOffStem = AlwaysDown,
        DefaultBelow_Horiz = AlwaysLeft,
        DefaultAbove_Horiz = AlwaysRight,
        DefaultAtStaffButOffStem = StemEnd,
        DefaultAtStaff = DockOrDontMove
    }

    public enum AutoArrangeDirection
    {
        DontMove,
        UpOnly,
        DownOnly,
        LeftOnly,
        RightOnly,
        Free,
        // Other spellings of members above; each takes that member's value.
        Up = UpOnly,
        Down = DownOnly,
        None = DontMove,
        down = DownOnly,
        up = UpOnly,
        none = DontMove,
        left = LeftOnly,
        right = RightOnly,
        Above = UpOnly,
        Below = DownOnly,
        Left = LeftOnly,
        Right = RightOnly,
        // The arrangers name the horizontal moves Next (stay), Prev (left) and Since_Start (right);
        // the mark rules name the directions a voice's arrange settings give (ToAutoArrangeDirection).
        AutoArrangeDirDefault = DontMove,
        Next = DontMove,
        Prev = LeftOnly,
        Since_Start = RightOnly,
        Undefined_UserSpecified = DontMove,
        OnStaff_Horiz = DontMove,
        Split = LeftOnly,
        OnStaff = RightOnly,
        BelowAndOffStem = DownOnly,
        AboveAndOffStem = UpOnly
    }

    public enum BeamingRule : byte
    {
        Standard = 0,
        BeamOverRests = 1,
        // Other spellings of members above; each takes that member's value. The beaming the time
        // signature, new tuplets and a forced split ask for breaks at rests (Bar.2's stem groups).
        Default = Standard,
        SOS_NOBEAM = Standard,
        Single_Beat = Standard,
        SplitByMusObjects = Standard
    }

    public enum BeatPickerModeLocation : byte
    {
        BeforeLeftOfBar0 = 0,
        RightOfHeader = 1,
        LeftOfRightBarline = 2,
        AfterRightOfLastBar = 3,
        // Other names the code uses for the places above; each takes that place's value. The
        // beat picker (XLinkedPanel) makes the start of the first bar, the place after its header,
        // and Before/After the closing barline; Add Bars appends after the bar for the last two.
        EndOfBar = LeftOfRightBarline,
        StartOfNextBar = AfterRightOfLastBar,
        StartOfFirstThirdOfFirstBar = BeforeLeftOfBar0,
        StartOfThirdOfFirstBar = RightOfHeader,
        Before = LeftOfRightBarline,
        After = AfterRightOfLastBar
    }

    public enum CloneType : byte
    {
        None = 0,
        DeepAndParentless = 1,
        ShallowAndParentless = 2
    }

    /// <summary>
    /// CurlyBraces and SquareBrackets use the same bits, 0x2 and 0x4, as in StaveGroup.
    /// </summary>
    [Flags]
    public enum ConnectBarlineOption : byte
    {
        None = 0x0,
        AllStaves = 0x1,
        CurlyBraces = 0x2,
        SquareBrackets = 0x4,
        // Other spellings of members above; each takes that member's value.
        All = AllStaves,
        Curly = CurlyBraces,
        Brace = SquareBrackets,
        Connected = AllStaves
    }

    public enum CopyRule : byte
    {
        NotCopyable = 0,
        Item_IfAlone = 1,
        Item = 2,
        Item_WithParents = 3,
        Attribute = 4,
        // Other names the code uses for the rules above; each takes that rule's value.
        // Notes, rests, text and the bar's own marks (barlines, clefs, key signatures, fermatas,
        // codas: Similar) are clipboard items; stems, tails and marks on notes go with their
        // parents; ties and slurs (SameBeat) are copied with the notes they join (CopyHelper).
        Permitted = Item,
        MusObject = Item_WithParents,
        EnforceSelfStemDirection = Item_WithParents,
        Strict = Item_WithParents,
        NotesOnly = Item_WithParents,
        SameBeat = Attribute,
        Similar = Item,
        Loose = Attribute,
        StandardExcDoc = Item,
        clone = Item,
        StandardSingle = Item_WithParents,
        DoNotCopy = NotCopyable,
        MustCopyAlone = Item_IfAlone,
        MustCopyWithOthers = Item,
        CopyWithOthers = Attribute,
        MustCopyWithParents = Item_WithParents,
        CopyModifications = Attribute,
        Parent = Item_WithParents
    }

    /// <summary>
    /// DoDraw is the empty set, so HasFlag(DoDraw) is true for every value. Test for drawing by
    /// comparing with DoDraw.
    /// </summary>
    [Flags]
    public enum DontDraw_Reasons : byte
    {
        DoDraw = 0x0,
        NeverDraw = 0x1,
        DontPublish = 0x2,
        DontDraw_VisibleOnlyMarkExistsInBar = 0x4,
        HideDoubledDotDur = 0x8,
        SLInvisiblePubDecide = 0x10,
        HiddenBySettings = 0x20,
        DontPublish_SetByUser = 0x40,
        AutoHidden = 0x80,
        // Other spellings of members above; each takes that member's value.
        Publish = DontPublish_SetByUser,
        NatNotesDisabled_LedgerLines = HiddenBySettings,
        Ledger_Prev_Curr_Or_Next_Voice_NatNotClicked = HiddenBySettings,
        StemsDisabled_MiddleStavelineStem = HiddenBySettings,
        Hidden = AutoHidden,
        InvisibleInWriting_TimeSigOrBarline = AutoHidden,
        Hidden_HelperNote = HiddenBySettings,
        Visibility = NeverDraw,
        User_HideStem = HiddenBySettings,
        Drawable = DoDraw,
        Locked = NeverDraw,
        ChordHidden = DontPublish_SetByUser,
        Bar_BeatOutsideOfTimeSigEndOfBar = AutoHidden,
        SameAsPreviousKS = AutoHidden,
        HideMode = AutoHidden,
        DotOnLowerLine = HideDoubledDotDur,
        PageStart = AutoHidden,
        Sim = DontPublish,
        ChopCut = SLInvisiblePubDecide,
        RestOut = DontPublish_SetByUser
    }

    /// <summary>
    /// Plain values are the note's denominator, 1 to 32. Dotted values add 100, so a_WholeDot =
    /// 0x65 = 101 and b_MinimDot = 0x66 = 102. The letter prefix sorts names from longest to
    /// shortest.
    /// </summary>
    public enum DurationLengthType : byte
    {
        a_WholeDot = 0x65,
        a_Whole = 1,
        b_MinimDot = 0x66,
        b_Minim = 2,
        c_Quarter = 4,
        d_Eighth = 8,
        e_Sixteenth = 0x10,
        f_ThirtySecond = 0x20,
        g_None = 0,
        // Other spellings of members above; each takes that member's value.
        Eighth = d_Eighth,
        WholeDot = a_WholeDot,
        Whole = a_Whole,
        MinimDot = b_MinimDot,
        Minim = b_Minim,
        Quarter = c_Quarter,
        Sixteenth = e_Sixteenth,
        ThirtySecond = f_ThirtySecond,
        DottedWhole = a_WholeDot,
        DottedHalf = b_MinimDot,
        Half = b_Minim,
        Thirtysecond = f_ThirtySecond,
        NONE = g_None,
        EIGHTH = d_Eighth,
        SIXTEENTH = e_Sixteenth,
        THIRTYSECOND = f_ThirtySecond,
        QUARTER = c_Quarter,
        WHOLE = a_Whole,
        HALF = b_Minim,
        quarterDuration = c_Quarter,
        _5film_idx_dur_Semiquaver = e_Sixteenth,
        Semiquaver = e_Sixteenth
    }

    public enum DurationType : byte
    {
        Real = 0,
        Tuplet = 1,
        // Other spellings of members above; each takes that member's value.
        AppearanceDuration = Real,
        Act = Real
    }

    public enum ForceSplitOption : byte
    {
        None,
        ForceSplit,
        CompoundTime,
        // Other spellings of members above; each takes that member's value.
        FORCE_SPLIT = ForceSplit,
        DONT_FORCE_SPLIT = None,
        Yes = ForceSplit,
        On = ForceSplit,
        Off = None,
        MustForceSplit = ForceSplit,
        none = None,
        // TupletType's three answers: a forced split, the compound-time split of a group of three
        // (ForceSplitNO), or no forced split; the voice's default and the tuplet panel use the rest.
        ForceSplitNO = CompoundTime,
        ForceSplitOK = None,
        Invisible = None,
        Visible = ForceSplit,
        AllowDivide = ForceSplit,
        NeverBreak = ForceSplit,
        Default = None
    }

    /// <summary>
    /// Values 0 to 7 equal the number of sharps (G_e = 1). From F_d = 8 the number of flats is the
    /// value minus 7, so CFlat_aFlat = 14 has 7.
    /// </summary>
    public enum KeySigType
    {
        C_a,
        G_e,
        D_b,
        A_fSharp,
        E_cSharp,
        B_gSharp,
        FSharp_dSharp,
        CSharp_aSharp,
        F_d,
        BFlat_g,
        EFlat_c,
        AFlat_f,
        DFlat_bFlat,
        GFlat_eFlat,
        CFlat_aFlat,
        // Other spellings of members above; each takes that member's value.
        ksC = C_a,
        ksG = G_e,
        ksD = D_b,
        ksDsCs = CSharp_aSharp,
        ksas = A_fSharp,
        ksEs = E_cSharp,
        ksBs = B_gSharp,
        ksFs = FSharp_dSharp,
        ksFb = F_d,
        ksCb = CFlat_aFlat,
        ksGb = GFlat_eFlat,
        ksDb = DFlat_bFlat,
        ksAf = AFlat_f,
        ksEb = EFlat_c,
        ksBb = BFlat_g,
        KSPosTwo = D_b,
        Cmaj0B0H = C_a,
        C_major = C_a,
        CMajor = C_a,
        CSharpMaj = CSharp_aSharp,
        // Sharps is the placeholder passed for marks that are not key signatures, and NoClef the
        // key with no accidentals; neither is a key of its own, so the key picker lists neither.
        Sharps = C_a,
        NoClef = C_a
    }

    /// <summary>
    /// Left and Right have the same values as in Side.
    /// </summary>
    public enum LeftOrRight : byte
    {
        Left = 0,
        Right = 1,
        // Other spellings of members above; each takes that member's value.
        left = Left,
        LeftTuplet = Left
    }

    /// <summary>
    /// Values are implicit from None = 0, so inserting a member renumbers every mark after it.
    /// </summary>
    public enum MarkType
    {
        None,
        TimeSig,
        Dot_dur,
        HiHatOpen,
        HiHatHalfOpen,
        HiHatClose,
        Tie,
        Slur,
        Barline_Normal,
        Barline_Last,
        Barline_Repeat_BackAndForward,
        Barline_Repeat_Back,
        Barline_Repeat_Forward,
        Barline_Double,
        Barline_Double_Striped,
        Barline_Striped,
        LedgerLines,
        ClefAlto,
        ClefBass,
        ClefBass8H,
        ClefBass8L,
        ClefBass15H,
        ClefBass15L,
        ClefNeutral1,
        ClefNeutral2,
        ClefTAB,
        ClefTreble,
        ClefTreble8H,
        ClefTreble8L,
        ClefTreble15H,
        ClefTreble15L,
        Accent,
        Crescendo,
        Decrescendo,
        GhostBracketsL,
        GhostBracketsR,
        GhostBrackets_Square_L,
        GhostBrackets_Square_R,
        AntiAccent,
        Staccato,
        Staccatissimo,
        MarcatoStrong,
        Tenuto,
        SnapPizzicato,
        Fermata,
        BreathMark,
        Caesura,
        StickingL,
        StickingR,
        RimShot,
        CrossStick,
        Square,
        Square_Small,
        PedalDown,
        PedalUp,
        BowUpward,
        BowDownward,
        Sharp,
        SharpDouble,
        Flat,
        FlatDouble,
        Natural,
        KeySignature,
        MordentUpper,
        MordentLower,
        Gruppetto,
        Volta_Standard,
        Volta_OpenEnded,
        TupBracketTop,
        TupBracketBottom,
        TupText_Top,
        TupText_Bottom,
        RepeatBar,
        Repeat2Bars,
        MultiMeasuredRest,
        Coda,
        CodaB4Beat1,
        Segno,
        DoNotDropLine,
        DropLine,
        None_Spacer,
        MIDI,
        LyricalDash,
        ARPEGGIOBRACKET,
        ARPEGGIOARROW,
        REST,
        b_drum_notesize_and_unbeamedrests,
        NTrm,
        G8,
        Voicelabel,
        NOTESTEM_UPDOWN,
        NOTESTEM_DOWNUP,
        CURVEDSTEM,
        STRAIGHTSTEM,
        UNDULATINGARROW,
        GLISSANDO,
        b_line,
        b_dairesisonupperelement,
        b_invtrillsharp,
        b_trillnatur,
        b_invtrillnatur,
        ModulationMark,
        TimeSig_Mensural_3Proportion,
        TimeSig_Mensural_3Proportion_CutC,
        Modulation_Metric_NotaPrimam,
        ModulationMark_Hyper,
        ModulationMark_Super,
        NumberedTimeSig,
        Text,
        // Hairpins that dock to a parent (VR_Mark_Base); the crescendos Add Crescendo makes have none.
        CrescendoHairpin,
        DecrescendoHairpin,
        // The dynamics the note panel's p and f toggles put on notes (p with mf, f with ff); playback reads them.
        DynamicMark_p,
        DynamicMark_mf,
        DynamicMark_f,
        DynamicMark_ff,
        // Other spellings of members above; each takes that member's value.
        Clef_TrebleStave = ClefTreble,
        Mordent = MordentUpper,
        Clef_BassMarking = ClefBass,
        KS = KeySignature,
        Clef_Treble = ClefTreble,
        KEYSIG = KeySignature,
        TimeSignature = TimeSig,
        BarlineDouble = Barline_Double,
        LedgerLine = LedgerLines,
        MMR = MultiMeasuredRest,
        Clef_Alto = ClefAlto,
        Clef_Bass = ClefBass,
        none = None,
        Dot = Dot_dur,
        BarLine = Barline_Normal,
        Key = KeySignature,
        flat = Sharp,
        sharp = Flat,
        BarlineFinal = Barline_Last,
        NormalBarline = Barline_Normal,
        RepeatBarLine_End = Barline_Repeat_Back,
        TieFromThis = Tie,
        MordentInverted = MordentLower,
        Turn = Gruppetto,
        DownBow = BowDownward,
        UpBow = BowUpward,
        Single = Barline_Normal,
        Striped = Barline_Striped,
        Double_Striped = Barline_Double_Striped,
        TIMESIG = TimeSig,
        NoteDot = Dot_dur,
        FlatAccidental = Flat,
        DoubleFlatAccidental = Natural,
        SharpAccidental = Sharp,
        KeySignatureSign = KeySignature,
        natural = Natural,
        FinalBarline = Barline_Last,
        BassClef_F = ClefBass,
        RepStartFwd = Barline_Repeat_Forward,
        fermata = Fermata,
        DoublebarLine = Barline_Double,
        RepeatBarLine_Start = Barline_Repeat_Forward,
        SlurFromThis = Slur,
        Clef_G = ClefTreble,
        Clef_F = ClefBass,
        Barline_Final = Barline_Last,
        Alto_Clef = ClefAlto,
        Last = Barline_Last,
        RepeatBackAndForward = Barline_Repeat_BackAndForward,
        RepeatBack = Barline_Repeat_Back,
        RepeatForward = Barline_Repeat_Forward,
        Double = Barline_Double,
        Sharps = Sharp,
        Flats = Flat,
        LEDGER_LINES = LedgerLines,
        NONE = None,
        barline = Barline_Normal,
        PositiveDot = Dot_dur,
        Hairpin_Diminuendo = Decrescendo,
        DotFollowing = Dot_dur,
        flat2 = SharpDouble,
        sharp2 = FlatDouble,
        BarlineRepeatEnd = Barline_Repeat_Back,
        MultimeasureRest_aBar = MultiMeasuredRest,
        Symbol_DotDuration = Dot_dur,
        TIME_SIGNATURE = TimeSig,
        KEY_SIGNATURE = KeySignature,
        TimeSigSign = TimeSig,
        BARLINE_NORMAL = Barline_Normal,
        // The names Mark's rules (CopyRule, arrange priority, direction and line) use for the
        // members above, one name each; e.g. the fourteen clefs sit on lines 5 (alto, neutral, TAB),
        // 3 (bass) and 7 (treble), a key signature before beat 1 at 0.2, Coda before beat 1 is CodaB4Beat1.
        Shifter_Jump = None,
        Augmentation_Dot = Dot_dur,
        Accidental_DoubleFlat = Tie,
        VerticalLine = Slur,
        Accidental_Flat = Barline_Normal,
        Accidental_Natural = Barline_Last,
        Accidental_Quarter = Barline_Repeat_BackAndForward,
        Accidental_Sharp = Barline_Repeat_Back,
        Accidental_MirroredFlat = Barline_Repeat_Forward,
        Accidental_MirroredFlat_Frenchified = Barline_Double,
        Accidental_SharpSharp = Barline_Double_Striped,
        Accidental_QuarterToneFlatLow = Barline_Striped,
        BarLine_Standard = LedgerLines,
        Mark0 = ClefAlto,
        ScaleOffA = ClefBass,
        ScaleOffAHigh2 = ClefBass8H,
        ScaleOffALow2 = ClefBass8L,
        ScaleOffBLow = ClefBass15H,
        ScaleOffGLow3 = ClefBass15L,
        Fermata_Dot = ClefNeutral1,
        Semicolon = ClefNeutral2,
        WIGGLY_GLISS = ClefTAB,
        AttackPlateau7_ = ClefTreble,
        AttackPlateau6_ = ClefTreble8H,
        AttackPlateau5_ = ClefTreble8L,
        AttackPlateau4_ = ClefTreble15H,
        AttackPlateau3_ = ClefTreble15L,
        Arpeggiate = Accent,
        Arpeggiate_Down = AntiAccent,
        Bend_QuarterTone = Staccato,
        Bend_Half = Staccatissimo,
        BendAndRelease = MarcatoStrong,
        Bend_Whole = Tenuto,
        Bend_ThreeQuarterTone = SnapPizzicato,
        CrescendoBegin_ = Crescendo,
        DecrescendoBegin_ = Decrescendo,
        StopLetRing = None_Spacer,
        CrescendoArrowheadEnd_ = GhostBracketsL,
        DecrescendoArrowheadEnd_ = GhostBracketsR,
        CrescendoArrowEnd_Noarrowhead = GhostBrackets_Square_L,
        DecrescendoArrowEnd_Noarrowhead = GhostBrackets_Square_R,
        Pedal = BreathMark,
        Pedal_Release = Caesura,
        TrillOn = StickingR,
        Shifter_UpUp8 = RimShot,
        Shifter_DownDown8 = CrossStick,
        Shifter_Up8 = Square,
        Shifter_Down8 = Square_Small,
        Shifter_UpDown8 = PedalDown,
        Shifter_UpDown8_BlackDashed = PedalUp,
        Label_DalSegno = BowUpward,
        Label_DalSegnoFine = BowDownward,
        Shifter_UpUp8_Dashed = Sharp,
        Shifter_DownDown8_Dashed = SharpDouble,
        Shifter_UpDown8_RetainPitchClass = Flat,
        Shifter_UpDown8_IndigoDashed = FlatDouble,
        Shifter_DownUp8 = Natural,
        Pedal_ClearedByEnd = KeySignature,
        PullOff = MordentUpper,
        HammerON = MordentLower,
        Slide = Gruppetto,
        HideFromWeb = Volta_Standard,
        ShowOnWeb = Volta_OpenEnded,
        Label_ToCoda = TupBracketTop,
        Label_Coda = TupBracketBottom,
        Label_DaCapoFine = TupText_Top,
        Label_PlayFromCoda = TupText_Bottom,
        WIGGLY_GLISS_UP = RepeatBar,
        WIGGLY_GLISS_DOWN = Repeat2Bars,
        DS_AlCodaOpt = MultiMeasuredRest,
        Label_PlayOptional = Coda,
        Label_FineOptional = CodaB4Beat1,
        Label_PlayOnceOnly = Segno,
        ScaleOffDLow = DoNotDropLine,
        ScaleOffDHigh = DropLine,
        LegatoBowSlur = MIDI,
        // Names other files use for the members above, read from their uses: voltas (Section.RefreshVoltas,
        // Voice.GenerateRangingMark, Add Volta), drum clef and key, the key signature's clef families,
        // tuplet sweeps, the marks each control draws, drum marks (DrumMap) and the voice's arrange list.
        VoltaBrack = Volta_Standard,
        VoltaBrackSnip = Volta_OpenEnded,
        Volta = Volta_Standard,
        VoltaStart = Volta_Standard,
        VoltaEnd = Volta_Standard,
        Volta_ENDING = Volta_Standard,
        VOLTA = Volta_Standard,
        RepEndFwd = Volta_Standard,
        DCAlFine = Volta_Standard,
        RepeatBarAlternate = Volta_Standard,
        RepeatBracket = Volta_OpenEnded,
        BarlineEnd_Volta = Barline_Repeat_Back,
        BarlineDottedDouble = Barline_Double_Striped,
        BarLine_Leading = Barline_Normal,
        DoublebarLine_Leading = Barline_Double,
        DotsLeft = Barline_Repeat_Back,
        Plainsymbol = None,
        Unknown = Natural,
        Clef_DrumStave = ClefNeutral1,
        ClefKey = ClefNeutral1,
        Clef_Tenor = ClefAlto,
        Clef = ClefTreble,
        TrebleClefSign = ClefTreble,
        BassClef18LSign = ClefBass,
        BassClef17LSign = ClefBass8H,
        BassClef19LSign = ClefBass8L,
        BassClef20LSign = ClefBass15H,
        BassClef21LSign = ClefBass15L,
        AltoClef22LSign = ClefAlto,
        TenorClef23LSign = ClefAlto,
        AltoClef21LSign = ClefAlto,
        TenorClef24LSign = ClefAlto,
        TenorClef26LSign = ClefAlto,
        AltoClef24LSign = ClefAlto,
        AltoClef23LSign = ClefAlto,
        TenorClef28LSign = ClefAlto,
        ToCoda = Coda,
        Cres_aLine = Crescendo,
        Trill = Crescendo,
        _8va = Crescendo,
        LineArrow = Crescendo,
        DimLineArrow = Decrescendo,
        SLUR_START_furhterInfo_BRACKET = Slur,
        SLUR_START_furhterInfo_LINE = Crescendo,
        DIM_START = Decrescendo,
        SlurBracket = Slur,
        SwellHairpin = Slur,
        Phrase = Slur,
        LedgerLine_Below = LedgerLines,
        Slash = HiHatOpen,
        Accent3 = CrossStick,
        Accent4 = Square,
        Accent5 = Square_Small,
        FortePlus = Accent,
        FortissimoPlus = MarcatoStrong,
        TrillBarAbove = StickingL,
        TrillBarBelow = StickingR,
        CircledX = HiHatHalfOpen,
        MordentDouble = HiHatOpen,
        MordentDoubleInverted = AntiAccent,
        TurnInverted = SnapPizzicato,
        Plus = HiHatClose,
        StaccatoWedge = Staccatissimo,
        StaccatoStrokePlusLigBelow = Staccato,
        StaccatoStrokePlusLigAbove = Tenuto,
        BeginOfTuplSweep_Above = TupBracketTop,
        BeginOfTuplSweep_Below = TupBracketBottom,
        InvertTuplSweep_Above = TupText_Top,
        InvertTuplSweep_Below = TupText_Bottom,
        DSCoda = TupBracketTop,
        Tuplet = TupBracketBottom,
        RepeatBarMark = Repeat2Bars,
        GuitString = None,
        TUPLET_STARTTEXT = TupText_Top,
        TUPLET_ENDTEXT = TupText_Bottom,
        TimeSigChange = TimeSig,
        DropStaveFromBar = DropLine,
        BarlineConnectPrev = DoNotDropLine,
        DFine = MultiMeasuredRest,
        EndOfMultiMeasureRestSign = Repeat2Bars,
        Spacer1 = None_Spacer,
        TextmarkSpacer = None_Spacer,
        Percussion_heel_accident = None_Spacer,
        b_drum_notesize = Tie,
        f_above_and_below_chording_line = Slur,
        b_bcVerticalNormalSpaced = Crescendo,
        b_trill = Decrescendo,
        b_trMordentUp = Volta_Standard,
        b_trMordentDown = Volta_OpenEnded,
        b_mordentDown = TupBracketTop,
        b_mordentUp = TupBracketBottom,
        f_piano_pedal_change_Pedal = TupText_Top,
        b_bcVerticalCloseNoInterveningSpaces = TupText_Bottom,
        b_brithFlat = None_Spacer,
        b_brithSharp = MultiMeasuredRest,
        c_bracket = TimeSig,
        b_SplLayoutDupl_area_leadin = LedgerLines,
        b_SplLayoutDupl_clef_leadin = KeySignature,
        b_topAlignedNaturalSwell = Repeat2Bars,
        b_topAlignedCrescendoAndDecrescendo = None,
        TextMarkDash = LyricalDash,
        Percussion_toe_accident = LyricalDash,
        MMRB = LyricalDash,
        // The marks Add Mark makes (AddStandAloneMark: tempo as MIDI data, pause, breath, pedal, line
        // drop, repeat bar), hairpins and lyric dashes.
        MetronomeMarking = MIDI,
        FermataTempoChange = Caesura,
        Fine = BreathMark,
        Comment = PedalDown,
        TempoText = PedalUp,
        DaCapo = DoNotDropLine,
        DALFines = RepeatBar,
        EndOfSystem = DropLine,
        _7_Dynamic_ppm = Crescendo,
        Dynamic = LyricalDash,
        // The document outline leaves these out, as its other copy does the vertical lines.
        upSBow = VerticalLine
    }

    public enum NoteDisplacement : byte
    {
        Unmoved = 0,
        Displaced = 1,
        DisplacedBack = 2,
        // Other spellings of members above; each takes that member's value.
        None = Unmoved,
        Forwards = Displaced,
        Both = DisplacedBack
    }

    /// <summary>
    /// NonLastPages | LastPage = 3 covers every page.
    /// </summary>
    [Flags]
    public enum PageType_Alt : byte
    {
        None = 0x0,
        NonLastPages = 0x1,
        LastPage = 0x2,
        // The settings' default for stretching rows: every page.
        Tall = NonLastPages | LastPage
    }

    public enum QuantiseMethod
    {
        None,
        Shorten,
        Round,
        // The note and rest generators' names: a length that does not split fails (None), is
        // rounded to the nearest legal lengths (Round), or its remainder is dropped (Shorten).
        Undefined = None,
        Fail = None,
        Approximate = Round,
        WhenAdded = Round,
        Drop = Shorten
    }

    public enum RepositionTemplateTitles : byte
    {
        MarginEdge = 0,
        PageEdge = 1,
        DontReposition = 2,
        // Other spellings of members above; each takes that member's value.
        DoNotReposition = DontReposition,
        WithinPageMargins = MarginEdge
    }

    /// <summary>
    /// A value may combine lists, for example Static | Dynamic = 3. None is 0.
    /// </summary>
    [Flags]
    public enum SafeActionList : byte
    {
        None = 0x0,
        Static = 0x1,
        Dynamic = 0x2,
        LastMinute = 0x4,
        // Other spellings of members above; each takes that member's value.
        RegisteredForEndedNotification_Dynamic = Dynamic,
        RegisteredForEndedNotification_LastMinuteEntries = LastMinute,
        RegisteredForNotification_Static = Static
    }

    public enum SafeActionTasks : byte
    {
        RefreshLeftBarline = 0,
        SetRightBarlineBasedOnKS = 1,
        GNNumbers_Refresh = 2,
        RefreshInvisibleStuffForDrumKey = 3,
        UpdateSectionUI = 4,
        Perform_BarOnlyUpdate = 5,
        // Other spellings of members above; each takes that member's value.
        UpdateLeftBarline = RefreshLeftBarline,
        UpdateRightBarline = SetRightBarlineBasedOnKS,
        UpdateGrace_Order = GNNumbers_Refresh,
        UpdateDrumkeyVisibilityTriggersOnBarCompleted = RefreshInvisibleStuffForDrumKey,
        RefreshInvisibleBarlinesForDrumKey = RefreshInvisibleStuffForDrumKey
    }

    /// <summary>
    /// NoneInProgress is 0, so an unassigned field of this type reads as NoneInProgress.
    /// </summary>
    public enum SafeActionType
    {
        NoneInProgress,
        InitialLoad,
        Unspecified,
        InternalOnly,
        StartMidiInput,
        Settings_Change_Metronome,
        Settings_Change_Publish,
        Settings_Change_Voice,
        Settings_Change_VoiceGroup,
        Settings_Change_Vol,
        Settings_Change_Doc,
        Settings_Change_Simple,
        Settings_Change_Control,
        SimplifyTies,
        Cut,
        Copy,
        Paste,
        LoadFileCallback,
        Tie_AddOrRemove,
        Slur_AddOrRemove,
        Slur_OffsetLeftOrRight,
        TieOrSlurAboveOrBelow,
        IncludeInScoreChange,
        TieOrslur_Generate,
        SimpleMark_AddOrRemove,
        Volta_Add,
        Barline_Change,
        Roll_AddOrRemove,
        Textmark_Add,
        Textmark_SetText,
        Textmark_SetText_End,
        SlurBracketOrCres_Add,
        Fermata_Add,
        StandaloneMark_Add,
        Clef_Add,
        KeySig_Add,
        Delete_Mass,
        Delete_MusObj,
        Delete_Voice,
        Delete_Stave,
        Delete_Bar,
        ClearBar,
        Zoom,
        AddRest,
        AddNote,
        AddNotes,
        AddBars,
        AddVoice,
        AddStave,
        AddStave_Piano,
        RenameReorderStaves,
        BraceStave,
        UpOrDown_Start,
        UpOrDown_Drag,
        UpOrDown_End,
        Tuplet_ChangeTuplet,
        Tuplet_ChangeTupletToDefault,
        Tuplet_Bisect,
        Tuplet_SplitInto,
        Tuplet_ForceSplit,
        Tuplet_ForceBeam,
        AddGraceNote,
        StemDir,
        ChangeSymbol,
        ChangeTS,
        Midi_Entry_MsgIn,
        Midi_Import_FromFile,
        Midi_Import_FromRec,
        Import_MusicXML,
        Midi_CalibrateInput,
        Midi_Playback_StartSpecialMode,
        Midi_Playback_StopSpecialMode,
        Midi_Export_Loop,
        Midi_Playback_PlayLoop,
        Midi_EndInput,
        SetDocument,
        SetDocument_FromNDW,
        SetDocument_Empty,
        Document_CopyBlank,
        Document_AddCoda,
        Document_DeleteSection,
        Document_SetSection,
        Document_RenameAndReshuffleSections,
        Document_AddSection,
        Document_Import,
        ClearToolTip,
        BeatPicking_NoDocChange,
        Mouse_ChangeGuide,
        AddRangingMark,
        Ignorable,
        Undo,
        Redo,
        Stave_ChangeMusicianName,
        Voice_ChangeVoiceName,
        SelectingAutoItems,
        RefreshBarNumbering,
        ImportTemplate,
        Publish,
        Shutdown,
        SplitStave,
        EditMidiMarkData,
        EditPauseDuration,
        DestructiveChanges,
        AdjustBarLength,
        Creation,
        Normal,
        AllOptions_SettingsChange,
        XML_PostDeserialisationCleaning,
        SectionDeleteViaControl,
        ChangeNote2Yield,
        MakeUndoable,
        Document,
        UserAction,
        Default,
        NoteheadChanged,
        EditNotes,
        AutomatedSafeAction,
        SetTimeSignature,
        NOTE_ModifyBeamingRule,
        Busy_No_Undo,
        NewSection,
        SectionChangeViaControl,
        BarTimeSignature,
        Helper_AutoUndo,
        GenericMUmake_SA32,
        RemoveBars,
        AddMarkEvent,
        MusicianEditor_AddVoice,
        StaveNameTextBoxUndoWrapper,
        MusicianEditor_Delete,
        RollStemChanged,
        PublishSettings,
        MoveVisualRepDown_End,
        SetVoice,
        VoiceSetting,
        OtherUIEvent_Undoable,
        AddAuto_AddRest,
        AddAuto_AddTextMark_Auto,
        GenerateSection,
        Type2_NoRedraw,
        ApplySpecialOptions,
        InsertVoolumeMarkings,
        NotSet,
        GenNonDataEvent_Start,
        GenNonDataEventContinuing,
        SafeActionType_ChangeClef,
        ChangeBarNumbering,
        EDIT_EditMidiData,
        Misc_LineChanged,
        Misc_SupressUndo,
        Add_Mark,
        Add_TextMark,
        Add_UpdateUndo,
        Add_QuanitizeUndo,
        Add_NoteFromEmpty,
        NotifyObjectAdded,
        LineZeroInvalidation,
        SetBarToDefaultSplitting,
        NOTE_ModifyTupletTypeOneBarOnly,
        NOTE_ModifyForceSplit,
        SimpleReDraw_Level2,
        UndoableAction_DefaultRetainLock,
        SetSig_KeySig_Clef,
        SetFermata,
        Mouse_MoveOver,
        AddRemMark,
        NewDocumentDoNotAddToUndo,
        AddCrescDim,
        Automation_ToMusician_AddedSlurred,
        Automation_ToMusician_AddedTextMark,
        Automation_ToMusician_ChangedBarline,
        BarlineStuffAndSpacing,
        SingularActionOrFinalInSeries,
        StartPlaybackModeSA_SafeAction,
        CancelPlaybackModeSA_SafeAction,
        RemoveBarSA_SafeAction,
        NoActivityIndependent,
        TupForceSplitChanged,
        TupSplitChanged,
        TupLevelBisect,
        SetSymbolFromNoteModifyingPanel,
        Stem,
        TupletChoice,
        MoveVisualRepDown,
        ChangeLine,
        DeleteMusicItemUpdateDR,
        ToggleMarkOnNote,
        DuringUI_FiringEvent_Undoable,
        AddAuto_AddNote,
        AddAuto_AddMultipleInput,
        AllOptions_AddClef,
        AllOptions_AddKeySig,
        AllOptions_AddMark_All,
        AllOptions_ImposeSymbols,
        AllOptions_Articulation,
        AddManual_ApplyMark,
        AllOptions_AddRoll,
        AllOptions_PublishLock,
        AllOptions_Cut,
        FlagAsUnsafe,
        EditMarkings,
        RecalculateAOIs,
        FinalStaticUpdate,
        InitialStaticUpdate,
        VeryInitialStaticUpdate,
        MoveUpDown,
        NoGraphicalUpdate,
        UpdateVisualsOnly,
        change_Safe_Type,
        change_RE_or_PC_no,
        ChangeData_Text,
        MISCELLANEOUS_02,
        AddManual_AddTiesSlurs,
        AddManual_AddSlurs,
        AddBarSA_SafeAction,
        InvalidateExtents,
        FrontEnd_UnloadSectionInPreparation,
        FrontEnd_LoadDefaultSectionInAfterMaths,
        FrontEnd_ZoomChanged,
        AddMusician,
        BarRefreshEvts,
        preMultiUpdateOperation,
        // Other spellings of members above; each takes that member's value.
        StemDirection = StemDir,
        AddCoda = Document_AddCoda,
        AddGrace = AddGraceNote,
        DeleteVoice = Delete_Voice,
        Unknown = Unspecified,
        MassDelete = Delete_Mass,
        TUPLET_bisect = Tuplet_Bisect
    }

    public enum SectionType : byte
    {
        Music,
        DrumKey,
        HdAndFt,
        Opera,
        // Other spellings of members above; each takes that member's value.
        Normal = Music,
        DRDrumsLayout = DrumKey,
        Musica = Music,
        Key = DrumKey,
        Notation = Music,
        Percussion = DrumKey
    }

    public enum Side : byte
    {
        Left = 0,
        Right = 1,
        Bottom = 2,
        Top = 3,
        // Other spellings of members above; each takes that member's value.
        L = Left,
        R = Right,
        Btm = Bottom,
        LEFT = Left,
        RIGHT = Right
    }

    /// <summary>
    /// OneGroup has no counterpart in ConnectBarlineOption, and IndividualStaves shares bit 0x1
    /// with that enum's AllStaves.
    /// </summary>
    [Flags]
    public enum StaveGroup : byte
    {
        None = 0x0,
        IndividualStaves = 0x1,
        CurlyBraces = 0x2,
        SquareBrackets = 0x4,
        OneGroup = 0x8,
        // Other spellings of members above; each takes that member's value.
        All = IndividualStaves,
        Curly = CurlyBraces,
        Brace = SquareBrackets,
        TopOnly = OneGroup,
        NoneSpecial = None
    }

    /// <summary>
    /// All = -1 sets every bit of the short, so it contains Normal, Drum and any bit added later.
    /// </summary>
    [Flags]
    public enum StaveType : short
    {
        None = 0,
        Normal = 1 << 0,
        Drum = 1 << 1,
        All = -1,
        // Other spellings of members above; each takes that member's value.
        TrebleOrBass = Normal,
        Pitched = Normal,
        Single = Normal
    }

    public enum StemDirection : byte
    {
        Up = 0,
        Down = 1,
        // Other spellings of members above; each takes that member's value. A direction the code
        // leaves open (None, DontCare, Auto) is read as up, as ToAutoArrangeDirection and the
        // guide-note limits read every direction but Down.
        None = Up,
        DontCare = Up,
        Auto = Up,
        StemDirUp = Up,
        up = Up,
        UP = Up
    }

    public enum Strictness
    {
        None,
        Loose,
        Strict,
        // Other spellings of members above; each takes that member's value.
        Ignore = None,
        Lax = Loose,
        // The tie tests' names: a tie that need not be technical, external ties and accidental
        // carrying skip the same-beat checks but keep the pitch (Loose); the rest test a
        // technical tie (Strict).
        NeedNotBeTechnicallyTie = Loose,
        External = Loose,
        ignoreExistingAccidental = Loose,
        LegalToGenerate = Strict,
        MustBeTechnicallyTiedDirectly = Strict,
        IsTechnicalTie = Strict
    }

    /// <summary>
    /// Noteheads come in threes (o, o_2, o_1), followed by rests from Rest1 to Rest32. None is 0.
    /// </summary>
    public enum Symbol
    {
        None,
        o,
        o_2,
        o_1,
        x,
        x_2,
        x_1,
        triangle,
        triangle_2,
        triangle_1,
        Rest1,
        Rest2,
        Rest4,
        Rest8,
        Rest16,
        Rest32,
        // Other names the code uses for the members above; each takes that member's value.
        // Noteheads and rests by their length (as Symbol2MaxAllowedDuration and
        // Voice.NoteDurationIsIllegal list them), the drum noteheads, and the note-panel buttons.
        WholeNote = o_1,
        HalfNote = o_2,
        Rest = Rest32,
        NoteOrChordOrRest = o,
        Quaver = Rest16,
        NoteBeamedQuaver = o,
        RestQuaver = x,
        NoteGraceQuaver = triangle,
        Crotchet = o_1,
        NoteBeamedCrotchet = x_1,
        RestCrotchet = triangle_1,
        Minim = o_2,
        NoteBeamedMinim = x_2,
        RestMinim = triangle_2,
        Semibreve = Rest1,
        Breve = Rest2,
        Semiquaver = Rest16,
        RestSemiquaver = Rest32,
        RestSemibreve = Rest8,
        Circle = o,
        X = x,
        Plus = triangle,
        Sustain2 = Rest8,
        Sustain1 = Rest16,
        Sustain0 = Rest32,
        BreveRest = Rest4,
        Eighth_Note_Empty_noDot_noStem = None,
        NoteheadRound = o,
        NoteheadX = x,
        NoteheadTriangle = triangle,
        NoteheadWhole = o_1,
        NoteheadHalf = o_2,
        AllBreve = o_1,
        CrotchetRest = x_1,
        NoteCrotchet = triangle_1,
        SemiBreveRest = o_2,
        NoteMinim = x_2,
        MinimRest = triangle_2,
        Semi_Breve = Rest1,
        SemiQuaver = Rest32,
        Semi_BreveRest = Rest4,
        Long_Rest = Rest8,
        Brevis = Rest2,
        Rest_Breve = Rest1,
        Rest_Long = Rest2,
        rest_whole = Rest1,
        rest_half = Rest2,
        none = None
    }

    public enum SymbolFamily
    {
        Round,
        X,
        Percussion,
        Rest
    }

    public enum TailConnectedLineState : byte
    {
        Invisible = 0,
        Connect = 1,
        PartialR2L = 2,
        PartialL2R = 3,
        // Other spellings of members above; each takes that member's value.
        None = Invisible,
        // The tail control and the tail's duration rule name the lines by where they reach: the
        // whole way (both stems), or only the left or only the right stem.
        UniConnLine = Connect,
        NonCapped = Connect,
        StraightConnLine = PartialL2R,
        Joiner = PartialL2R,
        StraightHookLine = PartialR2L,
        Splitter = PartialR2L
    }

    public delegate void AOIRecalc_EventHandler(EventArgs_AOIsNeedRecalculating e);

    /// <summary>
    /// T_ tails other than T_Connected are 100 plus the denominator: T_None = 100, T_Eighth = 108,
    /// T_Sixteenth = 0x74 = 116, T_ThirtySecond = 0x84 = 132. Roll values reuse the plain
    /// denominators 8, 16 and 32.
    /// </summary>
    public enum TailType
    {
        T_Connected = 0,
        T_None = 100,
        T_Eighth = 108,
        T_Sixteenth = 0x74,
        T_ThirtySecond = 0x84,
        Roll_Eighth = 8,     // Don't change these values. extra != actual place
        Roll_Sixteenth = 16, // Don't change these values. extra != actual place
        Roll_ThirtySecond = 32, // Don't change these values. extra != actual place
        Roll_Buzz = 200, // Don't change these values. extra != actual place
        Roll_None = 1,      // Don't change these values. extra != actual place
        FlamStrike = 2,      // Don't change these values. extra != actual place
        // Other spellings of members above; each takes that member's value.
        Buzz = Roll_Buzz,
        None = T_None,
        none = T_None,
        AutoConnection = T_Connected,
        NoConnection = T_None,
        Flam = FlamStrike,
        Eighth = T_Eighth,
        Sixteenth = T_Sixteenth,
        ThirtySecond = T_ThirtySecond,
        T_none = Roll_None,
        T_connected = T_Connected,
        T_flam_beam = FlamStrike,
        T_roll_T_8th = Roll_Eighth,
        T_roll_T_16th = Roll_Sixteenth,
        T_roll_T_32nd = Roll_ThirtySecond,
        T_eighth = T_Eighth,
        T_sixteenth = T_Sixteenth,
        T_thirtysecond = T_ThirtySecond,
        // The tail kinds the tail rules (Tail, VR_Tail, Stem) name: no tail on a crotchet or longer,
        // the buzz and no-stroke rolls, and the kinds the stem and arranger look for.
        T_notWH = T_None,
        T_packed = Roll_Buzz,
        ConnectionOnlyDueToFlam = Roll_Buzz,
        ConnectionOnlyDueToRoll = Roll_None,
        Undefined = Roll_None,
        Normal = Roll_None,
        Nothing = T_None,
        On32CancellationState = T_Connected,
        Clipping32LevelsState = T_ThirtySecond,
        Left = T_Connected,
        Roll = Roll_Eighth,
        FalgOrTail = T_Eighth,
        BeamContinuation = T_Connected,
        BeamStart = T_Connected,
        upAndDown = T_Eighth,
        diag8ths_Down = T_Eighth
    }

    /// <summary>
    /// Above and Below have the same values, 1 and 2, as in AboveBelowNoRestriction.
    /// </summary>
    public enum AboveBelowAuto : byte
    {
        Auto = 0,
        Above = 1,
        Below = 2,
        // Other spellings of members above; each takes that member's value.
        PreferAbove = Above,
        PreferBelow = Below
    }

    public enum AboveBelowNoRestriction : byte
    {
        NoRestriction = 0,
        Above = 1,
        Below = 2
    }

    public enum TextMarkType : byte
    {
        Free = 0,
        Offsetting = 1,
        Volta = 2,
        Free_Centred = 3,
        Lyrical = 4,
        // Other spellings of members above; each takes that member's value.
        Normal = Free,
        VoltaBracket = Volta,
        LyricExtensionText = Lyrical,
        general = Free,
        TEXT = Free,
        NormalText = Free,
        FreeText = Free,
        Text = Free,
        Lyrics = Lyrical,
        // The text mark rules (TextMark, Arranger_Control) name the five kinds by their arrange
        // priority: volta text highest, multi-bar-rest numbers centred, lyrics with their spacers,
        // and the offsetting texts beside ranging marks.
        Circled = Offsetting,
        TrillLine = Volta,
        blank = Offsetting,
        smartTempo = Lyrical,
        multiMeasureRest = Free_Centred,
        Right = Offsetting,
        Tie_Text = Offsetting,
        Tuplet_TextNumber = Free_Centred,
        VerticalLine = Lyrical
    }

    public enum TMAttribute : byte
    {
        None = 0,
        IsBarNumber = 0b1,
        // Other spellings of members above; each takes that member's value.
        AutoBarNumber = IsBarNumber,
        // The names the text controls and rules use for the bar-number attribute: the automatic
        // bar number is generated (not hit-testable), counts as bar number text and is not
        // deletable.
        ChordText_Autogen = IsBarNumber,
        Voltas = IsBarNumber,
        forceThisTextAsBarNumber = IsBarNumber
    }

    /// <summary>
    /// Legal is zero, the absence of both problem bits, and Other | ClefOrKeySigMove = 3 reports
    /// both at once.
    /// </summary>
    [Flags]
    public enum TupletChangeLegality
    {
        Legal = 0b0,
        Other = 0b1,
        ClefOrKeySigMove = 0b10,
        // Other spellings of members above; each takes that member's value.
        Success = Legal,
        error_containsClefsEtcAndCouldntRebaseTuplets = ClefOrKeySigMove,
        legal = Legal,
        timingChangeKeySigErr = ClefOrKeySigMove,
        timingChangeAccelsErr = Other
    }

    /// <summary>
    /// Values 0 to 4 run Bar, Voice, Musician, Section, Document. The remaining levels sit apart
    /// from 100 upward, with 0x65 = 101, 0x66 = 102 and 0x67 = 103.
    /// </summary>
    public enum UndoLevel : byte
    {
        Bar = 0,
        Voice = 1,
        Musician = 2,
        Section = 3,
        Document = 4,
        NotUndoable = 100,
        SectionSwitched = 0x65,
        DocSettings_DontAffectDocContents = 0x66,
        ControlSettings = 0x67,
        // Other names the code uses for the levels above; each takes that level's value.
        vVoice = Bar,
        notUndoable = NotUndoable,
        vDocument = Document,
        FollowSafeActions = Bar,
        vControlSettings = ControlSettings,
        Original = Bar,
        NoUndo = NotUndoable,
        vMuso = Voice,
        LocationDoc_Sect = Bar,
        vSection = Section,
        vMuso2 = Musician,
        vUserPrefSwitch = SectionSwitched,
        vDocSettings = DocSettings_DontAffectDocContents,
        Default = Bar,
        NoteAttsEdited = Bar,
        Undo5 = Bar,
        Unlimited = Bar,
        None = NotUndoable,
        FullUndo = Bar,
        Normal = Bar,
        Zero = Bar,
        NonRegisteredSafeAction = NotUndoable,
        UndoNothing = NotUndoable,
        _100 = NotUndoable,
        L100 = NotUndoable,
        LocalProgress_Start = Bar,
        SilentLittleHelpers = Bar,
        LocationDoc_Line = Voice,
        Hugest = Document,
        RecalcRelatedObjs = NotUndoable,
        Hundred = NotUndoable,
        One = Voice,
        PerSection = Section,
        NoteLevel = Voice,
        BarLevel = Bar,
        NoUndoStateCreateOrAdd = NotUndoable,
        NonAOIPostmodification = Bar,
        _0_DontCreateUndoUnit = Bar,
        L0 = Bar,
        ExecuteRedoLevel_Level1 = NotUndoable,
        ManualUndo_NothingToDo = NotUndoable,
        LocalProgress_End_IfPrevNotEqualNowItem = NotUndoable,
        DoNotAddToUndo = NotUndoable,
        DoNothing = SectionSwitched,
        Musician_CreationOrDeletionOrInterpolation = Musician,
        TopLevel_WholeDocument = Document,
        SelectionChange = NotUndoable,
        IndupSafeAction = Document,
        DeRegister = NotUndoable,
        PerSong = Document,
        MusicianLevel = Musician,
        LocationDoc_Doc = Musician,
        ResultOfAlternativeSmallerActions = Bar,
        no = NotUndoable,
        GlobalList = Bar,
        GlobalSettings = Musician,
        TIEDACCIDENTALDURETC = Document,
        High = Bar,
        c_03_Diff_Doc_Diff_Bar_Contents = Bar,
        EverythingSectionLevel = Section,
        EverythingDocLevel = Document,
        nil = Bar
    }

    public enum UpdateType
    {
        AllDependents,
        NoneRelated,
        AllButAutoAlignAOIs,
        // Other spellings of members above; each takes that member's value.
        NoDependants = NoneRelated,
        All = AllDependents,
        None = NoneRelated,
        Full = AllDependents,
        // The names the update rules use (MusObj: Full, Partial, ConstantOverXAxis; marks: All,
        // mutual only, none) and the updates passed to them: a move that carries its dependants,
        // the mutual marks only (to the host), or this object alone.
        PartialRebeam = NoneRelated,
        ActionFinished = NoneRelated,
        External_Begin_End = NoneRelated,
        Internal = NoneRelated,
        ToHost_ForceMoveChildren = AllDependents,
        ToHost = AllButAutoAlignAOIs,
        UserAlterViewableData_NoFlowChange = NoneRelated,
        All_MutuallyDependant_Only = AllButAutoAlignAOIs,
        UserMeasured = NoneRelated,
        File_IO = AllDependents,
        Visual = NoneRelated,
        Partial = NoneRelated,
        ConstantOverXAxis = AllButAutoAlignAOIs,
        ExitCommit = AllDependents,
        CleanupBITX_Suppress = NoneRelated,
        MarkSymbolXYAbsBITX_Suppress = NoneRelated,
        Stealth = NoneRelated,
        WhileDrag = NoneRelated,
        Final = AllDependents
    }
}
