#region Using Directives

using System;
using System.Windows;
using DRWPF.HighLevel;
using DRWPF.SydeRio;
using DRWPF.WCF;

#if !SILVERLIGHT
#endif
#endregion //Using Directives

namespace DRWPF.ControlLibrary
{
    /// <summary>
    ///   Stores constants that may be used when creating controls
    /// </summary>
    public static class ControlConstants
    {

        public const string MainPageTitle_Pritezo = "Pritezo";
        public const string MainPageTitle_TemplateEditor = "Pritezo Template Editor";

        public static TimeSpan doubleclick_MaxTimeBetweenClicks = TimeSpan.FromMilliseconds(500);

        #region Control Sizes
        public const double ColourBlindBoxStrokeWidth = 100;
        public const double ColourBlineBoxStrokeWidth_NonDU = 7.071f;
        #endregion

        #region Control States

        public const string State_DurationStates_Item_None = "None";
        public const string State_DurationStates_Item_Eighth = "Eighth";
        public const string State_DurationStates_Item_Sixteenth = "Sixteenth";
        public const string State_DurationStates_Item_ThirtySecond = "ThirtySecond";
        public const string AssocTailStates_Item_NotConnectedType = "NotConnType";
        public const string AssocTailStates_Item_IsConnectedType = "ConnType";
        public const string State_ClefSmallState = "SmallSize";

        public const string State_DotDur_Up = "OddLineMoveUp";
        public const string State_DotDur_Down = "OddLineMoveDown";
        #endregion
        public static int KeyPressed_SuppressKeyboardAfterKeyDownFor_MS = 100;

        #region Default Multiplication Values

        public const int minDistBetweenObjsVertically = 6;
        public const int minDistBetweenObjsHorizontally_unrelatedObjects = 6;
        public const int ScaleFactor = 6;
        public const float DesignUnitsFactor = 11.785f;
        public const int NoBarsBackToLook4FreeText_LowCPU = 2;
        public const int NoBarsBackToLook4FreeText_Standard = 4;
        public const int NoBarsFromEndToLook4FreeText_LowCPU = 2;
        public const int NoBarsFromEndToLook4FreeText_Standard = 4;

        #endregion

        #region IsAllowed Settings

        public const int MaxNoStavesForNewDocOrNewSectionWindow = 30;

        #endregion

        #region Mark Related
        public const int ties_NoDivisionsToApproximateY = 4;
        public const int ties_NoDivisionsToApproximateY_MaxMin = ties_NoDivisionsToApproximateY + 1;
        public const int text_NoDroppedLinesMax = 5;
        public const int StaveName_NoDroppedLinesMax = 1;
        public const int StaveName_MaxLengthSettableInControls = 20;
        public const char text_CharacterToScrollThroughNoteheadChars = '#';

        public const string text_DefaultTextForTextMarks = "<Text>";
        public const string text_EmptyTextForVolta = "_";
        public const string text_EmptyTextForVoiceEditor = "__";

        #endregion


        public const double TimeDelayForBusyIndicator = 100;

        public const int MaxNoBarsToAddAtOnce = 24;

        #region FMW objects
        internal const double SnapDistance_Max_FMW = 30 ;
        #endregion

        #region Default Values

        #region ZIndices

        public const Int16 ZIndexChildWindow = Int16.MaxValue;


        public const Int16 ZIndex_AutoDefocusBlocker = ZIndexChildWindow - 10;
        public const Int16 ZIndex_MenuBar = ZIndex_AutoDefocusBlocker - 90;
        public const Int16 ZIndex_MouseToolTip = ZIndex_MenuBar - 100;
        public const Int16 ZIndex_MusicianEditor = 50;
        //
        // FixedMultipleWidth
        // Need object to be somewhat see-able
        // in both states (for easy object location)
        // so increased Zindices as previously they would
        // overlap objects
        public const Int16 ZIndex_FMW_NotDragged = -10;
        public const Int16 ZIndex_FMW_BeingDragged = -5;
        public const Int16 ZIndex_FMW_Popup = 0;


        public const Int16 ZIndex_StaffLines = Int16.MinValue + 1;

        // This is the height of the container which contains the barlines
        // and other musical symbols + font - which... has guide notes. 
        public const Int16 ZIndex_BarControl_LargestValue = 500;
        public const Int16 ZIndex_GuideNotes = -1;

        public const Int16 ZIndex_LedgerLines = -100;
        #endregion
        #endregion

        #region template stuff

        public const string TemplateIconURIPrefix = "T_I_ID";



        #endregion

        //
        // this is measured by arrow keypresses. Some objects manage
        // multiple arrow types (like key child windows)
        internal const double AmountMoveOnKeyPress_Small_Pix = 1;
        internal const double AmountMoveOnKeyPress_Large_Pix = 20;
    }
}
