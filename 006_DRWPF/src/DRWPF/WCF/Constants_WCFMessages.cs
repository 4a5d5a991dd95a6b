namespace DRWPF.WCF
{
    //For strings that might be displayed to any user
    public static class Constants_WCFMessages
    {
        //This is for unexpected issues when using a WCF service
        public const string Msg_UnexpectedProblem = @"Unexpected issue. Please fill out a bug report so we can fix this ASAP!";
        
        /// <summary>
        /// Display text for users, so changing a string changes what users see but not any result
        /// code.
        /// </summary>
        public const string Msg_TemplateSubmitOK = @"Template Saved";

        public const string Msg_TemplateSubmitFailed = @"Save Failed!";

        //The XML is illegal and for some unexpected reason didn't parse properly
        public const string Msg_TemplateSubmitXMLIllegal = @"Unexpected issue. Please fill out a bug report so we can fix this ASAP!";

        public const string Msg_TemplateNameAlreadExists = @"Another template of this name already exists";

        /// <summary>
        /// The 1 to 35 character limit is stated only in this text, so it has to be kept in step
        /// with whatever length check reports NameIllegalLength.
        /// </summary>
        public const string Msg_TemplateNameIsEmptyOrTooLong = @"Name must be between 1 and 35 characters";

        public const string Msg_SaveCancelledByUser = @"Save Cancelled";

        public const string Msg_Publish_OK = @"Publish Completed";
        public const string Msg_Publish_Failed = @"Publish Failed";
        public const string Msg_Publish_TemplateTooSmall = @"The template specified is too small to hold a single row of music. Please try again with a larger template";
        /// <summary>
        /// Format string: {0} takes the bar number and \n splits the message onto two lines.
        /// </summary>
        public const string Msg_Publish_MusicDoesntFit = "Bar {0} is too tall or wide for the chosen template.\nTry using a template with larger pages, remove any bar-links, or disable multimeasure rests";
        public const string Msg_Publish_TemplateNotFound = @"The template specified was not found. Please try again with another template.";

        /// <summary>
        /// Shows the same text as Msg_Publish_OK.
        /// </summary>
        public const string Msg_Save_OK = @"Publish Completed";
    }
}
