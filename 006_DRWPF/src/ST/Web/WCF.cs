using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace ST.Web
{
    /// <summary>
    /// Specifies an operation by an author over an open template that we might like more detail about the response to
    /// </summary>
    public enum WCFOperation : byte
    {
        /// <summary>
        /// Values are implicit from 0, so adding new ones must go at the end to keep the rest
        /// unchanged.
        /// </summary>
        Open,
        Save,
        Publish,
        Search,

    }

    public enum TemplateTagFamily : Byte
    {
        /// <summary>
        /// Must remain 0 and first, since the search options use it as the default.
        /// </summary>
        Other = 0, //Leave this as the first value so I can use it for the default in the ComboBox Template Search Options stuff in CC.Services
        Formality = 1,
        Paper_Size = 2,
        Notation_Size = 3,
    }

    /// <summary>
    /// Byte values are explicit, so keep them stable.
    /// </summary>
    public enum PublishResult : byte
    {
        PublishedOK = 0,
        AccountIsLocked=1,
        MusicDoesntFit=2,
        TemplateTooSmall=3,
        TemplateNotFound=4,
        UnexpectedIssue=5,
        /// <summary>
        /// Warning is a distinct value from PublishedOK.
        /// </summary>
        Warning=6,
        COMMERCIAL_USAGE_DENIED = 7,
        // Other spellings of members above; each takes that member's value.
        NotEnoughPageTemplatesForContent = MusicDoesntFit,
        SizeTooSmallToPrintSingleElement = TemplateTooSmall
    }

    public enum FileServiceResult : byte
    {
        SavedOK = 0,
        QuotaFull=1,
        AccountLocked=2,
        /// <summary>
        /// One value covers both an expired subscription and not being logged in.
        /// </summary>
        SubscriptionExpiredORNotLoggedIn=3,
        DataInvalid = 4,
        UnexpectedIssue = 5,
        IllegalFileName=6,
        FileIsWriteProtected=7
    }



    /// <summary>
    /// Distinguishes a session that must be renewed from a server that cannot be reached.
    /// </summary>
    public enum TryPingResult : Int32
    {
        OK=0,
        Failed_NewSessionNeeded=1,
        Failed_UnknownIssue=2,
        Failed_ServerUnreachable=3
    }











    /// <summary>
    /// Same choices as FontPreviewType but a separate type, so convert between them explicitly.
    /// </summary>
    public enum PreviewType
    {
        FontName,
        TheQuickBrownFox,
        Full
    }


}
