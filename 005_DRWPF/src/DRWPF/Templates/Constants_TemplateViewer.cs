/*
 * Holds compile-time constants for the template viewer: fallback values named XML_Unstated_ for
 * layout and settings fields, a default template name, and the text of prompts, errors and
 * warnings. Const values are copied into each place that uses them at compile time, so the public
 * ones reach other assemblies only when those assemblies are rebuilt.
 */
using System.Windows;

namespace DRWPF.Templates {
    public static class Constants_TemplateViewer {
        public const string InitialKey_TemplateParameter = "Template";

        #region CONST labels for XML (static classification variables)

        /// <summary>
        /// Msg_TitleMatchesDefault is built from this by constant concatenation, giving "Template
        /// title is New Template", so renaming here changes that message too.
        /// </summary>
        internal const string DefTemplateName = "New Template";

        /// <summary>
        /// The default of an enum is its zero value, so this is whichever Template_PageType member
        /// equals 0, or a plain 0 if no member does.
        /// </summary>
        internal const Template_PageType
            XML_Unstated_Template_PageType = default(Template_PageType);
        /// <summary>
        /// The gap between rows in the same section, 38, is twice the sub-row and text-margin gap
        /// of 19, while rows in different sections get 100; all four page margins start at zero.
        /// </summary>
        internal const int
            XML_Unstated_CanvasSize_Height = 1000,
            XML_Unstated_CanvasSize_Width = 1000,
            XML_Unstated_MarginL = 0,
            XML_Unstated_MarginR = 0,
            XML_Unstated_MarginT = 0,
            XML_Unstated_MarginB = 0,
            XML_Unstated_MarginT_FromText = 19,
            XML_Unstated_MarginB_FromText = 19,
            XML_Unstated_SpaceBetweenSubRows = 19,
            XML_Unstated_SpaceBetweenRows_sameSection = 38, /* BTWN. STAVES */
            XML_Unstated_SpaceBetweenRows_diffSection = 100;
        internal const bool
            XML_Unstated_MusicOnPage = true;
        internal const int
            XML_Unstated_DPI = 96;
        internal const bool
            XML_Unstated_SectionStartsOnNewPage = false;
        internal const string
            XML_Unstated_MusicCode = "",
            XML_Unstated_MusicianName = "",
            XML_Unstated_Settings_defDirectory_Save = @"C:\";
        internal const bool
            XML_Unstated_Settings_defTuplets_ForceSplit = true,
            XML_Unstated_Settings_forceRestsToFallOnTheStave = true,
            XML_Unstated_Settings_Preprocessor_autoFixHumanErrors = true,
            XML_Unstated_Settings_Preprocessor_autoFix_showChangesWhenDrawing = false,
            XML_Unstated_Settings_AllowInstrumentsDefinedInTheBodyToOvrrideDefStemDir = true,
            XML_Unstated_Settings_StretchBarWidths = true,
            XML_Unstated_Settings_Preprocessor_shortcuts_AutoProcessB4Drawing = true,
            XML_Unstated_Settings_CopyRepeatMarksAcrossToOtherVoices = true,
            XML_Unstated_Settings_DisplayNewTSWhenChangingInstrumentsWhichChangeFrom22To44AndCtoCutCommon = false;
        /// <summary>
        /// A regular string, so the doubled backslash yields a single backslash in a relative path;
        /// the time signature is kept as text, not as numbers.
        /// </summary>
        internal const string
            XML_Unstated_Settings_template_DefaultFileLocation = "Layouts\\default.xml",
            XML_Unstated_Settings_defTimeSignature = "4/4";
        #endregion CONST labels for XML (static classification variables)

        #region Output message dialog messages

        internal const string
            Msg_ConfirmAddPage = "Add page to this template?",
            Msg_DeletePage = "Delete page?";
        public const string
            Msg_SaveBeforeNew = "Save this template?";
        /// <summary>
        /// This one declaration runs past the endregion marker, which is only a preprocessor
        /// directive, so the validation messages below are internal strings too; Msg_PageTooThin
        /// and Msg_PageTooShort each hold a {0} format item and need one argument when formatted.
        /// </summary>
        internal const string
            Msg_ErrorsExist = "Please fix the following before saving:",
            Msg_WarningsExist_Top = "Warning:",
            Msg_WarningsExist_Bottom = "Do you still wish to save?",

        #endregion Output message dialog messages

            Msg_NoPagesHaveMusic = "At least one page must allow music on it",
            Msg_NoTitleSpecified = "Template must have a title",
            Msg_TitleMatchesDefault = "Template title is " + DefTemplateName,
            Msg_PageItemLacksHash = "'Page' fields' default-text must contain a '#' (to indicate the page number)",
            Msg_PageTooThin = "One or more pages are very thin. We recommend allowing a music-area width of at least {0}px for this template",
            Msg_PageTooShort = "One or more pages are very short. We recommend allowing a music-area height of at least {0}px per stave for this template",
            Msg_NotEnoughMarginFromText = "One or more pages have little or no margin between titles and music. At least 5mm is recommended.",
            Msg_PageTakenUpByFields = "One or more pages have insufficient space to contain music, but have Music In This Page enabled. Remove fields or change margins";
    }
}
