/*
 * Defines the small codes passed between the client and its web services: which operation is
 * running, what a template submit, file save or publish returned, how template tags are grouped,
 * and how fonts are previewed.
 */
using System;

namespace DRWPF.WCF
{
    public enum WCFOperation : byte
    {
        Open,
        Save,
        Publish,
        Search
    }

    /// <summary>
    /// Each nonzero member is a distinct power of two, so several problems can be reported at once
    /// with bitwise OR; for example NameProfanity | NameIllegalLength gives 5, and SubmittedOK
    /// (zero) means no flag is set.
    /// </summary>
    [Flags]
    public enum TemplateSubmitMessage : short
    {
        SubmittedOK = 0,
        NameProfanity = 1,
        NameAlreadyExistsAndOverWriteOff = 2,
        NameIllegalLength = 4,
        NotLoggedIn = 8,
        UnexpectedIssue = 16,
        XMLIllegal = 32,
        PublicSoCantBeOverwritten = 64,
        AccountLocked = 128, //Account locked - must use a different account type or level
        QuotaFull = 256
    }

    public enum TemplateTagFamily : byte
    {
        Other = 0,
        Formality = 1,
        Paper_Size = 2,
        Notation_Size = 3
    }

    /// <summary>
    /// These values are sequential and not flags, so a save reports exactly one outcome, unlike
    /// TemplateSubmitMessage.
    /// </summary>
    public enum FileServiceResult : byte
    {
        SavedOK = 0,
        QuotaFull = 1,
        AccountLocked = 2, //Account locked - must use a different account type or level
        SubscriptionExpiredORNotLoggedIn = 3,
        DataInvalid = 4,
        UnexpectedIssue = 5,
        IllegalFileName = 6,
        FileIsWriteProtected = 7
    }

    public enum PublishResult : byte
    {
        PublishedOK,
        AccountIsLocked,
        MusicDoesntFit,
        TemplateTooSmall,
        TemplateNotFound,
        UnexpectedIssue,
        Warning
    }


    //Font Manager Specific
    public enum FontPreviewType
    {
        Name,
        TheQuickBrownFox,
        Full
    }

    public enum PreviewType
    {
        FontName,
        TheQuickBrownFox,
        Full
    }
}
