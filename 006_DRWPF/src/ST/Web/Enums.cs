/*
 * Holds web-facing enums for update checks, template submission outcomes and font previews, plus
 * the user-facing message strings shown for template save and publish results.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace ST.Web
{

    /// <summary>
    /// Explicit values keep each result's number fixed even if members are reordered.
    /// </summary>
    public enum GetUpdateResult : Int32
    {
        OK_NoUpdate = 0,
        OK_UpdateAvailable_Manual = 1,
        Failed = 2,
    }

    #region User enums
    /// <summary>
    /// Response from the file service to a SaveTemplateRequest
    /// </summary>
    [Flags]
    public enum TemplateSubmitMessage : Int16
    {
        /// <summary>
        /// 0
        /// </summary>
        SubmittedOK = 0,
        /// <summary>
        /// 1
        /// </summary>
        NameProfanity = 0x1,
        /// <summary>
        /// 2
        /// </summary>
        NameAlreadyExistsAndOverWriteOff = 0x2,
        /// <summary>
        /// 4
        /// </summary>
        //should never happen as we validate client-side at write-ing of name
        NameIllegalLength = 0x4,
        /// <summary>
        /// 8
        /// </summary>
        NotLoggedIn = 0x8,
        /// <summary>
        /// 16
        /// </summary>
        UnexpectedIssue = 0x10,
        /// <summary>
        /// 32
        /// </summary>
        //Should never happen as it is checked client-side too
        XMLIllegal = 0x20,
        /// <summary>
        /// 64
        /// </summary>
        PublicSoCantBeOverwritten = 0x40,
        /// <summary>
        /// 128
        /// </summary>
        AccountLocked = 0x80,
        /// <summary>
        /// 256
        /// </summary>
        QuotaFull = 0x100,
        // Other spellings of members above; each takes that member's value.
        failure = UnexpectedIssue,
        /// <summary>
        /// Members are powers of two, so outcomes combine, e.g. NameProfanity with
        /// NameIllegalLength gives 1 | 4 = 5. Being zero, success matches any value under HasFlag,
        /// so only an equality test tells it apart.
        /// </summary>
        success = SubmittedOK,
        NAMEALREADYEXISTS = NameAlreadyExistsAndOverWriteOff,
        /// <summary>
        /// TemplateCode shares XMLIllegal's 0x20, so converting that value to text may print either
        /// name.
        /// </summary>
        TemplateCode = XMLIllegal
    }

    #endregion User enums


    /// <summary>
    /// Has the same member order as PreviewType, so casting between them by value maps Name to
    /// FontName.
    /// </summary>
    public enum FontPreviewType
    {
        Name,
        TheQuickBrownFox,
        Full,
    }

    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Naming convention")]
    public static class Constants_WCFMessages
    {
        public const string Msg_UnexpectedProblem = "Unexpected issue. Please fill out a bug report so we can fix this ASAP!";

        public const string Msg_TemplateSubmitOK = "Template Saved";
        public const string Msg_TemplateSubmitFailed = "Save Failed!";
        /// <summary>
        /// Reuses the generic unexpected-problem text, so an illegal-XML submission shows the same
        /// message as an unexpected issue.
        /// </summary>
        public const string Msg_TemplateSubmitXMLIllegal = Msg_UnexpectedProblem;
        public const string Msg_TemplateNameAlreadExists = "Another template of this name already exists";
        /// <summary>
        /// The 1 to 35 character bounds appear only in this message text.
        /// </summary>
        public const string Msg_TemplateNameIsEmptyOrTooLong = "Name must be between 1 and 35 characters";

        


        public const string Msg_SaveCancelledByUser = "Save Cancelled";
        public const string Msg_Publish_OK = "Publish Completed";
        public const string Msg_Publish_Failed = "Publish Failed";
        public const string Msg_Publish_TemplateTooSmall = "The template specified is too small to hold a single row of music. Please try again with a larger template";

        /// <summary>
        /// Holds a composite-format slot, so callers fill it with string.Format, e.g. bar 12 gives
        /// "Bar 12 is too tall or wide..."; the \n splits the message over two lines.
        /// </summary>
        public const string Msg_Publish_MusicDoesntFit = "Bar {0} is too tall or wide for the chosen template.\nTry using a template with larger pages, remove any bar-links, or disable multimeasure rests";
        public const string Msg_Publish_TemplateNotFound = "The template specified was not found. Please try again with another template.";

        /// <summary>
        /// Aliases the publish text, so a successful save reads "Publish Completed".
        /// </summary>
        public const string Msg_Save_OK = Msg_Publish_OK;
    }
}
