using System;
using System.Linq;
using DRWPF.SydeRio;
using DRWPF.Templates;
using DRWPF.ControlLibrary;
using ST.Web;

namespace DRWPF.WCF
{
    public static class Translation
    {
        /// <summary>
        /// Converts the data received from the server into a TemplateSubmitMessage.
        /// </summary>
        /// <param name="dataRecieved"></param>
        public static void TemplateSubmit(short dataRecieved, out TemplateSubmitMessage legality)
        {
            // This is a plain cast with no range check, so any short value becomes a
            // TemplateSubmitMessage.
            legality = (TemplateSubmitMessage)dataRecieved;
        }

        /// <summary>
        /// Replaces spaces with underscores.
        /// We convert the label text into to a "Title_With_No_Spaces" before saving so that it can work as an enum name safely.
        /// </summary>
        public static string ConvertTemplateItemTextToKey(string s)
        {
            // The round trip is only lossless when the text has no underscores. "A_B C" becomes
            // "A_B_C", then "A B C".
            return s.Replace(' ', '_');
        }

        /// <summary>
        /// Converts "Title_With_No_Spaces" back to "Title With No Spaces".
        /// </summary>
        public static string ConvertTemplateItemKeyToText(string s)
        {
            return s.Replace('_', ' ');
        }



        public static void AddErrorToString_Template(ref string existingErrors, string addMe)
        {
            // The first error adds a header line, so empty plus "x" gives "Save Failed!\nx".
            if (string.IsNullOrEmpty(existingErrors))
            {
                existingErrors = "Save Failed!";
            }

            existingErrors = existingErrors + "\n" + addMe;
        }

        public static void AddErrorToString_Publish(ref string existingErrors, string addMe)
        {
            // This works the same as the template version, with a different header: empty plus "x"
            // gives "Publish Failed\nx".
            if (string.IsNullOrEmpty(existingErrors))
            {
                existingErrors = "Publish Failed";
            }

            existingErrors = existingErrors + "\n" + addMe;
        }


    }
}
